/*
 * Shows a list of documents from a DocumentsViewModel that the page creates and uses as its
 * binding context, and opens a document when the user taps or selects it. Each time the page
 * appears, the view model runs its own setup, the selection handler is attached once, and any
 * leftover selection is cleared. Opening goes through OpenDocumentCommand, but only after its
 * CanExecute check passes. After a selection, the page clears it so the same item can be picked
 * again.
 */
using Eureka.Services;
using Eureka.Utils;
using Eureka.ViewModels;

namespace Eureka.Views
{
    public partial class DocumentsPage : ContentPage
    {
        private readonly DocumentsViewModel _viewModel;

        public DocumentsPage()
        {
            InitializeComponent();
            _viewModel = new DocumentsViewModel();
            BindingContext = _viewModel;
        }

        /// <summary>
        /// Runs the load command with a null parameter, and only when the command reports it can
        /// execute.
        /// </summary>
        public void ReloadDocuments()
        {
            if (_viewModel.LoadDocumentsCommand.CanExecute(null))
            {
                _viewModel.LoadDocumentsCommand.Execute(null);
            }
        }

        /// <summary>
        /// An exception that escapes an async void method cannot be caught by the caller, so every
        /// failure here, including one from the view model's OnAppearing, is logged rather than
        /// rethrown.
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                await _viewModel.OnAppearing();

                AppLogger.Logger.Debug("[OnAppearing] Called");

                if (BindingContext == null)
                {
                    BindingContext = _viewModel;
                }

                if (DocumentsCollectionView == null)
                    return;

                // Unsubscribe first to prevent multiple subscriptions
                DocumentsCollectionView.SelectionChanged -= OnDocumentsViewSelectionChanged;
                DocumentsCollectionView.SelectionChanged += OnDocumentsViewSelectionChanged;
                
                // Clearing the selection means that tapping the same document again, after coming
                // back to this page, raises SelectionChanged again.
                DocumentsCollectionView.SelectedItem = null;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.OnDisappearing();
        }

        private void OnDocumentsViewItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The tapped position is used as an index into Documents, so this maps to the right
            // item only while the displayed order matches that collection.
            var document = _viewModel.Documents[e.ItemIndex];
            if (_viewModel.OpenDocumentCommand.CanExecute(document))
            {
                _viewModel.OpenDocumentCommand.Execute(document);
            }
        }

        private void OnDocumentsViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AppLogger.Logger.Debug($"[DEBUG] SelectionChanged fired. Selection count: {e.CurrentSelection?.Count}");

            if (e.CurrentSelection == null || e.CurrentSelection.Count == 0)
                return;

            // Only the first selected item is used, and anything that is not a DocumentViewModel
            // is ignored.
            if (e.CurrentSelection.FirstOrDefault() is not DocumentViewModel selectedDocument)
                return;

            AppLogger.Logger.Debug("[DEBUG] Selected Document: " + selectedDocument.Title);

            // This skips an item that is still selected but has since been removed from Documents,
            // for example by a reload.
            if (!_viewModel.Documents.Contains(selectedDocument))
            {
                AppLogger.Logger.Debug("Selected document no longer exists in the collection.");
                return;
            }

            if (_viewModel.OpenDocumentCommand.CanExecute(selectedDocument))
            {
                AppLogger.Logger.Debug("[DEBUG] Opening Document: " + selectedDocument.Title);
                _viewModel.OpenDocumentCommand.Execute(selectedDocument);
            }
            else
            {
                AppLogger.Logger.Debug("[DEBUG] OpenDocumentCommand cannot execute for: " + selectedDocument.Title);
            }

            // Reset selection safely with slight delay to prevent race condition
            Task.Delay(100).ContinueWith(_ =>
            {
                // The continuation runs off the UI thread, so the reset is sent to the main
                // thread. Setting it to null raises SelectionChanged again with an empty
                // selection, and the early return above stops that second call.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ((CollectionView)sender).SelectedItem = null;
                });
            });
        }
    }
}
