/*
 * Loads the page's XAML layout, then binds it to the supplied page model.
 */
namespace MelviTec.Pages.Records;

using MelviTec.PageModels;

public partial class FaceTimePage : ContentPage
{
    public FaceTimePage(FaceTimePageModel model)
    {
        InitializeComponent();

        BindingContext = model;
    }
}
