using Eureka.Models;
using Eureka.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Eureka.Services;

// Manages annotation persistence for a single local document using a 
// single annotations XML file, with one or more pending files for future updates.
// The pending file is created the first time the annotations are changed.
// All existing annotations are copied from the base file to the pending file,
// although XFDF and page notes will be replaced.
// An explicit save writes the pending file. It remains until the document is 
// synchronized with the server, at which time the annotations are uploaded and 
// the completed file replaces the base file. If more changes are made, the pending
// file is applied to the base file before using it as the base for the new pending file.
public class LocalAnnotations
{
    /// <summary>
    /// Template used when no source file exists or its root is not &lt;annotations&gt;, with every
    /// section, so that feedback kept offline before any annotation file exists is kept too.
    /// </summary>
    private const string EmptyXml = "<annotations version=\"1.0\"><user-notes/><user-bookmarks/><user-xfdf/><user-feedback/></annotations>";
    private const string Extension = "xml";
    private const string PendingExtension = "pending.xml";
    /// <summary>
    /// Length of a canonical "D" format GUID, 36 characters; annotation file names start with
    /// exactly that many characters.
    /// </summary>
    private static readonly int GuidLength = Guid.Empty.ToString().Length;
    /// <summary>
    /// Serializers are built once and shared, because constructing an XmlSerializer generates code
    /// for the type.
    /// </summary>
    private static readonly XmlSerializer _docNotesSerializer = new XmlSerializer(typeof(DocumentNotes));
    private static readonly XmlSerializer _docFeedbackSerializer = new XmlSerializer(typeof(DocumentFeedback));
    
    private readonly AnnotationLocks _locks;
    private readonly string _sourcePath;
    /// <summary>
    /// Loaded lazily by GetXmlDoc and then reused for every later read and save on this instance,
    /// so edits accumulate in memory until written to the pending file.
    /// </summary>
    private XmlDocument _doc;

    public Guid ContentId { get; }
    public string FilePath { get; }
    public string PendingFilePath { get; }

    public LocalAnnotations(Guid contentId, string directoryPath, AnnotationLocks locks, bool initFromPending = false)
    {
        ContentId = contentId;
        
        // With a null directory both paths stay null, and any file operation on this instance
        // would then fail.
        if (directoryPath != null)
        {
            FilePath = Path.Combine(directoryPath, $"{contentId}.{Extension}");
            PendingFilePath = Path.Combine(directoryPath, $"{contentId}.{PendingExtension}");
        }
        
        _locks = locks;
        // Chosen once at construction; a pending file created later does not change where this
        // instance reads from.
        _sourcePath = (initFromPending && File.Exists(PendingFilePath)) ? PendingFilePath : FilePath;
    }

    /// <summary>
    /// Accepts "{guid}.xml", "{guid}.pending.xml" (a document edited but never synced has only
    /// that) and any other name starting with a GUID. The instance reads the pending file when
    /// there is one. A scan of the folder meets a document once per file, so the caller keeps one
    /// instance per document.
    /// </summary>
    public static bool TryCreateForFile(string filePath, Func<Guid, AnnotationLocks> locks, out LocalAnnotations annotations)
    {
        annotations = null;
        var fileName = Path.GetFileName(filePath);
        if (fileName.Length < GuidLength)
            return false;

        // Names shorter than 36 characters are already rejected above, so Substring cannot go out
        // of range here.
        if (!Guid.TryParse(fileName.Substring(0, GuidLength), out var contentId))
            return false;
        
        annotations = new LocalAnnotations(contentId, Path.GetDirectoryName(filePath), locks(contentId), initFromPending: true);
        return true;
    }

    public bool AnnotationsExist()
    {
        return File.Exists(FilePath);
    }

    public bool PendingAnnotationsExist()
    {
        return File.Exists(PendingFilePath);
    }

