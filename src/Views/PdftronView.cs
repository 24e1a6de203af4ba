/*
 * Exposes a PDF document's title, identifiers, source, annotation XFDF, bookmark JSON and loadable
 * flag as bindable properties, and relays requests between the PDF viewer and the page hosting it.
 * Edit notifications come in through OnDocumentEdited and are merged into one pending argument.
 * That argument is raised either at once or later by FlushDocumentEdited, depending on
 * BufferDocumentEdited. Dialog requests raise an event with empty args, and a subscriber may set
 * AsyncHandler on them; the request is then awaited through that handler, or yields null or
 * nothing when none was set. Error messages are shown through the current Shell's alert.
 */
using Eureka.Models;
using Eureka.Services;
using Eureka.ViewModels;

namespace Eureka.Views
{
    public class PdftronView : View
    {
        /// <summary>
        /// Each of these properties is stored through the BindableProperty system, so it can be
        /// bound from XAML or a view model; the matching CLR properties below only wrap GetValue
        /// and SetValue.
        /// </summary>
        public static readonly BindableProperty PdfTitleProperty = BindableProperty.Create(nameof(PdfTitle), typeof(string), typeof(PdftronView), default(string));
        public static readonly BindableProperty PdfContentIdProperty = BindableProperty.Create(nameof(PdfContentId), typeof(Guid), typeof(PdftronView), null);
        public static readonly BindableProperty PdfKeyProperty = BindableProperty.Create(nameof(PdfKey), typeof(Guid), typeof(PdftronView), null);
        
        public static readonly BindableProperty PdfUriProperty = BindableProperty.Create(nameof(PdfUri), typeof(Uri), typeof(PdftronView), default(Uri));
        public static readonly BindableProperty PdfAnnotationsXfdfProperty = BindableProperty.Create(nameof(PdfAnnotationsXfdf), typeof(string), typeof(PdftronView), default(string));
        public static readonly BindableProperty PdfBookmarksJsonProperty = BindableProperty.Create(nameof(PdfBookmarksJson), typeof(string), typeof(PdftronView), default(string));
        public static readonly BindableProperty IsPdfLoadableProperty = BindableProperty.Create(nameof(IsPdfLoadable), typeof(bool), typeof(PdftronView), default(bool));

        public string PdfTitle
        {
            get => (string)GetValue(PdfTitleProperty);
            set => SetValue(PdfTitleProperty, value);
        }

        public Uri PdfUri
        {
            get => (Uri)GetValue(PdfUriProperty);
            set => SetValue(PdfUriProperty, value);
        }

        public string PdfAnnotationsXfdf
        {
            get => (string)GetValue(PdfAnnotationsXfdfProperty);
            set => SetValue(PdfAnnotationsXfdfProperty, value);
        }

        public string PdfBookmarksJson
        {
            get => (string)GetValue(PdfBookmarksJsonProperty);
            set => SetValue(PdfBookmarksJsonProperty, value);
        }

        public Guid PdfKey
        {
            get => (Guid)GetValue(PdfKeyProperty);
            set => SetValue(PdfKeyProperty, value);
        }

        public Guid PdfContentId
        {
            get => (Guid)GetValue(PdfContentIdProperty);
            set => SetValue(PdfContentIdProperty, value);
        }

        public bool IsPdfLoadable
        {
            get => (bool)GetValue(IsPdfLoadableProperty);
            set => SetValue(IsPdfLoadableProperty, value);
        }

