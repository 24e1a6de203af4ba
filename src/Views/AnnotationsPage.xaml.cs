/*
 * Shows a document's annotations and hands the chosen one back through a task. The constructor
 * only stores the content id, list and title, and the view model receives them when the page
 * appears. Back presses and item taps become view-model commands.
 */
using System.Runtime.CompilerServices;
using Eureka.Models;
using Eureka.Services;
using Eureka.ViewModels;
using Microsoft.Maui.Controls;

namespace Eureka.Views;

public partial class AnnotationsPage : ContentPage
{
    readonly AnnotationsViewModel _viewModel;
    readonly List<AnnotationItem> _documentAnnotations;
    readonly Guid _contentId;

    readonly string _title;
    
    public AnnotationsPage()
    {
	    InitializeComponent();
    }

    public AnnotationsPage(Guid contentId, List<AnnotationItem> documentAnnotations, string title = "Annotations")
    {
        InitializeComponent();
        
        _viewModel = new AnnotationsViewModel();
        
        _contentId = contentId;
        _documentAnnotations = documentAnnotations;
        _title = title;

        BindingContext = _viewModel;
    }

    /// <summary>
    /// Callers await this task for the picked annotation; the view model decides when it completes.
    /// </summary>
    public Task<AnnotationItem> ModalResult => _viewModel.ModalResult;
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, after the base handler.
        await _viewModel.Init(_contentId, _documentAnnotations, _title);
    }

    protected override bool OnBackButtonPressed()
    {
        _viewModel.CancelCommand.Execute(null);
        // Returning true suppresses the default back navigation, leaving the outcome to the cancel
        // command.
        return true;
    }

    #region UI Events

    void OnAnnotationItemTapped(object sender, ItemTappedEventArgs e)
    {
        // Taps on items that are not an AnnotationItem are ignored.
        if (e.Item is AnnotationItem annotation)
        {
            _viewModel.SelectAnnotationCommand.Execute(annotation);
        }
    }

    #endregion
}
