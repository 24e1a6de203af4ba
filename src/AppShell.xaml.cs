using Eureka.ViewModels;
using Eureka.Views;
using Eureka.Utils;
using Microsoft.Maui.Controls;
using System.Diagnostics.CodeAnalysis;

namespace Eureka
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Required for XAML
            InitializeComponent();
            
            // Disable flyout/hamburger menu across all platforms
            FlyoutBehavior = FlyoutBehavior.Disabled;
            
            // Explicitly set BindingContext to ensure proper binding resolution
            BindingContext = this;

            // Register routes for pages that are navigated to from code/pages.
            Routing.RegisterRoute("Login", typeof(LoginPage));
            // These names must match the strings passed to GoToAsync, such as "About" below.
            Routing.RegisterRoute("Loading", typeof(LoadingPage));
            Routing.RegisterRoute("About", typeof(AboutPage));
            Routing.RegisterRoute("Viewer", typeof(PdfViewerPage));
            Routing.RegisterRoute("PrintDestinations", typeof(PrintDestinationsPage));
            Routing.RegisterRoute("ValidateLicense", typeof(ValidateLicensePage));
            Routing.RegisterRoute("Log", typeof(LogFilePage));
            Routing.RegisterRoute("LicenseCheckRequiredPage", typeof(LicenseCheckRequiredPage));
            Routing.RegisterRoute("UpdatePage", typeof(UpdatePage));
            Routing.RegisterRoute("VideoPlayerPage", typeof(VideoPlayerPage));
            Routing.RegisterRoute("VideoDownloadPage", typeof(VideoDownloadPage));

            // Subscribe to Shell navigation to keep header title in sync
            Navigated += (_, __) => UpdateTitle();
            
            // Sets the label once before the first Navigated event fires.
            UpdateTitle();
        }
        
        /// <summary>
        /// Displays a dropdown menu with options when the menu button is clicked.
        /// Options include Logout, About, FAQ, and View Log File.
        /// </summary>
        private async void ToggleDropdown(object sender, EventArgs e)
        {
            // This is an async void event handler, so an exception not caught here would escape to
            // the UI thread; errors are logged instead.
            try
            {
                // Show platform-native dropdown menu
                var action = await Current.DisplayActionSheet(
                    "Options",
                    "Cancel",
                    null,
                    "Logout", "About", "FAQ", "View Log File");

                // The case strings must match the button labels passed to DisplayActionSheet
                // exactly; Cancel, dismissal (null) or any other value falls through and does
                // nothing.
                switch (action)
                {
                    case "Logout":
                        await AppCommands.ExecuteLogout();
                        break;
                    case "About":
                        // Navigate to About page via route
                        await Shell.Current.GoToAsync("About");
                        break;
                    case "FAQ":
                        await AppCommands.ExecuteOpenHelp();
                        break;
                    case "View Log File":
                        await AppCommands.ExecuteOpenLogFile();
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        }
        
        /// <summary>
        /// Called both from the constructor and after every navigation; any exception is swallowed,
        /// so a missing title never breaks navigation.
        /// </summary>
        private void UpdateTitle()
        {
            try
            {
                // During startup or mid-navigation CurrentPage can still be null or untitled,
                // hence the fallbacks below.
                string? title = Current?.CurrentPage?.Title;

                if (string.IsNullOrWhiteSpace(title))
                {
                    // Fallbacks in case CurrentPage isn't available immediately
                    title = CurrentItem?.CurrentItem?.CurrentItem?.Title
                             ?? CurrentItem?.CurrentItem?.Title
                             ?? CurrentItem?.Title;
                }

                // When no page or shell item has a title, "Dashboard" is shown, replacing the
                // "Documents" text set in XAML.
                TitleLabel.Text = string.IsNullOrWhiteSpace(title) ? "Dashboard" : title;
            }
            catch
            {
                // ignore
            }
        }
    }
}
