namespace Eureka.Services;

/// <summary>
/// Event arguments for when the user selects the print/print settings for the Eureka SDK
/// </summary>
public class SelectingPrintSettingsEventArgs : EventArgs
{
    /// <summary>
    /// Callback to notify the client that the user has chosen to print using the display and make options selected by the user.
    /// </summary>
    public ISelectPrintSettingsHandler AsyncHandler { get; set; }
}
