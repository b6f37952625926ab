/*
 * Backs a settings page that lists the readers reported by the reader service and remembers the
 * chosen reader name in app preferences. When the page appears, it attaches a callback and
 * restarts device monitoring. Each callback replaces the reader list and restores the saved name
 * if that reader is still present. Setting a non-empty name writes it back to preferences.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using MelviTec.Core.Services;
using MelviTec.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelviTec.PageModels;

public partial class SettingsPageModel : ObservableObject
{
        private readonly IPcscService _pcscService;
        private readonly ModalErrorHandler _errorHandler;

        [ObservableProperty]
        private List<string> _readerNames = [];

        [ObservableProperty]
        private int _selectedReaderNameIndex = -1;
        
        [ObservableProperty]
        private string _readerName = Preferences.Get("ReaderName", "");

        [ObservableProperty]
        private string _appVersion = "";

        public SettingsPageModel(IPcscService pcscService, ModalErrorHandler errorHandler)
        {
                _pcscService = pcscService;
                _errorHandler = errorHandler;
                
                AppVersion = "Version " + AppInfo.Current.VersionString;
        }

        [RelayCommand]
        private async Task Appearing()
        {
                try
                {
                        // Assignment replaces any earlier handler, and stopping before starting
                        // restarts monitoring each time the page appears.
                        _pcscService.ReadersCountChanged = OnReadersCountChanged;
                        _pcscService.StopMonitorDeviceEvents();
                        _pcscService.StartMonitorDeviceEvents();
                }
                catch (Exception ex)
                {
                        _errorHandler.HandleError(ex);
                }
        }

        private void OnReadersCountChanged(string[] readerNames)
        {
                ReaderNames = readerNames.ToList();
                    
                var readerName = Preferences.Get("ReaderName", "");
                // For example, a saved name "A" with readers ["B"] gives "" here and index -1.
                ReaderName = ReaderNames.FirstOrDefault(x => x == readerName) ?? "";
                SelectedReaderNameIndex = ReaderNames.IndexOf(ReaderName);
        }

        partial void OnReaderNameChanged(string value)
        {
                // An empty name, such as when the saved reader is absent, is skipped so the stored
                // preference is kept until that reader returns.
                if(string.IsNullOrEmpty(value))
                        return;
                        
                Preferences.Set("ReaderName", value);
        }
}
