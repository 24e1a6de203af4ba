/*
 * Walks the menu's choices in one session. Each ChooseAsync queues the answer for the menu's
 * choice dialog and then clicks MenuButton on the current page. About shows the version, FAQ opens
 * a browser link, View Log File shows the log as HTML, and Logout returns to sign-in and clears
 * the logged-in state.
 */
using Eureka.Services;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

[Collection(AppCollection.Name)]
public class MenuTests
{
    /// <summary>
    /// The answer is queued before the click because the click is what shows the choice dialog.
    /// </summary>
    private static async Task ChooseAsync(AppHost host, string choice)
    {
        Dialogs.Enqueue(choice);
        await AppDriver.ClickAsync(host, AppDriver.Find<Button>(host.Window.Page!, "MenuButton"));
    }

    [Fact]
    public async Task MenuShowsAboutOpensFaqShowsTheLogAndLogsOut()
    {
        await using var host = await AppDriver.StartAsync();
        await AppDriver.SignInAsync(host);

        await ChooseAsync(host, "About");
        var about = await host.WaitForCurrentPageAsync<AboutPage>();
        Assert.Equal("v1.2.1.0 (1)", await AppDriver.LabelAsync(host, about, "VersionLabel"));
        await AppDriver.ClickAsync(host, AppDriver.Find<Button>(about, "CloseButton"));
        await host.WaitForCurrentPageAsync<DocumentsPage>();

        BrowserLog.Clear();
        await ChooseAsync(host, "FAQ");
        Assert.Equal("https://www.help-portal.example/faq", await BrowserLog.WaitForAsync());

        await ChooseAsync(host, "View Log File");
        var log = await host.WaitForCurrentPageAsync<LogFilePage>();
        string html = await host.RunOnUiAsync(() => ((HtmlWebViewSource)((Eureka.ViewModels.LogFileViewModel)log.BindingContext).Source).Html);
        // The page shows the same log that start-up writes, as StartTests checks.
        Assert.Contains("MAUI App Starting", html);
        await host.RunOnUiAsync(() => Shell.Current.GoToAsync(".."));
        await host.WaitForCurrentPageAsync<DocumentsPage>();

        await ChooseAsync(host, "Logout");
        await host.WaitForCurrentPageAsync<LoginPage>();
        Assert.False(await HttpAuthService.GetIsLoggedInAsync());
    }
}