    public async Task<string> GetAnnotationXfdf()
    {
        try
        {
            var doc = await GetXmlDoc();
            if (doc == null)
                return null;
            
            // first try our defined format
            var xfdfNode = doc.SelectSingleNode("/annotations/user-xfdf");
            // A source file whose root is <xfdf> is returned whole; GetXmlDoc would normally have
            // swapped such a root for the empty template already.
            if (xfdfNode == null && doc.DocumentElement.LocalName.Equals("xfdf", StringComparison.OrdinalIgnoreCase))
            {
                // Root is <xfdf>, so return the full document
                return doc.OuterXml;
            }
            // An <annotations> document with no <user-xfdf> element gives an empty string, while a
            // missing file or folder gives null.
            return xfdfNode?.InnerXml ?? string.Empty;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (XmlException ex)
        {
            AppLogger.Logger.Error(ex, "Annotations XML is corrupted.");
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Unexpected error reading annotations XML.");
            throw;
        }
    }

    public async Task<string> GetBookmarkJson()
    {
        try
        {
            var xmlDoc = await GetXmlDoc();
            // A null document makes this throw, which the catch turns into an empty string, the
            // same result as having no bookmarks.
            var node = xmlDoc.SelectSingleNode("/annotations/user-bookmarks");
            return node?.InnerText ?? "";
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to get bookmark JSON");
            return string.Empty;
        }
    }

    public async Task<string> GetPageNotesXfdf()
    {
        try
        {
            var doc = await GetXmlDoc();
            if (doc == null)
                return string.Empty;

            var notesNode = doc.SelectSingleNode("/annotations/user-notes");
            if (notesNode == null && doc.DocumentElement.LocalName.Equals("xfdf", StringComparison.OrdinalIgnoreCase))
                // Root is <xfdf>, so return the full document
                return doc.OuterXml;
            // If <user-notes> is absent and the root is not <xfdf>, this throws a
            // NullReferenceException, and the catch returns an empty string.
            return notesNode.InnerXml;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to get page notes XFDF");
            return string.Empty;
        }
    }

    public async Task<DocumentNotes> GetDocumentNotes()
    {
        try
        {
            var doc = await GetXmlDoc();
            if (doc == null)
                return new DocumentNotes();

            var notesNode = doc.SelectSingleNode("/annotations/user-notes/DocumentNotes");
            // A serializer result of the wrong type becomes null here, and the loop below then
            // throws into the catch.
            var docNotes = notesNode == null
                ? new DocumentNotes { PageNotes = new List<PageNote>() }
                : _docNotesSerializer.Deserialize(new XmlNodeReader(notesNode)) as DocumentNotes;
            
            // Ensure PageNote Ids are populated
            foreach (var note in docNotes.PageNotes)
                note.Id ??= Guid.NewGuid().ToString();

            return docNotes;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to get document notes");
            return new DocumentNotes();
        }
    }

    public async Task<DocumentFeedback> GetDocumentFeedback()
    {
        try
        {
            var doc = await GetXmlDoc();
            if (doc == null)
                return new DocumentFeedback();

            var feedbackNode = doc.SelectSingleNode("/annotations/user-feedback/DocumentFeedback");
            var docFeedback = feedbackNode == null
                ? new DocumentFeedback { PageFeedback = new List<PageNote>() }
                : _docFeedbackSerializer.Deserialize(new XmlNodeReader(feedbackNode)) as DocumentFeedback;

            // Ensure Ids are populated
            foreach (var item in docFeedback.PageFeedback)
                item.Id ??= Guid.NewGuid().ToString();

            return docFeedback;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to get document feedback");
            return new DocumentFeedback();
        }
    }

    public async Task<bool> HasNotesForPage(int pageNumber)
    {
        try
        {
            var document = await GetDocumentNotes();
            // GetDocumentNotes already catches its own errors, so this catch only covers a null
            // PageNotes list.
            return document.PageNotes.Exists(n => n.PageNumber == pageNumber);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, $"Failed to check notes for page {pageNumber}");
            return false;
        }
    }

    public async Task SaveXfdfAnnotations(XfdfExporter exporter)
    {
        AppLogger.Logger.Info("Saving XFDF annotations");
        try
        {
            // Save current state to pending file first
            var doc = await GetXmlDoc();
            await UpdateXfdf(exporter, doc);
            await SaveToPendingFile(doc, "xfdf");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to save XFDF annotations");
            throw;
        }
    }

