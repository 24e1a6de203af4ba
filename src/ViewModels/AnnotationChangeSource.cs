/*
 * Relays changes written through the explicitly implemented IAnnotationChangeWriter to
 * AnnotationChanged subscribers, with itself as sender.
 */
namespace Eureka.ViewModels;

public class AnnotationChangeSource : IAnnotationChangeWriter
{
	public event EventHandler<AnnotationChange> AnnotationChanged;

	public IAnnotationChangeWriter Writer => this;

	void IAnnotationChangeWriter.OnAnnotationChanged(AnnotationChange change)
	{
		AnnotationChanged?.Invoke(this, change);
	}
}
