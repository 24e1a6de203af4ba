/*
 * Shows annotations in a modal list and returns the chosen one, or null.
 */
using Eureka.Models;

namespace Eureka.Services;

public interface IAnnotationListHandler
{
    Task<AnnotationItem?> ViewModalAnnotationListAsync(string dialogTitle, List<AnnotationItem> documentAnnotations);
}
