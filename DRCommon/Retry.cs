using System;
using System.Threading;
using System.Threading.Tasks;

namespace DRCommon
{
    public static class Retry
    {
        /// <summary>
        /// Runs action until it returns true, at most maxRetries times, sleeping delay ms between
        /// tries. Before each retry shouldContinue (when given) gets the retry number and may stop
        /// the loop. Returns whether the action succeeded.
        /// </summary>
        public static bool DoWithRetry(Func<bool> action, int delay, int maxRetries, Func<int, bool> shouldContinue = null)
        {
            for (int idx = 0; idx < maxRetries; idx++)
            {
                if (idx > 0)
                {
                    if (shouldContinue != null && !shouldContinue(idx))
                    {
                        return false;
                    }
                    Thread.Sleep(delay);
                }
                if (action())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs action(param) once on another thread after delay ms.
        /// </summary>
        public static void DoWithDelay(Func<object, bool> action, object param, int delay)
        {
            Task.Delay(delay).ContinueWith(t =>
            {
                try
                {
                    action(param);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("DoWithDelay");
                }
            });
        }
    }
}
