/*
 * Backs a page that creates or edits a stored text payload record. When navigation passes an "id"
 * query value, ApplyQueryAttributes switches the labels to update mode and starts LoadData without
 * awaiting it, and LoadData fills Text from the stored record. Without an id the page stays in add
 * mode with empty text. Every change to Text recomputes IsReady. Add saves a record carrying the
 * loaded ID or 0, Delete removes the loaded record, and both then navigate to the write route.
 */
using System.Diagnostics.CodeAnalysis;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using MelviTec.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MelviTec.PageModels;

public partial class WellKnownTextPageModel : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Stays null until LoadData finishes; Add and Delete read it to decide between a new record
    /// and the loaded one.
    /// </summary>
    private PayloadRecord? _payloadRecord;
    private readonly PayloadRecordRepository _payloadRecordRepository;
    private readonly ModalErrorHandler _errorHandler;
    
    [ObservableProperty]
    private bool _isBusy;
    
    [ObservableProperty]
    private bool _isReady;
    
    [ObservableProperty]
    private string _title = "Add record";
    
    [ObservableProperty]
    private string _action = "Add";
    
    [ObservableProperty]
    private string _text = string.Empty;

    public WellKnownTextPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler)
    {
        _payloadRecordRepository = repository;
        _errorHandler = errorHandler;
    }
    
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            // Convert.ToInt32 throws on a non-numeric value, so no load starts in that case.
            int id = Convert.ToInt32(query["id"]);
            
            // Fire-and-forget but welcome any exceptions
            TaskUtilities.FireAndForgetSafeAsync(LoadData(id), _errorHandler);
            
            // Set at once, so the labels show update mode while the load is still running or even
            // if it fails.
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
        
            // A missing record is reported through the error handler and leaves Text as it was.
            if (_payloadRecord.IsNullOrNew())
            {
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be found."));
                return;
            }
            
            Text = _payloadRecord.Payload;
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
    
    partial void OnTextChanged([NotNull] string value)
    {
        // Starts false because Text starts empty; whitespace-only input such as "   " also gives
        // false.
        IsReady = !string.IsNullOrWhiteSpace(value);
    }
    
    [RelayCommand]
    private async Task Add()
    {
        // Reusing the loaded ID makes the save overwrite that record; with nothing loaded the ID
        // is 0 and a new record is stored.
        var newRecord = new PayloadRecord
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "Text",
            Icon = "\ueCAF",
            Payload = Text
        };
        
        await _payloadRecordRepository.SaveItemAsync(newRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("Text record added");
    }
    
    [RelayCommand]
    private async Task Delete()
    {
        // Nothing is stored yet, so it only goes back one page.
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
