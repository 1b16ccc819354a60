// Stand-in for the QuickTime player NQtControl.CQtControl, which isn't on these machines:
// it plays nothing, and takes the length and picture size from ffprobe.
using System;
using System.IO;
using System.Windows.Forms;
using NStubs;

namespace NQtControl
{
    public class CQtControl : IDisposable
    {
        private readonly int iId;
        private CFfProbe iProbe;

        public CQtControl(int aId)
        {
            this.iId = aId;
        }

        public int InitQtPlayer()
        {
            return 0;
        }

        public void Owner(Form aOwner)
        {
        }

        /// <summary>
        /// 0 when the file is opened, -43 (file not found) when it isn't there.
        /// </summary>
        public int QtOpenFile(string aFile, IntPtr aWindow)
        {
            if (!File.Exists(aFile))
            {
                return -43;
            }
            this.iProbe = new CFfProbe(aFile);
            return 0;
        }

        public int QtPause()
        {
            return 0;
        }

        /// <summary>
        /// The length in seconds; throws when the file gives none, as a stream does.
        /// </summary>
        public double QtGetSize()
        {
            if (double.IsNaN(this.iProbe.iSeconds))
            {
                throw new InvalidOperationException("No length for movie " + this.iId);
            }
            return this.iProbe.iSeconds;
        }

        public void QtGetVideoDimesion(ref int aWidth, ref int aHeight)
        {
            aWidth = this.iProbe.iWidth;
            aHeight = this.iProbe.iHeight;
        }

        public void Dispose()
        {
        }
    }
}
