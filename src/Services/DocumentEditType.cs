/*
 * Bit flags, so annotation and bookmark changes combine as the value 3.
 */
namespace Eureka.Services;

[Flags]
public enum DocumentEditType
{
    AnnotationsChanged = 1,
    BookmarksChanged = 2
}
