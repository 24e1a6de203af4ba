using System.Net;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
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

        [Route(HttpVerbs.Post, "/back")]
        public Task GoBack()
        {
            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                (Shell.Current.CurrentPage as PdfViewerPage)?.SetNavigatingAway();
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

        private async Task SaveEdit(DocumentEditedEventArgs args)
        {
            try
            {
                // Kept as the pending edit, so leaving the viewer flushes the latest one again.
                _viewModel._documentEditedEventArg = args;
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
