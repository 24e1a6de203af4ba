/*
 * Accepts one annotation change per call.
 */
namespace Eureka.ViewModels;

public interface IAnnotationChangeWriter
{
    public void OnAnnotationChanged(AnnotationChange change);
}
