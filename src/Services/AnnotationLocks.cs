/*
 * Holds two AsyncLock instances that are created once for each AnnotationLocks object and exposed
 * as read-only properties.
 */
using Eureka.Utils;

namespace Eureka.Services
{
    public class AnnotationLocks
    {
        public AsyncLock FileLock { get; } = new AsyncLock();
        public AsyncLock PendingFileLock { get; } = new AsyncLock();
    }
}
