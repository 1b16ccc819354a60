using System;
using System.Net;
using System.Windows.Forms;
using Vlc.DotNet.Forms;

namespace NDirectX
{
    /// <summary>
    /// The window of one annotation. Its VLC control, for streams, stays hidden until
    /// ShowVLCControl.
    /// </summary>
    public class VideoBox : Form
    {
        public VlcControl vlcControl;

        public VideoBox()
        {
            this.vlcControl = new VlcControl();
            this.vlcControl.Dock = DockStyle.Fill;
            this.vlcControl.Visible = false;
            this.Controls.Add(this.vlcControl);
        }

        public void ShowVLCControl()
        {
            this.vlcControl.Visible = true;
            this.Show();
        }

        /// <summary>
        /// Fetches the SDP description of a stream over HTTP.
        /// </summary>
        public string DownloadSDPFromURL(string aUrl)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(aUrl);
            }
        }

        /// <summary>
        /// Gives "rtp://@address:port" from the connection (c=) line, without its TTL, and the
        /// port of the media (m=) line.
        /// </summary>
        public string FindRTPAddressFromSDP(string aSdp)
        {
            string address = null;
            string port = null;
            foreach (string line in aSdp.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Trim().Split(' ');
                if (line.StartsWith("c=") && fields.Length >= 3)
                {
                    address = fields[2].Split('/')[0];
                }
                else if (line.StartsWith("m=") && fields.Length >= 2)
                {
                    port = fields[1].Split('/')[0];
                }
            }
            return "rtp://@" + address + ":" + port;
        }
    }
}
