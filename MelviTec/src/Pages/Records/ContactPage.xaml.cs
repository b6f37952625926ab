/*
 * Shows the contact page, bound to a model supplied by the container.
 */
using MelviTec.PageModels;

namespace MelviTec.Pages.Records;

public partial class ContactPage : ContentPage
{
    public ContactPage(ContactPageModel model)
    {
        InitializeComponent();
        BindingContext = model;
    }
}
