/*
 * Builds the settings page from its XAML and binds it to the page model passed into its
 * constructor.
 */
namespace MelviTec.Pages;
using MelviTec.PageModels;

public partial class SettingsPage : ContentPage
{
	public SettingsPage(SettingsPageModel model)
	{
		InitializeComponent();
		BindingContext = model;
	}
}
