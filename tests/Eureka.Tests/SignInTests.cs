/*
 * Runs sign-in through the Windows form. Empty fields give one error per field and no login error.
 * A wrong password gives the server's refusal and keeps the login page. The right credentials open
 * the documents list with both titles and store the user. A second start on the same data
 * directory skips the login page entirely.
 */
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;

namespace Eureka.Tests;

[Collection(AppCollection.Name)]
public class SignInTests
{
    [Fact]
    public async Task SignInShowsFieldErrorsThenRefusalThenStoresCredentialsAndOpensDocuments()
    {
        string dataDir = Directory.CreateTempSubdirectory("eureka-signin-").FullName;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            // A null vendor leaves none selected, hence the vendor error.
            var view = await AppDriver.SubmitSignInAsync(host, "", "", null);
            Assert.Equal("Please enter an email address", await AppDriver.LabelAsync(host, view, "UsernameErrorLabel"));
            Assert.Equal("Please enter a password", await AppDriver.LabelAsync(host, view, "PasswordErrorLabel"));
            Assert.Equal("Please select a vendor.", await AppDriver.LabelAsync(host, view, "VendorErrorLabel"));
            // The field errors stop the attempt before any request, so the login error stays
            // empty.
            Assert.Equal("", await AppDriver.LabelAsync(host, view, "LoginErrorLabel"));

            view = await AppDriver.SubmitSignInAsync(host, AppDriver.ReaderEmail, "wrong-pass", 0);
            Assert.Equal("Unrecognized email or password", await AppDriver.LabelAsync(host, view, "LoginErrorLabel"));
            Assert.IsType<LoginPage>(host.CurrentPage);

            var documents = await AppDriver.SignInAsync(host);
            var vm = (DocumentsViewModel)documents.BindingContext;
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => vm.Documents.Count == 2));
            Assert.Equal(new[] { "Field Guide to Coastal Birds", "Study Notes in Statistics" }, await host.RunOnUiAsync(() => vm.Documents.Select(d => d.Title).ToArray()));
            // The stored user's email shows the credentials were saved, which the second start
            // relies on.
            Assert.Equal(AppDriver.ReaderEmail, (await HttpAuthService.GetUserAsync())!.Email);
        }

        // A later start goes straight to Documents.
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            await host.WaitForCurrentPageAsync<DocumentsPage>();
            Assert.DoesNotContain(host.PagesShown, p => p is LoginPage);
        }
    }
}
