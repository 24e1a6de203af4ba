using System.Net;
using System.Text;
using System.Text.Json;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Eureka.Models;
using Eureka.Utils;
using Eureka.ViewModels;
using Eureka.Views;

namespace Eureka.Services
{
    /// <summary>
    /// The viewer page's calls into the app, at /eureka. What the renderer reports (the current
    /// page, annotation XFDF, bookmarks JSON) arrives here as well as the toolbar's buttons.
    /// </summary>
    public class EurekaController : WebApiController
    {
        /// <summary>
        /// The renderer's annotation types (its XFDF element names) that the annotation list shows.
        /// </summary>
        private static readonly Dictionary<string, AnnotationType> ListedAnnotationTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["text"] = AnnotationType.StickyNote,
            ["highlight"] = AnnotationType.Highlight,
            ["underline"] = AnnotationType.Underline,
            ["strikeout"] = AnnotationType.Strikethrough,
        };

        private readonly PdfViewerViewModel _viewModel;

        public EurekaController(PdfViewerViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// Kept per document, so the next open starts on this page.
        /// </summary>
        [Route(HttpVerbs.Post, "/currentpage/{pageNumber}")]
        public Task SetCurrentPage(int pageNumber)
        {
            AppShellDataService.CurrentPage = pageNumber;
            Preferences.Set(_viewModel.GetLastPageViewedNumberKey(_viewModel.PdfContentId), pageNumber);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The viewer page on screen, whose modals answer the toolbar's buttons.
        /// </summary>
        private static PdfViewerPage? Viewer => Shell.Current.CurrentPage as PdfViewerPage;

        [Route(HttpVerbs.Post, "/back")]
        public Task GoBack()
        {
            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                Viewer?.SetNavigatingAway();
                await Shell.Current.GoToAsync("..");
            });
        }

        /// <summary>
        /// The body is the renderer's XFDF of all annotations.
        /// </summary>
        [Route(HttpVerbs.Post, "/annotations")]
        public async Task SaveAnnotations()
        {
            string xfdf = await ReadBodyAsync();
            await SaveEdit(new DocumentEditedEventArgs(_viewModel.PdfContentId, DocumentEditType.AnnotationsChanged,
                createXfdfExporter: () => new XfdfExporter(xfdf)));
        }

        /// <summary>
        /// The body is the renderer's bookmarks JSON.
        /// </summary>
        [Route(HttpVerbs.Post, "/bookmarks")]
        public async Task SaveBookmarks()
        {
            string json = await ReadBodyAsync();
            await SaveEdit(new DocumentEditedEventArgs(_viewModel.PdfContentId, DocumentEditType.BookmarksChanged,
                createBookmarkExporter: () => new BookmarkExporter(json)));
        }

        /// <summary>
        /// The toolbar's page notes button: answered once the app's page notes modal has closed.
        /// </summary>
        [Route(HttpVerbs.Post, "/pagenotes/{pageNumber}")]
        public Task EditPageNotes(int pageNumber)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Viewer?.EditPageNotesAsync(_viewModel.PdfContentId, pageNumber) ?? Task.CompletedTask);
        }

        /// <summary>
        /// The toolbar's feedback button: answered once the app's feedback modal has closed.
        /// </summary>
        [Route(HttpVerbs.Post, "/feedback/{pageNumber}")]
        public Task SubmitPageFeedback(int pageNumber)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Viewer?.SubmitPageFeedbackAsync(_viewModel.PdfContentId, pageNumber) ?? Task.CompletedTask);
        }

        /// <summary>
        /// The body is the renderer's annotations, a JSON array of WebAnnotationItem; the page notes
        /// join them in the list. The reply is the NavigateTo of the one picked, or null.
        /// </summary>
        [Route(HttpVerbs.Post, "/annotationlist")]
        public async Task ViewAnnotationList()
        {
            string body = await ReadBodyAsync();
            var annotations = (string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<List<WebAnnotationItem>>(body)) ?? [];
            var items = annotations
                .Where(a => a.annotationType != null && ListedAnnotationTypes.ContainsKey(a.annotationType))
                .Select(a => new AnnotationItem
                {
                    Id = a.id,
                    AnnotationType = ListedAnnotationTypes[a.annotationType],
                    PageNumber = a.pageNumber,
                    Name = a.contents
                })
                .ToList();

            AnnotationItem? picked = await MainThread.InvokeOnMainThreadAsync(() =>
                Viewer?.ViewModalAnnotationListAsync("Annotations", items) ?? Task.FromResult<AnnotationItem?>(null));
            NavigateTo? target = picked == null ? null : new NavigateTo { pageNumber = picked.PageNumber, annotationId = picked.Id };
            await HttpContext.SendStringAsync(JsonSerializer.Serialize(target), "application/json", Encoding.UTF8);
        }

        private async Task SaveEdit(DocumentEditedEventArgs args)
        {
            try
            {
                // Kept as the pending edit, so leaving the viewer flushes the latest one again.
                _viewModel.PendingDocumentEdit = args;
                await _viewModel.OnDocumentEdited(args);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to save {0} of document {1}", args.EditType, args.ContentId);
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }

        private async Task<string> ReadBodyAsync()
        {
            using var reader = new StreamReader(HttpContext.Request.InputStream);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// The print button: the document or its page notes, from the page shown.
        /// </summary>
        [Route(HttpVerbs.Post, "/print/{pageNumber}")]
        public Task Print(int pageNumber)
        {
            return MainThread.InvokeOnMainThreadAsync(() => new DocumentPrintingHandler(_viewModel).PrintAsync(pageNumber));
        }
    }
}
