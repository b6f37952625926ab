/*
 * Writes an NDEF message to an NTAG or Ultralight tag placed on a chosen reader and reports
 * progress through a callback. EstablishCardContext must run first. Write then stores the message,
 * the callback and a PiccReader, and starts reader monitoring. When the monitored reader reports a
 * card, the callback receives Present. The card is then connected, typed from its product and
 * storage bytes, checked against user memory, and written in four-byte pages from page 4, after
 * page 3 gets the capability bytes. StartWrite ends with Stop, so one Write call serves one card.
 */
using MelviTec.Core.Card;
using MelviTec.Core.Pcsc;
using PCSC;

namespace MelviTec.Core.Services;

public class CardService : ICardService
{
    private readonly IPcscMonitorReaderEvents _monitorReaderEvents = new PcscMonitorReaderEvents();

    private ISCardContext _context = null!;
    private PiccReader _piccReader = null!;

    private Func<PiccResult, Task>? _piccResultChanged;

    /// <summary>
    /// A non-null message sends a detected card to StartWrite; null would route it to StartRead,
    /// which does nothing.
    /// </summary>
    private byte[]? _ndefMessage;

    public void EstablishCardContext()
    {
        _context = ContextFactory.Instance.Establish(SCardScope.System);
    }

    public async Task Write(string readerName, byte[] ndefMessage, Func<PiccResult, Task> piccResultChanged)
    {
        try
        {
            _piccResultChanged = piccResultChanged;

            _ndefMessage = ndefMessage;

            _piccReader = new PiccReader
            {
                Context = _context,
                Name = readerName
            };

            // Only this reader is monitored, and OnReaderStateChanged checks the name again.
            _monitorReaderEvents.Start([readerName], OnReaderStateChanged);
        }
        catch (Exception)
        {
            // If setup fails, monitoring stops and the caller receives Error instead of an
            // exception.
            Stop();
            await _piccResultChanged.Invoke(new Error());
        }
    }

    public void Stop()
    {
        _monitorReaderEvents?.Stop();
        _piccReader?.Disconnect();
    }

    private async Task OnReaderStateChanged(string reader, bool isCardPresent)
    {
        if (reader == _piccReader.Name)
        {
            await OnPiccReaderStateChanged(isCardPresent);
        }
    }

    private async Task OnPiccReaderStateChanged(bool isCardPresent)
    {
        // Removal events are ignored; only an arriving card starts work.
        if (isCardPresent)
        {
            await _piccResultChanged!.Invoke(new Present());

            if (_ndefMessage is not null)
            {
                await StartWrite();
            }
            else
            {
                await StartRead();
            }
        }
    }

    private async Task StartWrite()
    {
        try
        {
            _piccReader.Connect();

            // WriteCardAsync is synchronous and returns completed tasks, so Task.Run moves the
            // card I/O onto a pool thread.
            var result = await Task.Run(async () => await WriteCardAsync());

            await _piccResultChanged!.Invoke(result);
        }
        catch (Exception)
        {
            await _piccResultChanged!.Invoke(new Error());
        }
        finally
        {
            // Runs on success and failure alike; another card is not handled until Write is called
            // again.
            Stop();
        }
    }

    private async Task StartRead()
    {
    }

    private Task<PiccResult> WriteCardAsync()
    {
        try
        {
            var (productType, storage) = _piccReader.GetProductTypeAndStorage();

            var cardType = GetCardType(productType, storage);

            var userMemorySize = GetUserMemorySize(cardType);

            // Example: a 200-byte message on an NTAG213 (144 bytes) returns
            // NotEnoughUserMemory(144) before anything is written.
            if (_ndefMessage!.Length > userMemorySize)
            {
                return Task.FromResult<PiccResult>(new NotEnoughUserMemory(userMemorySize));
            }

            // Each CardType that GetCardType can return has a branch here.
            switch (cardType)
            {
                case CardType.Ntag213:
                case CardType.Ntag215:
                case CardType.Ntag216:
                    WriteDataToNtag(userMemorySize, _ndefMessage);
                    break;

                case CardType.Ultralight64:
                case CardType.UltralightC:
                case CardType.UltralightEv111:
                case CardType.UltralightEv121:
                case CardType.UltralightAes:
                    WriteDataToUltralight(userMemorySize, _ndefMessage);
                    break;
            }

            return Task.FromResult<PiccResult>(new Success());
        }
        catch (CardNotSupportedException)
        {
            // Raised by GetCardType or GetUserMemorySize for unlisted bytes or types.
            return Task.FromResult<PiccResult>(new NfcTagNotSupported());
        }
        catch (WriteOperationInterruptedException)
        {
            // Raised by the page loops when a data page fails; a failed page 3 write does not lead
            // here.
            return Task.FromResult<PiccResult>(new WriteOperationInterrupted());
        }
        catch (Exception)
        {
            return Task.FromResult<PiccResult>(new Error());
        }
    }

