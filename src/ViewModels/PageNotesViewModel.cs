/*
 * Edits the note attached to one document page inside a modal and lets the user step between pages
 * that have notes. Init loads the document's notes into a list sorted by page, and
 * UpdatePageNumber shows the current page's text. ExecuteSave turns that text into an added,
 * edited or removed note, records the change and writes the whole remaining set back through the
 * annotations service. Changes gathered over every save in the session reach the opener through
 * ModalResult when CloseModal runs. Moving to another note first offers to save unsaved text, and
 * IsBusy blocks save and cancel while one is running.
 */
#nullable enable
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.ViewModels
{
    public class PageNotesViewModel : BaseViewModel
    {
        private int _pageNumber;
        /// <summary>
        /// Text of the current page's note as it was loaded; TryPromptForSaveChanges compares
        /// PageNotes against it to detect unsaved edits.
        /// </summary>
        private string? _origPageNotes;
        private string? _pageNotes;
        private Guid _contentId;
        /// <summary>
        /// When false, both navigation commands stay disabled, so only the opening page can be
        /// edited.
        /// </summary>
        private bool _enableNavigation;

        /// <summary>
        /// Keyed and ordered by page number, so an index lookup finds the neighbouring noted pages;
        /// with keys 2, 5 and 9, page 5 sits at index 1.
        /// </summary>
        private readonly SortedList<int, PageNote> _notesByPageNumber;
        private readonly TaskCompletionSource<List<AnnotationChange>> _completionSource;
        /// <summary>
        /// Grows with every save in the session, including saves made while navigating, and is
        /// returned as one list on close.
        /// </summary>
        private readonly List<AnnotationChange> _noteChanges;

        public PageNotesViewModel()
        {
            _notesByPageNumber = new SortedList<int, PageNote>();
            _noteChanges = [];
            _completionSource = new TaskCompletionSource<List<AnnotationChange>>();
            SaveCommand = new Command(async () => await this.ExecuteSave(true), this.CanExecuteSave);
            CancelCommand = new Command(this.ExecuteCancel, CanExecuteCancel);

            NextNoteCommand = new Command(this.ExecuteNextNote, this.CanExecuteNextNote);
            PrevNoteCommand = new Command(this.ExecutePrevNote, this.CanExecutePrevNote);
        }

        public async Task Init(
            Guid contentId, 
            int pageNumber, 
            bool enableNavigation)
        {
            _contentId = contentId;
            _enableNavigation = enableNavigation;

            try
            {
                var notes = await FileSystemAnnotationsService.GetDocumentNotes(contentId);
                foreach (var note in notes.PageNotes)
                {
                    // Indexer assignment means that if two loaded notes share a page number, the
                    // later one replaces the earlier.
                    _notesByPageNumber[note.PageNumber] = note;
                }
                UpdatePageNumber(pageNumber);
            }
            catch(Exception ex) 
            {
                string errorMessage = "Unable to load notes: " + ex.Message;
                await Shell.Current.DisplayAlert(string.Empty, errorMessage, "OK");
                // Closing here completes ModalResult with the change list, which is still empty at
                // this point.
                await this.CloseModal();
            }
        }

        public Task<List<AnnotationChange>> ModalResult => _completionSource.Task;

        /// <summary>
        /// Checks if the page notes for this page are different than what they
        /// were at when the modal was opened. If the page notes have changed it
        /// will prompt the user asking if they wish save changed
        /// </summary>
        public async Task TryPromptForSaveChanges()
        {
            // Plain string equality, so null against empty text counts as a change and still
            // triggers the prompt.
            if(_origPageNotes == this.PageNotes) return;

            bool saveChanges = await Shell.Current.DisplayAlert(string.Empty, "Would you like to save your changes?", "Yes", "No");
            if(saveChanges)
            {
                // Saves without closing so the caller can go on to navigate to another page.
                await ExecuteSave(false);
            }
        }

        private void UpdatePageNumber(int pageNumber)
        {
            this.PageNumber = pageNumber;
            this.Title =$"Notes - Page {pageNumber}";

            if(_notesByPageNumber.TryGetValue(PageNumber, out var note))
            {
                this.PageNotes = _origPageNotes = note.Note;
            }

            this.PrevNoteCommand.ChangeCanExecute();
            this.NextNoteCommand.ChangeCanExecute();
            // The two enabled flags are computed properties, so their change notifications have to
            // be raised by hand after the page moves.
            OnPropertyChanged(nameof(IsNextNoteEnabled));
            OnPropertyChanged(nameof(IsPrevNoteEnabled));
        }

        public int PageNumber
        {
            get { return _pageNumber; }
            set { this.SetProperty(ref _pageNumber, value); }
        }

        public string? PageNotes
        {
            get { return _pageNotes; }
            set { this.SetProperty(ref _pageNotes, value); }
        }

        public bool IsNextNoteEnabled => CanExecuteNextNote();
        public bool IsPrevNoteEnabled => CanExecutePrevNote();

        public Command CancelCommand { get; }
        public Command PrevNoteCommand { get; }
        public Command NextNoteCommand { get; }
        public Command SaveCommand { get; }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            if(propertyName == nameof(IsBusy))
            {
                this.CancelCommand.ChangeCanExecute();
                this.SaveCommand.ChangeCanExecute();
            }
        }

        private bool CanExecuteSave() => !this.IsBusy;
        private bool CanExecuteCancel() => !this.IsBusy;

        /// <summary>
        /// Declared async void because this Command takes a plain action; IsBusy is cleared only
        /// after the navigation back has finished.
        /// </summary>
        private async void ExecuteCancel()
        {
            if(!CanExecuteCancel()) return;

            try 
            {
                this.IsBusy = true;
                await this.CloseModal();
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private async Task ExecuteSave(bool closeOnSave)
        {
            if(!CanExecuteSave()) return;

            try 
            {
                this.IsBusy = true;

                // Whitespace-only text counts as empty, so it deletes the page's note instead of
                // saving blank text.
                if(!String.IsNullOrWhiteSpace(this.PageNotes))
                {
                    // if notes exist for the page update note
                    // otherwise create new note for it
                    if(_notesByPageNumber.TryGetValue(PageNumber, out var note))
                    {
                        note.Note = this.PageNotes;
                        note.EditDate = DateTime.UtcNow;
                        // An entry is recorded on every save even if the text is unchanged, so
                        // saving the same page twice gives two Edited changes.
                        _noteChanges.Add(
                            new AnnotationChange(
                                ChangeType.Edited,
                                note.Id,
                                PageNumber,
                                AnnotationsViewModelHelper.ToAnnotationItem(note)));
                    }
                    else
                    {
                        // New notes get a fresh GUID string as their id and are inserted into the
                        // list so later navigation and the file write include them.
                        note = new PageNote()
                        {
                            Id = Guid.NewGuid().ToString(),
                            PageNumber = this.PageNumber,
                            Note = this.PageNotes,
                            EditDate = DateTime.UtcNow
                        };
                        _notesByPageNumber[PageNumber] = note; 
                        _noteChanges.Add(
                            new AnnotationChange(
                                ChangeType.Added, 
                                note.Id, 
                                PageNumber, 
                                AnnotationsViewModelHelper.ToAnnotationItem(note)));
                    }
                }
                else
                {
                    // note is empty, remove it if it exists
                    if(_notesByPageNumber.TryGetValue(PageNumber, out var note))
                    {
                        // The change is built from the note before the note is dropped from the
                        // list.
                        _noteChanges.Add(
                            new AnnotationChange(
                                ChangeType.Removed,
                                note.Id,
                                PageNumber,
                                AnnotationsViewModelHelper.ToAnnotationItem(note)));
                        _notesByPageNumber.Remove(PageNumber);
                    }
                }

                try
                {
                    // The full set of remaining notes is written each time, not only the changed
                    // one; the spread copies the sorted values into a new collection.
                    await FileSystemAnnotationsService.SavePageNotesAsync(_contentId, [.. _notesByPageNumber.Values]);
                }
                catch(Exception ex) 
                {
                    // A failed write is reported but not rethrown: the recorded change stays in
                    // the list and the modal still closes when closeOnSave is set.
                    string errorMessage = "Unable to save notes: " + ex.Message;
                    await Shell.Current.DisplayAlert(string.Empty, errorMessage, "OK");
                }

                if(closeOnSave)
                    await this.CloseModal();
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private async Task CloseModal()
        {
            await Shell.Current.GoToAsync("..");
            _completionSource.SetResult(_noteChanges);
        }

        private async void ExecuteNextNote()
        {
            // Navigation starts from the current page's position in the list; a page without a
            // note returns at once.
            int currentIndex = _notesByPageNumber.IndexOfKey(this.PageNumber);

            if(currentIndex < 0)
                 return; 

            await this.TryPromptForSaveChanges();
   
            // A note the prompt removed moves the later ones down to its index. Clamped at the last
            // index, so at the end the same page reloads rather than going out of range.
            int nextIndex = !_notesByPageNumber.ContainsKey(this.PageNumber) ? currentIndex
                : (currentIndex < _notesByPageNumber.Count - 1) ? currentIndex + 1 : currentIndex;
            int pageNumber = _notesByPageNumber.Keys[nextIndex];

            UpdatePageNumber(pageNumber);
        }

        private bool CanExecuteNextNote()
        {
            int current = _notesByPageNumber.IndexOfKey(this.PageNumber);
            // With keys 2, 5 and 9: page 5 is index 1 and 1 < 2, so Next is enabled; page 9 is
            // index 2, the last, so it is not; page 3 has no note and gives -1, so it is not.
            return _enableNavigation && current >= 0 && current < (_notesByPageNumber.Count - 1);
        }

        private async void ExecutePrevNote()
        {
            int currentIndex = _notesByPageNumber.IndexOfKey(this.PageNumber);

            if(currentIndex < 0) 
                return; 

            await this.TryPromptForSaveChanges();
   
            // Stays on index 0 when already there; removing the note at the current index leaves
            // the earlier page at currentIndex - 1, so no adjustment is needed.
            int prevIndex = (currentIndex > 0) ? currentIndex - 1 : currentIndex;
            int pageNumber = _notesByPageNumber.Keys[prevIndex];

            UpdatePageNumber(pageNumber);
        }

        private bool CanExecutePrevNote()
        {
            int current = _notesByPageNumber.IndexOfKey(this.PageNumber);
            // Enabled only from the second noted page on; index 0 or a page without a note
            // disables Previous.
            return _enableNavigation && current > 0;
        }
    }
}
