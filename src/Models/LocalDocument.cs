namespace Eureka.Models;

/// <summary>
/// Pairing of a downloaded document and the corresponding local file path.
/// </summary>
public class LocalDocument
{
    /// <summary>
    /// Links a document to its downloaded file.
    /// </summary>
    public LocalDocument(DrmDocument document, string filePath)
    {
        Document = document;
        FilePath = filePath;
    }

    public DrmDocument Document { get; private set; }
    public string FilePath { get; private set; }
}
