// Stand-in for the DirectShow player NDxsPlay.Video, a renderer that isn't on these machines:
// it opens nothing and draws nothing, and takes the length and picture size from ffprobe.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NStubs;

namespace NDxsPlay
{
    public class Video : IDisposable
    {
        private readonly CFfProbe iProbe;

        /// <summary>
        /// A relative file name is taken under aLocalPath. A file that ffprobe can't read throws
        /// a COMException, as DirectShow does.
        /// </summary>
        public Video(string aFile, string aLocalPath, Control aOwner)
        {
            string path = Path.IsPathRooted(aFile) ? aFile : Path.Combine(aLocalPath, aFile);
            this.iProbe = new CFfProbe(path);
            if (!this.iProbe.iReadable)
            {
                throw new COMException("Cannot render " + path);
            }
        }

        /// <summary>
        /// The length in 100-nanosecond units.
        /// </summary>
        public long Duration
        {
            get { return (long)(this.iProbe.iSeconds * 10000000); }
        }

        public int DimensionsX
        {
            get { return this.iProbe.iWidth; }
        }

        public int DimensionsY
        {
            get { return this.iProbe.iHeight; }
        }

        public void Pause()
        {
        }

        public void Dispose()
        {
        }
    }
}
