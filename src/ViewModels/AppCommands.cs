/*
 * Holds app-wide commands built once in the static constructor: logout, about, log file viewing
 * and help. Each command wraps its Execute method in a try/catch that logs exceptions, because the
 * async lambdas run as fire-and-forget handlers. The Execute methods are public and can also be
 * awaited directly, in which case exceptions reach the caller.
 */
using Eureka.Services;
using Eureka.Utils;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace Eureka.ViewModels;

public static class AppCommands
{
    public static Command LogoutCommand { get; private set; }
    public static Command AboutCommand { get; private set; }
    public static Command OpenLogFileCommand { get; private set; }
    public static Command OpenPrintLogFileCommand { get; private set; }
    public static Command HelpCommand { get; private set; }

    static AppCommands()
    {
        LogoutCommand = new Command(async () =>
        {
            try
            {
                await ExecuteLogout();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        });

        AboutCommand = new Command(async () =>
        {
            try
            {
                await ExecuteGoToAboutPage();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        });

        OpenLogFileCommand = new Command(async () =>
		{
            try
            {
                await ExecuteOpenLogFile();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        });

        HelpCommand = new Command(async () =>
        {
            try
            {
                await ExecuteOpenHelp();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        });
    }

	public static async Task ExecuteLogout()
	{
		await HttpAuthService.LogoutAsync();
        // The absolute "//Login" route replaces the navigation stack, so back navigation does not
        // return to signed-in pages after logout.
        await Shell.Current.GoToAsync("//Login");
	}

	public static async Task ExecuteGoToAboutPage()
	{
        // This relative route pushes About onto the current stack, so the ".." in AboutViewModel
        // returns here.
        await Shell.Current.GoToAsync("About");
	}

    public static async Task ExecuteOpenLogFile()
    {
        // This command opens the Log page only when the file exists. Otherwise it shows an alert
        // with an empty title.
        if (File.Exists(MauiProgram.LogFilePath))
        {
            await Shell.Current.GoToAsync("Log");
        }
        else
        {
            await Shell.Current.DisplayAlert("", "Log file does not exist.", "OK");
        }
	}

    public static async Task ExecuteOpenHelp()
    {
        // Uses the system browser launcher rather than an in-app page.
        await Browser.OpenAsync("https://www.help-portal.example/faq");
    }
}
