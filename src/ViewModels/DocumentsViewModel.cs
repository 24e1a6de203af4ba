using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;

using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

using DevicePlatform = Microsoft.Maui.Devices.DevicePlatform;

namespace Eureka.ViewModels
{
    /// <summary>
    /// Drives the Documents page: builds the list from local copies or the server, keeps download
    /// state in sync with the file system, and guards against re-entrant loads and double
    /// navigation into the viewer.
    /// </summary>
    public class DocumentsViewModel : BaseViewModel
    {
        private bool _isBusy;
        private bool _isOffline;
        /// <summary>
        /// Set while a viewer navigation is in flight so a second tap cannot push another viewer
        /// page; cleared on OnAppearing, on a missing PdfUri and on failure.
        /// </summary>
        private bool _isOpeningPdfPage;
        private string _loadResultMessage;

        public DocumentsViewModel()
        {
            Title = "Documents";

            // async void is needed for a Command delegate, so every exception is caught here; one
            // escaping would be unobserved and could crash the app.
            LoadDocumentsCommand = new Command(async void () =>
            {
                try
                {
                    await ExecuteLoadDocuments();
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex);
                }
            }, CanExecuteLoadDocuments);

            // The parameter is cast without a check, so the bound command parameter must always be
            // a DocumentViewModel.
            OpenDocumentCommand =
                new Command(async void (object oDocumentVm) =>
                {
                    try
                    {
                        await ExecuteOpenDocument((DocumentViewModel) oDocumentVm);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex);
                    }
                }, oDocumentVm => CanExecuteOpenDocument((DocumentViewModel) oDocumentVm));
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                OnPropertyChanged();

