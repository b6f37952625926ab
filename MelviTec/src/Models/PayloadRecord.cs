namespace MelviTec.Models;
/// <summary>
/// Represents a single NDEF payload record with type, icon, and data
/// </summary>
public class PayloadRecord
{
    /// <summary>
    /// Unique identifier for the record
    /// </summary>
    public int ID { get; set; }

    /// <summary>
    /// Type of NDEF record (URI, Text, Contact, etc.)
    /// </summary>
    public required string Type { get; set; }

    /// <summary>
    /// Icon name or path for visual representation
    /// </summary>
    public required string Icon { get; set; }

    /// <summary>
    /// The actual payload data
    /// </summary>
    public required string Payload { get; set; }

    /// <summary>
    /// Payload is declared required but can still be null at runtime. In that case an empty string
    /// is returned.
    /// </summary>
    public override string ToString()
    {
        return Payload ?? "";
    }
}
