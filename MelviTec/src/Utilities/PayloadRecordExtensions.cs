using System.Diagnostics.CodeAnalysis;
using MelviTec.Models;

namespace MelviTec.Utilities;

public static class PayloadRecordExtensions
{
    /// <summary>True for no record, or one never saved (ID 0).</summary>
    public static bool IsNullOrNew([NotNullWhen(false)] this PayloadRecord? record) => record is null || record.ID == 0;
}
