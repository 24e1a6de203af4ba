/*
 * A Mac Catalyst login view that creates its own LoginViewModel, copies the model's starting
 * username and password into the entries, then makes it the binding context. Text-changed handlers
 * write each edit back to the model. The submit handler runs the login and shows the model's error
 * messages, and the picker handler sets the selected vendor from an action sheet. Both async
 * handlers log exceptions instead of rethrowing them.
 */
using Eureka.Utils;
using Eureka.ViewModels;

namespace Eureka.Views.Platforms.MacCatalyst;

public partial class LoginPageView : ContentView
{
    private readonly LoginViewModel _viewModel;

    public LoginPageView()
    {
        InitializeComponent();
        _viewModel = new LoginViewModel();
        // The entries are filled by hand from the model so they show its starting values.
        Username.Text = _viewModel.Username;
        Password.Text = _viewModel.Password;
        BindingContext = _viewModel;
    }

    private void OnUsernameTextChanged(object sender, TextChangedEventArgs e)
    {
        // Copies the entry on every change, so ExecuteLogin sees the latest text.
        _viewModel.Username = Username.Text;
    }

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
    {
        _viewModel.Password = Password.Text;
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        try
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            SubmitButton.IsEnabled = false;
            
            SubmitButton.Text = "Signing in...";
            
            // The busy state is restored in the finally, even if this or the lines below throw.
            await _viewModel.ExecuteLogin();
                
            // Errors are read after the await, so the labels show this attempt's result; a failing
            // key lookup jumps to the catch and leaves the remaining labels unchanged.
            UsernameErrorLabel.Text = _viewModel.Errors["Username"];
            PasswordErrorLabel.Text = _viewModel.Errors["Password"];
            VendorErrorLabel.Text = _viewModel.Errors["SelectedVendor"];
            LoginErrorLabel.Text = _viewModel.LoginError;
        }
        catch (Exception exception)
        {
            AppLogger.Logger.Error(exception);
        }
        finally
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            SubmitButton.IsEnabled = true;
            SubmitButton.Text = "Submit";
        }
    }

    private async void OnPickerClicked(object? sender, EventArgs eventArgs)
    {
        try
        {
            // Labels follow vendor order; a null vendor gives a null label.
            var labels = _viewModel.Vendors.Select(p => p?.Name).ToArray();
            // Show the action sheet
            string selectedLabel = await Shell.Current.DisplayActionSheet(
                "Select an option", 
                "Cancel", 
                null, 
                labels
            );

            // Handle the selection
            if (string.IsNullOrEmpty(selectedLabel) || selectedLabel == "Cancel")
            {
                return;
            }

            // The match is by name, so if two vendors share a name the first one wins.
            var vendor = _viewModel.Vendors.FirstOrDefault(p => p?.Name == selectedLabel);
            if (vendor == null)
            {
                return;
            }
            
            _viewModel.SelectedVendor = vendor;
        }
        catch (Exception exception)
        {
            AppLogger.Logger.Error(exception);
        }
    }
}
