/*
 * Renders document notes into an in-memory PDF. BuildNotesPdf opens a PDF context that writes into
 * a mutable data buffer. It then queues a title, plus a header and a body paragraph for each page
 * note, and passes them to DrawParagraphsAsPdf. That method draws one line at a time down the page
 * and starts a new page when a line would cross the bottom margin.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eureka.Models;
using Foundation;
using UIKit;
using CoreGraphics;
using AppKit;

namespace Eureka.Platforms.MacCatalyst;

public static class PdfNotesBuilder
{
    /// <summary>
    /// Page size is in points, giving a US Letter page of 8.5 by 11 inches at 72 points per inch.
    /// </summary>
    const float PAGE_WIDTH = 612;
    const float PAGE_HEIGHT = 792;
    const float MARGIN = 36;
    const float LINE_SPACING = 4;

    /// <summary>
    /// Returns an NSData containing the generated PDF.
    /// </summary>
    public static NSData BuildNotesPdf(DocumentNotes docNotes)
    {
        var outputData = new NSMutableData();
        // Drawing goes into outputData, and the PDF is complete only after EndPDFContext, which
        // the finally block always calls, even if drawing throws.
        UIGraphics.BeginPDFContext(outputData, new CGRect(0, 0, PAGE_WIDTH, PAGE_HEIGHT), null);
        try
        {
            // Build up text content
            var paragraphs = new List<(NSString, UIFont, bool)>();
            paragraphs.Add((new NSString("CS R Formula Sheet"), UIFont.BoldSystemFontOfSize(14f), true));
            foreach (PageNote pageNote in docNotes.PageNotes)
            {
                // Page headers are underlined and note bodies are not; a null note becomes an
                // empty body.
                string pageHeader = $"Page {pageNote.PageNumber}";
                paragraphs.Add((new NSString(pageHeader), UIFont.SystemFontOfSize(12f), true));
                paragraphs.Add((new NSString(pageNote.Note ?? ""), UIFont.SystemFontOfSize(12f), false));
            }
            DrawParagraphsAsPdf(paragraphs);
        }
        finally
        {
            UIGraphics.EndPDFContext();
        }
        return outputData;
    }

    static void DrawParagraphsAsPdf(List<(NSString text, UIFont font, bool underline)> paragraphs)
    {
        NFloat y = MARGIN;
        // The usable width is 612 - 72 = 540 points, and maxHeight is 792 - 72 = 720 points.
        NFloat contentWidth = PAGE_WIDTH - 2 * MARGIN;
        NFloat maxHeight = PAGE_HEIGHT - 2 * MARGIN;
        var pageRect = new CGRect(0, 0, PAGE_WIDTH, PAGE_HEIGHT);
        // The first page must be opened before any drawing happens.
        UIGraphics.BeginPDFPage();

        foreach (var (text, font, underline) in paragraphs)
        {
            // Split notes with multiple lines on '\n'
            var lines = text.ToString().Split('\n');
            foreach (var line in lines)
            {
                // Blank lines only move y down by the font's line height plus spacing, and they do
                // not trigger a page break.
                if (string.IsNullOrWhiteSpace(line))
                {
                    y += font.LineHeight + LINE_SPACING;
                    continue;
                }

                // Use NSAttributedString for better underline & font support
                var attr = BuildAttributedString(line, font, underline);
                CGSize textSize = attr.GetSize();
                // A line breaks to a new page when its bottom would pass 756, the bottom margin;
                // for example, y = 740 with height 20 gives 760, which starts a new page at y =
                // 36.
                if (y + textSize.Height > maxHeight + MARGIN)
                {
                    // Page overflow, break to next page
                    UIGraphics.BeginPDFPage();
                    y = MARGIN;
                }
                var drawRect = new CGRect(MARGIN, y, contentWidth, textSize.Height);
                attr.DrawString(drawRect);
                // Each drawn line moves y down by its measured height plus 4 points.
                y += textSize.Height + LINE_SPACING;
            }
        }
    }

    /// <summary>
    /// Build an NSAttributedString for macOS/iOS with Font & Underline
    /// </summary>
    static NSAttributedString BuildAttributedString(string line, UIFont font, bool underline)
    {
        var attributes = new UIStringAttributes
        {
            Font = font,
            ForegroundColor = UIColor.Black
        };
        // Only entries flagged as headers or the title get a single underline, and all text is
        // drawn in black.
        if (underline)
            attributes.UnderlineStyle = NSUnderlineStyle.Single;
        return new NSAttributedString(line, attributes);
    }
}
