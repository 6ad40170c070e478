/*
 * Chooses one of three startup modes from the command line. With --proof= it runs FullTests
 * against an engine whose data folder is the output path plus ".data", and writes the results.
 * With --render= it draws the form off screen into a PNG. Otherwise a named mutex allows only one
 * interactive instance, which runs OneButtonForm. The form prepares a task body on a worker
 * thread, hands it to engine.Call, then polls engine.Status every 250 ms until busy clears; a
 * close request during work cancels and is deferred until the engine is idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

internal static class MainEntry {
  [STAThread]
  public static int Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    var proof = args.FirstOrDefault(a => a.StartsWith("--proof="));
    if (proof != null) {
      // Substring(8) removes the 8-character "--proof=" prefix, so "--proof=out.json" writes
      // out.json and uses out.json.data as the data folder.
      var output = Path.GetFullPath(proof.Substring(8));
      using (var engine = new XgtEngine(output + ".data")) {
        // The output file is written on both paths: results with exit code 0, or the exception
        // text with exit code 1.
        try { engine.Save(output, FullTests.Run(engine)); return 0; }
        catch (Exception ex) { engine.Save(output, XgtEngine.Obj("ok", false, "error", ex.ToString())); return 1; }
      }
    }
    var render = args.FirstOrDefault(a => a.StartsWith("--render="));
    if (render != null) {
      using (var engine = new XgtEngine(Path.Combine(Path.GetTempPath(), "xgt-preview")))
      using (var form = new OneButtonForm(engine, new string[0])) {
        // DoEvents lets the form lay out and paint before the capture. The empty args mean there
        // is no --run-once, so the Shown handler never starts a task.
        form.Show(); Application.DoEvents();
        using (var bmp = new Bitmap(form.Width, form.Height)) {
          form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
          // Substring(9) removes the "--render=" prefix.
          bmp.Save(Path.GetFullPath(render.Substring(9)), ImageFormat.Png);
        }
        form.Close();
      }
      return 0;
    }
    using (var mutex = new Mutex(false, @"Local\XiangGuSecondaryOptimizer_OneButton_1")) {
      bool owned;
      // With --run-once the process waits up to 15 s, because the elevated relaunch can start
      // while the instance that launched it still holds the mutex. Without it the process gives up
      // at once and exits with 0.
      try { owned = mutex.WaitOne(args.Contains("--run-once") ? 15000 : 0); }
      catch (AbandonedMutexException) { owned = true; }
      if (!owned) return 0;
      try { using (var engine = new XgtEngine(null)) using (var form = new OneButtonForm(engine, args)) Application.Run(form); }
      finally { mutex.ReleaseMutex(); }
      return 0;
    }
  }
}

internal sealed class OneButtonForm : Form {
  readonly XgtEngine engine;
  readonly string[] args;
  readonly Button start = new Button();
  readonly ProgressBar bar = new ProgressBar();
  readonly Label stage = new Label();
  readonly Label detail = new Label();
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
  readonly string action;
  /// <summary>
  /// preparing covers PrepareBody, running covers the period after engine.Call, and closeAfter
  /// records a close that is waiting for work to end.
  /// </summary>
  bool running, preparing, closeAfter;

  public OneButtonForm(XgtEngine e, string[] a) {
    engine = e; args = a;
    var task = a.FirstOrDefault(x => x.StartsWith("--task="));
    // Substring(7) removes "--task="; when the argument is absent the task is "quick". Unknown
    // tasks are rejected later in Begin.
    action = task == null ? "quick" : task.Substring(7);
    Text = "香菇·副机优化"; ClientSize = new Size(480, 285); MinimumSize = MaximumSize = Size;
    MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(245, 249, 246); Font = new Font("Microsoft YaHei UI", 10F);
    AutoScaleMode = AutoScaleMode.Dpi;
    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
      if (stream != null) Icon = new Icon(stream);
    var title = new Label { Text = "香菇 · 副机优化", Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 119, 75), AutoSize = true, Location = new Point(30, 25) };
    var note = new Label { Text = "一键完成 · 自动保存结果", AutoSize = true, ForeColor = Color.Gray, Location = new Point(33, 70) };
    start.SetBounds(32, 110, 416, 54);
    start.Text = action == "restore" ? "还原系统设置" : action == "bench" ? "开始体检" : "一键优化";
    start.FlatStyle = FlatStyle.Flat; start.FlatAppearance.BorderSize = 0; start.BackColor = Color.FromArgb(0,160,95); start.ForeColor = Color.White;
    start.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
    bar.SetBounds(32, 188, 416, 12); bar.Maximum = 100; bar.Style = ProgressBarStyle.Continuous;
    stage.SetBounds(32, 213, 416, 25); stage.Text = "准备就绪" ; stage.AutoEllipsis = true; stage.ForeColor = Color.FromArgb(40,65,53);
    detail.SetBounds(32, 242, 416, 30); detail.Text = "1.1.1"; detail.Font = new Font(Font.FontFamily, 8F); detail.AutoEllipsis = true; detail.ForeColor = Color.Gray;
    Controls.AddRange(new Control[] { title, note, start, bar, stage, detail });
    start.Click += async (s, ev) => {
      // A click while running only requests a cancel and disables the button; Poll re-enables it
      // once the engine stops reporting busy.
      if (running) { engine.Call("cancel", null); start.Enabled = false; stage.Text = "当前步骤结束后停止…"; return; }
      await Begin();
    };
    timer.Tick += (s, ev) => Poll(); timer.Start();
    // The elevated relaunch passes --run-once, so its task starts by itself on first display.
    Shown += async (s, ev) => { if (args.Contains("--run-once")) await Begin(); };
    FormClosing += (sender, ev) => {
      // Cancelling the close keeps the form alive until Begin's finally block or Poll sees the
      // engine idle and closes it.
      if (engine.Busy || preparing) { closeAfter = true; ev.Cancel = true; engine.Call("cancel", null); start.Enabled = false; stage.Text = "正在结束当前步骤并保存结果…"; }
    };
    FormClosed += (s, ev) => { timer.Stop(); timer.Dispose(); engine.Dispose(); };
  }

  async System.Threading.Tasks.Task Begin() {
    if (preparing || running) return;
    // Any action outside this list stops here, before elevation or engine calls.
    if (!new[] {"quick","restore","bench","scan","usb","items","overview","clean","apply","system-cleanup"}.Contains(action)) {
      stage.Text = "任务无效"; return;
    }
    // These tasks need admin rights. Without them the app relaunches itself elevated with the same
    // task and closes, so the new instance can take the mutex.
    if (!XgtEngine.Admin && new[] {"quick","restore","clean","apply","system-cleanup"}.Contains(action)) {
      try {
        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--run-once --task=" + action) {
          UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal
        });
        Close();
      } catch (System.ComponentModel.Win32Exception ex) {
        // Error code 1223 gets a message inviting a retry; any other launch failure gets a general
        // message.
        stage.Text = ex.NativeErrorCode == 1223 ? "已取消管理员授权，可重新执行" : "无法请求管理员权限";
      }
      return;
    }
    preparing = true; start.Enabled = false; stage.Text = "正在准备任务…";
    bar.Style = ProgressBarStyle.Marquee; detail.Text = "所有命令在后台执行";
    try {
      // This task only opens the Windows tool and never calls the engine, so running stays false.
      if (action == "system-cleanup") { XgtEngine.OpenSystemCleanup(); stage.Text = "已打开 Windows 磁盘清理"; detail.Text = "旧系统由 Windows 清理"; start.Enabled = true; bar.Style = ProgressBarStyle.Continuous; return; }
      // PrepareBody runs on the thread pool so the UI stays responsive; the plan file is read from
      // the executable's folder.
      var body = await Task.Run(() => engine.PrepareBody(action, Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "一键方案.json")));
      // If a close came in during preparation, the task is not started; the finally block then
      // closes the form because the engine is not busy.
      if (closeAfter) return;
      engine.Call(action, body);
      running = true; start.Enabled = true; start.Text = "停止";
      bar.Style = ProgressBarStyle.Marquee; bar.Value = 0;
    } catch (Exception ex) {
      stage.Text = "未能开始，可重新执行"; detail.Text = "详细原因已记录在本地";
      // The error record is best effort; a failed save only changes the detail text.
      try { engine.Save(Path.Combine(engine.Data, "last-start-error.json"), XgtEngine.Obj("when", DateTime.Now.ToString("s"), "error", ex.Message)); }
      catch { detail.Text = "未能保存错误记录"; }
      start.Enabled = true; bar.Style = ProgressBarStyle.Continuous; start.Text = "重新执行";
    } finally {
      preparing = false;
      if (closeAfter && !engine.Busy) Close();
    }
  }

  /// <summary>
  /// Counts steps in a terminal status. For example, 3 of 4 gives 75 and 2 of 3 gives 66 by integer
  /// division. While busy or cancelled the value is capped at 99, so the bar never shows full
  /// early.
  /// </summary>
  internal static int ProgressPercent(Dictionary<string,object> s) {
    var progress = s["quick_progress"] as Dictionary<string,object>;
    if (progress == null) return 0;
    var steps = ((System.Collections.IEnumerable)progress["steps"]).Cast<Dictionary<string,object>>().ToArray();
    if (steps.Length == 0) return 0;
    int done = steps.Count(x => new[]{"completed","failed","partial","skipped"}.Contains(Convert.ToString(x["status"])));
    int percent = done * 100 / steps.Length;
    return Convert.ToBoolean(s["busy"]) || object.Equals(s["cancelled"], true) ? Math.Min(99, percent) : percent;
  }

  void Poll() {
    // Ticks do nothing until Begin has called engine.Call.
    if (preparing || !running) return;
    var s = (Dictionary<string,object>)engine.Status();
    bool busy = Convert.ToBoolean(s["busy"]);
    var activity = (Dictionary<string,object>)s["activity"];
    var quickProgress = s["quick_progress"] as Dictionary<string,object>;
    stage.Text = object.Equals(s["cancelled"], true) ? "正在结束当前步骤并保存结果…" : Convert.ToString(activity["text"]);
    // Shows the elapsed seconds plus the activity count when it is positive, otherwise the current
    // and total step numbers when step progress exists.
    detail.Text = "用时 " + Math.Round(Convert.ToDouble(s["elapsed_seconds"])) + " 秒" +
      (Convert.ToInt64(activity["count"]) > 0 ? " · 已检查 " + activity["count"] + activity["unit"] :
       quickProgress != null ? " · " + quickProgress["current"] + " / " + quickProgress["total"] + " 步" : "");
    if (quickProgress != null) { bar.Style = ProgressBarStyle.Continuous; bar.Value = ProgressPercent(s); }
    else bar.Style = ProgressBarStyle.Marquee;
    // Everything below runs once per task, because running is cleared just after.
    if (busy) return;
    running = false; start.Text = action == "restore" ? "再次检查还原" : "再次执行"; start.Enabled = true;
    var outcome = XgtEngine.Outcome(action, s["result"], Convert.ToString(s["error"]), object.Equals(s["cancelled"], true));
    stage.Text = Convert.ToString(outcome["title"]); bar.Style = ProgressBarStyle.Continuous;
    // A cancelled run leaves the bar at the share actually completed; any other outcome fills it.
    bar.Value = object.Equals(outcome["cancelled"], true) ? ProgressPercent(s) : 100;
    string report = Convert.ToString(s["report_path"]);
    detail.Text = "用时 " + Math.Round(Convert.ToDouble(s["elapsed_seconds"])) + " 秒 · " +
       (string.IsNullOrEmpty(report) ? "未能保存结果，请检查本地错误记录" : "结果已保存到本地报告");
    // Carries out a close that was deferred while the engine was busy.
    if (closeAfter) Close();
  }
}
