/*
 * Keeps an Android login form and a LoginViewModel in step by hand. The constructor copies the
 * model's username, password and vendor into the controls, and each change handler writes one
 * control back into the model. The submit handler runs the model's login, then copies its field
 * errors and login error into labels. The picker shows vendors by name, so names link it to
 * Company.AllCompanies.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Eureka.ViewModels;
using Eureka.Models;
using Eureka.Utils;

namespace Eureka.Views.Platforms.Android;

public partial class LoginPageView : ContentView
{
	private readonly LoginViewModel _viewModel;

	public LoginPageView()
	{
		InitializeComponent();
        _viewModel = new LoginViewModel();

        // Initialize UI from ViewModel
        Username.Text = _viewModel.Username;
        Password.Text = _viewModel.Password;

        // Populate vendor picker
        Vendor.ItemsSource = Company.AllCompanies.Select(c => c.Name).ToList();
        // The picker holds names rather than Company objects, so a saved vendor is selected by its
        // Name.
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
        string selectedName = Vendor.SelectedItem as string;
        // Takes the first company with that name; with no selection or no match, the model's
        // vendor becomes null.
        _viewModel.SelectedVendor = Company.AllCompanies.FirstOrDefault(c => c.Name == selectedName);
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        try
        {
            // Show loading indicator
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            SubmitButton.IsEnabled = false;
            SubmitButton.Text = "Signing in...";

            // The error labels are refreshed only after the login completes; a throw skips them
            // and is only logged.
            await _viewModel.ExecuteLogin();
            UsernameErrorLabel.Text = _viewModel.Errors["Username"];
            PasswordErrorLabel.Text = _viewModel.Errors["Password"];
            VendorErrorLabel.Text = _viewModel.Errors["SelectedVendor"];
            LoginErrorLabel.Text = _viewModel.LoginError;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
        }
        finally
        {
            // Restored however the sign-in ended, so the user can try again.
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            SubmitButton.IsEnabled = true;
            SubmitButton.Text = "Submit";
        }
    }
}
