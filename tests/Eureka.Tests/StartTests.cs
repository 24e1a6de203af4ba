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
}
