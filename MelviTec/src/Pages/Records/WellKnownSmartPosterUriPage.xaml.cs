/*
 * Displays a smart poster URI record, binding its XAML to a page model passed into the
 * constructor.
 */
using MelviTec.PageModels;
using Microsoft.Maui.Controls;

namespace MelviTec.Pages.Records
{
    public partial class WellKnownSmartPosterUriPage : ContentPage
    {
        public WellKnownSmartPosterUriPage(WellKnownSmartPosterUriPageModel model)
        {
            InitializeComponent();
            // Bindings declared in the XAML resolve their paths against this model.
            BindingContext = model;
        }
    }
}