    /// <summary>
    /// Any product type and storage pair not listed throws CardNotSupportedException. Example: 0x04
    /// with 0x11 gives Ntag215.
    /// </summary>
    private CardType GetCardType(byte productType, byte storage)
    {
        CardType cardType;

        switch (productType)
        {
            case 0x03: //Ultralight
                switch (storage)
                {
                    case 0x01:
                        cardType = CardType.Ultralight64;
                        break;
                    case 0x02:
                        cardType = CardType.UltralightC;
                        break;
                    case 0x0B:
                        cardType = CardType.UltralightEv111;
                        break;
                    case 0x0E:
                        cardType = CardType.UltralightEv121;
                        break;
                    case 0x0F:
                        cardType = CardType.UltralightAes;
                        break;
                    default:
                        throw new CardNotSupportedException();
                }
                break;

            case 0x04: //Ntag
                switch (storage)
                {
                    case 0x0F:
                        cardType = CardType.Ntag213;
                        break;
                    case 0x11:
                        cardType = CardType.Ntag215;
                        break;
                    case 0x13:
                        cardType = CardType.Ntag216;
                        break;
                    default:
                        throw new CardNotSupportedException();
                }
                break;

            default:
                throw new CardNotSupportedException();
        }

        return cardType;
    }

    /// <summary>
    /// Writable user bytes per type, used both for the length check and for the third byte of page
    /// 3.
    /// </summary>
    private int GetUserMemorySize(CardType cardType)
    {
        int quantity;

        switch (cardType)
        {
            case CardType.Ntag213:
                quantity = 144;
                break;

            case CardType.Ntag215:
                quantity = 504;
                break;

            case CardType.Ntag216:
                quantity = 888;
                break;

            case CardType.Ultralight64:
                quantity = 48;
                break;

            case CardType.UltralightC:
                quantity = 144;
                break;

            case CardType.UltralightEv111:
                quantity = 48;
                break;

            case CardType.UltralightEv121:
                quantity = 128;
                break;

            case CardType.UltralightAes:
                quantity = 144;
                break;

            default:
                throw new CardNotSupportedException();
        }

        return quantity;
    }

    private void WriteDataToNtag(int userMemorySize, byte[] data)
    {
        var ntag = new Ntag(_piccReader);

        try
        {
            // Integer division: 144 gives 18, 504 gives 63 and 888 gives 111.
            var dynamicLockByte = (byte)(userMemorySize / 8);

            // A failure on page 3 is swallowed, and the data pages are still written.
            ntag.Write(0x03, [0xE1, 0x10, dynamicLockByte, 0x00]);
        }
        catch (Exception)
        {
            // ignore if data block write failed
        }

        try
        {
            int block = 0x04;

            for (int i = 0; i < data.Length; i += 4)
            {
                // Example: a 10-byte message fills pages 4, 5 and 6, and the last page holds bytes
                // 8 and 9 followed by two zeros from Array.Resize.
                byte[] segment = data.Skip(i).Take(4).ToArray();

                if (segment.Length < 4)
                {
                    Array.Resize(ref segment, 4);
                }

                // The size check keeps the highest page at 4 + 888/4 - 1 = 225, so the byte cast
                // does not wrap.
                ntag.Write((byte)(block & 0xFF), segment);

                block++;
            }
        }
        catch (Exception)
        {
            // Pages written before the failure stay on the card.
            throw new WriteOperationInterruptedException();
        }
    }

    private void WriteDataToUltralight(int userMemorySize, byte[] data)
    {
        // Same page layout and error handling as WriteDataToNtag, through Ultralight instead of
        // Ntag.
        var ultralight = new Ultralight(_piccReader);

        try
        {
            // 48 bytes gives 6, 128 gives 16 and 144 gives 18.
            var dynamicLockByte = (byte)(userMemorySize / 8);

            ultralight.Write(0x03, [0xE1, 0x10, dynamicLockByte, 0x00]);
        }
        catch (Exception)
        {
            // ignore if data block write failed
        }

        try
        {
            int block = 0x04;

            for (int i = 0; i < data.Length; i += 4)
            {
                byte[] segment = data.Skip(i).Take(4).ToArray();

                if (segment.Length < 4)
                {
                    Array.Resize(ref segment, 4);
                }

                ultralight.Write((byte)(block & 0xFF), segment);

                block++;
            }
        }
        catch (Exception)
        {
            throw new WriteOperationInterruptedException();
        }
    }
}
