using System;
using System.Threading;

namespace Logger
{
    /// <summary>
    /// Holds the monitor of an object from construction until Dispose, for use in a using block.
    /// </summary>
    public class SingleLock : IDisposable
    {
        private readonly object iLocked;

        public SingleLock(object aLocked)
        {
            Monitor.Enter(aLocked);
            this.iLocked = aLocked;
        }

        public void Dispose()
        {
            Monitor.Exit(this.iLocked);
        }
    }
}
