namespace MelviTec.Models;

/// <summary>
/// Represents vCard contact information format
/// </summary>
public class VCard
{
    /// <summary>
    /// The contact's full name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Company or organization name
    /// </summary>
    public string Company { get; set; }

    /// <summary>
    /// Phone number
    /// </summary>
    public string Phone { get; set; }

    /// <summary>
    /// Email address
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Website URL
    /// </summary>
    public string Website { get; set; }
}
