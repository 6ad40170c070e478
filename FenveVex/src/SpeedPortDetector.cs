using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// Reads USB devices through SetupAPI and cfgmgr32 and counts each plugged-in test port as ready,
/// missing a driver, or faulty.
/// </summary>
internal static class SpeedPortDetector
{
    /// <summary>
    /// Mirrors SP_DEVINFO_DATA; Size must be set to the marshalled size of this struct before each
    /// enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref Info info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref Info info, StringBuilder id, uint size, out uint required);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref Info info, uint property, out uint type, byte[] data, uint size, out uint required);
    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID(uint node, StringBuilder id, uint size, uint flags);

    public static bool DriverInstalled()
    {
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // 驱动服务已注册且驱动文件已部署，即视为已安装。
        try
        {
            // The service key alone is not enough; the .sys file must also exist under
            // System32\drivers.
            using (var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\FTDIBUS3"))
            {
                if (service != null && File.Exists(Path.Combine(sys, @"drivers\FTDIBUS3.sys"))) return true;
            }
        }
        catch { }
        try
        {
            var store = Path.Combine(sys, "DriverStore", "FileRepository");
            // A package in the driver store counts even when the service is not registered yet.
            foreach (var d in Directory.GetDirectories(store, "ftdibus3.inf_*"))
            {
                // 同一 DriverStore 包里 .inf/.sys/.cat 三件套齐全才算数
                if (!File.Exists(Path.Combine(d, "FTDIBUS3.inf"))) continue;
                if (!File.Exists(Path.Combine(d, "FTDIBUS3.sys"))) continue;
                if (File.Exists(Path.Combine(d, "FTDIBUS3.cat"))) return true;
            }
        }
        catch { }
        return false;
    }

    internal static bool Matches(string id)
    {
        // Only VID 0403 with PID 601E, 601F or FFFF match, and the PID must be followed by "&" or
        // "\", so "PID_601E0" is rejected.
        return Regex.IsMatch(id ?? "", @"^USB\\VID_0403&PID_(601E|601F|FFFF)(?:&|\\)", RegexOptions.IgnoreCase);
    }

    internal class Entry
    {
        public string Id;
        public string Service;
        public uint Status;
        public uint Problem;
        public bool StatusKnown;
    }

    const uint DN_HAS_PROBLEM = 0x00000400;
    const uint DN_STARTED_B = 0x00000008;
    /// <summary>
    /// Problem code 28 means the driver is not installed, so it counts as missing rather than as a
    /// fault.
    /// </summary>
    const uint CM_PROB_FAILED_INSTALL = 28;

    public class Result
    {
        public int Connected, Ready, Missing, Fault;
        public string Text
        {
            get
            {
                if (Connected == 0) return "测速口：未连接";
                if (Connected == 1)
                    return Ready == 1 ? "测速口已插入 · 驱动已就绪" :
                        (Missing == 1 ? "测速口已插入 · 驱动未安装" : "测速口已插入 · 驱动异常");
                return "测速口已插入：" + Connected + " 台，" + Ready + " 台驱动就绪";
            }
        }
    }

    /// <summary>
    /// Each group is one physical port. A port is ready only if some entry is bound to FTDIBUS3,
    /// started and free of problems. It is a fault if it is bound or has any other problem code,
    /// and missing otherwise. An empty dictionary gives all zeros.
    /// </summary>
    internal static Result Classify(Dictionary<string, List<Entry>> groups)
    {
        var r = new Result();
        foreach (var g in groups.Values)
        {
            r.Connected++;
            bool ok = false, bound = false, broken = false;
            foreach (var e in g)
            {
                var s = string.Equals(e.Service, "FTDIBUS3", StringComparison.OrdinalIgnoreCase);
                bound |= s;
                ok |= s && e.StatusKnown && e.Problem == 0 && (e.Status & DN_STARTED_B) != 0
                         && (e.Status & DN_HAS_PROBLEM) == 0;
                broken |= e.StatusKnown && e.Problem != 0 && e.Problem != CM_PROB_FAILED_INSTALL;
            }
            if (ok) r.Ready++;
            else if (bound || broken) r.Fault++;
            else r.Missing++;
        }
        return r;
    }

    public static Result Read()
    {
        var groups = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        // The flags are DIGCF_PRESENT and DIGCF_ALLCLASSES, so only connected devices of any class
        // are listed.
        IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, 0x0002 | 0x0004);
        // INVALID_HANDLE_VALUE is the failure result.
        if (set == new IntPtr(-1)) throw new Exception("无法检测测速口");
        try
        {
            uint index = 0;
            while (true)
            {
                var info = new Info { Size = (uint)Marshal.SizeOf(typeof(Info)) };
                if (!SetupDiEnumDeviceInfo(set, index, ref info))
                {
                    // Enumeration ends only on ERROR_NO_MORE_ITEMS; any other failure aborts the
                    // whole read.
                    if (Marshal.GetLastWin32Error() == 259) break;   // NO_MORE_ITEMS
                    throw new Exception("测速口枚举失败");
                }
                uint required;
                var id = new StringBuilder(1024);
                if (SetupDiGetDeviceInstanceId(set, ref info, id, 1024, out required) && Matches(id.ToString()))
                {
                    var key = id.ToString();
                    // 多接口设备的各个接口归到父设备上，
                    // 否则同一台设备会被算成多台。
                    int mIdx = key.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
                    if (mIdx >= 0)
                    {
                        uint parent;
                        if (CM_Get_Parent(out parent, info.DevInst, 0) == 0)
                        {
                            var parentDevice = new StringBuilder(1024);
                            // If the parent lookup fails, the interface id stays as its own key,
                            // and that interface is then counted as a separate port.
                            if (CM_Get_Device_ID(parent, parentDevice, 1024, 0) == 0) key = parentDevice.ToString();
                        }
                    }
                    // SPDRP_SERVICE = 4
                    var buf = new byte[2048]; uint type, size; string svc = "";
                    // Devices without a service property keep an empty service name, so they never
                    // count as bound.
                    if (SetupDiGetDeviceRegistryProperty(set, ref info, 4, out type, buf, (uint)buf.Length, out size))
                        svc = System.Text.Encoding.Unicode.GetString(buf, 0, (int)Math.Min(size, (uint)buf.Length)).TrimEnd('\0');
                    uint status, problem;
                    // When the status call fails, status and problem are not trusted; StatusKnown
                    // stays false and the entry can be neither ready nor broken.
                    bool known = CM_Get_DevNode_Status(out status, out problem, info.DevInst, 0) == 0;
                    List<Entry> list;
                    if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<Entry>();
                    list.Add(new Entry { Id = id.ToString(), Service = svc, Status = status, Problem = problem, StatusKnown = known });
                }
                index++;
            }
            return Classify(groups);
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }
}
