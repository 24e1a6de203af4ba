/*
 * Defines the collection every app test joins and checks start-up. A first start shows the loading
 * page, then the Windows sign-in view at //Login, and writes its log under the data directory. A
 * later start returns to the open document, unless the previous restore was marked as begun and
 * never finished.
 */
using Eureka.Services;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

/// <summary>
/// Tests that run the app on the host stand-in. MAUI's statics make the app process-global: these
/// tests run one after another (never in parallel), each starting and stopping its own app.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<ContentServer>
{
    /// <summary>
    /// The name ties each Collection attribute to this definition, so all the classes share one
    /// ContentServer.
    /// </summary>
    public const string Name = "App on the host stand-in";
}

[Collection(AppCollection.Name)]
public class StartTests
{
    [Fact]
    public async Task FirstStartShowsLoadingThenTheWindowsSignIn()
    {
        await using var host = await AppDriver.StartAsync();
        var dataDir = host.DataDir;

        // PagesShown records every page in the order shown; the first is the loading page.
        Assert.IsType<LoadingPage>(host.PagesShown[0]);
        var login = await host.WaitForPageAsync<LoginPage>();
        var (route, signIn) = await host.RunOnUiAsync(() =>
            (Microsoft.Maui.Controls.Shell.Current.CurrentState.Location.OriginalString,
             login.FindByName<Microsoft.Maui.Controls.ContentView>("PlatformViewContainer").Content));
        Assert.Equal("//Login", route);
        Assert.IsType<Eureka.Views.Platforms.Windows.LoginPageView>(signIn);
        Assert.Empty(host.UnhandledExceptions);

        Assert.StartsWith(dataDir, MauiProgram.LogFilePath);
        Assert.Contains("MAUI App Starting", await File.ReadAllTextAsync(MauiProgram.LogFilePath));
    }

    [Fact]
    public async Task StartReturnsToTheOpenDocumentUnlessThatRestoreNeverFinished()
    {
        string dataDir = Directory.CreateTempSubdirectory("eureka-restore-").FullName;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var list = await AppDriver.SignInAsync(host);
            var row = (await AppDriver.DocumentRowsAsync(host, list, 2))[0];
            await AppDriver.ToggleDownloadAsync(host, list, row, true);
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => row.IsDownloaded));
            // Selecting the row opens the viewer, as a tap would.
            await host.RunOnUiAsync(() => AppDriver.Find<CollectionView>(list, "DocumentsCollectionView").SelectedItem = row);
            await host.WaitForCurrentPageAsync<PdfViewerPage>();
            // Polled because the navigation state may be saved after the viewer appears.
            await AppDriver.WaitUntilAsync(() => Task.FromResult(NavigationStateService.GetLastState().Page == "document"));
        }

        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            await host.WaitForCurrentPageAsync<PdfViewerPage>();
            // The viewer page loaded: the restore is complete.
            await AppDriver.WaitUntilAsync(() => Task.FromResult(!NavigationStateService.DidPreviousRestoreFail()));
            // As a start that died while restoring leaves it.
            NavigationStateService.BeginRestoreAttempt();
        }

        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            await host.WaitForCurrentPageAsync<DocumentsPage>();
            // The pause gives a wrongly restored viewer time to appear before the negative check.
            await Task.Delay(500);
            Assert.DoesNotContain(host.PagesShown, p => p is PdfViewerPage);
            // After the unfinished restore, the start discards the saved page instead of keeping
            // it for later.
            Assert.Null(NavigationStateService.GetLastState().Page);
        }
    }
}
