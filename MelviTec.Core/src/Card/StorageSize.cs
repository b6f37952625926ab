/*
 * Names storage size variants, one for each of three NTAG models.
 */
namespace MelviTec.Core.Card;

internal enum StorageSize
{
    Ntag213,
    Ntag215,
    Ntag216,
}
