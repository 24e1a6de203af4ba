/*
 * Login page whose code-behind places the Windows LoginPageView inside PlatformViewContainer once
 * the XAML has loaded.
 */
using Microsoft.Maui.Controls;

namespace Eureka.Views;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
        // Must run after InitializeComponent, which creates PlatformViewContainer.
        PlatformInitialize();
    }

    private void PlatformInitialize()
    {
        PlatformViewContainer.Content = new Platforms.Windows.LoginPageView();
    }
}
