/*
 * Carries the five header bytes of a command; PcscReader uses P3 as Le in Case 2.
 */
namespace MelviTec.Core.Pcsc;

public record struct CommandHeader(byte Cla, byte Ins, byte P1, byte P2, byte P3);