        /// <summary>
        /// When true, OnDocumentEdited only merges edits into the pending argument, and
        /// DocumentEdited fires only when FlushDocumentEdited is called.
        /// </summary>
        private bool _bufferDocumentEdited;
        public bool BufferDocumentEdited
        {
            get => _bufferDocumentEdited;
            set
            {
                _bufferDocumentEdited = value;
            }
        }
        /// <summary>
        /// Holds the merged edit recorded since the last flush, or null when nothing is pending.
        /// </summary>
        private DocumentEditedEventArgs? _documentEditedEventArg = null;
        public event EventHandler<DocumentEditedEventArgs> DocumentEdited;
        public event EventHandler<PageNotesEditingEventArgs>? PageNotesEditing;
        public event EventHandler<SubmitPageFeedbackEventArgs>? SubmitPageFeedback;
        public event EventHandler<ViewingAnnotationListEventArgs>? ViewingAnnotationList;
        public event EventHandler<DocumentPrintingEventArgs>? DocumentPrinting;
        public event EventHandler<CurrentPageChangedEventArgs>? CurrentPageChanged;
        public event EventHandler<SelectingPrintSettingsEventArgs>? SelectingPrintSettings;
        public event EventHandler<SelectingPrintTypeEventArgs>? SelectingPrintType;

        /// <summary>
        /// Raises DocumentEdited once with the merged argument, so edits gathered while buffering
        /// are reported as a single event; when nothing is pending it does nothing.
        /// </summary>
        public void FlushDocumentEdited()
        {
            // The pending value is cleared once raised, so a later edit starts a new merge.
            if (_documentEditedEventArg != null)
            {
                DocumentEdited?.Invoke(this, _documentEditedEventArg);
                _documentEditedEventArg = null;
            }
        }

        /// <summary>
        /// Records an edit by merging it into the pending argument; null input is ignored and
        /// raises nothing.
        /// </summary>
        public void OnDocumentEdited(DocumentEditedEventArgs documentEditEventArg)
        {
            if (documentEditEventArg == null)
                return;

            if (_documentEditedEventArg == null)
            {
                _documentEditedEventArg = documentEditEventArg;
            }
            else
            {
                // The merged argument keeps the earlier exporter factories unless the new edit is
                // of the matching kind, in which case the newer factory replaces the old one. Each
                // exporter therefore reflects the latest change of its own kind.
                Func<XfdfExporter> createXfdfExporter = _documentEditedEventArg.CreateXfdfExporter;
                if (documentEditEventArg.EditType == DocumentEditType.AnnotationsChanged)
                    createXfdfExporter = documentEditEventArg.CreateXfdfExporter;

                Func<BookmarkExporter> createBookmarkExporter = _documentEditedEventArg.CreateBookmarkExporter;
                if (documentEditEventArg.EditType == DocumentEditType.BookmarksChanged)
                    createBookmarkExporter = documentEditEventArg.CreateBookmarkExporter;

                // Edit types are OR-ed as flags: a pending AnnotationsChanged plus an incoming
                // BookmarksChanged gives both set, with the XFDF factory from the pending edit and
                // the bookmark factory from the incoming one. The content ID comes from the view's
                // current PdfContentId.
                _documentEditedEventArg = new DocumentEditedEventArgs(
                    PdfContentId,
                    _documentEditedEventArg.EditType | documentEditEventArg.EditType,
                    createXfdfExporter,
                    createBookmarkExporter
                );
            }

            // Without buffering, the incoming argument rather than the merged one is raised at
            // once, while the merged value keeps accumulating until FlushDocumentEdited clears it.
            if (!BufferDocumentEdited)
                DocumentEdited?.Invoke(this, documentEditEventArg);
        }

        public void OnDocumentPrinting(DocumentPrintingEventArgs args)
        {
            DocumentPrinting?.Invoke(this, args);
        }

