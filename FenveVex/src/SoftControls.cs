using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// 主界面用到的扁平控件：按钮、分段选项、面板、状态标签、日志框与滚动区。
internal class SoftButton : Button
{
    bool greenAccent;

    /// <summary>
    /// A green accent button stays green, only paler, while it is disabled, so the main actions
    /// keep their colour when they wait for a board.
    /// </summary>
    public bool GreenAccent
    {
        get { return greenAccent; }
        set { greenAccent = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled || !greenAccent) { base.OnPaint(e); return; }
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(150, BackColor)))
        {
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            e.Graphics.FillRectangle(fill, ClientRectangle);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.FromArgb(235, 245, 239),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

internal class SoftPanel : Panel
{
    public SoftPanel() { DoubleBuffered = true; }
}

/// <summary>
/// A radio choice drawn as one segment of a row: the checked segment is filled green.
/// </summary>
internal class SegmentChoice : RadioButton
{
    public SegmentChoice()
    {
        Appearance = Appearance.Button;
        FlatStyle = FlatStyle.Flat;
        TextAlign = ContentAlignment.MiddleCenter;
        FlatAppearance.BorderSize = 1;
        FlatAppearance.BorderColor = Color.FromArgb(219, 224, 227);
        FlatAppearance.CheckedBackColor = Color.FromArgb(7, 160, 80);
        Cursor = Cursors.Hand;
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        Font = new Font(Font, Checked ? FontStyle.Bold : FontStyle.Regular);
        base.OnCheckedChanged(e);
    }
}

internal class SoftStatusLabel : Label
{
    public SoftStatusLabel() { AutoEllipsis = true; Padding = new Padding(8, 0, 8, 0); }
}

/// <summary>
/// A scrolling area that keeps its position when a control inside it takes the focus.
/// </summary>
internal class StableScrollPanel : Panel
{
    public StableScrollPanel() { DoubleBuffered = true; }

    protected override Point ScrollToControl(Control activeControl) { return DisplayRectangle.Location; }

    /// <summary>
    /// The message for a backend that exited with an error: its own error lines, at most the last
    /// three, and the exit code.
    /// </summary>
    internal static string BackendFailure(string output, int exitCode)
    {
        List<string> errors = new List<string>();
        foreach (string line in (output ?? "").Split('\n'))
            if (Regex.IsMatch(line, @"^\s*(Error|error:|CHIP_CHANGED|BOARD_CHANGED)")) errors.Add(line.Trim());
        if (errors.Count > 3) errors.RemoveRange(0, errors.Count - 3);
        return "烧录组件异常退出（退出码 0x" + exitCode.ToString("X8") + "）" + (errors.Count > 0 ? "：" + string.Join("；", errors.ToArray()) : "。");
    }
}

/// <summary>
/// A log that follows its newest line.
/// </summary>
internal class FollowingLogBox : RichTextBox
{
    public void AppendBatch(List<KeyValuePair<string, Color>> lines)
    {
        foreach (KeyValuePair<string, Color> line in lines)
        {
            SelectionStart = TextLength;
            SelectionLength = 0;
            SelectionColor = line.Value;
            AppendText(line.Key + "\n");
        }
        SelectionStart = TextLength;
        ScrollToCaret();
    }
}

internal static class RoundedSurface
{
    /// <summary>
    /// Clips the control to a rectangle with rounded corners, kept in step with its size.
    /// </summary>
    public static void Attach(Control control, int radius)
    {
        EventHandler shape = delegate
        {
            if (control.Width < 2 * radius || control.Height < 2 * radius) { control.Region = null; return; }
            using (GraphicsPath path = new GraphicsPath())
            {
                int d = 2 * radius, w = control.Width, h = control.Height;
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(w - d, 0, d, d, 270, 90);
                path.AddArc(w - d, h - d, d, d, 0, 90);
                path.AddArc(0, h - d, d, d, 90, 90);
                path.CloseFigure();
                control.Region = new Region(path);
            }
        };
        control.SizeChanged += shape;
        shape(control, EventArgs.Empty);
    }
}

internal static class AppBrand
{
    public static Icon LoadIcon()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            return stream == null ? null : new Icon(stream);
    }
}
