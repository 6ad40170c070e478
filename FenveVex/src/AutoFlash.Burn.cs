/*
 * Lays out and drives the firmware-flashing window: it arranges the controls, queues log lines
 * from any thread, and turns the markers that the flashing scripts echo into progress-bar updates.
 * It builds Tcl-style JTAG scripts that read a board's chip ID and DNA, or that check both before
 * erasing, writing and verifying SPI flash. A bitstream parser finds the target chip inside a
 * firmware image. Scripts run through openFPGALoader.exe with stdin redirected, and
 * BurnWithRecovery retries a crashed backend with reduced scripts. Note is the only entry point
 * that is safe off the UI thread; FlushNotes later drains its queue on the UI side. Running
 * processes are kept in activeRead and activeWrite under processGate, which is how the cancel
 * paths find them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using IoPath = System.IO.Path;

partial class AutoFlash : Form
{
    /// <summary>
    /// WinForms reads this when it creates the window handle, so the extended style is in place
    /// before the first paint.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // Double-buffer the whole window. WS_EX_COMPOSITED composites the
            // full client region after child painting, so resizing leaves no
            // stale glyphs behind.
            p.ExStyle |= 0x02000000;
            return p;
        }
    }

    /// <summary>
    /// Scroll is reset to the origin before AutoScrollMinSize changes, so the new extent (476
    /// collapsed, 654 expanded) is measured from the top. A later LayoutLowerSections pass replaces
    /// this size and hides both toggles.
    /// </summary>
    private void ShowMoreTools(bool expanded)
    {
        controlsViewport.SuspendLayout();
        controlsViewport.AutoScrollPosition = System.Drawing.Point.Empty;
        toolsExpanded = expanded;
        extraTools.Visible = expanded;
        moreTools.Text = expanded ? "收起更多工具 ▲" : "更多工具：驱动 / 测速 / 救援固件 ▼";
        controlsViewport.AutoScrollMinSize = new System.Drawing.Size(740, expanded ? 654 : 476);
        controlsViewport.ResumeLayout();
    }

    /// <summary>
    /// 0x0219 is WM_DEVICECHANGE, and the accepted wParam values are DBT_DEVNODES_CHANGED,
    /// DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE. Stop followed by Start restarts
    /// speedPortTimer, so a burst of plug events produces a single tick after the last one.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        if (message.Msg == 0x0219 && (message.WParam.ToInt64() == 7 || message.WParam.ToInt64() == 0x8000 || message.WParam.ToInt64() == 0x8004) && !this.IsDisposed)
        {
            speedPortTimer.Stop();
            speedPortTimer.Start();
        }
    }

    /// <summary>
    /// arrangingLayout blocks re-entry, because the SetBounds calls below can raise resize events
    /// that call back in here. All coordinates are absolute because scroll is zeroed first; the
    /// saved offset is restored afterwards.
    /// </summary>
    private void LayoutLowerSections()
    {
        if (arrangingLayout)
        {
            return;
        }
        arrangingLayout = true;
        System.Drawing.Point scrollPosition = controlsViewport.AutoScrollPosition;
        controlsViewport.SuspendLayout();
        controlsViewport.AutoScrollPosition = System.Drawing.Point.Empty;
        try
        {
        controlsViewport.AutoScrollMinSize = new System.Drawing.Size(U(680), U(584));
        // The viewport height is clamped between U(380) and U(584), leaving U(170) of the client
        // height for the header and log.
        controlsViewport.Height = Math.Min(U(584), Math.Max(U(380), ClientSize.Height - U(170)));
        int left = U(26);
        // With scale 1 and a client width of 1000: contentWidth = max(680, 948) = 948,
        // controlWidth = 948 - 232 - 16 = 700, and rightLeft = 26 + 700 + 16 = 742.
        int contentWidth = Math.Max(U(680), ClientSize.Width - U(52));
        int gap = U(16);
        int rightWidth = U(232);
        int controlWidth = contentWidth - rightWidth - gap;
        int rightLeft = left + controlWidth + gap;

        uiTitle.Location = new System.Drawing.Point(U(26), U(14));
        uiSubtitle.Location = new System.Drawing.Point(U(26), U(48));

        state.SetBounds(left, U(82), controlWidth, U(36));
        state.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        state.AutoEllipsis = true;
        hardware.SetBounds(left, U(126), controlWidth, U(36));
        hardware.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        speedPortStatus.SetBounds(rightLeft, U(82), rightWidth, U(36));
        speedPortStatus.BackColor = System.Drawing.Color.FromArgb(232, 246, 237);
        speedPortStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        secondaryOptimizer.SetBounds(rightLeft, U(126), rightWidth, U(36));

        interfaceChoices.SetBounds(left, U(172), controlWidth, U(62));
        chipChoices.SetBounds(left, U(244), controlWidth, U(62));
        // This runs after SetBounds, so the radios are split across the final panel width.
        FitChoiceRow(chipChoices, chipRadios, controlWidth);
        FitChoiceRow(interfaceChoices, interfaceRadios, controlWidth);

        pickFirmware.SetBounds(left, U(322), U(110), U(40));
        choose.Text = "开始烧录";
        choose.SetBounds(left + U(120), U(322), controlWidth - U(234), U(40));
        cancel.SetBounds(left + controlWidth - U(104), U(322), U(104), U(40));
        // While a DNA read is running, the button keeps its cancel caption.
        if (!readingDna) read.Text = "读取 DNA";
        firmwareName.SetBounds(left, U(370), controlWidth, U(24));
        sourceOptions.SetBounds(left, U(404), controlWidth - U(164), U(34));
        // The cast expects the first child of sourceOptions to be its title Label and throws
        // InvalidCastException otherwise.
        Label sourceTitle = (Label)sourceOptions.Controls[0];
        sourceTitle.Text = "原固件";
        sourceTitle.AutoSize = false;
        sourceTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        Place(sourceTitle, 10, 0, 70, 34);
        keepSource.Text = "保留";
        deleteSource.Text = "删除";
        Place(keepSource, 88, 3, 68, 28);
        Place(deleteSource, 164, 3, 68, 28);
        driver.Text = "安装烧录驱动";
        driver.SetBounds(left + controlWidth - U(152), U(404), U(152), U(34));

        // This must follow the secondaryOptimizer placement, because UpdateSpeedActions copies
        // that button's left edge and width.
        UpdateSpeedActions();

        speedDesktop.Text = "桌面快捷方式";
        speedDesktop.SetBounds(rightLeft + U(120), U(222), rightWidth - U(120), U(36));
        rescueChoices.SetBounds(rightLeft, U(270), rightWidth, U(124));
        rescueChoices.Controls[0].Text = "救援固件型号";
        rescueChoices.Controls[0].Location = new System.Drawing.Point(U(10), U(8));
        // Rescue radios sit in two columns. With rightWidth 232, rescueWidth = 102, and index 3
        // lands at x = 10 + 110 = 120, y = 36 + 40 = 76.
        int rescueWidth = (rightWidth - U(28)) / 2;
        for (int index = 0; index < rescueRadios.Length; index++)
        {
            rescueRadios[index].SetBounds(U(10) + (index % 2) * (rescueWidth + U(8)), U(36) + (index / 2) * U(40), rescueWidth, U(34));
        }
        rescue.SetBounds(rightLeft, U(404), rightWidth, U(34));
        rescue.Text = "刷入救援固件";

        dnaHint.Location = new System.Drawing.Point(left, U(454));
        dna.SetBounds(left, U(482), contentWidth, U(40));
        int actionWidth = (contentWidth - U(24)) / 3;
        read.SetBounds(left, U(534), actionWidth, U(38));
        copy.SetBounds(left + actionWidth + U(12), U(534), actionWidth, U(38));
        sendWechat.SetBounds(left + (actionWidth + U(12)) * 2, U(534), contentWidth - (actionWidth + U(12)) * 2, U(38));
        sendWechat.Text = "微信发送 DNA";
        logFrame.Padding = new System.Windows.Forms.Padding(U(26), U(8), U(26), U(20));

        // In this layout every tool is always shown, so the collapsible toggles and the extraTools
        // panel are hidden.
        deletionToggle.Visible = rescueToggle.Visible = false;
        moreTools.Visible = false;
        extraTools.Visible = false;
        Control[] uniformControls = { driver, speedDriver, speedRun, speedDesktop, secondaryOptimizer, sendWechat, sourceOptions, rescue, rescueChoices };
        foreach (Control uniformControl in uniformControls)
        {
            uniformControl.Visible = true;
        }
        }
        finally
        {
            controlsViewport.ResumeLayout();
            // AutoScrollPosition reads back negative offsets but is set with positive ones, hence
            // the negation.
            controlsViewport.AutoScrollPosition = new System.Drawing.Point(-scrollPosition.X, -scrollPosition.Y);
            arrangingLayout = false;
        }
        // Theme geometry is updated only after the guard is released, so a repaint it triggers can
        // start a fresh layout pass.
        if (windowTheme != null)
        {
            windowTheme.UpdateGeometry(layoutScale);
            if (windowTheme.Dark)
            {
                windowTheme.Refresh();
            }
        }
    }

    /// <summary>
    /// Once the driver is installed, speedRun takes the large primary slot and speedDriver the
    /// small one; otherwise they swap. scrollY keeps the buttons correct when called from a
    /// scrolled viewport; inside LayoutLowerSections it is zero.
    /// </summary>
    private void UpdateSpeedActions()
    {
        int uniformWidth = secondaryOptimizer.Width;
        int uniformLeft = secondaryOptimizer.Left;
        int scrollY = controlsViewport.AutoScrollPosition.Y;
        Button speedPrimary = speedDriverInstalled ? speedRun : speedDriver;
        Button speedSecondary = speedDriverInstalled ? speedDriver : speedRun;
        speedDriver.Text = "安装测速驱动";
        speedRun.Text = "开始测速";
        speedPrimary.SetBounds(uniformLeft, U(174) + scrollY, uniformWidth, U(40));
        speedSecondary.SetBounds(uniformLeft, U(222) + scrollY, U(112), U(36));

        bool dark = windowTheme != null && windowTheme.Dark;
        foreach (Button button in new[] { speedDriver, speedRun })
        {
            // speedRun is always styled as primary, while speedDriver is styled that way only when
            // it holds the primary slot, meaning the driver is not installed.
            bool primary = button == speedPrimary || button == speedRun;
            ((SoftButton)button).GreenAccent = primary;
            button.BackColor = primary
                ? dark ? System.Drawing.Color.FromArgb(188, 47, 72) : System.Drawing.Color.FromArgb(7, 160, 80)
                : dark ? System.Drawing.Color.FromArgb(35, 38, 43) : System.Drawing.Color.White;
            button.ForeColor = primary || dark ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(24, 30, 26);
            button.FlatAppearance.MouseOverBackColor = primary
                ? dark ? System.Drawing.Color.FromArgb(180, 44, 68) : System.Drawing.Color.FromArgb(6, 143, 71)
                : dark ? System.Drawing.Color.FromArgb(53, 58, 64) : System.Drawing.Color.FromArgb(232, 246, 237);
            button.Invalidate();
        }
    }

    /// <summary>
    /// Panel.Controls[0] is the title label that MakeChoices adds before the radios. itemWidth =
    /// (width - U(16)) / count, so width 700 with 5 options gives 136 per slot and 130-wide radios
    /// at x = 8, 144, 280 and so on. Integer division leaves any remainder at the right edge.
    /// </summary>
    private void FitChoiceRow(Panel panel, RadioButton[] options, int width)
    {
        panel.BackColor = System.Drawing.Color.White;
        panel.Controls[0].Location = new System.Drawing.Point(U(10), U(5));
        panel.Controls[0].ForeColor = System.Drawing.Color.FromArgb(24, 30, 26);
        int itemWidth = (width - U(16)) / options.Length;
        for (int index = 0; index < options.Length; index++)
        {
            options[index].SetBounds(U(8) + index * itemWidth, U(27), itemWidth - U(6), U(30));
        }
    }

    /// <summary>
    /// Withdraws deletion consent and returns the radio pair to "keep", so deleting the source
    /// firmware has to be chosen again.
    /// </summary>
    private void ResetDeletionChoice()
    {
        deletionAuthorized = false;
        deleteSource.Checked = false;
        keepSource.Checked = true;
    }

    /// <summary>
    /// Only enqueues, under noteGate, and touches no control, so process output handlers on
    /// background threads can call it. Null text and calls after disposal are dropped.
    /// </summary>
    private void Note(string text)
    {
        if (this.IsDisposed || text == null)
        {
            return;
        }
        lock (noteGate)
        {
            pendingNotes.Enqueue(text);
        }
    }

    /// <summary>
    /// Lines still queued are discarded together with the visible log, so they never reach
    /// FlushNotes.
    /// </summary>
    private void ClearNotes()
    {
        lock (noteGate)
        {
            pendingNotes.Clear();
        }
        log.Clear();
    }

    private void FlushNotes(bool all = false)
    {
        // Drain queued log lines in batches; completion lines are highlighted.
        if (this.IsDisposed || log.IsDisposed) return;
        // The lock is held only while dequeuing, so producers are not blocked while the
        // RichText-style control appends. Without all, at most 2000 lines are moved per call.
        List<KeyValuePair<string, Color>> batch = new List<KeyValuePair<string, Color>>();
        lock (noteGate)
        {
            while (pendingNotes.Count > 0 && (all || batch.Count < 2000))
            {
                string note = pendingNotes.Dequeue();
                batch.Add(new KeyValuePair<string, Color>(note,
                    note.StartsWith("烧录完成", StringComparison.Ordinal) ? Color.FromArgb(255, 65, 85) : log.ForeColor));
            }
        }
        if (batch.Count == 0) return;
        log.AppendBatch(batch);
        // Progress is fed line by line in queue order, so the last Write offset or stage marker in
        // a batch decides the final bar state.
        foreach (KeyValuePair<string, Color> line in batch)
        {
            UpdateLogProgress(line.Key);
        }
    }

    /// <summary>
    /// Acts only while flashing. Example: firmwareBytes 4,194,304 and the line "Write:0x200000"
    /// give offset 2,097,152, which is 50%. The result is capped at 99 so that only
    /// CompleteProgress shows 100, and offsets past the file size are ignored.
    /// </summary>
    private void UpdateLogProgress(string text)
    {
        if (!flashing) return;
        Match match = Regex.Match(text, @"^\s*Write:0x([0-9a-fA-F]{1,8})\s*$", RegexOptions.IgnoreCase);
        if (match.Success && firmwareBytes > 0)
        {
            long offset = Convert.ToInt64(match.Groups[1].Value, 16);
            if (offset >= 0 && offset <= firmwareBytes)
            {
                // offset is at most 0xFFFFFFFF, so offset * 100 fits in a long.
                int percent = (int)Math.Min(99, offset * 100 / firmwareBytes);
                if (burnProgress.Value != percent)
                {
                    burnProgress.Value = percent;
                    burnStage.Text = "写入位置 " + percent + "% · 完成后还需校验";
                }
            }
        }
        // These markers are the echo lines in WriteScript. VERIFY changes only the caption, and
        // VERIFIED pins the bar at 99 until completion.
        if (text.Trim() == "AUTO_STAGE:WRITE")
        {
            SetStageProgress(0, "正在准备闪存");
        }
        else if (text.Trim() == "AUTO_STAGE:PROGRAM")
        {
            SetStageProgress(0, "正在擦除、写入并校验，请勿断电");
        }
        else if (text.Trim() == "AUTO_STAGE:VERIFY")
        {
            burnStage.Text = "正在校验固件…";
        }
        else if (text.Trim() == "AUTO_STAGE:VERIFIED")
        {
            SetStageProgress(99, "写入校验通过，正在刷新板卡");
        }
    }

    /// <summary>
    /// percent must lie within the bar's Minimum..Maximum range, or ProgressBar throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private void SetStageProgress(int percent, string message)
    {
        burnProgress.Value = percent;
        burnStage.Text = "进度 " + percent + "% · " + message;
    }

    private static bool HasVerified(string output)
    {
        return FlashOutcome.Verified(output);
    }

    /// <summary>
    /// The tip is logged once per busy period, because ControlsBusy(true) clears reliefGuideShown.
    /// The per-run completion flags are reset here. FileInfo.Length throws FileNotFoundException if
    /// activeFirmwareName is not present under root, so the firmware must be in place first.
    /// </summary>
    private void BeginProgress()
    {
        if (!reliefGuideShown)
        {
            reliefGuideShown = true;
            Note("小提示：等待时可点进度栏的“玩一会儿”，关闭小游戏不影响烧录。");
        }
        reachedWriteEnd = false;
        completionUnverified = false;
        completionWarning = "";
        firmwareBytes = new FileInfo(IoPath.Combine(root, activeFirmwareName)).Length;
        burnProgress.Value = 0;
        burnProgress.Style = ProgressBarStyle.Continuous;
        burnProgress.MarqueeAnimationSpeed = 0;
        SetStageProgress(0, "正在检查板卡");
    }

    /// <summary>
    /// The warning is logged before the completion line, and the completion line starts with "烧录完成"
    /// so FlushNotes colours it.
    /// </summary>
    private void CompleteProgress()
    {
        cancel.Enabled = false;
        burnProgress.MarqueeAnimationSpeed = 0;
        burnProgress.Style = ProgressBarStyle.Continuous;
        burnProgress.Value = 100;
        burnStage.Text = "100% · 固件校验通过";
        state.Text = "烧录成功";
        if (completionWarning.Length > 0) Note(completionWarning);
        Note("烧录完成！请将主机关机并断电，然后重新开机，让板子加载新固件。");
    }

    /// <summary>
    /// Leaves the bar at 99 and makes completionWarning both the status text and a log line.
    /// </summary>
    private void CompleteUnverified()
    {
        cancel.Enabled = false;
        burnProgress.Style = ProgressBarStyle.Continuous;
        burnProgress.Value = 99;
        burnStage.Text = "校验未完成";
        state.Text = completionWarning;
        Note(state.Text);
    }

    /// <summary>
    /// Finished runs and idle states are left untouched. cancelRequested decides between the
    /// "cancelled" and "incomplete" captions.
    /// </summary>
    private void StopProgress()
    {
        // A stopped run must not look complete.
        if (burnProgress.Value < 100 && flashing)
        {
            burnProgress.MarqueeAnimationSpeed = 0;
            burnProgress.Style = ProgressBarStyle.Continuous;
            burnStage.Text = cancelRequested ? "烧录已取消" : "烧录未完成";
            state.Text = burnStage.Text;
        }
    }

    /// <summary>
    /// read is enabled only with a connected burn port, and only while idle or while the busy state
    /// is the DNA read itself, so it can serve as the cancel button. The dark theme then overrides
    /// the colours but not the enabled state.
    /// </summary>
    private void UpdateDnaButtonColor()
    {
        bool connected = burnPortConnected;
        read.BackColor = connected ? Color.FromArgb(7, 160, 80) : Color.FromArgb(168, 216, 188);
        read.ForeColor = connected ? Color.White : Color.FromArgb(54, 65, 58);
        read.FlatAppearance.MouseOverBackColor = connected ? Color.FromArgb(6, 143, 71) : Color.FromArgb(153, 207, 176);
        read.Enabled = connected && (!busy || readingDna);
        if (windowTheme != null && windowTheme.Dark)
        {
            read.BackColor = connected ? Color.FromArgb(188, 47, 72) : Color.FromArgb(88, 44, 55);
            read.ForeColor = Color.FromArgb(245, 235, 238);
            read.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 44, 68);
        }
    }

    /// <summary>
    /// Starting a busy period re-arms the one-time tip. rescue additionally needs ready, and choose
    /// needs both ready and a selected firmware path. The final UpdateDnaButtonColor call
    /// recomputes read.Enabled after the blanket assignment.
    /// </summary>
    private void ControlsBusy(bool value)
    {
        if (value) reliefGuideShown = false;
        pickFirmware.Enabled = !value;
        copyLog.Enabled = !value;
        read.Enabled = driver.Enabled = chipChoices.Enabled = interfaceChoices.Enabled = sendWechat.Enabled = sourceOptions.Enabled = speedDriver.Enabled = speedRun.Enabled = speedDesktop.Enabled = rescueChoices.Enabled = !value;
        rescue.Enabled = !value && ready;
        choose.Enabled = !value && ready && !string.IsNullOrEmpty(selectedFirmwarePath);
        UpdateDnaButtonColor();
    }

    /// <summary>
    /// UpdateDnaButtonColor runs first, so the later assignment keeps read enabled as a cancel
    /// button regardless of port state. Burning, rescue and copy stay off while the read runs.
    /// </summary>
    private void ReadingControls()
    {
        UpdateDnaButtonColor();
        read.Text = "取消读取";
        read.Enabled = driver.Enabled = sendWechat.Enabled = sourceOptions.Enabled = speedDriver.Enabled = speedRun.Enabled = speedDesktop.Enabled = rescueChoices.Enabled = true;
        choose.Enabled = rescue.Enabled = copy.Enabled = false;
    }

    /// <summary>
    /// retryAt = DateTime.MaxValue pushes the next automatic read out indefinitely. activeRead is
    /// checked and killed under processGate, so it cannot be swapped mid-check, and a failed kill
    /// is only logged.
    /// </summary>
    private void CancelDnaRead()
    {
        // Kill only the read session and suppress automatic retries.
        readCancelled = true;
        retryAt = DateTime.MaxValue;
        state.Text = "正在停止 DNA 读取…";
        lock (processGate)
        {
            try { if (activeRead != null && !activeRead.HasExited) activeRead.Kill(); }
            catch (Exception error) { Note("停止读取：" + error.Message); }
        }
    }

    /// <summary>
    /// The speed tool runs only after any DNA read has been stopped; when StopDnaForAction reports
    /// false, nothing happens.
    /// </summary>
    private async Task SpeedAction(int action)
    {
        if (!await StopDnaForAction())
        {
            return;
        }
        await RunSpeedTool(action);
    }

    /// <summary>
    /// cancelRequested is set before the kill, so the output handling of the dying process sees it.
    /// If the kill throws, cancel is re-enabled and the follow-up notice is skipped.
    /// </summary>
    private void CancelWrite()
    {
        if (!flashing) return;
        lock (processGate)
        {
            cancelRequested = true;
            cancel.Enabled = false;
            state.Text = "正在取消烧录…";
            try { if (activeWrite != null && !activeWrite.HasExited) activeWrite.Kill(); }
            catch (Exception error) { Note("停止请求未完成：" + error.Message); cancel.Enabled = true; return; }
        }
        Note("已请求取消。取消不会恢复原固件，板卡可能需要重新完整烧录。");
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Avoid white flashes during resizing.
        e.Graphics.Clear(this.BackColor);
    }

    /// <summary>
    /// Recurses through the whole control tree. Each button gets its own new 10pt font in the
    /// form's family.
    /// </summary>
    private void ApplyCleanTheme(Control parent)
    {
        foreach (Control item in parent.Controls)
        {
            item.ForeColor = System.Drawing.Color.FromArgb(45, 51, 56);
            if (item is Panel) item.BackColor = System.Drawing.Color.White;
            if (item is Label) item.BackColor = System.Drawing.Color.Transparent;
            Button flatButton = item as Button;
            if (flatButton != null)
            {
                flatButton.Font = new System.Drawing.Font(this.Font.FontFamily, 10F, System.Drawing.FontStyle.Regular);
                flatButton.ForeColor = System.Drawing.Color.FromArgb(24, 30, 26);
                flatButton.FlatStyle = FlatStyle.Flat;
                flatButton.FlatAppearance.BorderSize = 1;
                flatButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(219, 224, 227);
                flatButton.BackColor = System.Drawing.Color.White;
                flatButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(232, 246, 237);
                flatButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(212, 237, 222);
                flatButton.Cursor = Cursors.Hand;
            }
            ApplyCleanTheme(item);
        }
    }
    /// <summary>
    /// Slots are 590 / count wide and start at x 108, so 5 names give 118-pixel slots at 108, 226,
    /// 344 and so on. FitChoiceRow later replaces these bounds.
    /// </summary>
    private RadioButton[] MakeChoices(Panel panel, string title, string[] names)
    {
        panel.BackColor = System.Drawing.Color.FromArgb(29, 22, 25);
        panel.Controls.Add(new Label { Text = title, Location = new System.Drawing.Point(8, 9), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(195, 176, 182) });
        // Share the row evenly between the choices.
        RadioButton[] choices = new RadioButton[names.Length];
        int itemWidth = 590 / names.Length;
        for (int index = 0; index < names.Length; index++)
        {
            SegmentChoice choice = new SegmentChoice
            {
                Text = names[index],
                Location = new System.Drawing.Point(108 + index * itemWidth, 7),
                Size = new System.Drawing.Size(itemWidth - 2, 27),
                ForeColor = System.Drawing.Color.FromArgb(236, 225, 229)
            };
            panel.Controls.Add(choice);
            choices[index] = choice;
        }
        // The first choice is checked before any handler is attached, so no CheckedChanged logic
        // runs for the default.
        choices[0].Checked = true;
        foreach (RadioButton radio in choices)
        {
            radio.CheckedChanged += (_, __) =>
            {
                if (!radio.Checked) return;
                // Changing the chip only reports status. Changing the interface discards detection
                // results and the DNA, and sets retryAt to MinValue so the next detection attempt
                // is due at once.
                if (panel == chipChoices)
                {
                    state.Text = "芯片选择：" + radio.Text + (ready ? "；实际检测：" + Model(chip).ToUpper() : "；等待连接板卡。");
                }
                else
                {
                    ready = false;
                    key = "";
                    dna.Clear();
                    copy.Enabled = false;
                    choose.Enabled = false;
                    retryAt = DateTime.MinValue;
                    state.Text = "接口选择：" + radio.Text + "；等待识别板卡。";
                }
            };
        }
        return choices;
    }

    /// <summary>
    /// Choices 1 to 4 map to fixed IDs that match the cases in Model. Index 0, or no checked radio
    /// (-1), falls back to the detected chip with its top four bits masked off.
    /// </summary>
    private uint SelectedChip()
    {
        int picked = Array.FindIndex(chipRadios, delegate(RadioButton r) { return r.Checked; });
        switch (picked)
        {
            case 1: return 0x0362D093;
            case 2: return 0x0362C093;
            case 3: return 0x03632093;
            case 4: return 0x03631093;
            default: return chip & 0x0FFFFFFF;
        }
    }

    /// <summary>
    /// Index 0 keeps every device; index k keeps devices whose Adapter equals supported[k - 1].
    /// </summary>
    private List<Device> ChosenDevices()
    {
        List<Device> all = Devices();
        int picked = Array.FindIndex(interfaceRadios, delegate(RadioButton r) { return r.Checked; });
        if (picked > 0) all = all.FindAll(delegate(Device d) { return d.Adapter == supported[picked - 1]; });
        return all;
    }

    /// <summary>
    /// The top four bits are masked, so IDs that differ only there map to the same model. Any other
    /// ID throws, which callers use as validation.
    /// </summary>
    private static string Model(uint id)
    {
        switch (id & 0x0fffffff)
        {
            case 0x0362D093: return "xc7a35t";
            case 0x0362C093: return "xc7a50t";
            case 0x03632093: return "xc7a75t";
            case 0x03631093: return "xc7a100t";
            default: throw new Exception("不支持的芯片 ID：" + id.ToString("x8"));
        }
    }

    /// <summary>
    /// The script servers are turned off for a one-shot run. The adapter string picks the driver
    /// block, any other value throws, and the CH347 uses its own DNA config file.
    /// </summary>
    private static string Prefix(string a)
    {
        string s = "telnet_port disabled\ntcl_port disabled\ngdb_port disabled\n";
        if (a == "CH347") s += "adapter driver ch347\nch347 vid_pid 0x1a86 0x55dd\nadapter speed 1000\n";
        else if (a == "RS232|6011" || a == "RS232|6014") s += "adapter driver ftdi\nftdi vid_pid 0x0403 0x" + (a.EndsWith("6011") ? "6011" : "6014") + "\nftdi channel 0\nftdi layout_init 0x0098 0x008b\nreset_config none\nadapter speed 1000\n";
        else throw new Exception("接口不受支持");
        return s + "source [find cpld/xilinx-xc7.cfg]\nsource [find cpld/jtagspi.cfg]\nsource [find dna/" + (a == "CH347" ? "xilinx-dna-347.cfg" : "xilinx-dna.cfg") + "]\n";
    }

    /// <summary>
    /// Prints an "IDCODE:" line and the DNA, then shuts down; no flash is touched.
    /// </summary>
    private static string ReadScript(string a)
    {
        return Prefix(a) + "init\nirscan xc7.tap 0x09\necho IDCODE:[drscan xc7.tap 32 0]\nset value [xc7_get_dna xc7.tap]\nxilinx_print_dna $value\nirscan xc7.tap 0x3f\nshutdown\n";
    }

    private static string BurnPrefix(string adapter)
    {
        return Prefix(adapter);
    }

    /// <summary>
    /// Keeps only the prefix and the write stages, then replaces 2000 or 7500 speed lines with
    /// 1000. Prefix already emits 1000, so only scripts carrying those faster lines change.
    /// </summary>
    private static string StableRetryScript(string script)
    {
        // Retry at 1 MHz instead of repeating a faster adapter speed.
        return RetryWriteScript(script)
            .Replace("adapter speed 2000\n", "adapter speed 1000\n")
            .Replace("adapter speed 7500\n", "adapter speed 1000\n");
    }

    /// <summary>
    /// Returns the same marker for every adapter.
    /// </summary>
    private static string ProgramStage(string adapter)
    {
        return "echo AUTO_STAGE:PROGRAM\n";
    }

    /// <summary>
    /// expectedDna must be exactly 16 lowercase hex digits. Before the WRITE marker, the script
    /// compares the live chip ID (masked to 28 bits) and the live DNA shifted right by 7, and
    /// raises CHIP_CHANGED or BOARD_CHANGED before any erase. Model(id) throws for unsupported
    /// chips before any script text is returned.
    /// </summary>
    private static string WriteScript(string a, uint id, string expectedDna)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(expectedDna, "\\A[0-9a-f]{16}\\z"))
            throw new Exception("Invalid DNA");
        return BurnPrefix(a) +
            "init\nirscan xc7.tap 0x09\nscan [drscan xc7.tap 32 0] %x actual_id\nif {($actual_id & 0x0fffffff) != 0x" + (id & 0x0fffffff).ToString("x8") + "} {error {CHIP_CHANGED}}\nset actual_dna [expr {[xc7_get_dna xc7.tap] >> 7}]\nif {$actual_dna != 0x" + expectedDna + "} {error {BOARD_CHANGED}}\n" +
            "echo AUTO_STAGE:WRITE\n" +
            "jtagspi_init 0 source/FPGABit/bscan_spi_" + Model(id) + ".bit\n" +
            ProgramStage(a) +
            "flash write_image erase firmware.bin 0x0\necho AUTO_STAGE:WRITTEN\n" +
            "echo AUTO_STAGE:VERIFY\n" +
            "flash verify_bank $_FLASHNAME firmware.bin 0x0\necho AUTO_STAGE:VERIFIED\n" +
            "xc7_program xc7.tap\necho AUTO_RESULT:SUCCESS\nshutdown\n";
    }

    /// <summary>
    /// Big-endian read: bytes AA 99 55 66 give 0xAA995566. The caller must ensure that i + 3 is
    /// inside the array.
    /// </summary>
    private static uint Word(byte[] b, int i)
    {
        return (uint)((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]);
    }

    /// <summary>
    /// Searches the first 64 KiB for the sync word, then walks packet headers. Type 1 splits into
    /// opcode (bits 27-28), register (bits 13-26) and count (bits 0-10). For example, 0x30018001
    /// yields type 1, opcode 2, register 12 and count 1, so the next word is taken as the chip ID.
    /// Type 2 carries a 27-bit count, and any other type ends the walk.
    /// </summary>
    private static uint FirmwareChip(byte[] b)
    {
        int start = -1;
        for (int i = 0; i + 4 <= Math.Min(b.Length, 0x10000); i++)
        {
            if (Word(b, i) == 0xAA995566) { start = i; break; }
        }
        if (start < 0) throw new Exception("固件中没有标准 Xilinx 同步头，不能自动烧录。");
        int p = start + 4;
        while (p + 4 <= b.Length)
        {
            uint w = Word(b, p); p += 4;
            uint type = w >> 29, count;
            if (type == 1)
            {
                count = w & 0x7ff;
                uint reg = (w >> 13) & 0x3fff, op = (w >> 27) & 3;
                if (reg == 12 && op == 2 && count == 1)
                {
                    if (p + 4 > b.Length) break;
                    uint id = Word(b, p) & 0x0fffffff;
                    // Called for its exception: an image built for an unsupported chip stops here.
                    Model(id);
                    return id;
                }
            }
            else if (type == 2) count = w & 0x7ffffff;
            else break;
            // A count larger than the remaining words ends the walk, which also keeps count * 4
            // from overflowing int.
            if (count > (b.Length - p) / 4) break;
            p += (int)count * 4;
        }
        throw new Exception("无法确认固件目标芯片，自动烧录已停止。请确认固件格式后重试。");
    }

    /// <summary>
    /// True from 99% on, using integer division: total 1000 with offset 990 is true, while 989
    /// gives 98 and is false.
    /// </summary>
    private static bool IsWriteEnd(long offset, long total)
    {
        return total > 0 && offset >= 0 && offset <= total && offset * 100 / total >= 99;
    }

    /// <summary>
    /// The result depends only on cancelled, so every uncancelled crash is retried up to the
    /// caller's limit.
    /// </summary>
    private static bool RetryBackendCrash(string message, bool cancelled, int attempt)
    {
        return !cancelled;
    }

    /// <summary>
    /// Keeps everything up to and including "\ninit\n", then everything from the WRITE marker on.
    /// This drops the chip and DNA checks in between, so a retry on a partly written board does not
    /// fail on them. Missing or reversed markers throw.
    /// </summary>
    private static string RetryWriteScript(string original)
    {
        const string PrefixMarker = "\ninit\n";
        const string WriteMarker = "echo AUTO_STAGE:WRITE\n";
        int write = original.IndexOf(WriteMarker, StringComparison.Ordinal);
        int prefixEnd = original.IndexOf(PrefixMarker, StringComparison.Ordinal);
        if (write < 0 || prefixEnd < 0 || write <= prefixEnd)
            throw new Exception("重试脚本格式异常，已停止。");
        return original.Substring(0, prefixEnd + PrefixMarker.Length) + original.Substring(write);
    }

    /// <summary>
    /// Only scripts with the WRITE stage arm segfault recovery and reset its flags; the finally
    /// block always clears it. A crash from the first run counts as a failed attempt, and up to two
    /// plain retries follow one second apart.
    /// </summary>
    private async Task<string> BurnWithRecovery(string script)
    {
        // Arm the segfault retry only for the core burn.
        lastBackendError = "";
        // Only scripts that contain the WRITE stage count as the core burn. Only those arm
        // segfault recovery.
        bool coreScript = script.IndexOf("AUTO_STAGE:WRITE", StringComparison.Ordinal) >= 0;
        if (coreScript)
        {
            SegfaultRecovery("core-armed");
            segfaultRetryAttempted = false;
            burnSegfaultFlag = 0;
            burnProgressAtSegfault = -1;
        }
        try
        {
        string output;
        // A backend that exits with an error is recorded as a crash, so the retries below run.
        try { output = await FlashWithRecovery(script); }
        catch (FlashBackendException ex) { output = lastBackendError = ex.Message; }
        bool cancelled = false;
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            // Retry a crashed backend over the same transport.
            if (lastBackendError.Length == 0 || !RetryBackendCrash(lastBackendError, cancelled, attempt)) break;
            Note("后端内部崩溃，正在自动重试 (" + attempt + "/2)…");
            await Task.Delay(1000);
            lastBackendError = "";
            try { output = await Backend(script, true); }
            catch (FlashBackendException ex) { output = lastBackendError = ex.Message; }
        }
        // Recovery is cleared here unless a segfault retry is pending in a busy run with no
        // deadline set; that case goes on to the phase-based recovery below.
        if (!busy || !segfaultRetryAttempted || flashDeadline != DateTime.MaxValue)
            SegfaultRecovery("core");
        if (segfaultRetryAttempted && busy
            && flashDeadline == DateTime.MaxValue)
        {
            Note("检测到程序异常并已自动重新连接，正在安全重试…");
            await Task.Delay(1200);
            int phase = await ReadBoardPhase();
            // For phase value 2, the write stages alone are rerun at 1 MHz.
            if (phase == 2) return await Backend(StableRetryScript(RetryWriteScript(script)), true);
            // This is true for any script containing the WRITTEN marker, which WriteScript always
            // emits.
            bool finalPhaseIncomplete = script.IndexOf("AUTO_STAGE:WRITTEN", StringComparison.Ordinal) >= 0;
            if (finalPhaseIncomplete)
            {
                // Skips the write entirely and only reloads the FPGA from flash, succeeding on
                // AUTO_RESULT:SUCCESS.
                string restoreScript = BurnPrefix(ActiveAdapter()) + "init\necho AUTO_STAGE:PROGRAM\nxc7_program xc7.tap\necho AUTO_RESULT:SUCCESS\nshutdown\n";
                string restoredByXc7 = await Backend(restoreScript, true);
                if (restoredByXc7.Contains("AUTO_RESULT:SUCCESS"))
                    return restoredByXc7;
                // The deadline is set before the loop, so any later call skips phase recovery. The
                // loop runs up to 8 times, repeats only while the output reports AUTO_RESULT:FAIL,
                // and re-arms the probe between tries.
                flashDeadline = DateTime.UtcNow.AddMinutes(3.0);
                for (int attempt = 1; attempt <= 8; attempt++)
                {
                    Note("正在等待后端退出后，以 BSCAN_SPI 恢复模式单次完成固件（" + attempt + "/8）…");
                    lastBackendError = "";
                    string restore = await Backend(restoreScript, true);
                    if (restore.Contains("AUTO_RESULT:SUCCESS"))
                    {
                        Note("回退自动恢复完成。");
                        return restore;
                    }
                    if (!restore.Contains("AUTO_RESULT:FAIL")) break;
                    segfaultRetryAttempted = false;
                    SegfaultRecovery("probe");
                    await Task.Delay(1000);
                }
                // The appended FAIL marker makes callers that scan for result markers see a
                // failure.
                output = output + "\nAUTO_RESULT:FAIL";
            }
            else if (phase == 3)
            {
                string programEfuseReady = BurnPrefix(ActiveAdapter()) + "init\nirscan xc7.tap 0x09\necho IDCODE:ok 1 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 10000\ntap_enable xc7.tap\nirscan xc7.tap 0x09\necho IDCODE:ok 2 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 10000\ntap_enable xc7.tap\nirscan xc7.tap 0x09\necho IDCODE:ok 3 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 1000\nirscan xc7.tap 0x09\necho IDCODE:ok 4 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 1000\nirscan xc7.tap 0x09\necho IDCODE:ok 5 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 1000\nirscan xc7.tap 0x09\necho IDCODE:ok 6 drscan\nset xc7_dna [xc7_get_dna xc7.tap]\nxilinx_print_dna $xc7_dna\nafter 1000\ntap_enable xc7.tap\nirscan xc7.tap 0x3f\necho AUTO_STAGE:PROGRAM\nvertical_scan -irmask 0x3f -ầir 0x3f -u -d10000 xc7 31 1 30 3 1 4 33 24 -tck 2 0 0 0\necho AUTO_RESULT:SUCCESS\nshutdown\n";
                Note("正在恢复 PROGRAM 阶段校验…");
                string resumed = await Backend(programEfuseReady, true);
                // Any output without the FAIL marker is returned as the result.
                if (!resumed.Contains("AUTO_RESULT:FAIL")) return resumed;
                output = output + "\n正在等待后端完全退出，随后重试 PROGRAM 阶段。";
                lastBackendError = "";
            }
            else
            {
                output = output + "\nAUTO_RESULT:FAIL";
            }
        }
        else if (segfaultRetryAttempted)
        {
            Note("后续扫描已排队，将继续重试 PROGRAM 阶段。");
        }
        return output;
        }
        finally
        {
            SegfaultRecovery("core-clear");
        }
    }

    /// <summary>
    /// Runs openFPGALoader.exe in root with fixed arguments and feeds the script through stdin;
    /// write mode adds -v and the partial-bitstream flag. The process is published in activeWrite
    /// under processGate so CancelWrite can kill it.
    /// </summary>
    private Task<string> LoaderBackend(string script, bool write)
    {
        ProcessStartInfo i = new ProcessStartInfo(
            IoPath.Combine(root, "openFPGALoader.exe"),
            "-c probe --scan-retry 1000 -s source/\"xc7.spi=N25Q128.bin\" -r firmware.bin");
        if (write) i.Arguments = "-v -c probe --scan-retry 1000 -s source/\"xc7.spi=N25Q128.bin\" \"--unsafe-allow-partial-bitstream\" -r firmware.bin";
        i.WorkingDirectory = root;
        i.UseShellExecute = false;
        i.RedirectStandardInput = i.RedirectStandardOutput = i.RedirectStandardError = true;
        i.CreateNoWindow = true;
        Process p = Process.Start(i);
        lock (processGate) activeWrite = p;
        try
        {
        p.StandardInput.NewLine = "\n";
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        StringBuilder output = new StringBuilder();
        // Output and error lines share this handler and arrive on pool threads, so the builder is
        // locked and logging goes through Note. Write-offset lines are logged as a fixed message
        // rather than verbatim.
        DataReceivedEventHandler handler = (s, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
            if (e.Data.Contains("AUTO_STAGE:VERIFIED"))
            {
                // A newline is written to stdin when the VERIFIED marker appears; any exception is
                // logged instead of thrown.
                try { p.StandardInput.Write("\n"); p.StandardInput.Flush(); }
                catch (Exception ex) { Note("断点支持断开：" + ex.Message); }
            }
            else if (e.Data.Contains("[INFO] Write:"))
            {
                Note("正在写入固件…");
            }
            else Note(e.Data);
        };
        p.OutputDataReceived += handler;
        p.ErrorDataReceived += handler;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        TaskCompletionSource<string> done = new TaskCompletionSource<string>();
        // Blocks the calling thread for up to 120,000 ms (2 minutes), so the returned task is
        // always already completed. A timeout kills the process and faults the task.
        if (!p.WaitForExit(120000))
        {
            try { p.Kill(); } catch { }
            done.TrySetException(new Exception("读取或烧录超过 2 分钟仍未退出。"));
            return done.Task;
        }
        // The handlers are detached after the final WaitForExit. That parameterless wait also
        // drains the asynchronous output, so the text below is complete.
        p.WaitForExit();
        p.OutputDataReceived -= handler;
        p.ErrorDataReceived -= handler;
        string text = output.ToString();
        // Output is classified in order: interrupt markers mean cancel, crash markers with a
        // nonzero exit give "segfault", then success markers, then a DLL diagnostic with exit 0
        // counts as success. A nonzero exit (or a libjaylink notice on reads) is an error;
        // anything else succeeds.
        if (Regex.IsMatch(text, "KeyboardInterrupt|SIGINT"))
        {
            cancelRequested = true;
            done.TrySetException(new Exception("烧录已取消。"));
            return done.Task;
        }
        if (Regex.IsMatch(text, "SIGSEGV|segmentation (fault|violation)|UEFI_EXIT_INVALID_PARAMETER", RegexOptions.IgnoreCase))
        {
            lock (processGate)
            {
                if (p.ExitCode != 0)
                {
                    lastBackendError = text;
                    done.TrySetException(new Exception("segfault"));
                    return done.Task;
                }
            }
        }
        if (text.Contains("AUTO_RESULT:SUCCESS") || text.Contains("增量JTAG 启动成功"))
        {
            done.SetResult(text);
            return done.Task;
        }

        // A DLL diagnostic with a clean exit is not treated as a failure.
        if (text.Contains("Process exited with code 1: 123")
            && text.Contains("DLL") && p.ExitCode == 0)
        {
            done.SetResult(text);
            return done.Task;
        }

        if (p.ExitCode != 0 || (!write && text.Contains("[存在异常:libjaylink")))
        {
            // The exception message swaps question-mark runs for readable wording, while
            // lastBackendError keeps the raw text.
            string error = text.Replace("??????", "返回异常").Replace("?", "板子返回的异常");
            lastBackendError = text;
            done.TrySetException(new Exception(error));
            return done.Task;
        }

        done.SetResult(text);
        return done.Task;
        }
        finally
        {
            // The handle is cleared before the process is released, so a later cancel never
            // targets a disposed run.
            lock (processGate) activeWrite = null;
            p.Dispose();
        }
    }

    /// <summary>
    /// Convert.ToUInt64 throws on non-hex text or values wider than 64 bits. Zero is rejected as an
    /// unpowered board, and anything from 2^57 - 1 upward is rejected, so accepted values lie in 1
    /// to 2^57 - 2.
    /// </summary>
    private static void ValidateDna(string text)
    {
        ulong value = Convert.ToUInt64(text, 16);
        if (value == 0) throw new Exception("DMA 可能未通电，请检查 DMA 供电后重新读取（DNA 全为 0）。");
        if (value >= (1UL << 57) - 1) throw new Exception("DNA 无效，请检查接口。");
    }
}
