/*
 * Drives a modal annotation list. Init stores the content id and document annotations, sets the
 * title, and loads them grouped by page. The caller then awaits ModalResult, which completes after
 * the page pops, with the chosen annotation or with null on cancel. A _closing flag lets only the
 * first pick or cancel act.
 */
using Eureka.Models;
using Eureka.Services;
using Microsoft.Maui.Controls;

namespace Eureka.ViewModels;

public class AnnotationsViewModel : BaseViewModel
{
	private Guid _contentId;
	/// <summary>
	/// Created once per instance, so each view model serves one modal session; a completed result
	/// cannot be reset.
	/// </summary>
	private readonly TaskCompletionSource<AnnotationItem> _modalResult;
	private List<AnnotationItem> _documentAnnotations;
	private List<AnnotationGroup> _annotations;
	private bool _closing;

	public AnnotationsViewModel()
	{
		_modalResult = new TaskCompletionSource<AnnotationItem>();
		CancelCommand = new Command(ExecuteCancel);
		SelectAnnotationCommand = new Command<AnnotationItem>(ExecuteSelectAnnotation);
	}

	public async Task Init(Guid contentId, List<AnnotationItem> documentAnnotations, string title = "Annotations")
	{
		_contentId = contentId;
		_documentAnnotations = documentAnnotations;

		Title = title;

		Annotations = await AnnotationsViewModelHelper.LoadAnnotations(_contentId, _documentAnnotations);
	}

	public Task<AnnotationItem> ModalResult => _modalResult.Task;

	public List<AnnotationGroup> Annotations
	{
		get => _annotations;
		set => SetProperty(ref _annotations, value);
	}

	public Command CancelCommand { get; private set; }
	public Command<AnnotationItem> SelectAnnotationCommand { get; private set; }

	private async void ExecuteCancel(object obj)
	{
		// The first pick or cancel closes the page; a later one (a second tap) does nothing.
		if (_closing) return;
		_closing = true;
		// The result is set only after navigation back finishes, so awaiting callers resume with
		// the page already gone.
		await Shell.Current.GoToAsync("..");
		_modalResult.TrySetResult(null);
	}

	private async void ExecuteSelectAnnotation(AnnotationItem annotationItem)
	{
		if (_closing) return;
		_closing = true;
		await Shell.Current.GoToAsync("..");
		// SetResult throws if the task is already complete; the _closing guard lets only one path
		// reach here.
		_modalResult.SetResult(annotationItem);
	}
}
