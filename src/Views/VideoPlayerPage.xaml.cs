/*
 * Hosts a DRM video viewer in a WebView that loads from a local web server, and tears both down
 * when the page is left. The constructor takes the video from the shell's current selection and
 * gives one view model to both the page's bindings and the server. On appearing, the page restores
 * resume position, subtitle and speed, starts the server and points the WebView at it. Leaving by
 * hardware back or tap runs one guarded teardown: dispose the player, blank the WebView, stop the
 * server, navigate back. Disappearing for any other reason runs the same cleanup without
 * navigating, so the viewer reloads on return.
 */
using Eureka.Services;
using Eureka.Utils;
using Eureka.ViewModels;
using Microsoft.Maui.Controls;

namespace Eureka.Views
{
    public partial class VideoPlayerPage : ContentPage
    {
        private readonly VideoPlayerViewModel _viewModel;
        /// <summary>
        /// Receives the same view model instance the page binds to, including the resume values
        /// TryLoadVideo sets on it before Start.
        /// </summary>
        private readonly WebServer _webServer;
        /// <summary>
        /// Set only after the WebView source is assigned, so a failed load leaves it false and the
        /// next appearance tries again.
        /// </summary>
        private bool _hasLoadedViewer;
        /// <summary>
        /// Set to 1 by LeavePlayerAsync, and the shown code never sets it back to 0, so only the
        /// first leave request runs.
        /// </summary>
        private int _leaving; // 0/1, thread-safe via Interlocked

        public VideoPlayerPage()
        {
            InitializeComponent();

            // Construction fails unless a video was selected before navigating to this page.
            var selected = AppShellDataService.CurrentVideo
                ?? throw new InvalidOperationException("No current video selected.");

            _viewModel = new VideoPlayerViewModel { DrmVideo = selected.DrmVideo };
            _webServer = new WebServer(_viewModel);

            BindingContext = _viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);
            
            // The licence timer gets the video only while the page is visible; OnDisappearing
            // hands it null.
            TimerValidateLicenseService.SetCurrentVideo(_viewModel.DrmVideo);

            // The flag keeps a loaded player from being started twice; the cleanup when another
            // page covers the player clears it, so the player loads again when it reappears.
            if (!_hasLoadedViewer)
            {
                await TryLoadVideo();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            
            TimerValidateLicenseService.SetCurrentVideo(null);
            
            // Equal value and comparand make CompareExchange an atomic read only. A 0 means the
            // page is being covered rather than left, so cleanup runs here fire-and-forget,
            // without navigating.
            if (Interlocked.CompareExchange(ref _leaving, 1, 1) == 0)
                _ = CleanupOnlyAsync();
        }

        // ======================
        // Load (Shell route style)
        // ======================
        private async Task TryLoadVideo()
        {
            try
            {
                // Restore resume position
                _viewModel.ResumePositionSeconds = VideoPositionService.GetPosition(_viewModel.DrmVideo.VideoDbId);
                _viewModel.ResumeSubtitleCode = VideoPositionService.GetSubtitleCode();
                _viewModel.ResumePlaybackSpeed = VideoPositionService.GetPlaybackSpeed();

                // The resume values above are set before the server starts.
                _webServer.Start();

                var url = _webServer.GetUrlForVideoViewer(_viewModel.DrmVideo.VideoDbId);
                MyWebView.Source = url;
                _hasLoadedViewer = true;

                NavigationStateService.SaveVideoState(_viewModel.DrmVideo.VideoDbId);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to load video viewer");
                // The overlay is hidden before the alert so it does not stay over the page, and
                // the page then navigates back.
                HideLoadingOverlay();
                await DisplayAlert("Error", "Unable to load video.", "OK");
                await Shell.Current.GoToAsync("..");
            }
        }

