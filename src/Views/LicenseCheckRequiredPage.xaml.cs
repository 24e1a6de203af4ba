/*
 * Code-behind for a page whose only logic is loading its XAML layout.
 */
using Microsoft.Maui.Graphics;

namespace Eureka.Views;

public partial class LicenseCheckRequiredPage : ContentPage
{
    public LicenseCheckRequiredPage()
    {
        InitializeComponent();
    }
}
