/*
 * Records one annotation change: its kind, the annotation id and page number, and optionally the
 * annotation itself, which is null when not supplied.
 */
using Eureka.Models;

namespace Eureka.ViewModels;

public class AnnotationChange
{
	public ChangeType ChangeType { get; private set; }
	public string AnnotationId { get; private set; }
	public int PageNumber { get; private set; }
	public AnnotationItem Annotation { get; private set; }

	public AnnotationChange(ChangeType changeType, string annotationId, int pageNumber, AnnotationItem annotation = null)
	{
		ChangeType = changeType;
		AnnotationId = annotationId;
		PageNumber = pageNumber;
		Annotation = annotation;
	}
}
