/*
 * Registers the Mac Catalyst application delegate, which builds the app through
 * MauiProgram.CreateMauiApp.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace Eureka.Platforms.MacCatalyst;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
