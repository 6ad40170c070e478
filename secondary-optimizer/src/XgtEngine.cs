using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// The optimizer's engine: the catalogue of what it may clean and change, the background tasks
/// behind Call and Status, and the backups that make every change restorable.
/// </summary>
internal sealed class XgtEngine : IDisposable {
  internal sealed class Cache {
    public readonly string Id, Name, Pattern; public readonly string[] AllRoots; public readonly bool Admin;
    // More roots come after the first one, separated by ';'.
    public Cache(string id, string name, string root, string more, bool admin, string pattern) {
      Id = id; Name = name; Admin = admin; Pattern = pattern;
      AllRoots = more.Length == 0 ? new[] { root } : new[] { root }.Concat(more.Split(';')).ToArray();
    }
  }
  internal sealed class Setting {
    public string Id, Name; public RegistryKey Hive; public string Key, Value; public object Data;
  }
  internal sealed class Extra {
    // Script extras read and write through PowerShell; the others are one registry value.
    public string Name, Read, Apply, Restore; public Setting Value; public Dictionary<string, object> Target;
  }
  internal sealed class QuickOperations {
    public Func<object> Plan, Overview, Before, After, Scan, Usb;
    public Func<string[], object> Clean, Apply;
    public Func<bool, object> Timer;
    public Action<string> Finished;
  }
  internal sealed class Backups { public Dictionary<string, Dictionary<string, object>> items = new Dictionary<string, Dictionary<string, object>>(); }

  static string Under(Environment.SpecialFolder folder, string sub) { string root = Environment.GetFolderPath(folder); return string.IsNullOrEmpty(root) ? "" : Path.Combine(root, sub); }
  static string LocalData(string sub) { return Under(Environment.SpecialFolder.LocalApplicationData, sub); }
  static string WindowsFolder(string sub) { return Under(Environment.SpecialFolder.Windows, sub); }
  static string Drive(string sub) { string drive = Environment.GetEnvironmentVariable("SystemDrive"); return string.IsNullOrEmpty(drive) ? "" : Path.Combine(drive + "\\", sub); }

  static readonly Cache[] catalogue = {
    new Cache("temp_user", "用户临时文件", Path.GetTempPath(), "", false, "*"),
    new Cache("temp_system", "系统临时文件", WindowsFolder("Temp"), "", true, "*"),
    new Cache("browser", "浏览器缓存", LocalData(@"Google\Chrome\User Data\Default\Cache"), LocalData(@"Microsoft\Edge\User Data\Default\Cache") + ";" + LocalData(@"Mozilla\Firefox\Profiles") + ";" + LocalData(@"360Chrome\Chrome\User Data\Default\Cache"), false, "*"),
    new Cache("shader", "显卡着色器缓存", LocalData("D3DSCache"), LocalData(@"NVIDIA\DXCache") + ";" + LocalData(@"NVIDIA\GLCache") + ";" + LocalData(@"AMD\DxCache") + ";" + LocalData(@"Intel\ShaderCache"), false, "*"),
    new Cache("thumbnails", "缩略图缓存", LocalData(@"Microsoft\Windows\Explorer"), "", false, "thumbcache_*.db;iconcache_*.db"),
    new Cache("wer", "错误报告", Under(Environment.SpecialFolder.CommonApplicationData, @"Microsoft\Windows\WER"), "", true, "*"),
    new Cache("delivery_optimization", "传递优化缓存", WindowsFolder(@"SoftwareDistribution\DeliveryOptimization"), "", true, "*"),
    new Cache("windows_update", "更新下载缓存", WindowsFolder(@"SoftwareDistribution\Download"), "", true, "*"),
    new Cache("logs", "系统日志", WindowsFolder("Logs"), "", true, "*.log;*.etl"),
    new Cache("crash_dumps", "程序崩溃转储", LocalData("CrashDumps"), "", false, "*.dmp"),
    new Cache("memory_dumps", "系统内存转储", WindowsFolder("Minidump"), "", true, "*.dmp"),
    new Cache("font_cache", "字体缓存", WindowsFolder(@"ServiceProfiles\LocalService\AppData\Local\FontCache"), "", true, "*.dat"),
    new Cache("recycle", "回收站", Drive("$Recycle.Bin"), "", true, "*"),
    new Cache("windows_old", "旧系统文件", Drive("Windows.old"), "", true, "*"),
    new Cache("installer", "安装程序缓存", WindowsFolder("Installer"), "", true, "readonly:*"),
    new Cache("prefetch", "预读取文件", WindowsFolder("Prefetch"), "", true, "readonly:*.pf"),
    new Cache("pagefile_info", "页面文件", Drive(""), "", true, "readonly:pagefile.sys;swapfile.sys")
  };
  internal static Cache[] Caches() { return catalogue; }

  internal static readonly Dictionary<string, string> Services = new Dictionary<string, string> {
    { "SysMain", "超级预读" }, { "WSearch", "Windows 搜索" }, { "DiagTrack", "遥测数据上传" }, { "dmwappushservice", "WAP 推送消息" },
    { "MapsBroker", "离线地图管理" }, { "Fax", "传真" }, { "RemoteRegistry", "远程注册表" }, { "WerSvc", "错误报告" },
    { "XblAuthManager", "Xbox 身份验证" }, { "XblGameSave", "Xbox 游戏存档" }, { "XboxNetApiSvc", "Xbox 网络" }, { "XboxGipSvc", "Xbox 配件" },
    { "RetailDemo", "零售演示" }, { "lfsvc", "地理位置" }, { "PcaSvc", "程序兼容性助手" }, { "TabletInputService", "触摸键盘和手写" }, { "WlanSvc", "无线网络" }
  };
  internal static readonly string[] QuickServiceDefaults = { "SysMain", "DiagTrack", "dmwappushservice", "MapsBroker", "Fax", "RemoteRegistry", "WerSvc", "XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc", "RetailDemo", "lfsvc" };

