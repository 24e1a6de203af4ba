/*
 * Stores feedback text for one page of a document, either by sending it to the server or by
 * appending it to the local annotations file. SubmitFeedback picks the route from
 * ConnectivityOfflineAware. Both helpers catch their own exceptions and report through
 * Result<bool>, so only SubmitFeedback throws. DocumentFeedbackItem is the payload shape the API
 * call sends.
 */
using Eureka.Models;
using Eureka.Utils;
using System;
using System.Threading.Tasks;

namespace Eureka.Services
{
    /// <summary>
    /// One feedback entry tied to a document and page; the API call receives a collection of these,
    /// here always holding one.
    /// </summary>
    public class DocumentFeedbackItem
    {
        public Guid ContentId { get; set; }

        public int PageNumber { get; set; }

        public string Feedback { get; set; }
    }

    public static class DocumentFeedbackService
    {
        /// <summary>
        /// When offline, feedback goes straight to the local annotations file. When online, the API
        /// is tried first and the local file is the fallback. An exception is thrown when the local
        /// save is needed and fails, carrying its message.
        /// </summary>
        public static async Task SubmitFeedback(Guid contentId, int pageNumber, string feedback)
        {
            if (ConnectivityOfflineAware.IsOffline)
            {
                Result<bool> saved = await SaveFeedbackToLocalAnnotations(contentId, pageNumber, feedback);
                if (!saved.Succeeded)
                {
                    throw new Exception(saved.Message);
                }
                return;
            }

            Result<bool> result = await SubmitFeedbackToApi(contentId, pageNumber, feedback);
            // Any API failure, whether an error response or a caught exception, falls back to the
            // local save, so online feedback is lost only if both fail. The API's failure message
            // is then replaced by the local one.
            if (!result.Succeeded)
            {
                result = await SaveFeedbackToLocalAnnotations(contentId, pageNumber, feedback);
                if (!result.Succeeded)
                {
                    throw new Exception(result.Message);
                }
            }
        }

        private static async Task<Result<bool>> SubmitFeedbackToApi(Guid contentId, int pageNumber, string feedback)
        {
            try
            {
                AppLogger.Logger.Info("Submitting feedback for document {0} at Page: {1}", contentId, pageNumber);

                // The argument is a collection expression holding a single entry.
                var response = await HttpDocumentsService.SubmitDocumentFeedback([
                    new DocumentFeedbackItem { ContentId = contentId, PageNumber = pageNumber, Feedback = feedback }
                ]);

                AppLogger.Logger.Info("Submitted feedback for document {0} at Page {1}. (HTTP {2})",
                    contentId, pageNumber, response.StatusCode);
                // A non-success response becomes a failed result carrying the service's message
                // instead of an exception.
                return response.Succeeded
                    ? Result.Succeeded(true)
                    : Result.Failed<bool>(response.Message);
            }
            catch (Exception x)
            {
                // Exceptions are folded into a failed Result so that SubmitFeedback can fall back
                // to the local save instead of unwinding.
                string message = "Error submitting feedback: " + x.Message;
                AppLogger.Logger.Error(message, x);
                return Result.Failed<bool>(message);
            }
        }

        private static async Task<Result<bool>> SaveFeedbackToLocalAnnotations(Guid contentId, int pageNumber, string feedback)
        {
            try
            {
                AppLogger.Logger.Info($"Saving feedback for document {contentId} to local annotations file");

                var fileAnnos = await FileSystemAnnotationsService.GetLocalAnnotationsAsync(contentId, true);

                // The page number and text are stored as a PageNote; the content id is carried by
                // which annotations file was opened.
                await fileAnnos.AppendFeedbackAsync(new PageNote() { PageNumber = pageNumber, Note = feedback });

                return Result.Succeeded(true);
            }
            catch (Exception x)
            {
                // No fallback follows this path; SubmitFeedback turns this message into a thrown
                // exception.
                string message = "Error saving feedback: " + x.Message;
                AppLogger.Logger.Error(message, x);
                return Result.Failed<bool>(message);
            }
        }
    }
}
