/*
 * Backs a contact form that creates or edits a stored record whose payload is a contact serialized
 * as JSON. When navigation passes an "id", ApplyQueryAttributes starts LoadData without awaiting
 * it and switches the labels to update mode. LoadData fetches the record, keeps it in
 * _payloadRecord and copies the deserialized fields into the bound properties. Add serializes the
 * fields back into a record that carries the loaded record's ID, or 0 if none was loaded, then
 * saves it and navigates to the write route. Delete removes the loaded record, or only navigates
 * back if there is none.
 */
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using MelviTec.Utilities;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;

namespace MelviTec.PageModels
{
    public partial class ContactPageModel : ObservableObject, IQueryAttributable
    {
        /// <summary>
        /// Set only by LoadData; stays null when the page opens without an id, and both Add and
        /// Delete check it.
        /// </summary>
        PayloadRecord? _payloadRecord;
        readonly PayloadRecordRepository _payloadRecordRepository;
        private readonly ModalErrorHandler _errorHandler;

        [ObservableProperty]
        bool isBusy = false;

        [ObservableProperty]
        bool isReady = false;

        [ObservableProperty]
        string title = "Add record";

        [ObservableProperty]
        string action = "Add";

        [ObservableProperty]
        string name = string.Empty;

        [ObservableProperty]
        string company = string.Empty;

        [ObservableProperty] 
        string phone = string.Empty;

        [ObservableProperty]
        string email = string.Empty;

        [ObservableProperty]
        string website = string.Empty;

        public ContactPageModel(PayloadRecordRepository repository, ModalErrorHandler errorHandler)
        {
            _payloadRecordRepository = repository;
            _errorHandler = errorHandler;
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.ContainsKey("id"))
            {
                // Get the record for editing.
                int id = Convert.ToInt32(query["id"]);
                // LoadData is not awaited, so the title and action below are set before loading
                // finishes; its errors go to the modal error handler.
                TaskUtilities.FireAndForgetSafeAsync(LoadData(id), _errorHandler);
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

                // A missing record ends loading here and leaves the form fields at their defaults.
                if (_payloadRecord.IsNullOrNew())
                {
                    _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be found."));
                    return;
                }

                // Deserialize the payload encoded as json.
                VCard? vcard = JsonSerializer.Deserialize<VCard>(_payloadRecord.Payload);
                
                // Deserialize returns null for a JSON null payload, while malformed JSON throws
                // and reaches the catch block.
                if (vcard is not null)
                {
                    Name = vcard.Name;
                    Company = vcard.Company;
                    Phone = vcard.Phone;
                    Email = vcard.Email;
                    Website = vcard.Website;
                    return;
                }
                _errorHandler.HandleError(new Exception($"Payload record with id {id} could not be deserialized."));
            }
            catch (Exception ex)
            {
                _errorHandler.HandleError(ex);
            }
            finally
            {
                // Runs on every path, including both early returns, so the busy flag is always
                // cleared.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Generated hook that runs on every change to Name, so readiness depends only on a
        /// non-blank name; for example, "  " leaves IsReady false.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            IsReady = !String.IsNullOrWhiteSpace(value);
        }

        [RelayCommand]
        async Task Add()
        {
            var vcard = new VCard
            {
                Name = Name,
                Company = string.IsNullOrWhiteSpace(Company) ? "" : Company,
                Phone = string.IsNullOrWhiteSpace(Phone) ? "" : Phone,
                Email = string.IsNullOrWhiteSpace(Email) ? "" : Email,
                Website = string.IsNullOrWhiteSpace(Website) ? "" : Website
            };          

            PayloadRecord record = new() 
            {
                ID = _payloadRecord?.ID ?? 0, 
                Type = "Contact", 
                Icon = "\ue40b", 
                Payload = JsonSerializer.Serialize(vcard)
            };
            await _payloadRecordRepository.SaveItemAsync(record);
            await Shell.Current.GoToAsync("//write");
            await AppShell.DisplayToastAsync($"Contact record added");
        }

        [RelayCommand]
        async Task Delete()
        {
            // No stored record to delete, so navigate back one level instead.
            if (_payloadRecord.IsNullOrNew())
            {
                await Shell.Current.GoToAsync("..");
                return;
            }
            await _payloadRecordRepository.DeleteItemAsync(_payloadRecord);
            await Shell.Current.GoToAsync("//write");
            await AppShell.DisplayToastAsync($"Record deleted");
        }
    }
}
