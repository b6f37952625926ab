/*
 * Builds the page's XAML-defined controls, then binds them to the supplied page model.
 */
using MelviTec.PageModels;


namespace MelviTec.Pages.Records;

public partial class WellKnownUriPage : ContentPage {
    public WellKnownUriPage(WellKnownUriPageModel model) {
        InitializeComponent();
        BindingContext = model;
    }
}
