/*
 * Backs a page that edits one smart-poster record made of a URI and a title, stored as JSON in a
 * payload record. When navigation supplies an "id", the page switches to update mode and loads
 * that record in the background, filling the two bound fields; otherwise it starts empty in add
 * mode. Saving serializes the fields into a record that keeps the loaded ID if there is one, and
 * deleting removes the loaded record or just goes back.
 */
using System.Text.Json;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using MelviTec.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelviTec.PageModels;

public partial class WellKnownSmartPosterUriPageModel : ObservableObject, IQueryAttributable
{
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private string _title = "Add record";
    [ObservableProperty] private string _action = "Add";
    [ObservableProperty] private string _uri;
    [ObservableProperty] private string _uriTitle;
    
    private PayloadRecord _payloadRecord;
    private readonly PayloadRecordRepository _payloadRecordRepository;
    private readonly ModalErrorHandler _errorHandler;

    public WellKnownSmartPosterUriPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler)
    {
        _payloadRecordRepository = repository;
        _errorHandler = errorHandler;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            // A value that cannot be converted to an integer throws here, before any load starts.
            var id = Convert.ToInt32(query["id"]);
            // The load is not awaited, so the title and button text switch to update mode at once,
            // before the fields are filled; load errors reach the error handler.
            TaskUtilities.FireAndForgetSafeAsync(LoadData(id), _errorHandler);
            Title = "Update record";
            Action = "Update";
        }
    }

    private async Task LoadData(int id)
    {
        try
        {
            IsBusy = true;
            _payloadRecord = await _payloadRecordRepository.GetAsync(id);
            // A missing record is reported and the fields stay empty; the finally block still
            // clears IsBusy.
            if (_payloadRecord.IsNullOrNew())
            {
                _errorHandler.HandleError(new Exception(
                    $"Payload record with id {id} could not be found."));
                return;
            }

            var smartPosterUri = JsonSerializer.Deserialize<SmartPosterUri>(_payloadRecord.Payload);
            if (smartPosterUri is not null)
            {
                Uri = smartPosterUri.Uri;
                UriTitle = smartPosterUri.Title;
            }
            else
            {
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be deserialized."));
            }
        }
        catch (Exception ex)
        {
            _errorHandler.HandleError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
    
    [RelayCommand]
    private async Task Add()
    {
        var smartPosterUri = new SmartPosterUri
        {
            Uri = Uri,
            Title = UriTitle,
        };

        var record = new PayloadRecord
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "URI and Title",
            Icon = "\uF4E7",
            Payload = JsonSerializer.Serialize(smartPosterUri)
        };

        await _payloadRecordRepository.SaveItemAsync(record);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("URI and Title record added");
    }
    
    [RelayCommand]
    private async Task Delete()
    {
        // With nothing stored there is nothing to delete, so the page only navigates back.
        if (_payloadRecord.IsNullOrNew())
        {
            await Shell.Current.GoToAsync("..");
            return;
        }
        
        await _payloadRecordRepository.DeleteItemAsync(_payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("Record deleted");
    }
    
    /// <summary>
    /// Each handler tests its new value together with the other field, so IsReady is right
    /// whichever field is edited last. The URI must be non-whitespace, but the title only
    /// non-empty: Uri "a" with UriTitle " " counts as ready.
    /// </summary>
    partial void OnUriChanged(string value) => IsReady = !string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(UriTitle);
    
    partial void OnUriTitleChanged(string value) => IsReady = !string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(Uri);
}
