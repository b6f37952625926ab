/*
 * Lists the NTAG and Ultralight tag variants the code distinguishes.
 */
namespace MelviTec.Core.Card;

internal enum CardType
{
    Ntag213,
    Ntag215,
    Ntag216,
    Ultralight64,
    UltralightC,
    UltralightEv111,
    UltralightEv121,
    UltralightAes
}
