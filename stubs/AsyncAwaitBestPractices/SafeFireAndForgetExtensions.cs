// Stands in for AsyncAwaitBestPractices' SafeFireAndForget: awaits a task without blocking the caller; an exception
// is rethrown.
using System.Threading.Tasks;

namespace AsyncAwaitBestPractices
{
    public static class SafeFireAndForgetExtensions
    {
        public static async void SafeFireAndForget(this Task task)
        {
            await task.ConfigureAwait(false);
        }
    }
}
