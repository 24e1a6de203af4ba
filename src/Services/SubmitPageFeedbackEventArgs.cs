namespace Eureka.Services;

using Eureka.Models;

/// <summary>
/// Event arguments for the SubmitFeedback event on the Eureka SDK
/// </summary>
public class SubmitPageFeedbackEventArgs : EventArgs
{
    /// <summary>
    /// Callback to notify the client that the user has chosen to submit the provided feedback.
    /// </summary>
    public ISubmitPageFeedbackHandler AsyncHandler { get; set; }
}