        private void HideLoadingOverlay()
        {
            // Returning early when already hidden stops the 300 ms fade from repeating on later
            // navigation events.
            if (!LoadingOverlay.IsVisible) return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await LoadingOverlay.FadeTo(0, 300);
                LoadingOverlay.IsVisible = false;
            });
        }

        // Android/hardware back
        protected override bool OnBackButtonPressed()
        {
            _ = LeavePlayerAsyncSafe();
            
            // Returning true consumes the press, so the platform does not pop the page itself;
            // LeavePlayerAsync navigates back once teardown is done.
            return true;
        }

        // ======================
        // Teardown (Shell route style)
        // ======================
        private async Task LeavePlayerAsyncSafe()
        {
            try
            {
                await LeavePlayerAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "[VideoPlayer] Leave failed");
            }
        }

        private async Task LeavePlayerAsync()
        {
            // Exchange returns the old value, so when back button and tap both fire, only the
            // first caller sees 0 and continues.
            if (Interlocked.Exchange(ref _leaving, 1) == 1) return;
            
            NavigationStateService.ClearNavigationState();
            
            // The back button ignores input and is dimmed while teardown runs.
            BackButtonHost.InputTransparent = true;
            BackButtonHost.Opacity = 0.25;
            
            // 1) Dispose the player in the viewer
            await SafeEvalAsync("window.__eurekaDispose && window.__eurekaDispose();");
            // 2) Navigate WebView away
            await NavigateToBlankAsync(400);
            // 3) Stop local server
            try { await _webServer.StopAsync(); } catch { /* ignore */ }
            // 4) Go back in Shell
            await Shell.Current.GoToAsync("..");
        }

        private async Task CleanupOnlyAsync()
        {
            // Cleared first so the next OnAppearing loads the viewer again.
            _hasLoadedViewer = false;
            await SafeEvalAsync("window.__eurekaDispose && window.__eurekaDispose();");
            // Uses a 250 ms wait, shorter than the 400 ms of the leave path.
            await NavigateToBlankAsync(250);
            try { await _webServer.StopAsync(); } catch { /* ignore */ }
        }

        private async Task SafeEvalAsync(string js)
        {
            // Script errors are swallowed so teardown continues even when the viewer page or its
            // dispose hook is gone.
            try { await MyWebView.EvaluateJavaScriptAsync(js); }
            catch { /* ignore */ }
        }

        private Task NavigateToBlankAsync(int timeoutMs)
        {
            var tcs = new TaskCompletionSource();
            // Declared null first so the lambda can refer to itself and unsubscribe.
            EventHandler<WebNavigatedEventArgs>? handler = null;

            handler = (_, e) =>
            {
                if ((e.Url ?? "").StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    MyWebView.Navigated -= handler!;
                    tcs.TrySetResult();
                }
            };

            // Subscribed before the source changes so the about:blank event cannot be missed.
            MyWebView.Navigated += handler!;
            MyWebView.Source = "about:blank";
            // Completes on the blank page's Navigated event or after timeoutMs, whichever comes
            // first; with 400, a WebView that never reports about:blank delays teardown by 400 ms.
            return Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        }

        // ======================
        // WebView security
        // ======================
        private async void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
        {
            // The script below runs after every navigation, about:blank included, and adds its
            // listeners again on each load; they listen in the capture phase, ahead of the page's
            // own handlers.
            try
            {
                // Blank-page events come from teardown, so they neither hide the overlay nor
                // complete a restore; failed navigations still hide the overlay.
                if (!string.IsNullOrEmpty(e.Url) &&
                    !e.Url.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    HideLoadingOverlay();

                    if (e.Result == WebNavigationResult.Success)
                    {
                        NavigationStateService.CompleteRestoreAttempt();
                    }
                }

                // Block context menu / dev tools shortcuts inside WebView
                await MyWebView.EvaluateJavaScriptAsync(@"
                (function(){
                  document.addEventListener('contextmenu', function(ev){ ev.preventDefault(); }, true);
                  document.addEventListener('dragstart', function(ev){ ev.preventDefault(); }, true);

                  document.addEventListener('keydown', function (ev) {
                    if (ev.key === 'F12' || ev.keyCode === 123) { ev.preventDefault(); ev.stopPropagation(); return; }
                    const k = (ev.key || '').toUpperCase();
                    if (ev.ctrlKey && ev.shiftKey && (k === 'I' || k === 'J' || k === 'C')) { ev.preventDefault(); ev.stopPropagation(); return; }
                    if (ev.ctrlKey && k === 'U') { ev.preventDefault(); ev.stopPropagation(); return; }
                    if (ev.ctrlKey && (k === 'P')) { ev.preventDefault(); ev.stopPropagation(); return; }
                  }, true);
                })();
            ");
            }
            catch
            {
                // ignore JS failures
            }
        }

        // ======================
        // UI helpers
        // ======================
        private async void OnBackTapped(object? sender, TappedEventArgs e) => await LeavePlayerAsyncSafe();
    }
}
