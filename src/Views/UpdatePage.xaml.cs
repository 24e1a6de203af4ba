/*
 * Offers the user an update prompt. The update button opens the current platform's download or
 * store page in the browser, and then both buttons navigate back one level in the Shell.
 */
using Eureka.Utils;
using Microsoft.Maui.ApplicationModel;

namespace Eureka.Views;

public partial class UpdatePage : ContentPage
{
    public UpdatePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A platform not matched by any of the four cases opens no link, but the page is still closed.
    /// </summary>
    async void UpdateButton(object sender, EventArgs e)
    {
        switch(AppVersionHelper.GetCurrentPlatformEnum())
        {
            case AppVersionHelper.Platform.Windows:
                await Browser.OpenAsync(new Uri("https://downloads.example/eureka/Eureka.UWP.Packaging_1.3.8.0_x86.msixbundle"));
                break;
            case AppVersionHelper.Platform.Android:
                await Browser.OpenAsync(new Uri("https://play.google.com/store/apps/details?id=com.example.eureka"));
                break;
            case AppVersionHelper.Platform.MacOS:
                await Browser.OpenAsync(new Uri("https://downloads.example/eureka/Eureka.MacOS-1.2.2.pkg"));
                break;
            case AppVersionHelper.Platform.iOS:
                await Browser.OpenAsync(new Uri("https://apps.apple.com/us/app/eureka-viewer/id0000000000?ign-itsct=apps_box&ign-itscg=30200"));
                break;
        }
        // Navigation back runs only after the browser call returns, so the page closes whether or
        // not a link was opened.
        await Shell.Current.GoToAsync("..");
    }

    async void CancelButton(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
