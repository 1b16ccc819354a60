// Stand-in for DVDPlayerNET.CDvd, the DVD drive and its navigator, a device that isn't here:
// a window that keeps its state (playing, paused or stopped, chapter, menu, last key) and
// shows it; it reads no disc.
using System.Windows.Forms;
using NCommon;

namespace DVDPlayerNET
{
    public class CDvd : Form
    {
        public string iState = "stopped";
        public int iChapter = 1;
        public string iMenu = "none";
        private Label iLabel = new Label();

        public CDvd()
        {
            this.iLabel.Dock = DockStyle.Fill;
            this.Controls.Add(this.iLabel);
            this.ShowState();
        }

        private void ShowState()
        {
            this.iLabel.Text = "DVD " + this.iState + ", chapter " + this.iChapter + ", menu " + this.iMenu;
        }

        private void SetState(string aState)
        {
            this.iState = aState;
            this.iMenu = "none";
            this.ShowState();
        }

        public TError Play()
        {
            this.SetState("playing");
            return TError.ENoError;
        }

        public void stop()
        {
            this.SetState("stopped");
        }

        public void pause()
        {
            this.SetState("paused");
        }

        public void fw()
        {
            this.SetState("forward");
        }

        public void nextChapter()
        {
            this.iChapter++;
            this.ShowState();
        }

        public void prevChapter()
        {
            if (this.iChapter > 1)
            {
                this.iChapter--;
            }
            this.ShowState();
        }

        public void rootmenu()
        {
            this.iMenu = "root";
            this.ShowState();
        }

        public void titlemenu()
        {
            this.iMenu = "title";
            this.ShowState();
        }

        public void close()
        {
            this.Close();
        }

        public void fullscreen()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
        }

        public void dvd_key(KeyEventArgs aKey)
        {
            this.iLabel.Text = this.iLabel.Text + ", key " + aKey.KeyCode;
        }
    }
}
