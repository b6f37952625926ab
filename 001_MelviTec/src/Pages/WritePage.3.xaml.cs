using MelviTec.Core.Abstraction.Managers;
using MelviTec.Core.Manager;
using MelviTec.Modal.Entities;
using MelviTec.Pages.Tag;
using MelviTec.PageModels;
using CommunityToolkit.Maui.Views;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
    public WritePage(
        WritePageModel vm,
        IShellNavigationManager shellNavigationManager
    )
    {
        InitializeComponent();

        // The XAML bindings to IsWriting and CancelCommand resolve against this page model.
        BindingContext = vm;
    }
}
