/*
 * Lets callers await the print settings task held by the view model.
 */
using System.Threading.Tasks;
using Eureka.Models;

namespace Eureka.Views.Platforms.Windows;

public partial class PrintSettingsView
{
    public Task<PrintSettings> ModalResult => _viewModel.ModalResult;
}    
