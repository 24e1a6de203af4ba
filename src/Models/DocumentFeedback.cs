/*
 * Carries a document's per-page feedback as a list of page notes.
 */
namespace Eureka.Models;

public class DocumentFeedback
{
    public List<PageNote> PageFeedback { get; set; }
}