    public async Task SavePageNotesAsync(List<PageNote> notes)
    {
        AppLogger.Logger.Info("Saving page notes");
        try
        {
            var doc = await GetXmlDoc();
            UpdatePageNotes(notes, doc);
            await SaveToPendingFile(doc, "page notes");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to save page notes");
            throw;
        }
    }

    public async Task AppendFeedbackAsync(PageNote feedback)
    {
        AppLogger.Logger.Info("Saving page feedback");
        try
        {
            // Feedback is read back from the same cached document before the append, so the
            // existing entries are kept and the new one is added at the end.
            var currentFeedback = await GetDocumentFeedback();
            currentFeedback.PageFeedback.Add(feedback);
            var doc = await GetXmlDoc();
            UpdatePageFeedback(currentFeedback.PageFeedback, doc);
            // Logs the whole annotations document at debug level, not only the feedback.
            AppLogger.Logger.Debug("feedback content: {0}", doc.OuterXml);
            await SaveToPendingFile(doc, "page feedback");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to save page feedback");
            throw;
        }
    }

    /// <summary>
    /// Clears the feedback that was submitted; feedback added since it was read stays.
    /// </summary>
    public async Task ClearFeedback(List<PageNote> submitted)
    {
        AppLogger.Logger.Info("Clearing page feedback");
        try
        {
            var doc = await GetXmlDoc();
            var kept = (await GetDocumentFeedback()).PageFeedback;
            foreach (var note in submitted)
                kept.Remove(kept.FirstOrDefault(k => k.PageNumber == note.PageNumber && k.Note == note.Note));
            UpdatePageFeedback(kept, doc);
            await SaveToPendingFile(doc, "page feedback");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to clear page feedback");
            throw;
        }
    }

    public async Task SavePdfBookmarks(BookmarkExporter exporter)
    {
        AppLogger.Logger.Info("Saving bookmarks");
        try
        {
            var doc = await GetXmlDoc();
            UpdateBookmarks(exporter, doc);
            await SaveToPendingFile(doc, "bookmarks");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to save bookmarks.");
            throw;
        }
    }

    /// <summary>
    /// Replaces the base file with the pending file and then deletes the pending file. Returns
    /// false when there is no pending file, and also on any error, which is logged.
    /// </summary>
    public async Task<bool> TryCompletePendingAnnotation()
    {
        try
        {
            // ensure only one thread accesses the file at a time and prevent modification of pending file
            if (!PendingAnnotationsExist())
                return false;

            // Lock order is pending then base file; taking these locks in the opposite order
            // elsewhere could deadlock.
            using (await _locks.PendingFileLock.LockAsync())
            {
                using (await _locks.FileLock.LockAsync())
                {
                    // The pending file is only deleted after both copy streams are disposed, so a
                    // failed copy leaves the pending file in place to be retried.
                    await using (var source = File.OpenRead(PendingFilePath))
                    {
                        await using (var dest = File.Create(FilePath))
                        {
                            await source.CopyToAsync(dest);
                            AppLogger.Logger.Info("Copied pending annotations to final file for document {0}", ContentId);
                        }
                    }
                }

                File.Delete(PendingFilePath);
            }

            AppLogger.Logger.Info("Copied pending annotations to final file for document {0}", ContentId);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to complete pending annotation for document {0}", ContentId);
            return false;
        }
    }

    /// <summary>
    /// Runs the action while holding the pending-file lock; the action must not call
    /// SaveToPendingFile, which would wait on the same lock.
    /// </summary>
    public async Task<T> WithPendingLock<T>(Func<Task<T>> asyncAction)
    {
        try
        {
            using (await _locks.PendingFileLock.LockAsync())
                return await asyncAction();
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Error during WithPendingLock for {0}", ContentId);
            throw;
        }
    }

