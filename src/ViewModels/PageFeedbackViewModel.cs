/*
 * Backs a modal that collects free-text feedback for one page of a document. Init stores the
 * document id and page number. SaveCommand sends the text through the feedback service, and
 * CancelCommand leaves without sending. Both paths close the modal by navigating back and
 * completing ModalResult: true after a successful submit, false on cancel or on failure. IsBusy
 * disables both commands while a call is running.
 */
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

#nullable enable

namespace Eureka.ViewModels;

public class PageFeedbackViewModel : BaseViewModel
{
    /// <summary>
    /// Completed by CloseModal; its task is what the opener of the modal awaits for the outcome.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completionSource;
    private Guid _contentId;
    private int _pageNumber;

    private string _pageFeedback = "";

    public PageFeedbackViewModel()
    {
        _completionSource = new TaskCompletionSource<bool>();

        this.SaveCommand = new Command(async () => await this.ExecuteSave(), this.CanExecuteSave);
        this.CancelCommand = new Command(async () => await this.ExecuteCancel(), this.CanExecuteCancel);
    }

    public string PageFeedback
    {
        get { return _pageFeedback; }
        // Save's enabled state is refreshed from the setter because CanExecuteSave depends on the
        // text, so blank or whitespace-only feedback keeps Save disabled.
        set { this.SetProperty(ref _pageFeedback, value, nameof(this.PageFeedback), this.SaveCommand.ChangeCanExecute); }
    }

    public Command CancelCommand { get; }

    public Command SaveCommand { get; }

    public Task<bool> ModalResult => _completionSource.Task;

    public Task Init(Guid contentId, int pageNumber)
    {
        _contentId = contentId;
        _pageNumber = pageNumber;

        Title = $"Feedback - Page {pageNumber}";

        return Task.CompletedTask;
    }

    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        // Both commands read IsBusy in their can-execute checks, so they have to be re-evaluated
        // whenever it changes.
        if(propertyName == nameof(IsBusy))
        {
            this.CancelCommand.ChangeCanExecute();
            this.SaveCommand.ChangeCanExecute();
        }
    }

    private async Task ExecuteSave()
    {
        // Checked again here so an invocation while busy or with blank text does nothing.
        if(!CanExecuteSave()) return;

        try
        {
            this.IsBusy = true;

            await DocumentFeedbackService.SubmitFeedback(
                _contentId,
                _pageNumber,
                PageFeedback);

            await Shell.Current.DisplayAlert("", "Thank you for submitting your feedback.", "OK");
            await this.CloseModal(true);
        }
        catch(Exception ex)
        {
            // A throw from the service or from the thank-you alert ends here, and the failure path
            // closes the modal with false.
            await OnSubmitFeedbackFailed(ex.Message, ex);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    private async Task OnSubmitFeedbackFailed(string error, Exception? ex = null)
    {
        if(ex != null)
        {
            AppLogger.Logger.Error(ex, "Failed to submit feedback for document {0}", _contentId);
        }
        else
        {
            AppLogger.Logger.Error("Failed to submit feedback for document {0}. {1}", _contentId, error);
        }

        await Shell.Current.DisplayAlert("", "An error occured while submitting your feedback.", "OK");
        await this.CloseModal(false);
    }

    public bool CanExecuteSave()
    {
        return !this.IsBusy && !string.IsNullOrWhiteSpace(PageFeedback);
    }

    public bool CanExecuteCancel()
    {
        return !this.IsBusy;
    }

    private async Task ExecuteCancel()
    {
        if(!CanExecuteCancel()) return;

        try
        {
            this.IsBusy = true;

            await this.CloseModal(false);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    async Task CloseModal(bool result)
    {
        // Navigates back first and completes the result afterwards, so whoever awaits ModalResult
        // resumes after the page has been popped.
        await Shell.Current.GoToAsync("..");
        _completionSource.SetResult(result);
    }

    public int PageNumber
    {
        get => _pageNumber;
        set => SetProperty(ref _pageNumber, value);
    }
}
