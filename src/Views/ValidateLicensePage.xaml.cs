/*
 * Page code-behind whose button handler navigates to the Documents route, starts
 * TimerValidateLicenseService and logs completion, logging any exception instead of rethrowing it.
 */
using Eureka.Services;
using static Eureka.Utils.AppLogger;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Platform;
using System;

namespace Eureka.Views;

public partial class ValidateLicensePage : ContentPage
{
    public ValidateLicensePage()
    {
        InitializeComponent();
    }

    private async void Button_Pressed(object sender, EventArgs e)
    {
        try
        {
            // Navigation is awaited first, so if it throws, the service is not started and no
            // completion message is logged.
            await Shell.Current.GoToAsync($"//Documents");
            TimerValidateLicenseService.Start();
            Logger.Info("License Check Completed");
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }
}