                // The load command's CanExecute reads IsBusy, so bound controls must be told
                // whenever it flips.
                LoadDocumentsCommand.ChangeCanExecute();
            }
        }

        public ObservableCollection<DocumentViewModel> Documents { get; } = new();

        public Command LoadDocumentsCommand { get; }
        public Command OpenDocumentCommand { get; private set; }

        public string LoadResultMessage
        {
            get => _loadResultMessage;
            set => SetProperty(ref _loadResultMessage, value);
        }

        public bool IsOffline
        {
            // The getter reads live connectivity and ignores the backing field; the setter only
            // raises change notification so bindings re-read the getter.
            get => ConnectivityOfflineAware.IsOffline;
            set => SetProperty(ref _isOffline, value);
        }

        /// <summary>
        /// Must be paired with OnDisappearing, which removes the connectivity handler added here;
        /// otherwise each appearance adds one more subscription.
        /// </summary>
        public async Task OnAppearing()
        {
            try
            {
                //Unlock Getting PDFTron page
                _isOpeningPdfPage = false;

                IsOffline = ConnectivityOfflineAware.IsOffline;


                // Check to see if we've downloaded/deleted any actual files since we last loaded the page
                foreach (var docVm in Documents)
                {
                    LocalDocument doc = await FilesystemLocalDocumentService.GetLocalDocumentAsync(docVm.ContentId);
                    var vmLocalDocumentPath = doc?.FilePath ?? "";
                    var vmIsDownloadRequested = doc != null;
                    // Assigning IsDownloadRequested runs its toggle command, so it is only written
                    // when the state really differs, to avoid starting a download or delete
                    // prompt.
                    if (docVm.LocalDocumentPath != vmLocalDocumentPath || docVm.IsDownloadRequested != vmIsDownloadRequested)
                    {
                        AppLogger.Logger.Debug("Updating download state for doc {0}", docVm.Title);
                        docVm.IsDownloadRequested = vmIsDownloadRequested;
                        docVm.LocalDocumentPath = vmLocalDocumentPath;
                    }
                }

                await ExecuteLoadDocuments();
                // Subscribed after the first load so a connectivity event cannot start a parallel
                // load during it.
                ConnectivityOfflineAware.ConnectionStatusChanged += IsOfflineChanged;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        }

        private void IsOfflineChanged(object sender, EventArgs e)
        {
            IsOffline = ConnectivityOfflineAware.IsOffline;
            // Skipped while a load is running; the running load already reads the current offline
            // state.
            if (CanExecuteLoadDocuments())
            {
                LoadDocumentsCommand.Execute(null);
            }
        }

        public void OnDisappearing()
        {
            ConnectivityOfflineAware.ConnectionStatusChanged -= IsOfflineChanged;
        }

        private bool CanExecuteLoadDocuments()
        {
            return !IsBusy;
        }

        private async Task ExecuteLoadDocuments()
        {
            // Reentrancy guard: calls from the command, connectivity changes and toggle handlers
            // all funnel here, and only one load runs at a time.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                AppLogger.Logger.Debug("ExecuteLoadDocuments started...");

                LoadResultMessage = null; //Set LoadResultMessage to null to make the header invisible

                var documentsResult = await LoadDocuments();

                if (documentsResult.Succeeded)
                {
                    List<DocumentViewModel> newDocuments = documentsResult.Value.ToList();

                    // The list is only rebuilt when rows really differ, so the UI is not reset
                    // (scroll, toggles) on every appearance or connectivity change.
                    if (Documents.Count != newDocuments.Count ||
                        !Documents.SequenceEqual(newDocuments, new DocumentViewModelComparer()))
                    {
                        // The collection is bound to the UI and this method may resume off the
                        // main thread, so changes are marshalled there.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            Documents.Clear();
                            foreach (var document in newDocuments)
                            {
                                Documents.Add(document);
                            }

                            AppLogger.Logger.Info("Documents loaded: {0}", Documents.Count);
                        });
                    }
                    else
                    {
                        AppLogger.Logger.Debug("No change in document list, skipping UI update.");
                    }

                    if (newDocuments.Count == 0)
                    {
                        LoadResultMessage = IsOffline
                                                    ? "You do not have any documents on your local device to view in Offline mode."
                                                    : "You do not have any documents available";
                    }
                }
                else
                {
                    LoadResultMessage = documentsResult.Message;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
                // Rethrown so the command wrapper logs it; the finally still clears IsBusy.
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool CanExecuteOpenDocument(DocumentViewModel documentVm)
        {
            return !documentVm.IsBusy && !_isOpeningPdfPage;
        }

        private async Task ExecuteOpenDocument(DocumentViewModel documentVm)
        {
            //Lock Do Not recurse into page until we catch up
            _isOpeningPdfPage = true;

            try
            {
                Guid contentId = documentVm.DrmDocument.ContentId;

                // Store a reference to the current document in app memory
                // This is used to return back to the TimerValidateLicenseService
                // at some later time/date to determine if any updates need to
                // be pulled down for this document
                TimerValidateLicenseService.SetCurrentDocument(documentVm.DrmDocument);

                // Local copies open from disk; otherwise a server URL is requested, which needs a
                // connection.
                if (documentVm.IsDownloaded)
                {
                    var filePath = documentVm.LocalDocumentPath;

                    // Convert the file system path into its absolute "canonical" path
                    // that has no symlinks or weird file separators or anything
                    filePath = Path.GetFullPath(filePath)
                                         .Replace(@"\", "/");

                    // In the following scenarios, the leading slash is added/removed
                    //
                    // ODLs: filepath = "Users/something/something"
                    // + "/" = "Users/something/something/"
                    // "file://Users/..." <== invalid URL
                    // "file:///Users/.." <== correct URL
                    //
                    // WDLs: filepath = "/data/user/0/..."
                    // + "/" = "//data/user/0/..."
                    // "file:////data/..." <== invalid URL
                    if (!filePath.StartsWith("/"))
                    {
                        filePath = "/" + filePath;
                    }

                    documentVm.PdfUri = new Uri("file://" + filePath);
                }
                // Note: We do not need authentication to view a PDF
                else
                {
                    ApiResponse<string> urlResult = await HttpDocumentsService.GetDocumentUrlAsync(contentId);
                    // A failed URL request clears PdfUri, so an earlier open's address is not
                    // reused and the list is refreshed below.
                    documentVm.PdfUri = urlResult.Succeeded ? new Uri(urlResult.Value) : null;
                }

                //If we have our PdfUri
                if (documentVm.PdfUri != null)
                {
                    //Select the proper document in memory
                    AppShellDataService.CurrentDocument = documentVm;

                    //Navigate to the Viewing Page
                    await Shell.Current.GoToAsync("Viewer");
                }
                else
                {
                    //Unlock Getting PDFTron page
                    _isOpeningPdfPage = false;

                    // The list is refreshed only when no load is running, so this cannot start a
                    // second load.
                    if (CanExecuteLoadDocuments())
                    {
                        /*
                         * Getting server access to the Document may have failed
                         *
                         * When working offline, we pull a list of the locally downloaded PDFs
                         * from the expected download location and create a list of options for
                         * what to choose on the Documents Page.
                         *
                         * However, it is possible for the user to have deleted the PDF of any
                         * list entry at any time. We need to ensure that the Document list
                         * gets regenerated to not have the deleted PDF listed or else the user
                         * will be able to click it and it won't work.
                         *
                         * EG:
                         * - click View Document
                         * - PdfUri exists
                         * - Open viewer and load PDF
                         * - Navigate back to documents page
                         * - Unable to reload document; No longer exists. Document list wasn't refreshed
                         * - Click View Document again
                         * - PdfUri doesn't exist again
                         * - error message
                         */
                        LoadDocumentsCommand.Execute(null);
                    }
                }
            }
            catch (Exception)
            {
                // The exception is rethrown to the command wrapper, which logs its details.
                AppLogger.Logger.Error("Failed to open page:");

                //Unlock Getting PDFTron page
                _isOpeningPdfPage = false;

                throw;
            }
        }

        /// <summary>
        /// Runs from the row toggle; isDownloadRequested is the new switch value. The row is busy
        /// throughout, which disables the toggle command.
        /// </summary>
        private async Task ExecuteToggleDocumentDownloaded(DocumentViewModel documentVm, bool isDownloadRequested)
        {
            Guid contentId = documentVm.ContentId;

            try
            {
                documentVm.IsBusy = true;

                if (isDownloadRequested)
                {
                    AppLogger.Logger.Info("User requested download of document {0}", contentId);
                    LocalDocument localDocument = await FilesystemLocalDocumentService.GetLocalDocumentAsync(contentId);
                    // If a local copy already exists nothing is downloaded, so repeated toggles on
                    // cause no extra work.
                    if (localDocument == null)
                    {
                        var downloadResult =
                            await FilesystemLocalDocumentService.DownloadDocumentAsync(documentVm.DrmDocument);

                        if (downloadResult.Succeeded)
                        {
                            documentVm.LocalDocumentPath = downloadResult.Value.FilePath;

                            AppLogger.Logger.Debug("Completed processing download of document {0}", contentId);

                            // Uses the connectivity state at this moment, not the value cached on
                            // the page.
                            await AnnotationsViewModelHelper.SyncAnnotations(contentId, ConnectivityOfflineAware.IsOffline);
                            AppLogger.Logger.Debug("Synched Annotations of downloaded document");
                        }
                        else
                        {
                            var message = downloadResult.Message;

                            if (downloadResult.StatusCode == HttpStatusCode.NotFound)
                            {
                                /*
                                 * If a document is flagged as deleted on the server,
                                 * the initial loading process of the Documents List
                                 * will return it as if it were available.
                                 *
                                 * However, the actual REST services `/contents/${id}/view`
                                 * end point will properly report "Not Found" for the content.
                                 *
                                 * In this scenario, we know that the content is not
                                 * "really found", and we should refresh the document list.
                                 * Otherwise, each time the user attempts to download it
                                 * (where PDFTronDocumentService::DownloadDocumentAsync will
                                 * attempt to lookup the same URL for the document and fail
                                 * with the document to never appear in the document list.
                                 */
                                await HttpDocumentsService.ClearMemoryCacheAsync();
                                await ExecuteLoadDocuments();
                                AppLogger.Logger.Info("Refreshing document list after expired content error.");
                            }

                            await Shell.Current.DisplayAlert("Download Failed",
                                                             message,
                                                             "OK");
                            // Reverting the switch re-runs the toggle command with false; no local
                            // copy exists, so that call returns right after its lookup.
                            documentVm.IsDownloadRequested = false;
                        }
                    }
                }
                else
                {
                    // If there's nothing to delete, then whatever
                    LocalDocument localDocument = await FilesystemLocalDocumentService.GetLocalDocumentAsync(contentId);
                    if (localDocument == null)
                    {
                        return;
                    }

                    var areYouSure = "Are you sure you would like to delete this file from your device?";
                    var documentDeletionConfirmed = await Shell.Current.DisplayAlert("Delete Local File",
                                                                                     areYouSure,
                                                                                     "Yes",
                                                                                     "No");
                    if (!documentDeletionConfirmed)
                    {
                        // Setting the switch back on re-runs the toggle with true; the local copy
                        // still exists, so nothing is downloaded again.
                        documentVm.IsDownloadRequested = true;
                        return;
                    }

                    AppLogger.Logger.Info("User requested deletion of local document {0}", contentId);
                    await FilesystemLocalDocumentService.DeleteLocalDocumentAsync(contentId);
                    documentVm.LocalDocumentPath = "";

                    // Offline the list comes only from local copies, so the deleted document must
                    // vanish from it; online it stays listed as not downloaded.
                    if (ConnectivityOfflineAware.IsOffline)
                    {
                        await ExecuteLoadDocuments();
                    }
                }
            }
            finally
            {
                documentVm.IsBusy = false;
            }
        }

        private bool CanExecuteToggleDocumentDownloaded(DocumentViewModel documentVm)
        {
            return !documentVm.IsBusy;
        }

        private async Task<Result<IEnumerable<DocumentViewModel>>> LoadDocuments()
        {
            // Offline the list is the local copies; online it is replaced by the server list, with
            // local file info joined by ContentId.
            var localDocuments = await FilesystemLocalDocumentService.GetLocalDocumentsAsync();
            var drmDocuments = localDocuments.Select(ld => ld.Document);
            // ToDictionary throws on duplicate ContentIds among the local copies.
            var localDocIndex = localDocuments.ToDictionary(localDoc => localDoc.Document.ContentId);

            // Get a pool of all the documents we've downloaded previously
            // We will need this later on to pull local file info during online access
            var savedDocs = (await SecureStorageLocalDocumentIndex.GetDocumentsAsync())
                .ToDictionary(d => d.ContentId, d => d);

            if (!ConnectivityOfflineAware.IsOffline)
            {
                ApiResponse<DocumentsResponse> documentsResult = await HttpDocumentsService.GetDocumentsAsync();
                if (documentsResult.Succeeded)
                {
                    drmDocuments = documentsResult.Value.Content; //For all future use, the drmDocuments need to be here.
                    await FilesystemLocalDocumentService.UpdateLocalDocumentsAsync(documentsResult.Value.Content);
                }
                else
                {
                    return Result.Failed<IEnumerable<DocumentViewModel>>(documentsResult.Message);
                }
            }

            // Deferred query: the row view models are created only when enumerated, and a new set
            // is built on each enumeration.
            var documents = drmDocuments.OrderBy(d => d.Title)
                                        .Select(doc =>
                                        {
                                            localDocIndex.TryGetValue(doc.ContentId, out LocalDocument localDocument);

                                            var docVm = new DocumentViewModel
                                            {
                                                DrmDocument = doc,
                                                Title = doc.Title,
                                                ContentId = doc.ContentId,
                                                Expiration = $"Expiration: {doc.Expiration:MM/dd/yyyy}",
                                                IsDownloadRequested = savedDocs.ContainsKey(doc.ContentId),
                                                LocalDocumentPath = savedDocs.ContainsKey(doc.ContentId)
                                                                            ? localDocument?.FilePath ?? ""
                                                                            : "",
                                                LastAccessed = doc.LastAccessed == null
                                                                       ? string.Empty
                                                                       : $"Last Accessed: {doc.LastAccessed:MM/dd/yyyy}"
                                            };
                                            // The command is set after the initializer, so
                                            // IsDownloadRequested set above does not trigger a
                                            // download while the row is built.
                                            docVm.ToggleDocumentDownloadCommand = new Command(
                                             async oIsDownloadedSwitch =>
                                             {
                                                 await ExecuteToggleDocumentDownloaded(docVm,
                                                                                       (bool)
                                                                                       oIsDownloadedSwitch);
                                             }, _ => CanExecuteToggleDocumentDownloaded(docVm));

                                            return docVm;
                                        });

            return Result.Succeeded(documents);
        }

        /// <summary>
        /// Helper logic to identify whether two list of DocumentViewModels differ
        /// </summary>
        public class DocumentViewModelComparer : IEqualityComparer<DocumentViewModel>
        {
            /// <summary>
            /// Compares only the displayed state, so two separately built rows for the same
            /// document count as equal and skip a UI rebuild.
            /// </summary>
            public bool Equals(DocumentViewModel x, DocumentViewModel y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                return x.ContentId == y.ContentId &&
                       x.Title == y.Title &&
                       x.LocalDocumentPath == y.LocalDocumentPath &&
                       x.IsDownloadRequested == y.IsDownloadRequested &&
                       x.LastAccessed == y.LastAccessed &&
                       x.Expiration == y.Expiration; // Exclude volatile properties like Command
            }

            public int GetHashCode(DocumentViewModel obj)
            {
                return HashCode.Combine(obj.ContentId,
                                        obj.Title,
                                        obj.LocalDocumentPath,
                                        obj.IsDownloadRequested,
                                        obj.LastAccessed,
                                        obj.Expiration);
            }
        }
    }

    /// <summary>
    /// Row state for one document. Setting IsDownloadRequested runs its toggle command, and
    /// IsDownloaded is derived from LocalDocumentPath.
    /// </summary>
    public class DocumentViewModel : BaseViewModel
    {
        private bool _isDownloaded;
        private bool _isDownloadRequested;
        private string _localPath;
        public string Expiration { get; set; }
        public Guid ContentId { get; set; }
        public string LastAccessed { get; set; }

        public Command OpenDocumentCommand { get; set; }
        public Command ToggleDocumentDownloadCommand { get; set; }
        public DrmDocument DrmDocument { get; set; }

        public bool IsMacPlatform => DeviceInfo.Platform == DevicePlatform.MacCatalyst;

        public Uri PdfUri { get; set; }

        public string DownloadStatusIcon => IsDownloaded
                                                    ? FontAwesomeIcons.CheckCircle
                                                    : FontAwesomeIcons.ArrowAltCircleDown;

        public Color DownloadStatusColor => IsDownloaded
                                                    ? Colors.Green
                                                    : Colors.Red;

        // This doesn't feel right, but we can't put Command into an MVVM-friendly
        // binding message; so keep it as the regular get/set and and then in the
        // Set handler, we're going to explicitly call the command after all.
        public bool IsDownloadRequested
        {
            get => _isDownloadRequested;
            set => SetProperty(ref _isDownloadRequested, value, onChanged: OnIsDownloadRequestedChanged);
        }

        public string LocalDocumentPath
        {
            get => _localPath ?? string.Empty;
            set => SetProperty(ref _localPath, value, onChanged: OnLocalDocumentPathChanged);
        }

        public bool IsDownloaded
        {
            get => _isDownloaded;
            private set => SetProperty(ref _isDownloaded, value);
        }

        private void OnIsDownloadRequestedChanged()
        {
            // Null-safe because the property is set during construction before the command exists.
            ToggleDocumentDownloadCommand?.Execute(IsDownloadRequested);
        }

        private void OnLocalDocumentPathChanged()
        {
            // A whitespace-only path counts as not downloaded; icon and colour depend on
            // IsDownloaded, so they are refreshed too.
            IsDownloaded = !string.IsNullOrWhiteSpace(LocalDocumentPath);
            OnPropertyChanged(nameof(DownloadStatusIcon));
            OnPropertyChanged(nameof(DownloadStatusColor));
        }

        protected override void OnIsBusyChanged()
        {
            OnPropertyChanged(nameof(DownloadStatusIcon));
            OnPropertyChanged(nameof(DownloadStatusColor));
        }
    }
}
