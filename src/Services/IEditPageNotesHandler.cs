/*
 * Edits one page's notes and returns the annotation changes made.
 */
using Eureka.ViewModels;

namespace Eureka.Services;

public interface IEditPageNotesHandler
{
    Task<List<AnnotationChange>> EditPageNotesAsync(Guid contentId, int pageNumber, bool enableNavigation = true);
}
