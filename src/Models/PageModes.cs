namespace Eureka.Models;

/// <summary>
/// Numbering starts at 1 to match the PDFTron presentation mode values, so e_single_page is 1 and
/// the last member is 6.
/// </summary>
public enum PagePresentationMode
{
    e_single_page = 1,      // 1    Displays the document pages in a single-page layout.
    e_single_continuous,    // 2    Displays the document pages in a continuous layout, in a vertical arrangement.
    e_facing,               // 3    Displays the document pages in facing layout, two at a time, side by side.
    e_facing_continuous,    // 4    Displays the document pages in continuous facing layout, in a vertical arrangement, two pages side by side on each row.
    e_facing_cover,         // 5    Displays the document pages in facing layout with the cover image in the first page.
    e_facing_continuous_cover // 6  Displays the document pages in the continuous facing layout, two at a time. The layout treats the first page as a cover page, so it is displayed by itself on the first row.
}

/// <summary>
/// Starts at 0 and follows the PDFTron view mode numbering.
/// </summary>
public enum PageViewMode
{
    e_fit_page,             // 0    Fits the whole document page into the visible area of the window.
    e_fit_width,            // 1    Fits the entire width of the document page within the visible area of the window.
    e_fit_height,           // 2    Fits the entire height of the document page within the visible area of the window.
    e_zoom                  // 3    Displays the document in the zoom dictated by the zoom level.
}
