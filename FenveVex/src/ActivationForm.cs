using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The activation window: shows this machine's code and takes a licence, typed in or received
/// through WeChat. Closing it without a licence ends the program.
/// </summary>
internal sealed class ActivationForm : Form
{
    readonly TextBox machine = new TextBox();
    readonly TextBox license = new TextBox();
    readonly Label status = new Label();
    readonly HashSet<string> refused = new HashSet<string>();
    EmbeddedWeChat wechat;

    public ActivationForm(string machineCode, string lastLicense)
    {
        Text = "albenia · 智能烧录 · 激活";
        ClientSize = new Size(520, 392);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppBrand.LoadIcon();
        BackColor = Color.FromArgb(245, 246, 247);
        ForeColor = Color.FromArgb(35, 45, 39);
        Font = new Font("Microsoft YaHei UI", 10F);
        Controls.Add(new Label { Text = "albenia · 智能烧录", Font = new Font(Font.FontFamily, 18F, FontStyle.Bold), AutoSize = true, Location = new Point(24, 16) });
        Controls.Add(new Label { Text = "机器码", AutoSize = true, Location = new Point(26, 70) });
        machine.SetBounds(26, 94, 340, 30); machine.ReadOnly = true; machine.Text = machineCode; machine.Font = new Font("Consolas", 12F);
        SoftButton copy = Action("复制机器码", 378, 92, 116);
        copy.Click += delegate { try { Clipboard.SetText(machine.Text); status.Text = "机器码已复制，请发给作者获取授权码。"; } catch (Exception ex) { status.Text = ex.Message; } };
        Controls.Add(new Label { Text = "授权码", AutoSize = true, Location = new Point(26, 136) });
        license.SetBounds(26, 160, 468, 84); license.Multiline = true; license.ScrollBars = ScrollBars.Vertical; license.Text = lastLicense ?? "";
        SoftButton activate = Action("激活", 26, 256, 468);
        activate.GreenAccent = true; activate.BackColor = Color.FromArgb(7, 160, 80); activate.ForeColor = Color.White;
        activate.Click += delegate { TryActivate(license.Text); };
        SoftButton send = Action("微信发送机器码", 26, 302, 230);
        send.Click += delegate {
            // One messenger window at a time; a licence it receives goes through the same check.
            if (wechat != null && !wechat.IsDisposed) { wechat.BringToFront(); return; }
            try {
                wechat = new EmbeddedWeChat(machine.Text);
                wechat.ReceivedLicense = delegate(string token) { if (!refused.Contains(token)) { license.Text = token; TryActivate(token); } };
                wechat.OpenBeside(this);
            } catch (Exception ex) { status.Text = "内嵌微信窗口启动失败：" + ex.Message; }
        };
        SoftButton play = Action("玩一会儿", 264, 302, 230);
        play.Name = "relief-open";
        play.Click += delegate { OpenRelief(this); };
        status.SetBounds(26, 346, 468, 40); status.ForeColor = Color.FromArgb(191, 65, 57); status.Text = "请输入授权码后点击“激活”。";
        Controls.Add(machine); Controls.Add(license); Controls.Add(status);
        FormClosed += delegate { if (wechat != null && !wechat.IsDisposed) wechat.Close(); };
    }

    SoftButton Action(string text, int x, int y, int width)
    {
        SoftButton button = new SoftButton { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand };
        button.FlatAppearance.BorderColor = Color.FromArgb(219, 224, 227);
        button.SetBounds(x, y, width, 36);
        Controls.Add(button);
        return button;
    }

    void TryActivate(string token)
    {
        try
        {
            LicenseSession.Accept(token);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            refused.Add(token);
            status.Text = ex.Message;
        }
    }

    static Form relief;

    /// <summary>
    /// The mini game for the wait: catch the green dot before it moves on. Only one is open, and
    /// closing it changes nothing else.
    /// </summary>
    internal static void OpenRelief(Form owner)
    {
        if (relief != null && !relief.IsDisposed) { relief.BringToFront(); return; }
        Form game = new Form { Text = "玩一会儿 · 点中绿点", ClientSize = new Size(360, 320), FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        Label score = new Label { Dock = DockStyle.Top, Height = 28, Text = "得分：0", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 10F) };
        Panel field = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 246, 247) };
        Random random = new Random();
        Rectangle dot = new Rectangle(160, 130, 36, 36);
        int points = 0;
        Timer move = new Timer { Interval = 900 };
        move.Tick += delegate {
            dot.Location = new Point(random.Next(0, Math.Max(1, field.Width - dot.Width)), random.Next(0, Math.Max(1, field.Height - dot.Height)));
            field.Invalidate();
        };
        field.Paint += delegate(object sender, PaintEventArgs e) {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush green = new SolidBrush(Color.FromArgb(7, 160, 80))) e.Graphics.FillEllipse(green, dot);
        };
        field.MouseDown += delegate(object sender, MouseEventArgs e) {
            int dx = e.X - (dot.X + dot.Width / 2), dy = e.Y - (dot.Y + dot.Height / 2);
            if (dx * dx + dy * dy > dot.Width * dot.Width / 4) return;
            points++;
            // Each catch makes the dot a little quicker, down to 350 ms.
            move.Interval = Math.Max(350, 900 - points * 25);
            score.Text = "得分：" + points;
            move.Stop(); move.Start();
            dot.Location = new Point(random.Next(0, Math.Max(1, field.Width - dot.Width)), random.Next(0, Math.Max(1, field.Height - dot.Height)));
            field.Invalidate();
        };
        game.Controls.Add(field); game.Controls.Add(score);
        game.FormClosed += delegate { move.Stop(); move.Dispose(); };
        relief = game;
        game.Show(owner);
        move.Start();
    }
}
