/*
 * Signals that PiccReader could not read a card's product type and storage.
 */
using MelviTec.Core.Pcsc;
using PCSC.Iso7816;

namespace MelviTec.Core.Card
{
    internal class CardNotSupportedException : Exception
    {
        public CardNotSupportedException() : base()
        {
        }
    }
}
