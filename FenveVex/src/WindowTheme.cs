using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// 外观与主界面分离：仅界面颜色和开关。
internal sealed class WindowTheme
{
    /// <summary>
    /// Holds each control's original colours, captured once, so that light mode can restore them
    /// exactly.
    /// </summary>
    readonly Form form;
    readonly Control header;
    readonly ThemeIcon button = new ThemeIcon();
    readonly Dictionary<Control, Color[]> colors = new Dictionary<Control, Color[]>();
    readonly ToolTip tip = new ToolTip();
    float density = 1f;

    public bool Dark;
    public Action Changed;
    bool ended;
    static string Settings
    {
        get { return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "appearance.txt"); }
    }

    public WindowTheme(Form host, Control header)
    {
        form = host; this.header = header;
        using (var graphics = form.CreateGraphics())
            density = Math.Max(1f, graphics.DpiY / 96f);
        button.AccessibleName = "切换深浅主题";
        header.Controls.Add(button);
        button.BringToFront();
        header.SizeChanged += delegate { UpdateGeometry(density); };
        UpdateGeometry(density);
        Capture(form);
        // Any read failure, or any content other than exactly "dark", leaves the light theme.
        try { Dark = File.Exists(Settings) && File.ReadAllText(Settings) == "dark"; } catch {}
        button.Click += delegate { Toggle(); };
        form.FormClosed += delegate { ended = true; tip.Dispose(); };
        Refresh();
    }

    public void UpdateGeometry(float scale)
    {
        density = scale;
        button.Size = new Size((int)Math.Round(30 * scale), (int)Math.Round(30 * scale));
        button.Location = new Point(Math.Max(0, header.ClientSize.Width - (int)Math.Round(58 * scale)),
            (int)Math.Round(14 * scale));
    }

    void Capture(Control c)
    {
        // Slot 0 holds the back colour, slot 1 the fore colour, and slot 2 the button hover colour
        // (the back colour for non-buttons). Controls added after construction are not themed.
        if (!colors.ContainsKey(c)) colors[c] = new[] {
            c.BackColor, c.ForeColor,
            c is Button ? ((Button)c).FlatAppearance.MouseOverBackColor : c.BackColor
        };
        foreach (Control child in c.Controls) Capture(child);
    }

    public void Toggle()
    {
        Dark = !Dark;
        Refresh();
        // 保存失败不回滚已经切换的界面。
        try { Directory.CreateDirectory(Path.GetDirectoryName(Settings));
            File.WriteAllText(Settings, Dark ? "dark" : "light"); } catch {}
    }

    public void Refresh()
    {
        if (ended || form.IsDisposed) return;
        form.SuspendLayout();
        foreach (var item in colors)
        {
            Control c = item.Key;
            if (c.IsDisposed) continue;
            if (!Dark)
            {
                c.BackColor = item.Value[0];
                c.ForeColor = item.Value[1];
                // Dark, non-green text on a light background is forced to near-black.
                if (item.Value[0].GetBrightness() > 0.7f && item.Value[1].G <= item.Value[1].R + 35)
                    c.ForeColor = Color.FromArgb(15, 18, 20);
                if (c is Button)
                    ((Button)c).FlatAppearance.MouseOverBackColor = item.Value[2];
            }
            else
            {
                // Despite the name, this detects a green-dominant background, G more than 35 above
                // R; in dark mode that background is shown in a red shade.
                bool red = item.Value[0].G > item.Value[0].R + 35;
                bool background = c == form || c.GetType().Name == "StableScrollPanel";
                c.BackColor = red ? Color.FromArgb(78, 32, 43) : background ? Color.FromArgb(20, 22, 25) : Color.FromArgb(35, 38, 43);
                Color foreground = item.Value[1];
                c.ForeColor = foreground.G > foreground.R + 35 ?
                    Color.FromArgb(242, 111, 130) : Color.White;
                if (c is Label)
                    c.BackColor = c is SoftStatusLabel ?
                        (c.Parent == null ? Color.FromArgb(20, 22, 25) : c.Parent.BackColor) :
                        Color.Transparent;
                Button b = c as Button;
                if (b != null)
                {
                    b.FlatAppearance.MouseOverBackColor = red ? Color.FromArgb(180, 44, 68) :
                        Color.FromArgb(53, 58, 64);
                    if (red && ((item.Value[0].G > 120 && item.Value[0].R < 40) || b.Enabled))
                        c.BackColor = Color.FromArgb(188, 47, 72);
                }
            }
        }
        // Changed runs after recolouring but before layout resumes.
        if (Changed != null) Changed();
        button.Dark = Dark;
        tip.SetToolTip(button, Dark ? "切换浅色模式" : "切换深色模式");
        form.ResumeLayout();
        form.Invalidate(true);
    }
}

sealed class ThemeIcon : Button
{
    public bool Dark;
    public ThemeIcon()
    {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Requires a parent; clearing to the parent colour hides the button's own background.
        e.Graphics.Clear(Parent.BackColor);
        var state = e.Graphics.Save();
        // The drawing is in a 30×30 unit space and scaled to the actual size.
        e.Graphics.ScaleTransform(Width / 30f, Height / 30f);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Color color = Dark ? Color.FromArgb(239, 243, 245) : Color.FromArgb(50, 60, 55);
        using (Pen pen = new Pen(color, 1.7f))
        using (SolidBrush fill = new SolidBrush(color))
        {
            e.Graphics.DrawEllipse(pen, 8, 8, 14, 14);
            e.Graphics.FillPie(fill, 8, 8, 14, 14, 90, 180);
        }
        e.Graphics.Restore(state);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
    }
}
