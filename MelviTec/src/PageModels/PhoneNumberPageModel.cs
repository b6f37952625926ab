/*
 * Backs a page for entering a phone number and storing it as a payload record of type "Phone
 * Number". An id query value puts the page into update mode and starts a background load that
 * fills PhoneNumber and remembers the record in _payloadRecord. Add saves a record built from
 * PhoneNumber under the loaded ID, or 0 if nothing was loaded, and then goes to the write route
 * with a toast. Delete removes the remembered record, or just navigates back if there is none.
 * IsReady is recalculated on every PhoneNumber change.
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

public partial class PhoneNumberPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler) : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Null until LoadData finds a record. Add and Delete both read it to choose between the
    /// new-record and existing-record paths.
    /// </summary>
    PayloadRecord _payloadRecord;

    private readonly PayloadRecordRepository _payloadRecordRepository = repository;

    private readonly ModalErrorHandler _errorHandler = errorHandler;

    [ObservableProperty] bool isBusy;

    [ObservableProperty] bool isReady;

    [ObservableProperty] string title = "Add record" ;

    [ObservableProperty] string action = "Add" ;

    [ObservableProperty] string phoneNumber = string.Empty;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            var id = Convert.ToInt32(query["id"]);
            // Title and Action are set right after this call, before the fire-and-forget load has
            // finished.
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
                // A missing record leaves PhoneNumber unchanged and only reports the error.
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be found."));
                return;
            }
            PhoneNumber = _payloadRecord.Payload;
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
        // A fresh object is saved each time. Only the ID comes from _payloadRecord, and it is 0
        // when no record was loaded.
        PayloadRecord payloadRecord = new()
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "Phone Number",
            Icon = "\uE274",
            Payload = PhoneNumber
        };

        await _payloadRecordRepository.SaveItemAsync(payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync($"Phone number record added");
    }

    [RelayCommand]
    async Task Delete()
    {
        // This guard avoids passing a null or unsaved record to DeleteItemAsync.
        if (_payloadRecord.IsNullOrNew())
        {
            await Shell.Current.GoToAsync("..");
            return;
        }

        await _payloadRecordRepository.DeleteItemAsync(_payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync($"Record deleted");
    }

    partial void OnPhoneNumberChanged(string value)
    {
        // Blank or whitespace-only numbers make IsReady false.
        IsReady = !string.IsNullOrWhiteSpace(value);
    }
}
