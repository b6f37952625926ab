/*
 * A page model with no state or commands; its ObservableObject base supplies change notification
 * for any bound view.
 */
using CommunityToolkit.Mvvm.Input;
using MelviTec.Services;
using MelviTec.Models;
using CommunityToolkit.Mvvm.Messaging;
using MelviTec.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;


namespace MelviTec.PageModels;

public partial class ReadPageModel : ObservableObject {

    public ReadPageModel() {}

}
