using System.Threading.Tasks;

namespace Dalrotia.VPN.Core
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Logs the exception of a task that nobody waits for, instead of letting it go unseen.
        /// </summary>
        public static Task CatchAll(this Task task)
        {
            return task.ContinueWith(t => Serilog.Log.Error(t.Exception, "Background task failed"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
