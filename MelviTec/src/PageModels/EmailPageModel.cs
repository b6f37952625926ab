/*
 * Backs a page for adding or editing an email payload record. When navigation passes an "id", the
 * record loads in the background, its payload fills Email, and Title and Action switch to update
 * wording. Every change to Email is validated to set IsReady. Add saves the record under the
 * loaded ID or 0, and Delete removes the loaded record; after saving or deleting, both go to the
 * write route and show a toast.
 */
using System.Net.Mail;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using MelviTec.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelviTec.PageModels;

public partial class EmailPageModel : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Set only by LoadData; while null, Add saves with ID 0 and Delete just navigates back.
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
    private string _email = string.Empty;

    public EmailPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler)
    {
        _payloadRecordRepository = repository;
        _errorHandler = errorHandler;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("id"))
        {
            int id = Convert.ToInt32(query["id"]);
            // Not awaited, so Title and Action change before the data arrives; failures go to the
            // error handler.
            LoadData(id).FireAndForgetSafeAsync(_errorHandler);
            Title = "Update record";
            Action = "Update";
        }
    }

    async Task LoadData(int id)
    {
        try
        {
            IsBusy = true;
            _payloadRecord = await _payloadRecordRepository.GetAsync(id);
            // A missing record reports an error and leaves Email as it was.
            if (_payloadRecord.IsNullOrNew())
            {
                _errorHandler.HandleError(
                    new Exception($"Payload record with id {id} could not be found."));
                return;
            }

            Email = _payloadRecord.Payload;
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
        // ID falls back to 0 when no record was loaded.
        var payloadRecord = new PayloadRecord
        {
            ID = _payloadRecord?.ID ?? 0,
            Type = "Email",
            Icon = "\uF509",
            Payload = Email
        };
        await _payloadRecordRepository.SaveItemAsync(payloadRecord);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("Email record added");
    }

    [RelayCommand]
    async Task Delete()
    {
        // With no stored record there is nothing to delete, so the page only goes back.
        if (_payloadRecord.IsNullOrNew())
        {
            await Shell.Current.GoToAsync("..");
            return;
        }

        await _payloadRecordRepository.DeleteItemAsync(_payloadRecord!);
        await Shell.Current.GoToAsync("//write");
        await AppShell.DisplayToastAsync("Record deleted");
    }

    partial void OnEmailChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            IsReady = false;
            return;
        }

        try
        {
            var address = new MailAddress(value);
            IsReady = address.Address == value;
        }
        catch
        {
            // Malformed text makes the constructor throw, which means not ready.
            IsReady = false;
        }
    }
}
