/*
 * Holds Font Awesome glyphs as named string constants for icon labels. Each string is one
 * character that shows as the named icon only when drawn in a Font Awesome font.
 */
namespace Eureka.Services;

public static class FontAwesomeIcons
{
    public const string Cog = "\uf013";
    public const string EllipsisH = "\uf141";
    public const string ArrowCircleDown = "\uf0ab";
    public const string ArrowAltCircleDown = "\uf358";
    public const string CheckCircle = "\uf058";
    public const string QuestionCircle = "\uf059";
    public const string AngleLeft = "\uf104";
    public const string AngleRight = "\uf105";
    public const string Strikethrough = "\uf0cc";
    public const string Underline = "\uf0cd";
    public const string Highlighter = "\uf591";
    /// <summary>
    /// AnnotationItem shows this glyph for sticky notes, while StickyNote below is used for page
    /// notes.
    /// </summary>
    public const string CommentAlt = "\uf27a";
    /// <summary>
    /// Written with an uppercase hex escape, unlike the rest; C# escapes ignore case, so this is
    /// still one character.
    /// </summary>
    public const string StickyNote = "\uF249";
    public const string CommentDots = "\uf4ad";
    public const string Spinner = "\uf110";
    public const string CircleNotch = "\uf1ce";
    public const string Download = "\uf019";
    public const string Play = "\uf04b";
    public const string Trash = "\uf1f8";
    public const string Times = "\uf00d";
    public const string Stop = "\uf04d";
    public const string Pause = "\uf04c";
    public const string AngleDown = "\uf107";
    public const string AngleUp = "\uf106";
    public const string ChevronDown = "\uf078";
    public const string ChevronRight = "\uf054";
    public const string Filter = "\uf0b0";
    public const string Film = "\uf008";
    public const string CalendarAlt = "\uf073";
    public const string Clock = "\uf017";
    public const string HardDrive = "\uf0a0";
    public const string InfoCircle = "\uf05a";
    public const string Search = "\uf002";
}
