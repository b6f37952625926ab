namespace MelviTec.Models;

/// <summary>
/// Represents a Smart Poster consisting of a URI and its associated title
/// </summary>
public class SmartPosterUri
{
    /// <summary>
    /// The URI (web link) for the smart poster
    /// </summary>
    public string Uri { get; set; }

    /// <summary>
    /// The title or description for the link
    /// </summary>
    public string Title { get; set; }
}
