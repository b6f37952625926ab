/*
 * Page whose markup bindings resolve against a page model received through its constructor.
 */
using MelviTec.PageModels;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MelviTec.Pages.Records;

public partial class PhoneNumberPage : ContentPage
{
	public PhoneNumberPage(PhoneNumberPageModel model)
	{
		InitializeComponent();

        // Assigned after InitializeComponent, so the bindings declared in markup attach to this
        // model.
        BindingContext = model;
	}
}