    private async Task UpdateXfdf(XfdfExporter exporter, XmlDocument doc)
    {
        // Update the XFDF content in the annotations document
        try
        {
            var xfdfNode = doc.SelectSingleNode("/annotations/user-xfdf");
            using (var memStream = new MemoryStream())
            {
                await exporter.ExportXfdfAsync(memStream);
                memStream.Position = 0;
                using (var reader = new StreamReader(memStream))
                {
                    var content = await reader.ReadToEndAsync();
                    // Strips a leading XML declaration, because a declaration is not valid inside
                    // InnerXml. Only the first "?>" is searched.
                    if (content.StartsWith("<?"))
                        content = content[(content.IndexOf("?>", StringComparison.Ordinal) + 2)..];

                    // Without a <user-xfdf> element the exported XFDF is discarded silently, yet
                    // the document is still saved afterwards.
                    if (xfdfNode != null)
                        xfdfNode.InnerXml = content;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to update XFDF content for document {0}", ContentId);
            throw;
        }
    }

    // Extract page notes from XFDF content and save them into the annotations file
    public async Task SavePageNotesXfdfAsync(string xfdfContent)
    {
        AppLogger.Logger.Info("Saving XFDF page notes into annotations file");
        try
        {
            // Parse the XFDF content to extract page notes
            var xfdfDoc = new XmlDocument();
            xfdfDoc.LoadXml(xfdfContent);
            
            // Extract PageNotes from XFDF
            var notesNodes = xfdfDoc.SelectNodes("//PageNote");
            var pageNotes = new List<PageNote>();
            
            if (notesNodes != null)
            {
                foreach (XmlNode noteNode in notesNodes)
                {
                    var pageNote = new PageNote
                    {
                        Id = noteNode.Attributes["Id"]?.InnerText ?? Guid.NewGuid().ToString(),
                        PageNumber = int.TryParse(noteNode.Attributes["PageNumber"]?.InnerText, out var pageNum) ? pageNum : 0,
                        EditDate = DateTime.TryParse(noteNode.Attributes["EditDate"]?.InnerText, out var date) ? date : DateTime.UtcNow,
                        Note = noteNode.InnerText ?? string.Empty
                    };
                    pageNotes.Add(pageNote);
                }
            }

            // Save the extracted page notes
            var doc = await GetXmlDoc();
            UpdatePageNotes(pageNotes, doc);
            await SaveToPendingFile(doc, "page notes");
            AppLogger.Logger.Info("Page notes saved successfully");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Error saving page notes from XFDF");
            throw;
        }
    }

    private void UpdatePageNotes(List<PageNote> notes, XmlDocument doc)
    {
        var notesNode = doc.SelectSingleNode("/annotations/user-notes");
        using (var stringWriter = new StringWriter())
        {
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
                Encoding = System.Text.Encoding.UTF8
            };
            
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                _docNotesSerializer.Serialize(xmlWriter, new DocumentNotes { PageNotes = notes });
            
            // The notes are serialized even when there is no <user-notes> element, and are then
            // discarded.
            if (notesNode != null)
                notesNode.InnerXml = stringWriter.ToString();
        }
    }

    public async Task SavePageFeedbackAsync(int pageNumber, string feedback)
    {
        try
        {
            var doc = await GetXmlDoc();
            if (doc == null)
            {
                AppLogger.Logger.Warn("No XML document available to save feedback for page {0}", pageNumber);
                return;
            }

            // Feedback is keyed by page, so only the first entry for a page is updated; any
            // duplicates stay as they are.
            var notes = (await GetDocumentFeedback())?.PageFeedback ?? new List<PageNote>();
            var note = notes.FirstOrDefault(n => n.PageNumber == pageNumber);
            if (note != null)
            {
                note.Note = feedback;
                note.EditDate = DateTime.UtcNow;
            }
            else
            {
                notes.Add(new PageNote
                {
                    Id = Guid.NewGuid().ToString(),
                    PageNumber = pageNumber,
                    EditDate = DateTime.UtcNow,
                    Note = feedback
                });
            }
            UpdatePageFeedback(notes, doc);
            await SaveToPendingFile(doc, "merged user feedback");
        }
        catch (Exception ex)
        {
            // Rethrown like the other save methods, so a caller can tell the save failed.
            AppLogger.Logger.Error(ex, "Failed to save feedback for page {0}", pageNumber);
            throw;
        }
    }

    private void UpdatePageFeedback(List<PageNote> notes, XmlDocument doc)
    {
        // <user-feedback> exists only when GetXmlDoc loaded it from a file, or added it after
        // loading one.
        var feedbackNode = doc.SelectSingleNode("/annotations/user-feedback");
        using (var stringWriter = new StringWriter())
        {
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
                Encoding = System.Text.Encoding.UTF8
            };

            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                _docFeedbackSerializer.Serialize(xmlWriter, new DocumentFeedback { PageFeedback = notes });

            if (feedbackNode != null)
                feedbackNode.InnerXml = stringWriter.ToString();
        }
    }

