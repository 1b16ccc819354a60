// Stand-in helper for the stubs of the DirectShow and QuickTime players: reads a media file's
// length and picture size with Debian's ffprobe. Nothing is decoded or drawn.
using System.Diagnostics;
using System.Globalization;

namespace NStubs
{
    internal class CFfProbe
    {
        public double iSeconds = double.NaN;
        public int iWidth;
        public int iHeight;
        public bool iReadable;

        public CFfProbe(string aFile)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffprobe",
                "-v error -select_streams v:0 -show_entries format=duration:stream=width,height -of default=nw=1 \"" + aFile + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                this.iReadable = process.ExitCode == 0;
                foreach (string line in output.Split('\n'))
                {
                    string[] pair = line.Trim().Split('=');
                    if (pair.Length != 2 || pair[1] == "N/A")
                    {
                        continue;
                    }
                    if (pair[0] == "duration")
                    {
                        this.iSeconds = double.Parse(pair[1], CultureInfo.InvariantCulture);
                    }
                    else if (pair[0] == "width")
                    {
                        this.iWidth = int.Parse(pair[1]);
                    }
                    else if (pair[0] == "height")
                    {
                        this.iHeight = int.Parse(pair[1]);
                    }
                }
            }
        }
    }
}
