using MelviTec.Core.Card;
using MelviTec.Core.Ndef;
using MelviTec.Core.Services;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Syncfusion.Maui.Toolkit.Popup;
using System.Text.Json;

namespace MelviTec.PageModels;

/// <summary>
/// ViewModel for the Write page that manages NDEF records and NFC tag writing operations.
/// Handles loading, displaying, and writing payload records to NFC cards.
/// </summary>
public partial class WritePageModel : ObservableObject
{
    private bool _isNavigatedTo;
    private readonly PayloadRecordRepository _payloadRecordRepository;
    private readonly IPcscService _pcscService;
    private readonly ICardService _cardService;
    private readonly INdefMessage _ndefMessage;
    private readonly ModalErrorHandler _errorHandler;
    private string _readerName = string.Empty;
    /// <summary>
    /// Gets or sets a value indicating whether the page is busy loading or processing data.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the NFC card reader is ready to write.
    /// </summary>
    [ObservableProperty]
    public partial bool IsReady { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the page is currently refreshing.
    /// </summary>
    [ObservableProperty]
    public partial bool IsRefreshing { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether data writing to NFC card is in progress.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWriting { get; set; }

    /// <summary>
    /// Gets or sets the error message to display when write operations fail.
    /// </summary>
    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// The text displayed on the write button indicating the action and data size.
    /// </summary>
    [ObservableProperty]
    private string _buttonActionName = "Write / 0 byte";

    /// <summary>
    /// The collection of payload records to be written to the NFC card.
    /// </summary>
    [ObservableProperty]
    private List<PayloadRecord> _payloadRecords = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="WritePageModel"/> class with the specified dependencies.
    /// Sets up the page model to manage NDEF records, NFC card communication, and error handling.
    /// </summary>
    /// <param name="repository">The payload record repository used for database operations.</param>
    /// <param name="pcscService">The PC/SC service for NFC card operations.</param>
    /// <param name="cardService">The card service for managing NFC card interactions.</param>
    /// <param name="ndefMessage">The NDEF message builder for constructing NDEF records.</param>
    /// <param name="errorHandler">The error handler for managing modal error displays.</param>   
    public WritePageModel(PayloadRecordRepository repository, IPcscService pcscService, ICardService cardService, INdefMessage ndefMessage, ModalErrorHandler errorHandler)
    {
        _payloadRecordRepository = repository;
        _pcscService = pcscService;
        _cardService = cardService;
        _ndefMessage = ndefMessage;
        _errorHandler = errorHandler;
    }

    /// <summary>
    /// Loads payload records from the database and updates the UI. Sets the busy state during the operation.
    /// </summary>
    private async Task LoadData()
    {
        try
        {
            IsBusy = true;

            await UpdatePayloadRecords();
            await UpdateNdefMessage();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Refreshes the payload records list by reloading data from the database.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        try
        {
            IsRefreshing = true;
            await LoadData();
        }
        catch (Exception ex)
        {
            _errorHandler.HandleError(ex);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Sets the flag that Appearing reads to decide whether to reload records.
    /// </summary>
    [RelayCommand]
    private void NavigatedTo()
    {
        _isNavigatedTo = true;
    }

    [RelayCommand]
    private void NavigatedFrom()
    {
        _isNavigatedTo = false;
    }

    /// <summary>
    /// Handles the page appearing event and initializes card reader monitoring.
    /// Subscribes to reader connectivity changes and sets up card service event handlers.
    /// </summary>
    [RelayCommand]
    private async Task Appearing()
    {
        // Records are reloaded only while the flag is clear. NavigatedTo sets it and NavigatedFrom
        // clears it, so this reload depends on the order in which those commands and Appearing
        // run.
        if (!_isNavigatedTo)
        {
            await Refresh();
        }
        
        try
        {
            _cardService.EstablishCardContext();

            // This copy of the name is used only by OnReadersCountChanged and is refreshed only
            // here, so a reader chosen in settings takes effect on the next appearance.
            _readerName = Preferences.Get("ReaderName", "");

            // Assigning the callback, rather than adding to it, means repeated appearances replace
            // the handler instead of stacking several.
            _pcscService.ReadersCountChanged = OnReadersCountChanged;
            // Monitoring is stopped before it is started so each appearance leaves a single
            // monitor running.
            _pcscService.StopMonitorDeviceEvents();
            _pcscService.StartMonitorDeviceEvents();
        }
        catch (Exception ex)
        {
            // Any setup failure is shown on the write button itself and disables writing.
            ButtonActionName = ex.Message;
            IsReady = false;
        }
    }

    /// <summary>
    /// Navigates to the add record page to create a new payload record.
    /// </summary>
    [RelayCommand]
    private Task AddRecord()
    {
        return Shell.Current.GoToAsync("addrecord");
    }

    /// <summary>
    /// Opens the edit page for the record's type, passing its ID as the id query parameter.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToPayloadRecord(PayloadRecord record)
    {
        // These Type strings must match the ones used in UpdatePayloadRecords and
        // UpdateNdefMessage. Any other type does nothing here.
        switch (record.Type)
        {
            case "URI":
                await Shell.Current.GoToAsync($"wellknownuri?id={record.ID}");
                break;
            case "Text":
                await Shell.Current.GoToAsync($"wellknowntext?id={record.ID}");
                break;
            case "URI and Title":
                await Shell.Current.GoToAsync($"wellknownsmartposteruri?id={record.ID}");
                break;
            case "Contact":
                await Shell.Current.GoToAsync($"contact?id={record.ID}");
                break;
            case "Phone Number":
                await Shell.Current.GoToAsync($"phonenumber?id={record.ID}");
                break;
            case "Email":
                await Shell.Current.GoToAsync($"email?id={record.ID}");
                break;
            case "FaceTime":
                await Shell.Current.GoToAsync($"facetime?id={record.ID}");
                break;
        }
    }

    /// <summary>
    /// This is non-null only while the write popup is open. Every close path sets it back to null.
    /// </summary>
    private SfPopup? _popup;

    /// <summary>
    /// Shows the popup for writing NDEF data to the NFC card.
    /// Displays the write progress and initiates the write operation.
    /// </summary>
    /// <param name="popup">The popup control to display the write status.</param>
    [RelayCommand]
    private Task ShowWritePopup(SfPopup popup)
    {
        // Cleared so that removing the reader can still close the popup until a Present result
        // arrives.
        IsWriting = false;  
        _popup = popup;
        popup.Show(false);

        // The reader name is read again from Preferences here, not taken from the name cached at
        // Appearing.
        var readerName = Preferences.Get("ReaderName", "");

        // Write returns at once. Every outcome arrives later through OnPiccResultChanged, which
        // closes the popup.
        _cardService.Write(readerName, _ndefMessage.ToByteArray(), OnPiccResultChanged);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles cancel button click in the write popup. Closes the popup and cancels any ongoing write operation.
    /// </summary>
    /// <param name="popup">The popup control to close.</param>
    [RelayCommand]
    private Task Cancel(SfPopup popup)
    {
        CloseWritePopup();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Event handler triggered when the number of available card readers changes.
    /// Enables the write button when a valid reader is selected, otherwise disables it with an appropriate message.
    /// </summary>
    private async void OnReadersCountChanged(string[] readers)
    {
        // The checks and property updates run on a thread-pool thread, not on the caller's thread.
        await Task.Run(() =>
        {
            // An empty name is the Preferences default used when no reader has been chosen.
            if (_readerName == "")
            {
                ButtonActionName = "Reader not assigned. Go to settings to choose a reader";
                IsReady = false;
                return;
            }

            if (readers.Contains(_readerName))
            {
                int byteLength;
                lock (_ndefMessage)
                {
                    byteLength = _ndefMessage.ToByteArray().Length;
                }
                ButtonActionName = $"Write / {byteLength} bytes";
                // An empty message, for example when there are no records, gives zero bytes and
                // keeps writing disabled.
                IsReady = byteLength != 0;
                _cardService.EstablishCardContext();
                return;
            }

            // The popup is closed only while IsWriting is false. Once a Present result has set it,
            // the write's own result closes the popup.
            if (_popup is not null && !IsWriting)
            {
                CloseWritePopupAndOpenNotification(false, "Reader removed. Reconnect to continue");
            }

            ButtonActionName = "Assigned reader not found. Reconnect or select a new one";
            IsReady = false;
        });
    }

    /// <summary>
    /// Updates the PayloadRecords collection with deserialized content for complex record types.
    /// Converts JSON payload data to human-readable format for display in the UI.
    /// </summary>
    private async Task UpdatePayloadRecords()
    {
        var records = await _payloadRecordRepository.ListAsync();
        for (int i = 0; i < records.Count; i++)
        {
            var record = records[i];
            switch (record.Type)
            {
                case "URI and Title":
                    {
                        var smartPosterUri = JsonSerializer.Deserialize<SmartPosterUri>(record.Payload);
                        if (smartPosterUri is not null)
                        {
                            // For example, Uri "a" and Title "b" are shown as "a\nb".
                            record.Payload = smartPosterUri.Uri + "\n" + smartPosterUri.Title;
                        }

                        break;
                    }

                case "Contact":
                    {
                        var vCard = JsonSerializer.Deserialize<VCard>(record.Payload);
                        if (vCard is not null)
                        {
                            // Empty or null optional fields are skipped, so they leave no blank
                            // lines. With Name "A" and only Phone "1", the text is "A\n1".
                            var cardStr = vCard.Name;

                            if (!string.IsNullOrEmpty(vCard.Company))
                                cardStr += "\n" + vCard.Company;

                            if (!string.IsNullOrEmpty(vCard.Phone))
                                cardStr += "\n" + vCard.Phone;

                            if (!string.IsNullOrEmpty(vCard.Email))
                                cardStr += "\n" + vCard.Email;

                            if (!string.IsNullOrEmpty(vCard.Website))
                                cardStr += "\n" + vCard.Website;

                            record.Payload = cardStr;
                        }
                    }
                    break;
            }
        }

        PayloadRecords = records;
    }

    /// <summary>
    /// Constructs the NDEF message from all payload records in the database.
    /// Converts each record type into its corresponding NDEF format (URI, Text, SmartPoster, vCard, PhoneNumber, Email, or FaceTime).
    /// </summary>
    private async Task UpdateNdefMessage()
    {
        // The records are read again rather than taken from PayloadRecords. UpdatePayloadRecords
        // replaces their Payload with display text, and the JSON that these conversions need would
        // be lost.
        var records = await _payloadRecordRepository.ListAsync();
        // The message is cleared first so that a repeated load rebuilds it instead of appending
        // duplicates. Record types not listed below add nothing. The lock keeps
        // OnReadersCountChanged from measuring the message while it is rebuilt.
        lock (_ndefMessage)
        {
            _ndefMessage.Records.Clear();
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                switch (record.Type)
                {
                    case "URI":
                        {
                            _ndefMessage.Records.Add(NdefHelper.CreateUriRecord(record.Payload));
                            break;
                        }
                    case "Text":
                        {
                            // Text records are always written with the language code "en".
                            _ndefMessage.Records.Add(NdefHelper.CreateTextRecord(record.Payload, "en"));
                            break;
                        }
                    case "URI and Title":
                        {
                            // Malformed JSON throws JsonException out of LoadData into Refresh's
                            // handler. A JSON null gives no record.
                            var smartPosterUri = JsonSerializer.Deserialize<SmartPosterUri>(record.Payload);
                            if (smartPosterUri is not null)
                            {
                                _ndefMessage.Records.Add(NdefHelper.CreateSmartPosterRecord(smartPosterUri.Title, smartPosterUri.Uri));
                            }

                            break;
                        }
                    case "Contact":
                        {
                            var vCard = JsonSerializer.Deserialize<VCard>(record.Payload);
                            if (vCard is not null)
                            {
                                var vCardRecord = NdefHelper.CreateVCardRecordFromFields(
                                    vCard.Name,
                                    vCard.Company,
                                    vCard.Phone,
                                    vCard.Email,
                                    vCard.Website);
                                _ndefMessage.Records.Add(vCardRecord);
                            }

                            break;
                        }
                    case "Phone Number":
                        {
                            _ndefMessage.Records.Add(NdefHelper.CreatePhoneNumberRecord(record.Payload));
                            break;
                        }
                    case "Email":
                        {
                            _ndefMessage.Records.Add(NdefHelper.CreateEmailRecord(record.Payload));
                            break;
                        }
                    case "FaceTime":
                        {
                            _ndefMessage.Records.Add(NdefHelper.CreateFaceTimeRecord(record.Payload));
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Handles the result of an NFC card write operation. Updates UI and closes the popup with appropriate status messages.
    /// </summary>
    /// <param name="piccResult">The result from the picc write operation.</param>
    private async Task OnPiccResultChanged(PiccResult piccResult)
    {
        // Results are matched by their runtime type. Any type not listed clears IsWriting and
        // leaves the popup open.
        switch (piccResult)  
        {
            case Success:
                CloseWritePopupAndOpenNotification(true);
                break;
            // Present leaves the popup open and sets IsWriting, so a reader removal no longer
            // closes the popup.
            case Present:
                IsWriting = true;
                break;
            case NfcTagNotSupported:
                CloseWritePopupAndOpenNotification(false, "NFC tag not supported");
                break;
            case NotEnoughUserMemory notEnoughUserMemory:
                CloseWritePopupAndOpenNotification(false, $"Insufficient user memory.\nMax. memory size available: {notEnoughUserMemory.MemorySize} bytes");
                break;
            case WriteOperationInterrupted:
                CloseWritePopupAndOpenNotification(false, "Write operation interrupted. Please retry");
                break;
            case Error:
                CloseWritePopupAndOpenNotification(false, "NFC tag write failed");
                break;
            default:
                IsWriting = false;
                break;
        }
    }

    /// <summary>
    /// Closes the write progress popup and stops the card reader.
    /// </summary>
    private void CloseWritePopup()
    {
        // Unlike CloseWritePopupAndOpenNotification, this leaves ErrorMessage unchanged and sends
        // no AlertMessage.
        _cardService.Stop();
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (_popup is not null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }
        });
    }

    /// <summary>
    /// Closes the write popup and shows a success or error notification to the user.
    /// </summary>
    /// <param name="isWriteSuccessful">Indicates whether the write operation was successful.</param>
    /// <param name="message">The message to display to the user.</param>
    private void CloseWritePopupAndOpenNotification(bool isWriteSuccessful, string message = "")
    {
        // The card service is stopped on the calling thread. The popup is closed on the main
        // thread afterwards, since this call does not await that work.
        _cardService.Stop();
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Only the first of several close calls finds the popup set. A later call, for example
            // after Cancel, shows no notification.
            if (_popup is not null)
            {
                _popup.IsOpen = false;
                _popup = null;

                ErrorMessage = message;

                // Only the message length is sent. The text itself is in ErrorMessage, and a
                // success passes "" for a length of 0.
                WeakReferenceMessenger.Default.Send(new AlertMessage(isWriteSuccessful, message.Length));
            }
        });
    }
}

/// <summary>
/// Immutable message for communicating NFC write operation results.
/// Used to notify other parts of the application about write success or failure.
/// </summary>
/// <param name="isWriteSuccessful">Indicates whether the NFC write operation completed successfully.</param>
/// <param name="messageLength">The length of the notification message shown to the user.</param>
public record AlertMessage(bool isWriteSuccessful, int messageLength);
