/*
 * Lets the user create, edit or delete one FaceTime payload record. Navigation may pass an id
 * query value; if it does, ApplyQueryAttributes switches the page to update mode and loads that
 * record in the background, keeping it in _payloadRecord and copying its payload into FaceTime.
 * Add builds a new record from FaceTime, reusing the loaded record's ID, saves it and returns to
 * the write route. Delete removes the loaded record, or only steps back when none was loaded.
 * IsReady follows FaceTime, so it is true only for non-blank text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using MelviTec.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelviTec.PageModels;

public partial class FaceTimePageModel(PayloadRecordRepository repository,
                                          ModalErrorHandler errorHandler
    ) : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Record loaded by LoadData. It stays null in add mode, and its ID decides which record Add
    /// saves and whether Delete removes anything.
    /// </summary>
    PayloadRecord _payloadRecord;

    private readonly PayloadRecordRepository _payloadRecordRepository = repository;

    private readonly ModalErrorHandler _errorHandler = errorHandler;

    [ObservableProperty] bool isBusy;

    [ObservableProperty] bool isReady;

    [ObservableProperty] string title = "Add record" ;

    [ObservableProperty] string action = "Add" ;

    [ObservableProperty] string faceTime = string.Empty;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            // Convert.ToInt32 turns a boxed int or numeric string such as "5" into 5. A
            // non-numeric value throws here rather than inside LoadData.
            var id = Convert.ToInt32(query["id"]);
            // The load is started without being awaited, so the title and action below change at
            // once while the record is still loading.
            TaskUtilities.FireAndForgetSafeAsync(LoadData(id), _errorHandler);
            Title = $"Update record";
            Action = "Update";
        }
    }

    async Task LoadData(int id)
    {
        try
        {
            IsBusy = true;
            _payloadRecord = await _payloadRecordRepository.GetAsync(id);
            if (_payloadRecord.IsNullOrNew())
            {
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be found."));
                // The finally block still resets IsBusy after this early return.
                return;
            }
            FaceTime = _payloadRecord.Payload;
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
    async Task Add()
    {
        // With no loaded record the ID is 0. Otherwise the loaded record's ID is carried over, so
        // the save refers to that record.
        PayloadRecord payloadRecord = new()
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "FaceTime",
            Icon = "\uEDF0",
            Payload = FaceTime
        };

        await _payloadRecordRepository.SaveItemAsync(payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync($"FaceTime record added");
    }

    [RelayCommand]
    async Task Delete()
    {
        // With no loaded record there is nothing stored to remove, so the page only navigates back
        // one level.
        if (_payloadRecord.IsNullOrNew())
        {
            await Shell.Current.GoToAsync("..");
            return;
        }

        await _payloadRecordRepository.DeleteItemAsync(_payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync($"Record deleted");
    }

    partial void OnFaceTimeChanged(string value)
    {
        // Whitespace-only input such as "  " gives false, the same as an empty string.
        IsReady = !string.IsNullOrWhiteSpace(value);
    }
}
