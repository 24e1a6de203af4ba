/*
 * Submits feedback for one page of a document, reporting success.
 */
namespace Eureka.Services;

public interface ISubmitPageFeedbackHandler
{
    Task<bool> SubmitPageFeedbackAsync(Guid contentId, int pageNumber);
}
