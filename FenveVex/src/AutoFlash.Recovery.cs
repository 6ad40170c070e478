using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class AutoFlash : Form {
    // The backend crash of the last run, if any; a segfault retry is only armed during the core
    // write, between SegfaultRecovery("core-armed") and SegfaultRecovery("core-clear").
    string lastBackendError = "";
    bool segfaultRetryAttempted;
    int burnSegfaultFlag, burnProgressAtSegfault = -1;
    DateTime flashDeadline = DateTime.MaxValue;

    void SegfaultRecovery(string stage) {
        if (stage == "core-armed") flashDeadline = DateTime.MaxValue;
        else if (stage == "core-clear") { burnSegfaultFlag = 0; burnProgressAtSegfault = -1; }
    }

    /// <summary>
    /// After a backend crash the board is read again: 0 when it no longer answers, 3 when the
    /// write had reached its end and only the PROGRAM stage is left, 2 when the write must be
    /// repeated.
    /// </summary>
    async Task<int> ReadBoardPhase() {
        try { await Backend(ReadScript(ActiveAdapter()), false); }
        catch (Exception ex) { Note("板卡未响应：" + ex.Message); return 0; }
        return reachedWriteEnd ? 3 : 2;
    }

    string ActiveAdapter() {
        if (string.IsNullOrEmpty(adapter)) throw new Exception("烧录口未就绪。");
        return adapter;
    }

    /// <summary>
    /// Puts the burn controls back after a driver install hid them.
    /// </summary>
    void RestoreBurnControls() {
        choose.Visible = rescue.Visible = true;
        if (!busy) ControlsBusy(false);
    }

    static string Quote(string s) { return "\"" + s + "\""; }

    /// <summary>
    /// Runs the flasher's driver tool in the tools folder and returns what it printed; a failed
    /// install throws.
    /// </summary>
    static string Cli(string dir, string args) {
        var start = new ProcessStartInfo("driver-tool.exe", args) { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(start)) {
            var output = p.StandardOutput.ReadToEndAsync(); string errors = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("驱动安装失败（退出码 " + p.ExitCode + "）：" + (errors + output.Result).Trim());
            return output.Result.Trim();
        }
    }
}
