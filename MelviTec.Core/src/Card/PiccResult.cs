/*
 * Record types naming outcomes of card operations, told apart by type.
 */
namespace MelviTec.Core.Card
{
    public abstract record PiccResult;

    public sealed record Present : PiccResult;

    public sealed record Success : PiccResult;
    public sealed record NfcTagNotSupported : PiccResult;
}
