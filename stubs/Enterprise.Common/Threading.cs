// Replacement of the maker's framework (Enterprise.Common.Threading). See the README.
using System.Threading;

namespace Enterprise.Common.Threading
{
    public static class RunningProcessIndicator
    {
        /// <summary>
        /// A process shows that it runs by holding the named mutex; the mutex exists while one does.
        /// </summary>
        public static bool IsRunning(string mutexName)
        {
            bool createdNew;
            using (new Mutex(false, mutexName, out createdNew))
            {
                return !createdNew;
            }
        }
    }
}
