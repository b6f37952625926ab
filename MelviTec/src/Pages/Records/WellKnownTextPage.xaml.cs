/*
 * Loads the XAML-defined view, then makes the injected page model its data-binding source.
 */
using MelviTec.PageModels;

namespace MelviTec.Pages.Records;

public partial class WellKnownTextPage : ContentPage
{
	public WellKnownTextPage(WellKnownTextPageModel model)
	{
		InitializeComponent();
		BindingContext = model;
	}
}
