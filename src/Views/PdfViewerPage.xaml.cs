using Eureka.Controls;
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;
using Eureka.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;
#endif

namespace Eureka.Views;

public partial class PdfViewerPage : ContentPage, IEditPageNotesHandler, ISubmitPageFeedbackHandler, IAnnotationListHandler
{
    private readonly PdfViewerViewModel _viewModel;
    private const string PdftronLicenseKey =
"Server Key to be used here";

    private readonly WebServer _webServer;

    private CancellationTokenSource _downloadCts;

    private bool _isNavigatingBack = false;

    /// <summary>
    /// Set in OnDisappearing while the native print modal is showing.
    /// Causes OnDisappearing to skip cleanup (the PDF stays loaded)
    /// and OnAppearing to skip the reload, so the document is still ready
    /// when the user dismisses the modal without printing.
    /// </summary>
    private bool _isReturningFromPrintModal;

    /// <summary>
    /// True once TryLoadDoc has fully completed at least once.
    /// Used by OnAppearing to decide between initial load vs. resume.
    /// </summary>
    private bool _hasLoadedViewer;

    /// <summary>
    /// Saved viewer URL for re-use when reloading the WebView.
    /// </summary>
    private string _viewerUrl;
    private bool _isRecoveringWebView;
    private bool _isSubscribedToRecovery;

    /// <summary>
    /// True while a page notes, feedback or annotation list modal is over the viewer, which stays
    /// loaded meanwhile (the viewer page waits for the modal's answer).
    /// </summary>
    private bool _isShowingModal;

    private void InitializeComponentOnPlatform()
    {
        InitializeNativeComponent();
    }

    private void InitializeNativeComponent()
    {
    }

    public PdfViewerPage()
    {
        InitializeComponent();
        InitializeComponentOnPlatform();

        var doc = AppShellDataService.CurrentDocument;

        _viewModel = new PdfViewerViewModel
        {
            DrmDocument = doc.DrmDocument,
            PdfUri = doc.PdfUri!,
            SourceDocumentViewModel = doc
        };
        _webServer = new WebServer(_viewModel);

        _viewModel.DocumentEdited += async (_, e) => await _viewModel.OnDocumentEdited(e);

        BindingContext = _viewModel;
    }

