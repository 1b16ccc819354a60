using System.IO;
using System.Threading;

namespace NDirectX
{
    public static class Module1
    {
        /// <summary>
        /// Deletes the file, trying again up to aRetries times after aWaitMs while it is in use.
        /// Returns false when it is still in use after the last try.
        /// </summary>
        public static bool TryDeleteFile(string aPath, int aRetries, int aWaitMs)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    File.Delete(aPath);
                    return true;
                }
                catch (IOException)
                {
                    if (i >= aRetries)
                    {
                        return false;
                    }
                    Thread.Sleep(aWaitMs);
                }
            }
        }
    }
}
