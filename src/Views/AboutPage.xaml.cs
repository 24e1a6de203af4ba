/*
 * Shows the app's about screen. The page binds to itself so its view can read the version label
 * and title, logs when it appears, and navigates back when closed.
 */
using System;
using Eureka.Utils;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace Eureka.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            // Binding to itself lets the XAML read AppVersionString and Title straight from the
            // page.
            BindingContext = this;
        }

        public string AppVersionString => App.AppVersionLabel;
        public new string Title => "About Eureka";

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppLogger.Logger.Debug("AboutPage appearing!");
        }
        
        async void OnCloseClicked(object? sender, EventArgs e)
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() => 
                {
                    try
                    {
                        // The ".." route moves back one level in the Shell stack, with animation.
                        Shell.Current.GoToAsync("..", true);
                    }
                    catch (Exception navEx)
                    {
                        AppLogger.Logger.Error(navEx);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }
        }
    }
}
