/*
 * Models annotations for a list display. Each item maps its type to a Font Awesome glyph and trims
 * its name to a one-line preview. AnnotationGroup gathers items under a header such as "Page 3".
 * Items also carry a selection action and a native annotation object for the caller to use.
 */
using System.Collections.ObjectModel;
using Eureka.Services;

namespace Eureka.Models;

public enum AnnotationType
{
    PageNote,
    StickyNote,
    Underline,
    Highlight,
    Strikethrough
}
public class AnnotationItem
{
    public string? Id { get; set; }
    public AnnotationType AnnotationType { get; set; }
    public int PageNumber { get; set; }
    public string? Name { get; set; }
    public string? ModifiedDate { get; set; }
    public Action? SelectionAction { get; set; }
    public object? NativeAnnotation { get; set; }

    public string? Glyph
    {
        get
        {
            // Each value maps to a Font Awesome glyph.
            switch (AnnotationType)
            {
                case AnnotationType.PageNote:
                    return FontAwesomeIcons.StickyNote;
                case AnnotationType.StickyNote:
                    return FontAwesomeIcons.CommentAlt;
                case AnnotationType.Underline:
                    return FontAwesomeIcons.Underline;
                case AnnotationType.Highlight:
                    return FontAwesomeIcons.Highlighter;
                case AnnotationType.Strikethrough:
                    return FontAwesomeIcons.Strikethrough;
            };
            // Any value outside the five cases yields an empty glyph.
            return "";
        }
    }

    public string? Text
    {
        get
        {
            string text = "";
            if (Name != null)
            {
                // Names of 100 or more characters keep only their first 100, so a 250-character
                // name shows characters 0 to 99.
                text = Name.Length < 100 ? Name : Name[..100];
                // Newlines become two spaces after the cut, so the preview stays on one line.
                text = text.Replace("\n", "  ");
            }

            return text;
        }
    }
}

public class AnnotationGroup : ObservableCollection<AnnotationItem>
{
    public AnnotationGroup(int pageNumber, IEnumerable<AnnotationItem> items) : base(items)
    {
        PageNumber = pageNumber;
        Header = $"Page {pageNumber}";
    }

    public int PageNumber { get; private set; }
    public string Header { get; private set; }
}
