/*
 * Shows the add-record page, bound to a model supplied by the container.
 */
using MelviTec.PageModels;

namespace MelviTec.Pages;

public partial class AddRecordPage : ContentPage
{
    public AddRecordPage(AddRecordPageModel model)
    {
        InitializeComponent();
        BindingContext = model;
    }
}
