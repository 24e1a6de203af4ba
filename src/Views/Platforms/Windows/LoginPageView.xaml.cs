/*
 * Provides a Windows sign-in form whose code-behind keeps a LoginViewModel in step by hand rather
 * than through bindings. The constructor copies the view model's username, password and vendor
 * into the controls, the change handlers write edits back, and the submit handler runs the login
 * and copies the resulting error messages into labels.
 */
using System;
using System.Linq;
using Eureka.Models;
using static Eureka.Utils.AppLogger;
using Eureka.ViewModels;
using Microsoft.Maui.Controls;

namespace Eureka.Views.Platforms.Windows;

public partial class LoginPageView : ContentView
{
    private readonly LoginViewModel _viewModel;

    public LoginPageView()
    {
        InitializeComponent();

        _viewModel = new LoginViewModel();

        Username.Text = _viewModel.Username;
        Password.Text = _viewModel.Password;

        // Initialize Picker
        Vendor.ItemsSource = Company.AllCompanies.Select(c => c.Name).ToList();
        // Without a stored vendor the picker starts with no selection.
        if (_viewModel.SelectedVendor != null)
        {
            Vendor.SelectedItem = _viewModel.SelectedVendor.Name;
        }
    }
    
    private void OnUsernameTextChanged(object? sender, TextChangedEventArgs e) => 
        _viewModel.Username = Username.Text;

    private void OnPasswordTextChanged(object? sender, TextChangedEventArgs e) => 
        _viewModel.Password = Password.Text;


    private void OnVendorSelectionChanged(object sender, EventArgs e)
    {
        // Update ViewModel's SelectedVendor based on picker selection
        var selectedName = Vendor.SelectedItem as string;
        // Vendors are matched by display name, so the first company with that name wins and an
        // unknown or cleared selection sets the vendor to null.
        _viewModel.SelectedVendor = Company.AllCompanies.FirstOrDefault(c => c.Name == selectedName);
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        try
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
            SubmitButton.IsEnabled = false;
            SubmitButton.Text = "Signing in...";
            await _viewModel.ExecuteLogin();
            // If ExecuteLogin throws, these labels are skipped and keep their previous text; the
            // exception is only logged.
            UsernameErrorLabel.Text = _viewModel.Errors["Username"];
            PasswordErrorLabel.Text = _viewModel.Errors["Password"];
            VendorErrorLabel.Text = _viewModel.Errors["SelectedVendor"];
            LoginErrorLabel.Text = _viewModel.LoginError;
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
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