  internal static readonly Setting[] Tunes = {
    new Setting { Id = "usb_suspend", Name = "关闭 USB 选择性暂停", Hive = Registry.LocalMachine, Key = @"SYSTEM\CurrentControlSet\Services\USB", Value = "DisableSelectiveSuspend", Data = 1 },
    new Setting { Id = "game_mode", Name = "开启游戏模式", Hive = Registry.CurrentUser, Key = @"Software\Microsoft\GameBar", Value = "AutoGameModeEnabled", Data = 1 },
    new Setting { Id = "visual_effects", Name = "视觉效果优先性能", Hive = Registry.CurrentUser, Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", Value = "VisualFXSetting", Data = 2 },
    new Setting { Id = "startup_delay", Name = "取消开机启动延迟", Hive = Registry.CurrentUser, Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", Value = "StartupDelayInMSec", Data = 0 },
    new Setting { Id = "network_throttling", Name = "关闭多媒体网络限流", Hive = Registry.LocalMachine, Key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", Value = "NetworkThrottlingIndex", Data = unchecked((int)0xffffffff) }
  };

  static Dictionary<string, object> Enabled(bool value) { return Obj("enabled", value); }
  const string MMAgentQuery = "@{enabled=[bool](Get-MMAgent).{0}} | ConvertTo-Json -Compress";
  internal static readonly Dictionary<string, Extra> Extras = new Dictionary<string, Extra> {
    { "memory_compression", new Extra { Name = "关闭内存压缩", Read = MMAgentQuery.Replace("{0}", "MemoryCompression"), Apply = "Disable-MMAgent -MemoryCompression", Restore = "if ($enabled) { Enable-MMAgent -MemoryCompression } else { Disable-MMAgent -MemoryCompression }", Target = Enabled(false) } },
    { "page_combining", new Extra { Name = "关闭内存页合并", Read = MMAgentQuery.Replace("{0}", "PageCombining"), Apply = "Disable-MMAgent -PageCombining", Restore = "if ($enabled) { Enable-MMAgent -PageCombining } else { Disable-MMAgent -PageCombining }", Target = Enabled(false) } },
    { "pagefile", new Extra { Name = "页面文件交给系统管理", Read = "@{enabled=[bool](Get-CimInstance Win32_ComputerSystem).AutomaticManagedPagefile} | ConvertTo-Json -Compress", Apply = "Get-CimInstance Win32_ComputerSystem | Set-CimInstance -Property @{AutomaticManagedPagefile=$true}", Restore = "Get-CimInstance Win32_ComputerSystem | Set-CimInstance -Property @{AutomaticManagedPagefile=$enabled}", Target = Enabled(true) } },
    { "adapter_power", new Extra { Name = "网卡不允许节能关闭", Read = "@{enabled=[bool](Get-NetAdapterPowerManagement -Name * | Where-Object { $_.AllowComputerToTurnOffDevice -eq 'Enabled' })} | ConvertTo-Json -Compress", Apply = "Disable-NetAdapterPowerManagement -Name * -NoRestart", Restore = "if ($enabled) { Enable-NetAdapterPowerManagement -Name * -NoRestart } else { Disable-NetAdapterPowerManagement -Name * -NoRestart }", Target = Enabled(false) } },
    { "defrag_task", new Extra { Name = "关闭计划磁盘整理", Read = "@{enabled=(Get-ScheduledTask -TaskPath '\\Microsoft\\Windows\\Defrag\\' -TaskName 'ScheduledDefrag').State -ne 'Disabled'} | ConvertTo-Json -Compress", Apply = "Disable-ScheduledTask -TaskPath '\\Microsoft\\Windows\\Defrag\\' -TaskName 'ScheduledDefrag' | Out-Null", Restore = "if ($enabled) { Enable-ScheduledTask -TaskPath '\\Microsoft\\Windows\\Defrag\\' -TaskName 'ScheduledDefrag' | Out-Null } else { Disable-ScheduledTask -TaskPath '\\Microsoft\\Windows\\Defrag\\' -TaskName 'ScheduledDefrag' | Out-Null }", Target = Enabled(false) } },
    { "nagle", new Extra { Name = "关闭 Nagle 合包", Value = new Setting { Hive = Registry.LocalMachine, Key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", Value = "TCPNoDelay", Data = 1 }, Target = Obj("value", 1) } },
    { "hibernation", new Extra { Name = "关闭休眠", Value = new Setting { Hive = Registry.LocalMachine, Key = @"SYSTEM\CurrentControlSet\Control\Power", Value = "HibernateEnabled", Data = 0 }, Target = Obj("value", 0) } }
  };
  internal static readonly string[] QuickExtraDefaults = { "memory_compression", "adapter_power" };
  internal static readonly string[] QuickCacheDefaults = { "temp_user", "temp_system", "browser", "shader", "thumbnails", "wer", "delivery_optimization", "crash_dumps" };
  static readonly string[] Stages = { "overview", "before", "scan", "clean", "apply", "timer", "usb", "after", "report" };
  static readonly string[] Protected = { ".sys", ".inf", ".cat", ".bin", ".bit", ".mcs", ".hex", ".rom", ".fw" };
  const int ExpiredDays = 3;

  [DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint period);
  [DllImport("winmm.dll")] static extern uint timeEndPeriod(uint period);
  [StructLayout(LayoutKind.Sequential)] struct MemoryStatus { public uint Length, Load; public ulong Total, Free, PageTotal, PageFree, VirtualTotal, VirtualFree, Extended; }
  [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
  [StructLayout(LayoutKind.Sequential)] struct DevInfo { public uint Size; public Guid Class; public uint DevInst; public IntPtr Reserved; }
  [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr parent, uint flags);
  [DllImport("setupapi.dll")] static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DevInfo info);
  [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DevInfo info, StringBuilder id, uint size, out uint need);
  [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DevInfo info, uint property, out uint type, byte[] data, uint size, out uint need);
  [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
  [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);

  public readonly string Data;
  public Func<string, Dictionary<string, object>> ExtraReadHook;
  public Action<string, Dictionary<string, object>, bool> ExtraWriteHook;
  public QuickOperations QuickTestOperations;
  readonly object gate = new object();
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  Task job;
  bool busy, cancelled, timerActive;
  volatile bool cancelRequested;
  string action, error, reportPath;
  object result;
  DateTime started = DateTime.UtcNow, finished = DateTime.UtcNow;
  Dictionary<string, object> activity = Obj("text", "准备就绪", "count", 0L, "unit", "");
  List<Dictionary<string, object>> steps;
  int current;
  Dictionary<string, object> lastBenchmark;

  public XgtEngine(string data) {
    Data = Path.GetFullPath(data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "副机优化"));
    Directory.CreateDirectory(Data);
  }

  public void Dispose() {
    cancelRequested = true;
    Task running = job; if (running != null) try { running.Wait(10000); } catch { }
    try { SetTimer(false); } catch { }
  }

  internal static Dictionary<string, object> Obj(params object[] pairs) {
    var d = new Dictionary<string, object>();
    for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
    return d;
  }
  static Dictionary<string, object> M(object o) { return o as Dictionary<string, object>; }
  static object Get(object o, string key) { var d = M(o); object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
  static IEnumerable<Dictionary<string, object>> List(object o) { var e = o as IEnumerable; return e == null || o is string ? new Dictionary<string, object>[0] : e.Cast<object>().Select(M).Where(x => x != null); }

  internal static bool Admin {
    get { try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; } }
  }

  internal static void OpenSystemCleanup() { using (Process.Start(new ProcessStartInfo("cleanmgr.exe") { UseShellExecute = false })) { } }

  /// <summary>
  /// Runs a Windows tool hidden and returns its output; a timeout or a non-zero exit code throws.
  /// </summary>
  internal static string Run(string exe, string args, int timeout) {
    var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
    using (var p = Process.Start(start)) {
      var output = p.StandardOutput.ReadToEndAsync(); var errors = p.StandardError.ReadToEndAsync();
      if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch { } throw new TimeoutException(Path.GetFileName(exe) + " 执行超时"); }
      p.WaitForExit();
      if (p.ExitCode != 0) throw new Exception(Path.GetFileName(exe) + " 退出码 " + p.ExitCode + "：" + (errors.Result + output.Result).Trim());
      return output.Result;
    }
  }

  static string PowerShell(string script) {
    return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), 120000);
  }

  public string Serialize(object o) { return json.Serialize(o); }
  public T Parse<T>(string text) { return json.Deserialize<T>(text); }
  public T Read<T>(string path) { return Parse<T>(File.ReadAllText(path, Encoding.UTF8)); }
  public void Save(string path, object o) {
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    File.WriteAllText(temporary, Serialize(o), Encoding.UTF8);
    if (File.Exists(path)) File.Delete(path);
    File.Move(temporary, path);
  }

  internal static bool StateEqual(object a, object b) {
    var x = M(a); var y = M(b);
    if (x != null || y != null) return x != null && y != null && x.Count == y.Count && x.All(p => y.ContainsKey(p.Key) && StateEqual(p.Value, y[p.Key]));
    if (a is IEnumerable && !(a is string) && b is IEnumerable && !(b is string)) {
      var l = ((IEnumerable)a).Cast<object>().ToArray(); var r = ((IEnumerable)b).Cast<object>().ToArray();
      return l.Length == r.Length && l.Zip(r, StateEqual).All(e => e);
    }
    if (a == null || b == null) return a == b;
    if (a is bool || b is bool || a is string || b is string) return a.Equals(b);
    try { return Convert.ToDecimal(a) == Convert.ToDecimal(b); } catch { return a.Equals(b); }
  }

  public bool Busy { get { lock (gate) return busy; } }

  public void Activity(string text, long count, string unit) { lock (gate) activity = Obj("text", text, "count", count, "unit", unit); }

  public void CheckCancelled() { if (cancelRequested && Busy) throw new OperationCanceledException("已取消"); }

  /// <summary>
  /// A copy of the engine's state; nothing the caller changes in it reaches the engine.
  /// </summary>
  public object Status() {
    lock (gate) {
      object progress = steps == null ? null : Obj("steps", steps.Select(s => new Dictionary<string, object>(s)).ToList(), "current", current, "total", steps.Count);
      return Obj("busy", busy, "action", action, "cancelled", cancelled, "activity", new Dictionary<string, object>(activity), "quick_progress", progress,
        "elapsed_seconds", ((busy ? DateTime.UtcNow : finished) - started).TotalSeconds, "result", result, "error", error, "report_path", reportPath);
    }
  }

  static string[] Ids(Dictionary<string, object> body, string key) {
    object value; if (body == null || !body.TryGetValue(key, out value) || value == null) return new string[0];
    if (value is string || !(value is IEnumerable)) throw new ArgumentException(key + " 必须是列表。");
    var ids = ((IEnumerable)value).Cast<object>().ToArray();
    if (ids.Any(x => !(x is string))) throw new ArgumentException(key + " 只能包含文字项目。");
    return ids.Cast<string>().ToArray();
  }

  static bool KnownTune(string id) {
    return Tunes.Any(t => t.Id == id) || id.StartsWith("svc:") && Services.ContainsKey(id.Substring(4)) || id.StartsWith("extra:") && Extras.ContainsKey(id.Substring(6));
  }

  /// <summary>
  /// Builds the request for a task. Only the changing tasks read the profile beside the program,
  /// and none of them queries the system's current settings.
  /// </summary>
  public Dictionary<string, object> PrepareBody(string name, string profile) {
    if (name == "restore") return Obj("confirmed", true);
    if (!new[] { "quick", "clean", "apply" }.Contains(name)) return new Dictionary<string, object>();
    string[] caches = QuickCacheDefaults, tunes = Tunes.Select(t => t.Id).Concat(QuickServiceDefaults.Select(s => "svc:" + s)).Concat(QuickExtraDefaults.Select(x => "extra:" + x)).ToArray();
    if (File.Exists(profile)) {
      if (new FileInfo(profile).Length > 65536) throw new InvalidDataException("一键方案文件过大。");
      var custom = Parse<Dictionary<string, object>>(File.ReadAllText(profile, Encoding.UTF8));
      if (custom == null) throw new InvalidDataException("一键方案格式无效。");
      if (custom.ContainsKey("cache_ids")) caches = Ids(custom, "cache_ids");
      if (custom.ContainsKey("tune_ids")) tunes = Ids(custom, "tune_ids");
      foreach (string id in caches) {
        var cache = catalogue.FirstOrDefault(c => c.Id == id);
        if (cache == null) throw new InvalidDataException("未知清理项目：" + id);
        if (cache.Pattern.StartsWith("readonly")) throw new InvalidDataException(cache.Name + " 仅供查看，不能清理。");
      }
      foreach (string id in tunes) if (!KnownTune(id)) throw new InvalidDataException("未知优化项目：" + id);
    }
    return Obj("confirmed", true, "cache_ids", caches, "tune_ids", tunes);
  }

  /// <summary>
  /// Starts a task in the background. Tasks that change the system need the confirmed request
  /// that PrepareBody builds; "cancel" stops the running task after its current step.
  /// </summary>
  public void Call(string name, Dictionary<string, object> body) {
    if (name == "cancel") { lock (gate) if (busy) { cancelRequested = true; cancelled = true; } return; }
    if (name == "baseline") { Save(Path.Combine(Data, "baseline-native.json"), lastBenchmark ?? Benchmark()); return; }
    if (new[] { "quick", "clean", "apply", "restore" }.Contains(name) && !Equals(Get(body, "confirmed"), true)) throw new UnauthorizedAccessException("修改系统需要确认后的内部请求。");
    Func<string, object> work;
    switch (name) {
      case "quick": { var caches = Ids(body, "cache_ids"); var tunes = Ids(body, "tune_ids"); work = folder => Quick(caches, tunes, folder); break; }
      case "apply": { var ids = Ids(body, body.ContainsKey("ids") ? "ids" : "tune_ids"); work = folder => Obj("optimization", Apply(ids)); break; }
      case "clean": { var ids = Ids(body, "cache_ids"); work = folder => Obj("cleanup", Clean(ids, catalogue)); break; }
      case "restore": work = folder => Obj("restoration", Restore()); break;
      case "bench": work = folder => Obj("benchmark", lastBenchmark = Benchmark()); break;
      case "scan": work = folder => Obj("scan", Scan()); break;
      case "usb": work = folder => Obj("usb", Usb()); break;
      case "overview": work = folder => Obj("overview", Overview()); break;
      case "items": work = folder => Obj("items", Plan()); break;
      default: throw new ArgumentException("未知任务：" + name);
    }
    lock (gate) {
      if (busy) throw new InvalidOperationException("已有任务正在执行。");
      busy = true; cancelRequested = cancelled = false; action = name; result = null; error = null; reportPath = null; steps = null; current = 0;
      started = DateTime.UtcNow; activity = Obj("text", "正在开始…", "count", 0L, "unit", "");
    }
    job = Task.Run(() => Execute(name, work));
  }

  void Execute(string name, Func<string, object> work) {
    object value = null; string failure = null, report = null, folder;
    try {
      // Nothing is changed unless a report of it can be saved.
      folder = Path.Combine(Data, "runs", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
      Directory.CreateDirectory(folder);
      Checkpoint(folder, "running", name);
    } catch (Exception ex) { Finish(null, "无法保存结果报告，未修改系统：" + ex.Message, null); return; }
    try { value = work(folder); }
    catch (OperationCanceledException) { }
    catch (Exception ex) { failure = ex.Message; }
    report = Convert.ToString(Get(Get(value, "quick"), "report_path"));
    try { if (string.IsNullOrEmpty(report)) report = WriteReport(folder, name, value, failure); }
    catch (Exception ex) { report = null; failure = failure ?? "结果报告未能保存：" + ex.Message; }
    Finish(value, failure, report);
  }

  void Finish(object value, string failure, string report) {
    var outcome = Outcome(action, value, failure, cancelled);
    lock (gate) { result = value; error = failure; reportPath = report; finished = DateTime.UtcNow; busy = false; activity = Obj("text", outcome["title"], "count", 0L, "unit", ""); }
  }

  void Checkpoint(string folder, string state, string name) {
    List<Dictionary<string, object>> copy;
    lock (gate) copy = steps == null ? null : steps.Select(s => new Dictionary<string, object>(s)).ToList();
    Save(Path.Combine(folder, "checkpoint.json"), Obj("state", state, "action", name, "when", DateTime.Now.ToString("s"), "steps", copy));
  }

  void Step(int index, string status) { lock (gate) { steps[index]["status"] = status; current = index + 1; } }

  static string StageName(string id) {
    switch (id) {
      case "overview": return "读取系统概况"; case "before": return "优化前体检"; case "scan": return "扫描可清理项目";
      case "clean": return "清理缓存"; case "apply": return "应用优化设置"; case "timer": return "请求高精度定时器";
      case "usb": return "USB 与 PCIe 诊断"; case "after": return "优化后体检"; default: return "保存报告";
    }
  }

  QuickOperations RealOperations() {
    return new QuickOperations {
      Plan = Plan, Overview = Overview, Before = () => Obj("benchmark", Benchmark()), After = () => Obj("benchmark", Benchmark()), Scan = Scan,
      Clean = ids => Clean(ids, catalogue), Apply = ids => Apply(ids), Timer = on => { SetTimer(on); return TimerStatus(); }, Usb = Usb
    };
  }

  /// <summary>
  /// The one-click flow: nine stages in a fixed order, a checkpoint after each, and the report as
  /// the last stage even when a stage failed or the user cancelled.
  /// </summary>
  object Quick(string[] caches, string[] tunes, string folder) {
    var ops = QuickTestOperations ?? RealOperations();
    lock (gate) steps = Stages.Select(id => Obj("id", id, "name", StageName(id), "status", "pending")).ToList();
    var available = new HashSet<string>(List(Get(ops.Plan(), "items")).Where(i => Equals(Get(i, "available"), true)).Select(i => Convert.ToString(Get(i, "id"))));
    var q = Obj("cache_ids", caches.Where(available.Contains).ToArray(), "tune_ids", tunes.Where(available.Contains).ToArray(), "skipped_ids", caches.Concat(tunes).Where(x => !available.Contains(x)).ToArray());
    int completed = 0, failed = 0, partial = 0;
    object before = null;
    for (int i = 0; i < Stages.Length; i++) {
      string id = Stages[i], status = "completed";
      if (id != "report" && cancelRequested) { Step(i, "cancelled"); continue; }
      Step(i, "running"); Activity(StageName(id) + "…", 0, "");
      try {
        switch (id) {
          case "overview": q["overview"] = ops.Overview(); break;
          case "before": q["before"] = before = ops.Before(); break;
          case "scan": q["scan"] = ops.Scan(); break;
          case "clean": if (((string[])q["cache_ids"]).Length == 0) status = "skipped"; else q["cleanup"] = ops.Clean((string[])q["cache_ids"]); break;
          case "apply":
            if (((string[])q["tune_ids"]).Length == 0) status = "skipped";
            else { q["optimization"] = ops.Apply((string[])q["tune_ids"]); if (List(Get(q["optimization"], "items")).Any(x => !Equals(Get(x, "ok"), true))) status = "partial"; }
            break;
          case "timer": q["timer"] = ops.Timer(true); break;
          case "usb": q["usb"] = ops.Usb(); break;
          case "after": q["after"] = ops.After(); if (before != null) CompareQuickBenchmarks(M(Get(before, "benchmark")), M(Get(q["after"], "benchmark"))); break;
          default:
            q["completed"] = completed + 1; q["failed"] = failed; q["partial"] = partial; q["cancelled"] = cancelRequested;
            Step(i, "completed");
            lock (gate) q["stages"] = steps.Select(s => new Dictionary<string, object>(s)).ToList();
            q["report_path"] = WriteReport(folder, "quick", Obj("quick", q), null);
            break;
        }
      } catch (OperationCanceledException) { status = "cancelled"; }
      catch (Exception ex) { if (id == "report") throw; status = "failed"; q[id + "_error"] = ex.Message; }
      Step(i, status);
      if (status == "completed") completed++; else if (status == "failed") failed++; else if (status == "partial") partial++;
      if (id != "report") Checkpoint(folder, "running", "quick");
      if (ops.Finished != null) ops.Finished(id);
    }
    return Obj("quick", q);
  }

  string WriteReport(string folder, string name, object value, string failure) {
    var outcome = Outcome(name, value, failure, cancelRequested);
    string path = Path.Combine(folder, "report.json");
    Save(path, Obj("action", name, "when", DateTime.Now.ToString("s"), "outcome", outcome, "result", value, "error", failure));
    string text = ReportText(name, value, outcome, failure);
    File.WriteAllText(Path.Combine(folder, "报告.txt"), text, Encoding.UTF8);
    Checkpoint(folder, "completed", name);
    File.WriteAllText(Path.Combine(Data, "最近结果.txt"), text, Encoding.UTF8);
    Save(Path.Combine(Data, "last-run.json"), Obj("action", name, "when", DateTime.Now.ToString("s"), "report_path", path, "outcome", outcome));
    return path;
  }

  static string ReportText(string name, object value, Dictionary<string, object> outcome, string failure) {
    var q = Get(value, "quick") ?? value;
    var text = new StringBuilder();
    text.AppendLine("香菇·副机优化 结果报告").AppendLine("任务：" + name).AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).AppendLine("结果：" + outcome["title"]);
    foreach (var s in List(Get(q, "stages"))) text.AppendLine("· " + Get(s, "name") + "：" + Get(s, "status"));
    var cleanup = Get(q, "cleanup");
    if (cleanup != null) text.AppendLine("清理文件：" + Get(cleanup, "deleted") + " 个，释放 " + Math.Round(Convert.ToDouble(Get(cleanup, "bytes")) / 1048576, 1) + " MB");
    var optimization = Get(q, "optimization");
    if (optimization != null) text.AppendLine("优化项目：成功 " + List(Get(optimization, "items")).Count(x => Equals(Get(x, "ok"), true)) + " 项，未成功 " + List(Get(optimization, "items")).Count(x => !Equals(Get(x, "ok"), true)) + " 项");
    var restoration = Get(q, "restoration");
    if (restoration != null) text.AppendLine("还原项目：" + ((IEnumerable)Get(restoration, "restored")).Cast<object>().Count() + " 项，失败 " + ((IEnumerable)Get(restoration, "errors")).Cast<object>().Count() + " 项");
    foreach (var c in List(Get(Get(Get(Get(q, "after"), "benchmark") ?? Get(q, "benchmark"), "summary"), "comparison")))
      text.AppendLine("性能对比：" + (Get(c, "name") ?? Get(c, "key")) + " " + Get(c, "percent") + "%");
    foreach (var x in List(Get(Get(q, "benchmark"), "metrics")))
      text.AppendLine("测试：" + Get(x, "name") + " " + Get(x, "value") + " " + Get(x, "unit"));
    if (failure != null) text.AppendLine("错误：" + failure);
    return text.ToString();
  }

  /// <summary>
  /// The result shown to the user: a task that changed less than asked, or measured less than
  /// all, is never presented as a full success.
  /// </summary>
  internal static Dictionary<string, object> Outcome(string name, object value, string failure, bool cancelled) {
    var q = Get(value, "quick");
    int failed = 0;
    if (q != null) failed = Convert.ToInt32(Get(q, "failed") ?? 0);
    var restoration = Get(value, "restoration");
    if (restoration != null) failed += ((IEnumerable)Get(restoration, "errors")).Cast<object>().Count();
    var optimization = Get(value, "optimization") ?? Get(q, "optimization");
    if (optimization != null) failed += List(Get(optimization, "items")).Count(x => !Equals(Get(x, "ok"), true));
    bool incomplete = Equals(Get(Get(value, "benchmark"), "complete"), false);
    cancelled = cancelled || Equals(Get(q, "cancelled"), true);
    string state = cancelled ? "cancelled" : !string.IsNullOrEmpty(failure) ? "failed" : failed > 0 || incomplete ? "partial" : "completed";
    string title = state == "cancelled" ? "已停止，已完成的部分已保存" : state == "failed" ? "未能完成：" + failure :
      state == "partial" ? (failed > 0 ? "部分完成：" + failed + " 项未成功" : "体检未全部完成") :
      name == "restore" ? "系统设置已还原" : name == "bench" ? "体检完成" : name == "quick" ? "一键优化完成" : "已完成";
    return Obj("state", state, "title", title, "failed", failed, "cancelled", cancelled);
  }

  internal static void DeleteCandidate(string root, string path) {
    string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, full = Path.GetFullPath(path);
    if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("超出清理范围：" + path);
    for (string dir = Path.GetDirectoryName(full); dir.Length >= top.Length; dir = Path.GetDirectoryName(dir))
      if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("路径经过链接，已跳过：" + path);
    var attributes = File.GetAttributes(full);
    if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0) throw new UnauthorizedAccessException("不是普通文件，已跳过：" + path);
    if (Protected.Contains(Path.GetExtension(full).ToLowerInvariant())) throw new UnauthorizedAccessException("驱动或固件文件，已保留：" + path);
    if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(full, attributes & ~FileAttributes.ReadOnly);
    File.Delete(full);
  }

  /// <summary>
  /// Lists the files of a cache that match its patterns, without entering linked folders.
  /// </summary>
  IEnumerable<FileInfo> Files(Cache cache, string root) {
    var patterns = cache.Pattern.Substring(cache.Pattern.StartsWith("readonly:") ? 9 : 0).Split(';');
    var pending = new Stack<DirectoryInfo>(); pending.Push(new DirectoryInfo(root));
    while (pending.Count > 0) {
      CheckCancelled();
      var dir = pending.Pop(); FileSystemInfo[] entries;
      try { entries = dir.GetFileSystemInfos(); } catch { continue; }
      foreach (var entry in entries) {
        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
        if (entry is DirectoryInfo) { pending.Push((DirectoryInfo)entry); continue; }
        if (patterns.Any(p => p == "*" || Like(entry.Name, p))) yield return (FileInfo)entry;
      }
    }
  }
  static bool Like(string name, string pattern) { return System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
  static IEnumerable<string> Roots(Cache cache) { return cache.AllRoots.Where(r => Path.IsPathRooted(r) && Directory.Exists(r)); }
  static bool Expired(FileInfo file) { return file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-ExpiredDays); }

  public object Clean(string[] ids, Cache[] caches) {
    int deleted = 0; long bytes = 0; var errors = new List<string>();
    foreach (string id in ids) {
      var cache = caches.FirstOrDefault(c => c.Id == id);
      if (cache == null) throw new ArgumentException("未知清理项目：" + id);
      if (cache.Pattern.StartsWith("readonly")) throw new InvalidOperationException(cache.Name + " 仅供查看，不能清理。");
      foreach (string root in Roots(cache))
        foreach (var file in Files(cache, root).ToList()) {
          if (!Expired(file) || Protected.Contains(file.Extension.ToLowerInvariant())) continue;
          try { long size = file.Length; DeleteCandidate(root, file.FullName); deleted++; bytes += size; Activity("正在清理" + cache.Name, deleted, " 个文件"); }
          catch (Exception ex) { errors.Add(ex.Message); }
        }
    }
    return Obj("deleted", deleted, "bytes", bytes, "errors", errors.Take(50).ToArray(), "error_count", errors.Count);
  }

  object Scan() {
    var items = new List<object>(); long total = 0; int checkedFiles = 0;
    foreach (var cache in catalogue) {
      int files = 0; long bytes = 0; bool info = cache.Pattern.StartsWith("readonly");
      foreach (string root in Roots(cache))
        foreach (var file in Files(cache, root)) {
          if (++checkedFiles % 200 == 0) Activity("正在扫描" + cache.Name, checkedFiles, " 个文件");
          if (info || Expired(file) && !Protected.Contains(file.Extension.ToLowerInvariant())) { files++; try { bytes += file.Length; } catch { } }
        }
      if (!info) total += bytes;
      items.Add(Obj("id", cache.Id, "name", cache.Name, "available", Roots(cache).Any(), "readonly", info, "files", files, "bytes", bytes));
    }
    return Obj("items", items, "cleanable_bytes", total);
  }

  object Plan() {
    var items = new List<object>();
    foreach (var c in catalogue) items.Add(Obj("kind", "cache", "id", c.Id, "name", c.Name, "available", !c.Pattern.StartsWith("readonly") && Roots(c).Any(), "selected", QuickCacheDefaults.Contains(c.Id), "note", c.Pattern.StartsWith("readonly") ? "仅供查看" : "只清理 " + ExpiredDays + " 天前的文件"));
    foreach (var t in Tunes) items.Add(Obj("kind", "tune", "id", t.Id, "name", t.Name, "available", true, "selected", true, "note", t.Key + "\\" + t.Value));
    foreach (var s in Services) items.Add(Obj("kind", "service", "id", "svc:" + s.Key, "name", s.Value, "available", ServiceKey(s.Key) != null, "selected", QuickServiceDefaults.Contains(s.Key), "note", "启动类型改为禁用"));
    foreach (var x in Extras) items.Add(Obj("kind", "extra", "id", "extra:" + x.Key, "name", x.Value.Name, "available", true, "selected", QuickExtraDefaults.Contains(x.Key), "note", "可还原"));
    return Obj("admin", Admin, "items", items);
  }

  static Setting ServiceKey(string name) {
    var s = new Setting { Id = "svc:" + name, Name = Services[name], Hive = Registry.LocalMachine, Key = @"SYSTEM\CurrentControlSet\Services\" + name, Value = "Start", Data = 4 };
    using (var key = s.Hive.OpenSubKey(s.Key)) return key == null ? null : s;
  }

  static Dictionary<string, object> ReadValue(Setting s) {
    using (var key = s.Hive.OpenSubKey(s.Key)) return Obj("value", key == null ? null : key.GetValue(s.Value));
  }
  static void WriteValue(Setting s, object value) {
    using (var key = s.Hive.CreateSubKey(s.Key)) {
      if (value == null) key.DeleteValue(s.Value, false);
      else key.SetValue(s.Value, Convert.ToInt32(value), RegistryValueKind.DWord);
    }
  }

  Dictionary<string, object> ExtraRead(string id) {
    if (ExtraReadHook != null) return ExtraReadHook(id);
    var x = Extras[id];
    return x.Value != null ? ReadValue(x.Value) : Parse<Dictionary<string, object>>(PowerShell(x.Read));
  }
  void ExtraWrite(string id, Dictionary<string, object> state, bool restore) {
    if (ExtraWriteHook != null) { ExtraWriteHook(id, state, restore); return; }
    var x = Extras[id];
    if (x.Value != null) WriteValue(x.Value, Get(state, "value"));
    else PowerShell(restore ? "$enabled = $" + (Equals(Get(state, "enabled"), true) ? "true" : "false") + "\n" + x.Restore : x.Apply);
  }

  public Backups LoadExtras() { return Load("extras-backup.json"); }
  Backups Load(string name) { string path = Path.Combine(Data, name); return File.Exists(path) ? Read<Backups>(path) : new Backups(); }

  /// <summary>
  /// Changes the allowlisted settings. The first original value of each is backed up before it is
  /// changed and kept through repeats, and every write is read back.
  /// </summary>
  public object Apply(string[] ids) {
    foreach (string id in ids) if (!KnownTune(id)) throw new UnauthorizedAccessException("不在允许列表中：" + id);
    var items = new List<object>();
    foreach (string id in ids) {
      CheckCancelled();
      Activity("正在应用优化", items.Count, " 项");
      try {
        if (id.StartsWith("extra:")) {
          string x = id.Substring(6); var store = LoadExtras();
          if (!store.items.ContainsKey(x)) { store.items[x] = ExtraRead(x); Save(Path.Combine(Data, "extras-backup.json"), store); }
          ExtraWrite(x, Extras[x].Target, false);
          if (!StateEqual(ExtraRead(x), Extras[x].Target)) throw new Exception("写入后读回不一致");
        } else {
          var s = id.StartsWith("svc:") ? ServiceKey(id.Substring(4)) : Tunes.First(t => t.Id == id);
          if (s == null) throw new Exception("本机没有此服务");
          var store = Load("registry-backup.json");
          if (!store.items.ContainsKey(id)) { store.items[id] = ReadValue(s); Save(Path.Combine(Data, "registry-backup.json"), store); }
          WriteValue(s, s.Data);
          if (!StateEqual(ReadValue(s), Obj("value", s.Data))) throw new Exception("写入后读回不一致");
        }
        items.Add(Obj("id", id, "ok", true));
      } catch (OperationCanceledException) { throw; }
      catch (Exception ex) { items.Add(Obj("id", id, "ok", false, "error", ex.Message)); }
    }
    return Obj("items", items, "success", items.Count(i => Equals(Get(i, "ok"), true)), "failed", items.Count(i => !Equals(Get(i, "ok"), true)));
  }

  /// <summary>
  /// Writes every backed-up original back and checks it; a backup is dropped only once its
  /// restore was verified.
  /// </summary>
  public object Restore() {
    var restored = new List<string>(); var errors = new List<string>();
    var extras = LoadExtras();
    foreach (var item in extras.items.ToList()) {
      try { ExtraWrite(item.Key, item.Value, true); if (!StateEqual(ExtraRead(item.Key), item.Value)) throw new Exception("还原后读回不一致"); extras.items.Remove(item.Key); restored.Add("extra:" + item.Key); }
      catch (Exception ex) { errors.Add(Extras[item.Key].Name + "：" + ex.Message); }
    }
    Save(Path.Combine(Data, "extras-backup.json"), extras);
    var registry = Load("registry-backup.json");
    foreach (var item in registry.items.ToList()) {
      try {
        var s = item.Key.StartsWith("svc:") ? ServiceKey(item.Key.Substring(4)) : Tunes.First(t => t.Id == item.Key);
        if (s == null) throw new Exception("本机没有此服务");
        WriteValue(s, Get(item.Value, "value"));
        if (!StateEqual(ReadValue(s), item.Value)) throw new Exception("还原后读回不一致");
        registry.items.Remove(item.Key); restored.Add(item.Key);
      } catch (Exception ex) { errors.Add(item.Key + "：" + ex.Message); }
    }
    Save(Path.Combine(Data, "registry-backup.json"), registry);
    return Obj("restored", restored.ToArray(), "errors", errors.ToArray());
  }

  /// <summary>
  /// Parses every apply and restore script with PowerShell's parser; nothing is run.
  /// </summary>
  public void CheckMutationSyntax() {
    var scripts = Extras.Values.Where(x => x.Value == null).SelectMany(x => new[] { x.Apply, "$enabled = $true\n" + x.Restore }).ToArray();
    var check = new StringBuilder("$bad = 0\n");
    foreach (string s in scripts)
      check.Append("$e = $null; [void][System.Management.Automation.Language.Parser]::ParseInput([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + Convert.ToBase64String(Encoding.Unicode.GetBytes(s)) + "')), [ref]$null, [ref]$e); if ($e.Count) { $bad++ }\n");
    check.Append("if ($bad) { Write-Error \"$bad scripts do not parse\"; exit 1 }\n'" + scripts.Length + "'");
    if (PowerShell(check.ToString()).Trim() != scripts.Length.ToString()) throw new Exception("PowerShell 脚本语法检查未完成。");
  }

  public void SetTimer(bool on) {
    lock (gate) {
      if (on == timerActive) return;
      if ((on ? timeBeginPeriod(1) : timeEndPeriod(1)) != 0) throw new Exception("定时器精度请求失败");
      timerActive = on;
    }
  }
  public object TimerStatus() { lock (gate) return Obj("active", timerActive, "period_ms", timerActive ? 1 : 0); }

  static Dictionary<string, object>[] Metrics(Dictionary<string, object> benchmark) { return List(Get(benchmark, "metrics")).ToArray(); }
  static object[] Compare(Dictionary<string, object> reference, Dictionary<string, object> current) {
    var old = Metrics(reference);
    return Metrics(current).Select(m => new { m, o = old.FirstOrDefault(x => Equals(Get(x, "key"), Get(m, "key"))) })
      .Where(p => p.o != null && Convert.ToDouble(Get(p.o, "value")) != 0).Select(p => {
        double b = Convert.ToDouble(Get(p.o, "value")), a = Convert.ToDouble(Get(p.m, "value"));
        return (object)Obj("key", Get(p.m, "key"), "name", Get(p.m, "name"), "before", b, "after", a, "percent", Math.Round((a - b) * 100 / b * (Equals(Get(p.m, "higher_better"), false) ? -1 : 1), 1));
      }).ToArray();
  }

  /// <summary>
  /// Compares this run's after measurement with its own before measurement; the summary the after
  /// measurement had (against the saved baseline) stays as saved_baseline_summary.
  /// </summary>
  public void CompareQuickBenchmarks(Dictionary<string, object> before, Dictionary<string, object> after) {
    if (after == null) return;
    if (after.ContainsKey("summary")) after["saved_baseline_summary"] = after["summary"];
    after["summary"] = Obj("comparison", Compare(before, after));
    after["comparison_source"] = "本次执行前";
  }

  /// <summary>
  /// Six short measurements; one that fails leaves the benchmark incomplete.
  /// </summary>
  Dictionary<string, object> Benchmark() {
    var metrics = new List<object>(); bool complete = true;
    string scratch = Path.Combine(Data, "bench-" + Guid.NewGuid().ToString("N") + ".tmp");
    Action<string, string, string, bool, Func<double>> measure = (key, name, unit, higher, run) => {
      CheckCancelled(); Activity("正在测试" + name, metrics.Count, " 项");
      try { metrics.Add(Obj("key", key, "name", name, "value", Math.Round(run(), 2), "unit", unit, "higher_better", higher)); } catch { complete = false; }
    };
    Func<int, double> spin = threads => {
      long total = 0; var clock = Stopwatch.StartNew();
      Parallel.For(0, threads, t => { long n = 0; uint x = 2463534242; while (clock.ElapsedMilliseconds < 400) { for (int i = 0; i < 10000; i++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; } n += 10000; } Interlocked.Add(ref total, n + (x == 0 ? 1 : 0)); });
      return total / clock.Elapsed.TotalSeconds / 1e6;
    };
    try {
      measure("cpu_single", "单核运算", "M次/秒", true, () => spin(1));
      measure("cpu_multi", "多核运算", "M次/秒", true, () => spin(Environment.ProcessorCount));
      measure("memory", "内存复制", "MB/秒", true, () => {
        byte[] a = new byte[32 << 20], b = new byte[32 << 20]; int rounds = 0; var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 400) { Buffer.BlockCopy(a, 0, b, 0, a.Length); rounds++; }
        return rounds * 32.0 / clock.Elapsed.TotalSeconds;
      });
      measure("disk_write", "磁盘写入", "MB/秒", true, () => {
        byte[] block = new byte[1 << 20]; new Random(1).NextBytes(block); var clock = Stopwatch.StartNew();
        using (var f = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough)) { for (int i = 0; i < 64; i++) f.Write(block, 0, block.Length); f.Flush(true); }
        return 64 / clock.Elapsed.TotalSeconds;
      });
      measure("disk_read", "磁盘读取", "MB/秒", true, () => {
        byte[] block = new byte[1 << 20]; var clock = Stopwatch.StartNew(); long read = 0; int n;
        using (var f = new FileStream(scratch, FileMode.Open, FileAccess.Read)) while ((n = f.Read(block, 0, block.Length)) > 0) read += n;
        return read / 1048576.0 / clock.Elapsed.TotalSeconds;
      });
      measure("latency", "调度延迟", "毫秒", false, () => {
        var clock = Stopwatch.StartNew(); for (int i = 0; i < 40; i++) Thread.Sleep(1);
        return clock.Elapsed.TotalMilliseconds / 40;
      });
    } finally { try { File.Delete(scratch); } catch { } }
    var benchmark = Obj("when", DateTime.Now.ToString("s"), "metrics", metrics, "complete", complete && metrics.Count == 6);
    string baseline = Path.Combine(Data, "baseline-native.json");
    benchmark["summary"] = Obj("score", Math.Round(metrics.Cast<Dictionary<string, object>>().Where(m => Equals(m["higher_better"], true)).Sum(m => Math.Log10(1 + Convert.ToDouble(m["value"]))) * 100),
      "baseline", File.Exists(baseline), "comparison", File.Exists(baseline) ? Compare(Read<Dictionary<string, object>>(baseline), benchmark) : new object[0]);
    return benchmark;
  }

  public object Overview() {
    var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
    bool known = GlobalMemoryStatusEx(ref memory);
    string cpu = null;
    try { using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) if (key != null) cpu = Convert.ToString(key.GetValue("ProcessorNameString")); } catch { }
    var disks = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
      .Select(d => (object)Obj("name", d.Name, "total_gb", Math.Round(d.TotalSize / 1073741824.0, 1), "free_gb", Math.Round(d.AvailableFreeSpace / 1073741824.0, 1))).ToArray();
    return Obj("cpu", string.IsNullOrEmpty(cpu) ? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "未知处理器" : cpu.Trim(), "cores", Environment.ProcessorCount,
      "os", Environment.OSVersion.VersionString, "machine", Environment.MachineName, "is_64bit", Environment.Is64BitOperatingSystem,
      "memory_total_mb", known ? (long)(memory.Total >> 20) : 0, "memory_free_mb", known ? (long)(memory.Free >> 20) : 0, "memory_load", known ? (int)memory.Load : -1,
      "disks", disks, "admin", Admin, "timer", TimerStatus());
  }

  static List<object> Devices(string enumerator) {
    var list = new List<object>();
    IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, 0x0002 | 0x0004);
    if (set == new IntPtr(-1)) throw new Exception("无法枚举 " + enumerator + " 设备");
    try {
      for (uint index = 0; ; index++) {
        var info = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
        if (!SetupDiEnumDeviceInfo(set, index, ref info)) break;
        var id = new StringBuilder(1024); uint need, type, status, problem;
        if (!SetupDiGetDeviceInstanceId(set, ref info, id, 1024, out need)) continue;
        Func<uint, string> property = p => { var data = new byte[2048]; return SetupDiGetDeviceRegistryProperty(set, ref info, p, out type, data, (uint)data.Length, out need) ? Encoding.Unicode.GetString(data, 0, (int)Math.Min(need, (uint)data.Length)).TrimEnd('\0') : ""; };
        bool known = CM_Get_DevNode_Status(out status, out problem, info.DevInst, 0) == 0;
        string name = property(12); if (name == "") name = property(0);
        list.Add(Obj("id", id.ToString(), "name", name, "service", property(4), "problem", known ? (object)(long)problem : null, "started", known && (status & 0x8) != 0));
      }
    } finally { SetupDiDestroyDeviceInfoList(set); }
    return list;
  }

  public object Usb() {
    Activity("正在检查 USB 设备", 0, "");
    var usb = Devices("USB");
    Activity("正在检查 PCIe 设备", usb.Count, " 个设备");
    var pcie = Devices("PCI");
    var all = usb.Concat(pcie).Cast<Dictionary<string, object>>();
    return Obj("devices", usb, "pcie", pcie, "problems", all.Where(d => d["problem"] != null && Convert.ToInt64(d["problem"]) != 0).Select(d => d["id"]).ToArray(),
      "usb_suspend_disabled", Equals(Get(ReadValue(Tunes[0]), "value"), 1));
  }
}