    private void UpdateBookmarks(BookmarkExporter exporter, XmlDocument doc)
    {
        // Export PDFTron bookmarks into the annotations document
        var bookmarksNode = doc.SelectSingleNode("/annotations/user-bookmarks");
        var bookmarkJson = exporter.ExportBookmarkJson();

        // RemoveAll also removes the element's attributes, not only its children.
        if (bookmarksNode is { HasChildNodes: true })
            bookmarksNode.RemoveAll();

        if (!string.IsNullOrWhiteSpace(bookmarkJson) && bookmarksNode != null)
            bookmarksNode.AppendChild(_doc.CreateCDataSection(bookmarkJson));
    }

    /// <summary>
    /// File.Create truncates the file, so each save rewrites the whole pending file with the
    /// complete document.
    /// </summary>
    private async Task SaveToPendingFile(XmlDocument doc, string context)
    {
        try
        {
            using (await _locks.PendingFileLock.LockAsync())
            await using (Stream pendingFile = File.Create(PendingFilePath))
                doc.Save(pendingFile);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to save {0} to pending file for document {1}", context, ContentId);
            throw;
        }
    }
    
    // Get or create the working XmlDocument for annotations (document-level only)
    private async Task<XmlDocument> GetXmlDoc()
    {
        // Once cached, later changes to the files on disk are never seen by this instance.
        if (_doc != null)
            return _doc;

        // Loaded into a local document and cached only once whole, under the lock, so a
        // concurrent caller waits for it and then takes the cached one.
        var doc = new XmlDocument();
            
        // ensure no process modifies the pending file while reading from the base file
        using (await (_sourcePath == PendingFilePath ? _locks.PendingFileLock : _locks.FileLock).LockAsync())
        {
            if (_doc != null)
                return _doc;

            if (!File.Exists(_sourcePath))
            {
                // A missing file is treated as no annotations yet; nothing is written to disk
                // until something is saved.
                doc.LoadXml(EmptyXml);
                return _doc = doc;
            }

            try
            {
                // Load existing file and ensure required structure exists
                doc.Load(_sourcePath);

                if (doc.DocumentElement?.LocalName != "annotations")
                {
                    AppLogger.Logger.Warn("Unexpected root element {0} of {1}. Loading empty annotations.", doc.DocumentElement?.LocalName, Path.GetFileName(_sourcePath));
                    // A foreign root such as <xfdf> is replaced by the empty template, so its
                    // content is no longer reachable through this instance.
                    doc.LoadXml(EmptyXml);
                }
            
                // Older files may lack these sections. Adding them here lets the update methods
                // that need them always find an element.
                if (doc.SelectSingleNode("/annotations/user-bookmarks") == null)
                    doc.DocumentElement?.AppendChild(doc.CreateElement("user-bookmarks"));
                            
                if (doc.SelectSingleNode("/annotations/user-feedback") == null)
                    doc.DocumentElement?.AppendChild(doc.CreateElement("user-feedback"));
            }
            catch (Exception ex)
            {
                // If loading fails, nothing is cached and the error is rethrown, so a later call
                // loads the file again rather than saving an empty document over it.
                AppLogger.Logger.Error(ex, "Failed to load annotations XML file {0}", Path.GetFileName(_sourcePath));
                throw;
            }

            return _doc = doc;
        }
    }
}
