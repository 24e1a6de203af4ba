using System.Threading;
using System.Threading.Tasks;

namespace Eureka.Utils
{
    /// <summary>
    /// Counting semaphore whose waits are tasks; AsyncLock uses it with a count of one.
    /// </summary>
    public class AsyncSemaphore
    {
        private readonly SemaphoreSlim m_semaphore;

        public AsyncSemaphore(int initialCount)
        {
            m_semaphore = new SemaphoreSlim(initialCount);
        }

        public Task WaitAsync() => m_semaphore.WaitAsync();

        public void Release() => m_semaphore.Release();
    }
}