        public void OnCurrentPageChanged(CurrentPageChangedEventArgs args)
        {
            CurrentPageChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raises PageNotesEditing to obtain a handler, awaits its page-notes editor, then passes
        /// each returned change to changeWriter in order; with no handler or no writer the changes
        /// are not forwarded.
        /// </summary>
        public async Task EditPageNotesAsync(Guid contentId, int pageNumber, IAnnotationChangeWriter? changeWriter = null)
        {
            var args = new PageNotesEditingEventArgs();
            PageNotesEditing?.Invoke(this, args);

            if (args.AsyncHandler != null)
            {
                var changes = await args.AsyncHandler.EditPageNotesAsync(contentId, pageNumber, false);
                if (changeWriter != null)
                {
                    foreach (var change in changes)
                    {
                        changeWriter.OnAnnotationChanged(change);
                    }
                }
            }
        }
        
        /// <summary>
        /// Does nothing beyond raising the event when no subscriber supplies a handler.
        /// </summary>
        public async Task SubmitPageFeedbackAsync(Guid contentId, int pageNumber)
        {
            var args = new SubmitPageFeedbackEventArgs();
            SubmitPageFeedback?.Invoke(this, args);

            if (args.AsyncHandler != null)
                await args.AsyncHandler.SubmitPageFeedbackAsync(contentId, pageNumber);
        }
        
        /// <summary>
        /// Returns the annotation picked from the modal list, or null when no subscriber supplied a
        /// handler.
        /// </summary>
        public async Task<AnnotationItem?> ViewAnnotationListAsync(List<AnnotationItem> annotations, string dialogTitle = "Annotations")
        {
            var args = new ViewingAnnotationListEventArgs();
            AnnotationItem? selectedAnnotation = null;
            ViewingAnnotationList?.Invoke(this, args);

            if (args.AsyncHandler != null)
                selectedAnnotation = await args.AsyncHandler.ViewModalAnnotationListAsync(dialogTitle, annotations);

            return selectedAnnotation;
        }

        /// <summary>
        /// Wraps the exception message in a fixed explanation and shows it as an alert; the
        /// returned task completes when the alert is dismissed.
        /// </summary>
        public Task ShowApplyAnnotationFailed(Exception ex)
        {
            string message =
                $"Failed to apply annotations. The XFDF file may be invalid. {ex.Message}";

            return ShowMessage("Annotations Error", message, "OK");
        }

        public Task ShowApplyBookmarksFailed(Exception ex)
        {
            string message =
                $"Failed to load bookmarks. {ex.Message}";

            return ShowMessage("Bookmarks Error", message, "OK");
        }

        /// <summary>
        /// The message names the document by PdfTitle and includes reason, which may be empty.
        /// </summary>
        public async Task ShowDocumentLoadError(bool popPage = true, string reason = "")
        {
            string message =
                $"Unable to open document '{PdfTitle}.'\n\n{reason} \n\nIf problem persists contact support@viewer-support.example";

            await ShowMessage("", message, "OK");
        }

        /// <summary>
        /// currentPage and maxPages are passed through unchanged and may be null; the result is
        /// null when no handler is attached.
        /// </summary>
        public async Task<PrintSettings?> SelectPrintSettingsAsync(List<PrinterInfo> availablePrinters, int? currentPage, int? maxPages)
        {
            var args = new SelectingPrintSettingsEventArgs();
            PrintSettings? settings = null;
            SelectingPrintSettings?.Invoke(this, args);

            if (args.AsyncHandler != null)
                settings = await args.AsyncHandler.SelectPrintSettingsAsync(availablePrinters, currentPage, maxPages);

            return settings;
        }

        /// <summary>
        /// Returns the chosen destination, or null when no subscriber supplied a handler.
        /// </summary>
        public async Task<PrintDestination?> SelectPrintTypeAsync()
        {
            var args = new SelectingPrintTypeEventArgs();
            PrintDestination? destination = null;
            SelectingPrintType?.Invoke(this, args);

            if (args.AsyncHandler != null)
                destination = await args.AsyncHandler.SelectPrintTypeAsync();

            return destination;
        }
        
        /// <summary>
        /// Every alert in this view goes through Shell.Current, so these methods need an active
        /// Shell.
        /// </summary>
        public Task ShowMessage(string title, string message, string cancelText)
        {
            return Shell.Current.DisplayAlert(title, message, cancelText);
        }
    }
}
