/*
 * Shows the log page with an initialised LogFileViewModel as its binding context. The back button
 * pops one Shell level and logs any navigation error instead of letting it escape the async void
 * handler.
 */
using Eureka.Utils;
using Eureka.ViewModels;

namespace Eureka.Views;

public partial class LogFilePage : ContentPage
{
    public LogFilePage()
    {
        InitializeComponent();

        var viewModel = new LogFileViewModel();

        viewModel.Init();

        BindingContext = viewModel;
    }

    public async void BackButton_Pressed(object sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception exception)
        {
            AppLogger.Logger.Error(exception);
        }
    }
}
