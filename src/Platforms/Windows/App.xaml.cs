using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Eureka.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton application object. This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Loads the resources declared in App.xaml before MAUI starts.
        this.InitializeComponent();
    }

    /// <summary>
    /// WinUI startup hands all app setup to the shared MauiProgram, so services and pages are
    /// configured in one place for every platform.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
