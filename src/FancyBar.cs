/*
 * A progress bar that repaints itself whenever Maximum, Value or Caption is set; each paint draws
 * the track, then the done part, then a one-pixel border, then the caption, so the text stays on
 * top.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WloPatcher {

// The main window's progress bar: a dark track, the part done (Value of Maximum) in the Install
// button's blue, and Caption centred over both.
class FancyBar : Control {
    int maximum = 1, current;
    string caption = "";

    /// <summary>
    /// Double buffering draws each repaint off screen first, so the frequent repaints don't
    /// flicker.
    /// </summary>
    public FancyBar() { DoubleBuffered = true; ForeColor = Color.White; }

    /// <summary>
    /// No range check is made here; OnPaint clamps Value to Maximum and draws nothing done when
    /// Maximum is zero or less.
    /// </summary>
    public int Maximum { get { return maximum; } set { maximum = value; Invalidate(); } }
    public int Value { get { return current; } set { current = value; Invalidate(); } }
    public string Caption { get { return caption; } set { caption = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        using (var track = new SolidBrush(Color.FromArgb(28, 34, 72))) g.FillRectangle(track, ClientRectangle);
        // The product is taken in long so that a large Value times Width can't overflow int; for
        // example, Width 200, Value 3 and Maximum 4 give 150 pixels.
        int w = maximum > 0 ? (int)((long)Width * Math.Min(current, maximum) / maximum) : 0;
        using (var done = new SolidBrush(Color.FromArgb(60, 90, 200))) g.FillRectangle(done, 0, 0, w, Height);
        using (var border = new Pen(Color.FromArgb(150, 180, 255))) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(g, caption, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

}
