/*
 * View model for the about page. It exposes the app version label and a back command that pops the
 * Shell navigation stack on the main thread, logging any exception instead of letting it escape.
 */
using Eureka.Utils;
using System;
using System.Windows.Input;

namespace Eureka.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string AppVersionString => App.AppVersionLabel;

        public ICommand GoBackCommand { get; }

        public AboutViewModel()
        {
            Title = "About";
            // The async lambda runs as an async void handler, so the outer catch logs failures
            // that would otherwise escape it. Navigation is marshalled to the main thread because
            // Shell navigation runs on the UI thread.
            GoBackCommand = new Command(async () =>
            {
                try
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            Shell.Current.GoToAsync("..", true);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Logger.Error(ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex);
                }
            });
        }
    }
}
