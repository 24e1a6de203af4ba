using Eureka.Models;
using Eureka.ViewModels;

namespace Eureka.Views.Platforms.iOS;

public partial class LoginPageView : ContentView
{
    private LoginViewModel _viewModel;

    public LoginPageView()
    {
        InitializeComponent();
        
        _viewModel = new LoginViewModel();
        // Entries start from the view model's values, so each later TextChanged copies them back
        // unchanged.
        Username.Text = _viewModel.Username;
        Password.Text = _viewModel.Password;
        Vendor.ItemsSource = Company.AllCompanies.Select(c => c.Name).ToList();
        if (_viewModel.SelectedVendor != null)
        {
            Vendor.SelectedItem = _viewModel.SelectedVendor.Name;
        }
    }

    private void OnUsernameTextChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.Username = Username.Text;
    }

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.Password = Password.Text;
    }

    private void OnVendorSelectionChanged(object sender, EventArgs e)
    {
        var selectedName = Vendor.SelectedItem as string;
        // The picker holds only names, so the company is looked up by name; an unmatched or null
        // selection sets SelectedVendor to null.
        _viewModel.SelectedVendor = Company.AllCompanies.FirstOrDefault(c => c.Name == selectedName);
    }
    
    /// <summary>
    /// async void because it is an event handler; exceptions from ExecuteLogin are not caught here,
    /// but the reset of the spinner and button below runs however login ends.
    /// </summary>
    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // Show loading UI
        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;
        // Disabling the button blocks a second tap from starting a parallel login while this one
        // is awaited.
        SubmitButton.IsEnabled = false;
        SubmitButton.Text = "Signing in...";

        try
        {
            // Run login logic
            await _viewModel.ExecuteLogin();

            // Update UI
            UsernameErrorLabel.Text = _viewModel.Errors["Username"];
            PasswordErrorLabel.Text = _viewModel.Errors["Password"];
            VendorErrorLabel.Text = _viewModel.Errors["SelectedVendor"];
            LoginErrorLabel.Text = _viewModel.LoginError;
        }
        finally
        {
            // Hide loading UI
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            SubmitButton.IsEnabled = true;
            SubmitButton.Text = "Submit";
        }
    }
    
}
