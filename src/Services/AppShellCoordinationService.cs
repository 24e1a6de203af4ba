/*
 * Each closed type T gets its own static TaskCompletionSource, shared app-wide and replaceable
 * through the setter.
 */
using System.Threading.Tasks;

namespace Eureka.Services
{
    public static class AppShellCoordinationService<T>
    {
        public static TaskCompletionSource<T> ResultSource { get; set; } = new();
    }
}
