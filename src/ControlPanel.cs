using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Dark container for the menu columns, the numeric pad and the imported-file browser.
    /// </summary>
    public class ControlPanel : Panel
    {
        // Distance from the right edge of each child anchored to the right only.
        private Dictionary<Control, int> _rightDistance = new Dictionary<Control, int>();

        public ControlPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.White;
            Margin = new Padding(0);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if ((e.Control.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right)
                _rightDistance[e.Control] = Width - e.Control.Right;
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            _rightDistance.Remove(e.Control);
            base.OnControlRemoved(e);
        }

        // Mono's layout moves only the visible anchored children, so the menu panels that are
        // hidden while the panel changes width are kept at their distance from the right edge here.
        protected override void OnResize(EventArgs e)
        {
            foreach (KeyValuePair<Control, int> d in _rightDistance)
                d.Key.Left = Width - d.Value - d.Key.Width;
            base.OnResize(e);
        }
    }
}
