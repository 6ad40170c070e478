/*
 * Builds the whole flashing window in one constructor: chip and interface choices, the DNA
 * readout, firmware picker, burn, cancel and tool buttons, the QR sharing window, and a log area
 * with a progress strip. Controls are first created and placed with a dark palette, then moved
 * into a scrollable top viewport and a fill-docked log frame, re-laid out more compactly, and
 * repainted with a light theme. Buttons enable or act based on shared state flags such as ready,
 * busy, flashing and readingDna. Timers for the speed port, periodic ticks and batched log
 * flushing are wired up and started at or after Shown. An embedded zip payload is unpacked into a
 * fresh per-instance temp folder, and closing is blocked while a DNA read or other operation is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class AutoFlash : Form
{
    public AutoFlash()
    {
        // Every field the later handlers touch is created before the license check and before any
        // control is built, so none of them is null when events start firing.
        layoutScale = 1f;
        uiSubtitle = new Label();
        dnaHint = new Label();
        log = new FollowingLogBox();
        selectedFirmwarePath = "";
        rescue = new SoftButton();
        rescueChoices = new SoftPanel();
        extraTools = new SoftPanel();
        moreTools = new SoftButton();
        controlsViewport = new StableScrollPanel();
        logFrame = new SoftPanel();
        deletionToggle = new SoftButton();
        rescueToggle = new SoftButton();
        burnProgress = new ProgressBar();
        burnStage = new Label();
        progressFrame = new SoftPanel();
        activeFirmwareName = "firmware.bin";
        copyLog = new SoftButton();
        completionWarning = "";
        sendWechat = new SoftButton();
        pendingNotes = new Queue<string>();
        noteGate = new object();
        logTimer = new Timer();
        processGate = new object();
        key = ""; adapter = ""; currentDna = "";
        // DateTime.MinValue is earlier than any real time.
        retryAt = DateTime.MinValue;
        driverTried = new HashSet<string>();

        LicenseSession.Require();
        Text = "albenia · 智能烧录";
        ClientSize = new Size(880, 780);
        MinimumSize = new Size(760, 740);
        MaximumSize = Size.Empty;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScroll = false;
        Icon = AppBrand.LoadIcon();
        AutoScaleMode = AutoScaleMode.None;
        // The vertical DPI sets layoutScale before any later U(...) sizing calls run: 144 DPI
        // gives 1.5, while 96 DPI or lower gives 1, because Math.Max keeps the value at least 1.
        using (Graphics g = CreateGraphics()) layoutScale = Math.Max(1f, g.DpiY / 96f);
        ClientSize = new Size(U(920), U(820));
        MinimumSize = SizeFromClientSize(new Size(U(740), U(600)));
        Font = new Font("Microsoft YaHei UI", 10F);
        // EN: Dark panel style matching the red hero
        // 中文：科技感深色面板，与红色顶栏呼应
        // 日本語：科学感のある暗色パネルで赤い見出しに合わせる
        BackColor = Color.FromArgb(13, 13, 16);
        ForeColor = Color.FromArgb(238, 232, 233);
        DoubleBuffered = true;

        // uiTitle is the first control added, so it becomes Controls[0] and later topControls[0];
        // the restyling further down reaches it through those indexes.
        uiTitle = new Label { Text = "albenia · 智能烧录" };
        uiTitle.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        uiTitle.AutoSize = true;
        Controls.Add(uiTitle);
        // Most of these first SetBounds positions are reassigned further down the constructor, so
        // the later calls decide where these controls end up.
        state = new Label(); state.SetBounds(26, 76, 705, 42); state.Text = "请连接烧录口，软件将自动读取板子 DNA。"; Controls.Add(state);
        hardware = new Label(); hardware.SetBounds(26, 120, 438, 27); hardware.Text = "支持 35T / 50T / 75T / 100T"; Controls.Add(hardware);
        chipChoices = new SoftPanel(); chipChoices.SetBounds(26, 153, 705, 40);
        interfaceChoices = new SoftPanel(); interfaceChoices.SetBounds(26, 198, 705, 40);
        // In both choice groups the first option is the automatic one.
        chipRadios = MakeChoices(chipChoices, "芯片型号", new[] { "自动", "35T", "50T", "75T", "100T" });
        interfaceRadios = MakeChoices(interfaceChoices, "烧录接口", new[] { "自动", "CH347", "RS232 6011", "RS232 6014" });
        Controls.Add(chipChoices); Controls.Add(interfaceChoices);
        dna = new TextBox(); dna.SetBounds(26, 255, 705, 45); dna.ReadOnly = true; dna.TextAlign = HorizontalAlignment.Center; dna.Font = new Font("Consolas", 22F); Controls.Add(dna);
        choose = new SoftButton { Text = "开始烧录", Enabled = false };
        choose.SetBounds(26, 318, 445, 45); choose.Click += async delegate { await StartBurn(); };
        Controls.Add(choose);

        pickFirmware = new SoftButton(); pickFirmware.Text = "选择固件";
        pickFirmware.Click += delegate {
            // Picking is ignored while busy, so the firmware path cannot change under a running
            // operation.
            if (busy) return;
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "BIN 固件 (*.bin)|*.bin", Title = "选择固件", Multiselect = false }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selectedFirmwarePath = dialog.FileName;
                firmwareName.Text = Path.GetFileName(selectedFirmwarePath);
                // Choosing a file enables burning only if a board is already ready and nothing is
                // running. With no board, the button stays disabled even after a file is picked.
                choose.Enabled = ready && !busy;
            }
        };
        Controls.Add(pickFirmware);
        firmwareName = new Label(); firmwareName.Text = "尚未选择 .bin 固件"; firmwareName.AutoEllipsis = true; firmwareName.TextAlign = ContentAlignment.MiddleLeft; Controls.Add(firmwareName);
        copy = new SoftButton { Text = "复制 DNA", Enabled = false };
        // Clipboard.SetText throws on an empty string or when the clipboard is locked. The message
        // goes to Note instead of escaping the click handler.
        copy.SetBounds(484, 318, 247, 45); copy.Click += delegate { try { Clipboard.SetText(dna.Text); } catch (Exception ex) { Note(ex.Message); } }; Controls.Add(copy);
        read = new SoftButton(); read.Text = "读取 DNA"; read.SetBounds(26, 380, 165, 36);
        read.Click += ReadClick; Controls.Add(read);
        driver = new SoftButton { Text = "手动安装驱动（打开安装程序）" };
        driver.SetBounds(203, 380, 346, 36);
        driver.Click += DriverClick;
        Controls.Add(driver);
        cancel = new SoftButton { Text = "取消烧录", Enabled = false };
        cancel.SetBounds(561, 380, 170, 36);
        cancel.Click += delegate { CancelWrite(); };
        Controls.Add(cancel);

        sourceOptions = new SoftPanel(); sourceOptions.SetBounds(26, 476, 705, 42); sourceOptions.BackColor = Color.FromArgb(29,22,25);
        sourceOptions.Controls.Add(new Label{Text="烧录后是否删除", AutoSize=true, Location=new Point(8,10)});
        // keepSource starts checked, so deletion after burning is off by default. SegmentChoice is
        // a RadioButton, so the two choices in sourceOptions uncheck each other.
        keepSource = new SegmentChoice(); keepSource.Text = "否"; keepSource.SetBounds(125, 7, 60, 26); keepSource.Checked = true;
        deleteSource = new SegmentChoice(); deleteSource.Text = "是"; deleteSource.SetBounds(195, 7, 60, 26); deleteSource.AutoCheck = true;
        sourceOptions.Controls.Add(keepSource); sourceOptions.Controls.Add(deleteSource); Controls.Add(sourceOptions);
        keepSource.CheckedChanged += delegate { if (keepSource.Checked) ResetDeletionChoice(); };
        // The Click handler also resets when "否" is clicked while already checked, since
        // CheckedChanged does not fire then.
        keepSource.Click += delegate { ResetDeletionChoice(); };
        // deletionAuthorized always mirrors deleteSource. When keepSource is checked, deleteSource
        // unchecks and this clears the flag.
        deleteSource.CheckedChanged += delegate { deletionAuthorized = deleteSource.Checked; };
        speedDriver = new SoftButton { Text = "自动打测速驱动" };
        speedDriver.SetBounds(26, 530, 227, 36);
        speedDriver.Click += delegate { ManualSpeedDriver(); };
        Controls.Add(speedDriver);
        speedRun = new SoftButton { Text = "点击测速" };
        speedRun.SetBounds(265, 530, 227, 36);
        speedRun.Click += delegate { ManualSpeedRun(); };
        Controls.Add(speedRun);
        speedDesktop = new SoftButton { Text = "测速发到桌面" };
        speedDesktop.SetBounds(504, 530, 227, 36);
        speedDesktop.Click += delegate { ManualSpeedDesktop(); }; Controls.Add(speedDesktop);
        rescue.SetBounds(26, 578, 705, 36); rescue.Text = "刷入救援固件"; rescue.Enabled = false;
        rescue.Click += delegate { ManualRescue(); };
        Controls.Add(rescue);
        rescueChoices.SetBounds(26, 622, 705, 40);
        rescueChoices.Controls.Add(new Label { Text = "救命固件", AutoSize = true, Location = new Point(8, 10) });
        rescueRadios = new RadioButton[4];
        string[] rescueLabels = { "自动匹配", "35T", "75T", "100T" };
        for (int i = 0; i < 4; i++) {
            // Four equal segments at x = 110, 250, 390 and 530, each 135 wide. Index 0, "自动匹配", is
            // selected by default.
            var choice = new SegmentChoice { Text = rescueLabels[i], Location = new Point(110 + i * 140, 7), Size = new Size(135, 28), Checked = i == 0 };
            rescueRadios[i] = choice; rescueChoices.Controls.Add(choice);
        }
        Controls.Add(rescueChoices);
        log.SetBounds(26, 670, 705, 232);
        log.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        log.ReadOnly = true; log.Multiline = true; log.ScrollBars = RichTextBoxScrollBars.Vertical;
        log.Font = new Font("Consolas", 10F);
        Controls.Add(log);
        sendWechat.SetBounds(26, 432, 705, 36); sendWechat.Text = "扫码DNA发送到微信";
        sendWechat.Click += delegate {
            // Only one QR window exists at a time. A live one is brought forward instead of
            // opening a second.
            if (qrWindow != null && !qrWindow.IsDisposed) { qrWindow.BringToFront(); return; }
            try {
                // The window gets a lambda rather than values, so it reads currentDna and chip
                // when called. It returns null while no board is ready.
                qrWindow = new EmbeddedWeChat(() => ready ? new[] { currentDna, Model(chip).ToUpper() } : null);
                qrWindow.OpenBeside(this);
            } catch (Exception) { state.Text = "内嵌微信窗口启动失败，请重新打开。"; }
        };
        Controls.Add(sendWechat);
        // This styles only the controls that sit directly on the form at this point. Labels nested
        // inside the choice panels are not visited.
        foreach (Control c in Controls) {
            if (c is Label) { c.BackColor = Color.Transparent; c.ForeColor = Color.FromArgb(194, 179, 183); }
            Button button = c as Button;
            if (button != null) {
                button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(74, 40, 47); button.FlatAppearance.BorderSize = 1;
                button.BackColor = Color.FromArgb(35, 25, 29); button.ForeColor = Color.FromArgb(245, 236, 238); button.Cursor = Cursors.Hand;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(66, 29, 38); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(92, 28, 41);
            }
        }
        Controls[0].ForeColor = Color.FromArgb(255, 242, 245);
        state.ForeColor = Color.FromArgb(242, 134, 147);
        dna.BackColor = Color.FromArgb(28, 18, 23); dna.ForeColor = Color.FromArgb(255, 168, 179); dna.BorderStyle = BorderStyle.FixedSingle;
        log.BackColor = Color.FromArgb(15, 14, 17); log.ForeColor = Color.FromArgb(210, 195, 199); log.BorderStyle = BorderStyle.FixedSingle;
        choose.BackColor = Color.FromArgb(158, 30, 48); choose.FlatAppearance.BorderColor = Color.FromArgb(210, 55, 78); choose.FlatAppearance.MouseOverBackColor = Color.FromArgb(188, 37, 58);
        cancel.ForeColor = Color.FromArgb(255, 189, 184); cancel.BackColor = Color.FromArgb(66, 35, 45);
        cancel.FlatAppearance.BorderColor = Color.FromArgb(111, 61, 72); cancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(92, 44, 56);
        // A second, tighter layout pass moves the main rows up.
        state.SetBounds(26, 66, 705, 36);
        hardware.Top = 105; chipChoices.Top = 136; interfaceChoices.Top = 178; dna.Top = 224;
        choose.Top = 280; copy.Top = 280; read.Top = 336; cancel.Top = 336;
        sendWechat.SetBounds(203, 336, 346, 36);
        sourceOptions.Top = 384;
        extraTools.SetBounds(26, 476, 705, 170); extraTools.BackColor = Color.FromArgb(29, 22, 25);
        Controls.Add(extraTools);
        // Adding a control to extraTools removes it from the form's collection. These tools are
        // moved again to controlsViewport below, and extraTools itself is hidden.
        extraTools.Controls.Add(driver); driver.SetBounds(0, 0, 705, 32);
        extraTools.Controls.Add(speedDriver); speedDriver.SetBounds(0, 40, 227, 32);
        extraTools.Controls.Add(speedRun); speedRun.SetBounds(239, 40, 227, 32);
        extraTools.Controls.Add(speedDesktop); speedDesktop.SetBounds(478, 40, 227, 32);
        extraTools.Controls.Add(rescue); rescue.SetBounds(0, 80, 705, 32);
        extraTools.Controls.Add(rescueChoices); rescueChoices.SetBounds(0, 120, 705, 40);
        moreTools.SetBounds(26, 436, 705, 30); moreTools.FlatStyle = FlatStyle.Flat;
        moreTools.BackColor = Color.FromArgb(35, 25, 29); moreTools.ForeColor = Color.FromArgb(194, 179, 183);
        moreTools.Click += delegate { ShowMoreTools(!toolsExpanded); };
        Controls.Add(moreTools);
        controlsViewport.Dock = DockStyle.Top; controlsViewport.AutoScroll = true; controlsViewport.BackColor = BackColor;
        List<Control> topControls = new List<Control>();
        // The collection is copied first, because adding a control to controlsViewport removes it
        // from Controls, and changing a collection while enumerating it throws.
        foreach (Control c in Controls) topControls.Add(c);
        // Everything except the log moves into the scrollable viewport. The log goes into logFrame
        // instead.
        foreach (Control c in topControls) if (c != log) controlsViewport.Controls.Add(c);
        logFrame.Dock = DockStyle.Fill; logFrame.Padding = new Padding(26, 8, 26, 20); logFrame.BackColor = BackColor;
        logFrame.Controls.Add(log); log.Dock = DockStyle.Fill;
        progressFrame.Dock = DockStyle.Top; progressFrame.Height = 56;
        burnStage.Dock = DockStyle.Top; burnStage.Height = 24; burnStage.Text = "等待烧录"; burnStage.AutoEllipsis = true; burnStage.ForeColor = Color.FromArgb(242, 134, 147);
        burnProgress.Dock = DockStyle.Bottom; burnProgress.Height = 12; burnProgress.Maximum = 100;
        SoftPanel progressDetails = new SoftPanel { Dock = DockStyle.Top, Height = 36 };
        // This replaces the Dock = Top set above, so the stage text fills whatever width
        // logActions leaves free.
        burnStage.Dock = DockStyle.Fill; burnStage.TextAlign = ContentAlignment.MiddleLeft;
        progressDetails.Controls.Add(burnStage);
        progressFrame.Controls.Add(progressDetails); progressFrame.Controls.Add(burnProgress);
        logFrame.Controls.Add(progressFrame);
        // Docking is processed from the back of the z-order. Bringing the log to the front makes
        // it dock last, so it fills the space under progressFrame.
        log.BringToFront();
        // This button returns to the activation screen. The log copy is handled by logCopyButton.
        copyLog.Click += delegate { ReturnToActivation(); };
        copyLog.Text = "返回激活界面"; copyLog.Dock = DockStyle.None; copyLog.Size = new Size(84, 22); copyLog.Font = Font; copyLog.Padding = Padding.Empty;
        copyLog.FlatStyle = FlatStyle.Flat; copyLog.BackColor = Color.FromArgb(35, 25, 29); copyLog.ForeColor = Color.White;
        SoftButton logCopyButton = new SoftButton { Text = "复制日志", Size = new Size(84, 22), Font = Font, FlatStyle = FlatStyle.Flat, BackColor = copyLog.BackColor, ForeColor = copyLog.ForeColor, Padding = Padding.Empty };
        logCopyButton.Click += delegate {
            // Pending notes are flushed first so the copy includes queued lines. The TextLength
            // check skips SetText, which rejects an empty string.
            try { FlushNotes(true); if (log.TextLength > 0) Clipboard.SetText(log.Text); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "复制日志失败"); }
        };
        SoftButton playButton = new SoftButton { Name = "relief-open", Text = "玩一会儿", Size = new Size(84, 22), Font = Font, FlatStyle = FlatStyle.Flat, BackColor = copyLog.BackColor, ForeColor = copyLog.ForeColor, Padding = Padding.Empty };
        playButton.Click += delegate { ActivationForm.OpenRelief(this); };
        SoftPanel logActions = new SoftPanel { Dock = DockStyle.Right, Width = 264 };
        logActions.Controls.Add(logCopyButton); logActions.Controls.Add(copyLog); logActions.Controls.Add(playButton);
        // Sizes the three log buttons to their text and lays them out left to right with U(6)
        // gaps. It then grows the progress row to fit and centres the buttons vertically. For
        // example, with a tallest text of 20 px and U(8), U(4), U(36) returning 8, 4, 36: height
        // is 28, the row is max(36, 32) = 36, the frame is 56, and the top offset is (36 - 28) / 2
        // = 4.
        Action fitLogButtons = () => {
            Size copySize = TextRenderer.MeasureText(copyLog.Text, copyLog.Font);
            Size logSize = TextRenderer.MeasureText(logCopyButton.Text, logCopyButton.Font);
            Size playSize = TextRenderer.MeasureText(playButton.Text, playButton.Font);
            int height = Math.Max(Math.Max(copySize.Height, logSize.Height), playSize.Height) + U(8);
            copyLog.Size = new Size(copySize.Width + U(12), height);
            logCopyButton.Size = new Size(logSize.Width + U(12), height);
            playButton.Size = new Size(playSize.Width + U(12), height);
            logActions.Width = logCopyButton.Width + U(6) + copyLog.Width + U(6) + playButton.Width;
            progressDetails.Height = Math.Max(U(36), height + U(4));
            progressFrame.Height = progressDetails.Height + U(20);
            int top = (progressDetails.Height - height) / 2;
            logCopyButton.Location = new Point(0, top);
            copyLog.Location = new Point(logCopyButton.Width + U(6), top);
            playButton.Location = new Point(logCopyButton.Width + copyLog.Width + U(12), top);
        };
        progressDetails.Controls.Add(logActions);
        // Added after logActions (docked right), burnStage is brought forward so it fills the
        // remaining left part.
        burnStage.BringToFront();
        fitLogButtons();
        // The sizes depend on measured text, so they are recomputed whenever a button's font
        // changes and again once the form is shown.
        copyLog.FontChanged += delegate { fitLogButtons(); };
        logCopyButton.FontChanged += delegate { fitLogButtons(); };
        playButton.FontChanged += delegate { fitLogButtons(); };
        Shown += delegate { fitLogButtons(); };
        Controls.Add(controlsViewport);
        Controls.Add(logFrame);
        // logFrame docks after the top-docked viewport, so it fills the height left below it.
        logFrame.BringToFront();
        // The collapsible tools panel is not used in this layout. The tools are placed straight
        // onto the viewport instead.
        moreTools.Visible = false;
        extraTools.Visible = false;
        // This pulls the tool controls out of extraTools onto the viewport, where
        // LayoutLowerSections can position them.
        foreach (Control c in new Control[] { driver, speedDriver, speedRun, speedDesktop, rescue, rescueChoices, sourceOptions }) controlsViewport.Controls.Add(c);
        // topControls[0] is the title label captured in the snapshot above.
        topControls[0].Text = "albenia · 智能烧录";
        topControls[0].Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        topControls[0].Location = new Point(24, 10);
        state.SetBounds(26, 46, 705, 34);
        hardware.SetBounds(26, 82, 705, 24);
        chipChoices.SetBounds(26, 109, 705, 34);
        interfaceChoices.SetBounds(26, 146, 705, 34);
        dna.SetBounds(26, 186, 705, 36);
        dna.Font = new Font("Consolas", 19F);
        choose.SetBounds(26, 230, 445, 34);
        copy.SetBounds(484, 230, 247, 34);
        read.SetBounds(26, 272, 165, 30);
        driver.SetBounds(203, 272, 346, 30);
        cancel.SetBounds(561, 272, 170, 30);
        sendWechat.SetBounds(26, 310, 705, 30);
        speedDriver.SetBounds(26, 348, 227, 30);
        speedRun.SetBounds(265, 348, 227, 30);
        speedDesktop.SetBounds(504, 348, 227, 30);
        foreach (Button toggle in new Button[] { deletionToggle, rescueToggle }) {
            toggle.FlatStyle = FlatStyle.Flat; toggle.BackColor = Color.FromArgb(35, 25, 29); toggle.ForeColor = Color.FromArgb(194, 179, 183);
            controlsViewport.Controls.Add(toggle);
        }
        // Each toggle flips its section's expanded flag and recomputes the lower layout. Resizing
        // the form recomputes it too.
        deletionToggle.Click += delegate { deletionExpanded = !deletionExpanded; LayoutLowerSections(); };
        rescueToggle.Click += delegate { rescueExpanded = !rescueExpanded; LayoutLowerSections(); };
        Resize += delegate { LayoutLowerSections(); };
        // Once shown, the form is clamped to the screen's working area. MinimumSize is lowered
        // first, because a Size below MinimumSize would be raised back. The location is then
        // clamped so both edges stay on screen; for example, a 900 px wide form on a 1366 px area
        // with Left = 800 ends up at Left = 466.
        Shown += delegate {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        };
        // Colors set after ApplyCleanTheme override what it assigns. Together with the lines
        // below, this replaces the dark palette set earlier with a light one.
        ApplyCleanTheme(this);
        BackColor = Color.FromArgb(245, 246, 247);
        controlsViewport.BackColor = BackColor;
        logFrame.BackColor = BackColor;
        topControls[0].ForeColor = Color.FromArgb(28, 32, 35);
        uiSubtitle.Text = "连接设备  ·  读取 DNA  ·  选择固件"; uiSubtitle.AutoSize = true;
        uiSubtitle.ForeColor = Color.FromArgb(70, 80, 74); uiSubtitle.BackColor = BackColor; uiSubtitle.Font = new Font(Font.FontFamily, 9F);
        controlsViewport.Controls.Add(uiSubtitle);
        choose.BackColor = Color.FromArgb(7, 160, 80); choose.ForeColor = Color.White;
        choose.FlatAppearance.BorderSize = 0; choose.FlatAppearance.MouseOverBackColor = Color.FromArgb(6, 143, 71);
        // These three buttons share the green primary look of the burn button.
        foreach (SoftButton accent in new[] { speedDriver, read, rescue }) {
            accent.GreenAccent = true; accent.BackColor = Color.FromArgb(7, 160, 80); accent.ForeColor = Color.White;
            accent.FlatAppearance.BorderSize = 0; accent.FlatAppearance.MouseOverBackColor = Color.FromArgb(6, 143, 71);
        }
        choose.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
        read.Font = new Font(Font.FontFamily, 11F, FontStyle.Regular);
        state.ForeColor = Color.FromArgb(7, 130, 69); state.BackColor = Color.FromArgb(232, 246, 237);
        dna.BorderStyle = BorderStyle.None; dna.BackColor = Color.White; dna.ForeColor = Color.FromArgb(32, 41, 47);
        dnaHint.Text = "设备 DNA"; dnaHint.AutoSize = true; dnaHint.ForeColor = Color.FromArgb(32, 40, 35); dnaHint.BackColor = BackColor;
        controlsViewport.Controls.Add(dnaHint);
        dnaHint.BringToFront();
        // The hint is placed 18 px above the DNA box, using the box's position at this point.
        dnaHint.Location = new Point(dna.Left, dna.Top - 18);
        dnaHint.Font = new Font(Font.FontFamily, 8.5F);
        log.BackColor = Color.White; log.ForeColor = Color.FromArgb(35, 42, 38); log.BorderStyle = BorderStyle.None;
        burnStage.ForeColor = Color.FromArgb(7, 130, 69);
        cancel.ForeColor = Color.FromArgb(191, 65, 57);
        chipChoices.BackColor = interfaceChoices.BackColor = Color.White;
        deletionToggle.BackColor = Color.FromArgb(237, 240, 242); deletionToggle.FlatAppearance.BorderSize = 0;
        // The numbers are the corner radii passed for each surface.
        foreach (Control surface in new Control[] { chipChoices, interfaceChoices, sourceOptions, rescueChoices, state, progressFrame }) RoundedSurface.Attach(surface, 9);
        RoundedSurface.Attach(dna, 6);
        RoundedSurface.Attach(log, 8);
        RoundedSurface.Attach(burnProgress, 6);
        secondaryOptimizer = new SoftButton {
            Name = "secondary-optimizer", Text = "副机优化", AccessibleName = "打开副机优化",
            Font = new Font(Font.FontFamily, 10F, FontStyle.Bold)
        };
        ((SoftButton)secondaryOptimizer).GreenAccent = true;
        secondaryOptimizer.BackColor = Color.FromArgb(7, 160, 80); secondaryOptimizer.ForeColor = Color.White;
        secondaryOptimizer.FlatStyle = FlatStyle.Flat; secondaryOptimizer.FlatAppearance.BorderSize = 0;
        secondaryOptimizer.Cursor = Cursors.Hand; secondaryOptimizer.FlatAppearance.MouseOverBackColor = Color.FromArgb(6, 143, 71);
        controlsViewport.Controls.Add(secondaryOptimizer);
        // speedRun reuses secondaryOptimizer's bold font object.
        speedRun.Font = secondaryOptimizer.Font; speedRun.FlatAppearance.BorderSize = 0; speedRun.Cursor = Cursors.Hand;
        secondaryOptimizer.Click += delegate { ManualSecondaryOptimizer(); };
        UpdateDnaButtonColor();
        speedPortStatus = new SoftStatusLabel(); speedPortStatus.Text = "测速口：检测中…"; speedPortStatus.Font = new Font(Font.FontFamily, 9F);
        speedPortStatus.ForeColor = Color.FromArgb(75,85,79);
        controlsViewport.Controls.Add(speedPortStatus); RoundedSurface.Attach(speedPortStatus, 9);
        // Runs once all lower-section controls exist, so the first layout includes every one of
        // them.
        LayoutLowerSections();
        // The speed port is polled every 150 ms once the form is shown. It is also refreshed on
        // show and every time the window is activated.
        speedPortTimer = new Timer(); speedPortTimer.Interval = 150; speedPortTimer.Tick += delegate { SpeedPortMonitorTick(); };
        Shown += async delegate { speedPortTimer.Start(); await RefreshSpeedPort(); };
        driverStateTimer = new Timer(); driverStateTimer.Interval = 2000; driverStateTimer.Tick += async delegate { await RefreshSpeedPort(); };
        Activated += async delegate { await RefreshSpeedPort(); };
        // Each instance gets its own temp folder. GUID format "N" gives 32 hex digits with no
        // hyphens.
        root = Path.Combine(Path.GetTempPath(), "DmaAuto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(stream)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                // Each entry path is resolved to an absolute path and must start with root plus a
                // separator. An entry like "../x.dll" resolves outside root and stops the
                // constructor with an exception.
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid payload path");
                // An empty Name marks a directory entry, whose FullName ends with a slash.
                // ExtractToFile does not overwrite, so a duplicate file entry would throw.
                if (entry.Name == "") Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
            }
        }
        // A 15 s periodic tick. ResumeTick runs after the form is shown.
        timer = new Timer(); timer.Interval = 15000; timer.Tick += delegate { TimerTick(); };
        Shown += delegate { ResumeTick(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            // Closing during a DNA read is cancelled, closeAfterRead records the request, and the
            // read is asked to stop.
            if (readingDna) { e.Cancel = true; closeAfterRead = true; CancelDnaRead(); return; }
            // Any other busy operation also blocks closing. The status text says whether flashing
            // or another task is running.
            if (busy) { e.Cancel = true; state.Text = flashing ? "正在烧录，请等待完成后关闭。" : "操作进行中，请稍后关闭。"; }
        };
        // Theme changes refresh the DNA button color and the speed actions. Log notes are flushed
        // every 150 ms in non-forced mode, unlike the forced flush used when copying the log.
        windowTheme = new WindowTheme(this, controlsViewport); windowTheme.Changed = delegate { UpdateDnaButtonColor(); UpdateSpeedActions(); }; UpdateDnaButtonColor(); UpdateSpeedActions(); logTimer.Interval = 150; logTimer.Tick += delegate { FlushNotes(false); }; logTimer.Start();
        // On close, every timer created here is stopped and disposed, and an open QR window is
        // closed along with the form.
        FormClosed += delegate { logTimer.Stop(); logTimer.Dispose(); driverStateTimer.Stop(); driverStateTimer.Dispose(); speedPortTimer.Stop(); speedPortTimer.Dispose(); timer.Stop(); timer.Dispose(); if(qrWindow!=null && !qrWindow.IsDisposed) qrWindow.Close(); };
    }
}
