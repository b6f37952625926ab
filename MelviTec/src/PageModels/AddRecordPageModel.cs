/*
 * Exposes one bindable command per record kind, each of which awaits Shell navigation to its own
 * route string, so a view only invokes a command and Shell resolves the route. No state is kept
 * between calls.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MelviTec.Services;
using MelviTec.Models;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using CommunityToolkit.Mvvm.Messaging;
using MelviTec.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelviTec.PageModels;

public partial class AddRecordPageModel : ObservableObject {

    public AddRecordPageModel() {}

    /// <summary>
    /// The RelayCommand attribute makes the toolkit generate an async command property such as
    /// NavigateToWellKnownUriCommand from each private method. Views bind to those generated
    /// properties, not to the methods themselves.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToWellKnownUri() => await Shell.Current.GoToAsync("wellknownuri");
    [RelayCommand]
    private async Task NavigateToWellKnownText() => await Shell.Current.GoToAsync("wellknowntext");
    [RelayCommand]
    private async Task NavigateToWellKnownSmartPoster() => await Shell.Current.GoToAsync("wellknownsmartposteruri");
    [RelayCommand]
    private async Task NavigateToContact() => await Shell.Current.GoToAsync("contact");
    [RelayCommand]
    private async Task NavigateToPhoneNumber() => await Shell.Current.GoToAsync("phonenumber");
    [RelayCommand]
    private async Task NavigateToEmail() => await Shell.Current.GoToAsync("email");
    [RelayCommand]
    private async Task NavigateToFaceTime() => await Shell.Current.GoToAsync("facetime");
}
