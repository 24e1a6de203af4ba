/*
 * Backs a print-options modal. Init stores the printer list, builds the page-set choices (All,
 * then Current when a current page is given, then Range) and selects the first printer and the
 * first set. Picking Range pre-fills PageRange with the current-to-last span when it is blank.
 * Accept turns the chosen set into a start and end page, checking a typed range against the page
 * maximum, while Cancel closes with null. Both paths hand their result to
 * AppShellCoordinationService's result source and then navigate back one level on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eureka.Models;
using Eureka.Services;
using static Eureka.Utils.AppLogger;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Eureka.ViewModels
{
    public class PrintSettingsViewModel : BaseViewModel
    {
        private readonly TaskCompletionSource<PrintSettings> _modalResult;

        /// <summary>
        /// Both are 0 when Init gets no value. _maxPage is the end page for All and the upper bound
        /// for both ends of a typed range.
        /// </summary>
        private int _currentPage;
        private int _maxPage;
        private string _pageRange;
        private PageSet _selectedPageSet;
        private PrinterInfo _selectedPrinter;

        public PrintSettingsViewModel()
        {
            _modalResult = new TaskCompletionSource<PrintSettings>();

            // The async lambda runs as async void, so this try/catch keeps an exception from
            // escaping to the synchronization context and logs it instead.
            CancelCommand = new Command(async () =>
            {
                try
                {
                    await ExecuteCancel();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            });

            AcceptCommand = new Command(
                async () =>
                {
                    try
                    {
                        await ExecuteAccept();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                });
        }

        public Command CancelCommand { get; private set; }
        public Command AcceptCommand { get; }

        public int CurrentPage
        {
            get => _currentPage;
            set { SetProperty(ref _currentPage, value); }
        }

        public int MaxPage
        {
            get => _maxPage;
            set { SetProperty(ref _maxPage, value); }
        }

        public List<PrinterInfo> AvailablePrinters { get; private set; }
        public List<PageSet> AvailablePageSets { get; private set; }

        public PrinterInfo SelectedPrinter
        {
            get => _selectedPrinter;
            set
            {
                // Raises CanExecuteChanged so controls bound to AcceptCommand query it again.
                SetProperty(ref _selectedPrinter, value, onChanged: () =>
                {
                    AcceptCommand.ChangeCanExecute();
                });
            }
        }

        public PageSet SelectedPageSet
        {
            get => _selectedPageSet;
            set
            {
                // A false result means the same set was chosen again, so no notification or
                // defaulting follows.
                if (!SetProperty(ref _selectedPageSet, value))
                {
                    return;
                }
                // ShowPageRangeEntry is computed from SelectedPageSet, so its change notice has to
                // be raised here by hand.
                OnPropertyChanged(nameof(ShowPageRangeEntry));
                AcceptCommand.ChangeCanExecute();

                // Pre-fills only a blank range, so text the user typed earlier is kept. For
                // example, current page 3 and max 10 gives "3-10".
                if (value != null && value.Type == PageSetType.PageRange && string.IsNullOrWhiteSpace(PageRange))
                {
                    PageRange = $"{_currentPage}-{_maxPage}";
                    OnPropertyChanged(nameof(PageRange));
                }

                Logger.Debug("SelectedPageSet changed to: {0}", value?.Type);
                Logger.Debug("ShowPageRangeEntry: {0}", ShowPageRangeEntry);
                Logger.Debug("Default PageRange set to: {0}", PageRange);
            }
        }
        public string PageRange
        {
            get => _pageRange;
            set
            {
                if (!SetProperty(ref _pageRange, value))
                {
                    return;
                }
                Console.WriteLine("📝 PageRange changed to: " + value);
                AcceptCommand.ChangeCanExecute();
            }
        }
        public bool HasPrinters => AvailablePrinters?.Count > 0;
        public bool ShowPageSet { get; private set; }
        public bool ShowPageRangeEntry => SelectedPageSet?.Type == PageSetType.PageRange;

        public Task<PrintSettings> ModalResult => _modalResult.Task;

        /// <summary>
        /// Must run before the view reads the lists. Init(printers, 4, 12) yields "All (1-12)",
        /// "Current (4)" and "Range". Passing no maxPages hides the page-set picker, labels the
        /// first set "All" and leaves MaxPage at 0.
        /// </summary>
        public void Init(List<PrinterInfo> availablePrinters, int? currentPage = null, int? maxPages = null)
        {
            AvailablePrinters = availablePrinters;
            _pageRange = "";
            CurrentPage = currentPage ?? 0;
            MaxPage = maxPages ?? 0;
            ShowPageSet = maxPages != null;

            var pageSets = new List<PageSet> {
                new()
                {
                    Type = PageSetType.AllPages,
                    Label = maxPages != null ? $"All (1-{maxPages})" : "All"
                }
            };

            if (currentPage != null)
            {
                pageSets.Add(new PageSet() { Type = PageSetType.CurrentPage, Label = $"Current ({currentPage})" });
            }
            pageSets.Add(new PageSet() { Type = PageSetType.PageRange, Label = "Range" });
            AvailablePageSets = pageSets;

            // Writes the fields directly rather than through the setters, so no PageRange default,
            // change notice or CanExecute update runs here.
            _selectedPageSet = AvailablePageSets[0];
            // A null or empty list leaves the selected printer as it was.
            if (availablePrinters != null && availablePrinters.Any()) { _selectedPrinter = availablePrinters.First(); }
        }
        /// <summary>
        /// The defaults cover All: start 1 and end _maxPage, for example 1-12.
        /// </summary>
        private async Task ExecuteAccept()
        {
            var startPage = 1;
            var endPage = _maxPage;
            switch (SelectedPageSet.Type)
            {
            case PageSetType.CurrentPage:
                startPage = _currentPage;
                endPage = _currentPage;
                break;
            case PageSetType.PageRange:
                // An invalid range shows its message and keeps the modal open for a new one.
                if (!TryParsePageRange(PageRange, out startPage, out endPage, out var error))
                {
                    await Shell.Current.DisplayAlert(string.Empty, error, "OK");
                    return;
                }
                break;
            }

            // Reached only with a valid page span; an invalid range has already returned above.
            await CloseModal(new PrintSettings()
            {
                StartPage = startPage,
                EndPage = endPage,
                Printer = SelectedPrinter
            });
        }

        private async Task ExecuteCancel()
        {
            await CloseModal(null);
        }

        /// <summary>
        /// TrySetResult does not throw if a result was already set, so a second close keeps the
        /// first result. The result is set before navigating, so whatever awaits it gets the value
        /// even if navigation fails.
        /// </summary>
        private async Task CloseModal(PrintSettings result)
        {
            AppShellCoordinationService<PrintSettings>.ResultSource.TrySetResult(result);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    Shell.Current.GoToAsync("..");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Accepts "N" or "A-B" where 1 ≤ A ≤ B ≤ _maxPage. With _maxPage 10, "4" gives 4-4 and
        /// "2-5" gives 2-5. "5-2", "0-3", "2-11" and "1-2-3" fail. "-3" splits into an empty part
        /// and "3", so it fails as well. int.TryParse allows surrounding spaces, so " 2 - 5 "
        /// passes.
        /// </summary>
        private bool TryParsePageRange(string pageRange, out int startPage, out int endPage, out string error)
        {
            // These -1 values only matter on failure, and then the caller returns before using
            // them.
            startPage = -1;
            endPage = -1;
            error = "";

            string[] parts = pageRange.Split('-');
            if (parts.Length == 1)
            {
                if (int.TryParse(parts[0], out startPage) && startPage >= 1 && startPage <= _maxPage)
                {
                    endPage = startPage;
                    return true;
                }
            }
            else if (parts.Length == 2 && int.TryParse(parts[0], out startPage) &&
                     int.TryParse(parts[1], out endPage) && startPage >= 1 && startPage <= _maxPage &&
                     endPage >= 1 && endPage <= _maxPage && startPage <= endPage)
            {
                return true;
            }
            // Every kind of failure shares this single message.
            error = "Please enter a valid page range.";
            return false;
        }
    }

    /// <summary>
    /// Type drives the page logic in ExecuteAccept; Label is only display text.
    /// </summary>
    public class PageSet
    {
        public PageSetType Type { get; set; }
        public string Label { get; set; }
    }
}
