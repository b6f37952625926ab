/*
 * Backs a page that creates or edits a stored URI payload record, in the same way as the text
 * page. An "id" in the navigation query puts the page in update mode and starts a background
 * LoadData that copies the stored payload into Uri. Edits to Uri keep IsReady in step with whether
 * the field holds non-whitespace text. Add stores the Uri value as a "URI" record with the loaded
 * ID or 0, and Delete removes the loaded record, both returning to the write route afterwards.
 */
using System.Diagnostics.CodeAnalysis;
using MelviTec.Models;
using MelviTec.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelviTec.Data;
using MelviTec.Utilities;
using Microsoft.Maui.Controls;

namespace MelviTec.PageModels;

public partial class WellKnownUriPageModel : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Null until a load succeeds; with no "id" query it stays null and Add creates a new record.
    /// </summary>
    private PayloadRecord? _payloadRecord = null;
    
    private readonly PayloadRecordRepository _payloadRecordRepository;
    
    private readonly ModalErrorHandler _errorHandler;
    
    [ObservableProperty]
    private bool _isBusy;
    
    [ObservableProperty]
    private bool _isReady = true;
    
    [ObservableProperty]
    private string _title = "Add record";
    
    [ObservableProperty]
    private string _action = "Add";
    
    [ObservableProperty]
    private string _uri = "https://";

    public WellKnownUriPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler)
    {
        _payloadRecordRepository = repository;
        _errorHandler = errorHandler;
    }
    
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            int id = Convert.ToInt32(query["id"]);
            
            // Fire-and-forget but welcome any exceptions
            TaskUtilities.FireAndForgetSafeAsync(LoadData(id), _errorHandler);
            
            // Applied before the load completes, so a failed load still leaves the labels in
            // update mode.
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
            
            if (_payloadRecord.IsNullOrNew())
            {
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be found."));
                return;
            }
            
            Uri = _payloadRecord.Payload;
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
    
    partial void OnUriChanged([NotNull] string value)
    {
        // Clearing the field, or leaving only spaces, sets IsReady to false.
        IsReady = !string.IsNullOrWhiteSpace(value);
    }
    
    [RelayCommand]
    private async Task Add()
    {
        // An ID of 0 stores a new record; the loaded record's ID makes the save replace that
        // record.
        var newRecord = new PayloadRecord
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "URI",
            Icon = "\uF4E7",
            Payload = Uri
        };
        await _payloadRecordRepository.SaveItemAsync(newRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("URI record added");
    }
    
    [RelayCommand]
    private async Task Delete()
    {
        // With no stored record there is nothing to delete, so it just navigates back one page.
        if (_payloadRecord.IsNullOrNew())
        {
            await Shell.Current.GoToAsync("..");
            return;
        }

        await _payloadRecordRepository.DeleteItemAsync(_payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("Record deleted");
    }
}