    private async Task TryLoadDoc()
    {
        _downloadCts = new CancellationTokenSource();
        LoadingOverlay.IsVisible = true;
        var progress = new Progress<double>(p =>
        {
            DownloadProgressBar.IsVisible = true;
            ProgressLabel.IsVisible = true;
            DownloadProgressBar.Progress = p;
            ProgressLabel.Text = $"Downloading... {Math.Round(p * 100)}%";
        });

        try
        {
            await _viewModel.LoadAnnotationsAsync();

            var downloadResult = await _viewModel
                .EnsureDocumentDownloadedAsync(progress, _downloadCts.Token);
            if (!downloadResult.Succeeded)
            {
                if (downloadResult.WasCanceled)
                {
                    AppLogger.Logger.Info("User canceled download, skipping error dialog.");
                    throw new OperationCanceledException("User canceled download");
                }

                AppLogger.Logger.Error("Download failed: {0}", downloadResult.Message);
                await _viewModel.ShowDocumentLoadError(downloadResult.Message!);
                throw new InvalidOperationException("Download failed");
            }

            // Extra sanity check in case the downloader returned success but the file isn't there.
            if (!File.Exists(_viewModel.PdfUri.LocalPath))
            {
                AppLogger.Logger.Error("Document file not found after download: {0}",
                    Path.GetFileName(_viewModel.PdfUri.LocalPath));
                throw new FileNotFoundException("PDF file not found after download.");
            }

            var directoryPath = Path.GetDirectoryName(_viewModel.PdfUri.LocalPath);
            _webServer.RegisterFolder(directoryPath);

            var docUrl = _webServer.GetUrlForLocalDocument(_viewModel.PdfUri.LocalPath);

            AppLogger.Logger.Debug("Starting WebServer");

            var running = await StartWebServer(_viewModel);
            if (!running)
            {
                AppLogger.Logger.Error("Aborting document load because web server failed to start.");
                throw new InvalidOperationException("Web server failed to start.");
            }
            AppLogger.Logger.Debug("Started WebServer");

            var iconBackButtonData = JsonConvert.SerializeObject(
                new { icon = ResourceHelper.ReadEmbeddedResource("icon-back-button.svg") });

            var iconSubmitFeedbackData = JsonConvert.SerializeObject(
                new { icon = ResourceHelper.ReadEmbeddedResource("icon-submit-feedback.svg") });

            var iconPageNotesData = JsonConvert.SerializeObject(new
            {
                icon = ResourceHelper.ReadEmbeddedResource("icon-page-notes.svg"),
                iconColor = ResourceHelper.ReadEmbeddedResource("icon-page-notes-color.svg")
            });

            var iconAnnotationListData = JsonConvert.SerializeObject(
                new { icon = ResourceHelper.ReadEmbeddedResource("icon-folder.svg") });

            var user = await HttpAuthService.GetUserAsync();

            var platform = DeviceInfo.Platform;
            var isDesktop = platform == DevicePlatform.WinUI || platform == DevicePlatform.MacCatalyst;
            var isMobile = platform == DevicePlatform.iOS || platform == DevicePlatform.Android;

            // '<' and '>' are escaped in the JSON values, so no text in them can close the script
            // block they are injected in.
            var inScript = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml };
            var startJs =
                "window.pdftron_key = '" + PdftronLicenseKey + "';" +
                "window.eureka_pdf_url = '" + docUrl + "';" +
                "window.eureka_pdf_key = '" + _viewModel.PdfKey.ToString().ToUpperInvariant() + "';" +
                "window.eureka_pdf_id = '" + _viewModel.PdfContentId + "';" +
                "window.eureka_back_button_icon = " + iconBackButtonData + ";" +
                "window.eureka_page_notes_icon = " + iconPageNotesData + ";" +
                "window.eureka_annotations_list_icon = " + iconAnnotationListData + ";" +
                "window.eureka_submit_feedback_icon = " + iconSubmitFeedbackData + ";" +
                $"window.eureka_initial_page = {(_viewModel.InitialPage < 1 ? 1 : _viewModel.InitialPage)};" +
                $"window.eureka_username = {JsonConvert.SerializeObject(user.Email ?? "", inScript)};" +
                $"window.eureka_bookmarks_json = {JsonConvert.SerializeObject(_viewModel.PdfBookmarksJson ?? "", inScript)};" +
                $"window.eureka_pdf_notes = {JsonConvert.SerializeObject(new { _viewModel.PageNotesXfdf }, inScript)};" +
                $"window.eureka_pdf_annotations = {JsonConvert.SerializeObject(new { _viewModel.PdfAnnotationsXfdf }, inScript)};" +
                $"window.eureka_enable_full_api = {(isDesktop ? "true" : "false")};" +
                $"window.eureka_is_mobile = {(isMobile ? "true" : "false")};";

            startJs = "<script lang=\"text/javascript\">" + startJs + "</script>";

            _viewModel.StartJs = startJs;

            var viewerUrl = _webServer.GetUrlForPdfViewer();
            _viewerUrl = viewerUrl; // Save for reload

            MyWebView.Source = new UrlWebViewSource
            {
                Url = viewerUrl
            };
            _hasLoadedViewer = true;

            NavigationStateService.SaveDocumentState(_viewModel.PdfContentId);
        }
        catch (OperationCanceledException)
        {
            AppLogger.Logger.Info("Download cancelled by user.");

            // Leave the viewer if no local file is available.
            if (_viewModel.PdfUri == null || !File.Exists(_viewModel.PdfUri.LocalPath))
            {
                _viewModel.PdfUri = null;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Shell.Current.GoToAsync("..");
                });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to set viewerUrl");
            throw;
        }
        finally
        {
            DownloadProgressBar.IsVisible = false;
            ProgressLabel.IsVisible = false;
            DownloadProgressBar.Progress = 0;
            LoadingOverlay.IsVisible = false;

            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    private async Task TryDisposeWebViewerAsync()
    {
        try
        {
            if (MyWebView == null)
                return;

            await MyWebView.EvaluateJavaScriptAsync("window.eurekaDisposeViewer && window.eurekaDisposeViewer();");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Warn(ex, "[PdfViewerPage] Failed to dispose WebViewer JS.");
        }
    }

    private async void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
    {
        if (e.Result == WebNavigationResult.Success)
        {
            NavigationStateService.CompleteRestoreAttempt();
        }

        const string disableContextMenuCode =  @"
window.oncontextmenu = function(e) {
  e.preventDefault();
}
";
        LoadingOverlay.IsVisible = false;
        WebViewRecovery.SetNavigatingAway(false);
        await MyWebView.EvaluateJavaScriptAsync(disableContextMenuCode);
    }

    private async Task<bool> StartWebServer(PdfViewerViewModel viewModel)
    {
        try
        {
            _webServer.Start();
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Failed to start web server");
            await viewModel.ShowDocumentLoadError("An error occurred starting the local document server.");
            return false;
        }
    }

    private void OnCancelDownloadClicked(object sender, EventArgs e)
    {
        _downloadCts?.Cancel();
        LoadingOverlay.IsVisible = false;
    }

    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();

            if (!_isSubscribedToRecovery)
            {
                WebViewRecovery.ReloadRequested += OnReloadRequested;
                _isSubscribedToRecovery = true;
            }

            // Am I coming back from the Native (to MAUI) print window, without hitting the Print button? 
            if (_isReturningFromPrintModal)
            {
                AppLogger.Logger.Debug("[PdfViewerPage] Returning from print modal; skipping reload.");
                // Back from the print preview modal — just clear the flag and continue.
                _isReturningFromPrintModal = false;
                return;
            }

            // First time appearing, load the document. This will also register the folder with the WebServer.
            if (!_hasLoadedViewer)
            {
                AppLogger.Logger.Debug("[PdfViewerPage] Initial document load.");
                await TryLoadDoc();
            }
            // A load cancelled or failed has already left the page; its uploader stays stopped.
            if (_hasLoadedViewer)
                TimerAnnotationsUploader.Start();
        }
        catch (OperationCanceledException)
        {
            AppLogger.Logger.Info("Navigation canceled by user.");
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
            _hasLoadedViewer = false;
            _viewerUrl = null;
            Shell.Current.GoToAsync("..");
        }
    }

    protected override async void OnDisappearing()
    {
        try
        {
            if (_isSubscribedToRecovery)
            {
                WebViewRecovery.ReloadRequested -= OnReloadRequested;
                _isSubscribedToRecovery = false;
            }

            AppLogger.Logger.Debug("[OnDisappearing] IsNavigatingBack: {0}", _isNavigatingBack);
            if (_isShowingModal)
            {
                AppLogger.Logger.Debug("[PdfViewerPage] OnDisappearing: modal over the viewer — keeping it loaded.");
                return;
            }

            if (_isNavigatingBack)
            {
                NavigationStateService.ClearNavigationState();
            }

            if (AppShellDataService.PrintingStatus == PrintStatus.Printing)
            {
                if (!_isNavigatingBack)
                {
                    // Print modal is showing – keep the PDF and
                    // local HTTP server alive so everything is ready when the user
                    // dismisses the modal without printing.
                    AppLogger.Logger.Debug("[PdfViewerPage] OnDisappearing: print modal active — deferring cleanup.");
                    _isReturningFromPrintModal = true;
                    return; // intentionally skip ANNOT upload & full cleanup
                }

                // User navigated away while still marked as "Printing" – something wrong.
                AppLogger.Logger.Warn("[PdfViewerPage] Navigated away mid-print — resetting print state.");
                AppShellDataService.PrintingStatus = PrintStatus.NotPrinting;
            }
            else if (AppShellDataService.PrintingStatus == PrintStatus.FinishedPrinting)
            {
                AppLogger.Logger.Debug("[PdfViewerPage] OnDisappearing: Finished printing — resetting state.");
                AppShellDataService.PrintingStatus = PrintStatus.NotPrinting;
            }

            // Upload any pending annotation changes before tearing everything down.
            _viewModel.FlushDocumentEdited();
            TimerAnnotationsUploader.Stop();
            await TimerAnnotationsUploader.TryUploadAnnotations();

            await TryDisposeWebViewerAsync();

            _webServer.StopAsync();
            _downloadCts?.Cancel();

            // Delete the streamed download unless it was persisted to the index.
            if (_viewModel.PdfUri != null && File.Exists(_viewModel.PdfUri.LocalPath))
            {
                var doc = await SecureStorageLocalDocumentIndex.GetDocumentAsync(_viewModel.PdfContentId);
                if (doc == null)
                {
                    File.Delete(_viewModel.PdfUri.LocalPath);
                    AppLogger.Logger.Debug("Deleted streamed copy of document {0}", _viewModel.PdfContentId);
                    if (_viewModel.SourceDocumentViewModel != null)
                    {
                        _viewModel.SourceDocumentViewModel.LocalDocumentPath = null;
                    }
                }
            }

            _hasLoadedViewer = false;
            _viewerUrl = null;
            base.OnDisappearing();
            TimerValidateLicenseService.SetCurrentDocument(null);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
        }
    }

    public Task<List<AnnotationChange>> EditPageNotesAsync(Guid contentId, int pageNumber, bool enableNavigation = true)
    {
        var viewModel = new PageNotesViewModel();
        return ShowModalAsync(new PageNotesPage(viewModel), viewModel.ModalResult,
            () => viewModel.Init(contentId, pageNumber, enableNavigation));
    }

    public Task<bool> SubmitPageFeedbackAsync(Guid contentId, int pageNumber)
    {
        var viewModel = new PageFeedbackViewModel();
        return ShowModalAsync(new PageFeedbackPage(viewModel), viewModel.ModalResult,
            () => viewModel.Init(contentId, pageNumber));
    }

    public async Task<AnnotationItem?> ViewModalAnnotationListAsync(string dialogTitle, List<AnnotationItem> documentAnnotations)
    {
        var page = new AnnotationsPage(_viewModel.PdfContentId, documentAnnotations, dialogTitle);
        return await ShowModalAsync(page, page.ModalResult);
    }

    /// <summary>
    /// Pushes the modal, initializes it once it is shown (its view model closes it on a failed
    /// start) and waits for its result, which its view model sets once it has closed.
    /// </summary>
    private async Task<T> ShowModalAsync<T>(Page modal, Task<T> result, Func<Task>? init = null)
    {
        _isShowingModal = true;
        try
        {
            await Navigation.PushModalAsync(modal);
            if (init != null)
                await init();
            return await result;
        }
        finally
        {
            _isShowingModal = false;
        }
    }

    void OnWebViewCrashed(object? sender, WebViewProcessTerminatedEventArgs e)
    {
        if (_isNavigatingBack || WebViewRecovery.IsNavigatingAway)
        {
            return;
        }

        if (!WebViewRecovery.TryBeginRecovery(out var restartAttempt))
        {
            HandleBootFailure("Eureka Document Viewer ran out of memory and restarted repeatedly. Please contact support if the problem persists.");
            return;
        }

        AppLogger.Logger.Warn("[PdfViewerPage] WebView process terminated. Attempting recovery. Burst={0}", restartAttempt);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                LoadingOverlay.IsVisible = true;
                await Task.Delay(200);
                MyWebView.Reload();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "[PdfViewerPage] Recovery reload failed");
                HandleBootFailure("Eureka Document Viewer error occurred. Please contact support if the problem persists.");
            }
        });
    }

    public void SetNavigatingAway()
    {
        _isNavigatingBack = true;
    }

    void HandleBootFailure(string msg)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Shell.Current.DisplayAlert("Eureka Error", msg, "OK");
                await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        });
    }

    /// <summary>
    /// Reloads the WebView when WebViewRecovery requests it.
    /// IsNavigatingAway is cleared by OnWebViewNavigated once the new page finishes loading.
    /// </summary>
    void OnReloadRequested()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (_isReturningFromPrintModal || AppShellDataService.PrintingStatus == PrintStatus.Printing)
            {
                return;
            }

            if (!_hasLoadedViewer)
            {
                return;
            }

            if (_isRecoveringWebView)
            {
                return;
            }

            _isRecoveringWebView = true;
            var didRecover = false;

            try
            {
                AppLogger.Logger.Warn("[PdfViewerPage] Recovering WKWebView after content-process termination.");

                if (!await StartWebServer(_viewModel))
                {
                    throw new InvalidOperationException("Web server failed to start during recovery.");
                }

                await TryDisposeWebViewerAsync();

                var viewerUrl = _viewerUrl ?? _webServer.GetUrlForPdfViewer();
                _viewerUrl = viewerUrl;

                MyWebView.Source = new HtmlWebViewSource
                {
                    Html = "<html><body></body></html>"
                };
                await Task.Delay(50);
                MyWebView.Source = viewerUrl;
                didRecover = true;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "[PdfViewerPage] WebView recovery failed.");
                HandleBootFailure("Eureka Document Viewer error occurred. Please contact support if the problem persists.");
            }
            finally
            {
                _isRecoveringWebView = false;
                if (didRecover)
                {
                    WebViewRecovery.NeedsReload = false;
                }
            }
        });
    }


}
