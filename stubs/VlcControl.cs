// Stand-in for Vlc.DotNet.Forms.VlcControl, whose package isn't served here: a renderer, so it
// decodes nothing; it keeps the address it was asked to play as its Text and shows it.
using System.Drawing;
using System.Windows.Forms;

namespace Vlc.DotNet.Forms
{
    public class VlcControl : Control
    {
        public void Play(string aMrl, params string[] aOptions)
        {
            this.Text = aMrl;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs aArgs)
        {
            base.OnPaint(aArgs);
            TextRenderer.DrawText(aArgs.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor);
        }
    }
}
