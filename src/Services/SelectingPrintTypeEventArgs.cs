namespace Eureka.Services;

/// <summary>
/// Event arguments for when the user selects the print type for the Eureka SDK
/// </summary>
public class SelectingPrintTypeEventArgs : EventArgs
{
    /// <summary>
    /// Callback to notify the client that the user has chosen to print using the selected display and make options.
    /// </summary>
    public ISelectPrintTypeHandler AsyncHandler { get; set; }
}
