/*
 * Runs the form's long back-end work: local speed-test tool actions, and firmware writes or DNA
 * reads done by writing a script to auto.cfg and running an external process on it. RunSpeedTool
 * and FlashWithRecovery first stop any DNA read and use the shared busy flag. FlashWithRecovery
 * loops over Backend, which runs RunOpenOcd on a worker thread. RunOpenOcd stores its process in
 * activeWrite or activeRead under processGate so cancel code can kill it, and passes each output
 * line to Note. It then turns the exit code, the cancel flags and the output markers into either a
 * return value or a typed exception, and those exceptions drive the retry loop.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class AutoFlash : Form {
    /// <summary>
    /// Requests cancellation, then polls every 100 ms for up to 120 rounds (about 12 seconds) until
    /// readingDna clears. Returns true only when no read is running and busy is also clear, so the
    /// caller may start its own action.
    /// </summary>
    async Task<bool> StopDnaForAction() {
        CancelDnaRead();
        for (int wait=0; wait<120 && readingDna; wait++) await Task.Delay(100);
        return !readingDna && !busy;
    }

    /// <summary>
    /// Action 0 installs the driver unless one is already reported, 1 launches the tool, and any
    /// other value creates a desktop shortcut.
    /// </summary>
    async Task RunSpeedTool(int action) {
        if (readingDna && !await StopDnaForAction()) return;
        if (busy) return;
        // busy is set before the first await, so a second click that arrives during the awaits
        // returns at the check above.
        busy=true; ControlsBusy(true);
        try {
            try {
                Note("正在执行本地测速工具，不请求云端操作授权。");
                if (action==0) {
                    while (speedPortScanning && !IsDisposed) await Task.Delay(30);
                    if (IsDisposed) return;
                    // Runs after any port scan in progress has finished, so speedDriverInstalled
                    // is current before the install decision.
                    await RefreshSpeedPort();
                    if (speedDriverInstalled) {
                        state.Text="测速驱动已安装，请勿重复安装。";
                        Note(state.Text);
                        MessageBox.Show(this,state.Text,"测速驱动",MessageBoxButtons.OK,MessageBoxIcon.Information);
                        return;
                    }
                    state.Text="正在安装 FT601 测速驱动，请允许管理员权限…";
                    int exitCode=await SpeedTools.Install();
                    // Exit code 3010 is accepted along with 0 and reported as needing a restart.
                    // Any other non-zero code becomes the exception handled below, which shows a
                    // message box.
                    if (exitCode!=0 && exitCode!=3010) throw new Exception("FT601 驱动安装失败，退出码："+exitCode+"。请检查设备连接、权限或驱动签名。");
                    state.Text=exitCode==3010 ? "测速驱动安装完成，需要重启电脑。" : "测速驱动安装命令已完成；Windows 会为匹配的已连接设备应用驱动。";
                } else if (action==1) {
                    await SpeedTools.Run();
                    state.Text="已以管理员权限启动本地 DMATest。";
                } else {
                    string shortcut=await Task.Run(() => SpeedTools.DesktopShortcut());
                    state.Text="已创建桌面测速快捷方式。";
                    Note(shortcut);
                }
                Note(state.Text);
            } catch (Win32Exception ex) {
                // Native error 1223 is reported as the user declining the administrator prompt,
                // with no message box, so the user can simply click again.
                state.Text=ex.NativeErrorCode==1223 ? "已取消管理员授权，可重新点击测速工具。" : "本地测速工具启动失败："+ex.Message;
                Note(state.Text);
                Note(ex.ToString());
            } catch (Exception ex) {
                state.Text="操作未完成："+ex.Message;
                Note(state.Text);
                Note(ex.ToString());
                MessageBox.Show(this,ex.Message,"测速工具提示",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        } finally { busy=false; ControlsBusy(false); }
        // Refreshes the port state after a completed or failed action. The early returns above
        // skip this step.
        await RefreshSpeedPort();
    }

    /// <summary>
    /// The first attempt runs the given script. Each later attempt runs the StableRetryScript
    /// version after calling CloudFlash.PrepareWrite again.
    /// </summary>
    async Task<string> FlashWithRecovery(string script) {
        string retryScript=StableRetryScript(script);
        long attempt=1;
        while(true){
            if(cancelRequested) throw new OperationCanceledException("烧录已取消。");
            var currentDevices=ChosenDevices();
            // Stops recovery unless exactly one device is chosen and its Key still equals key.
            if(currentDevices.Count!=1||currentDevices[0].Key!=key) throw new Exception("设备连接变化，已停止烧录恢复。");
            if(attempt>1) await CloudFlash.PrepareWrite(key,true);
            try {
                string output=await Backend(attempt==1 ? script : retryScript,true);
                // The completionUnverified flag set by RunOpenOcd lets an unverified but written
                // result end the loop.
                if (HasVerified(output) || completionUnverified) return output;
                throw new Exception("未获得完整校验确认，准备重试。");
            } catch(OperationCanceledException) { throw; }
            catch(Exception ex){
                if(cancelRequested) throw new OperationCanceledException("烧录已取消。");
                // Unauthorized-access errors, invalid-data errors and back-end failures marked
                // NoRetry go straight to the caller.
                if(ex is UnauthorizedAccessException || ex is InvalidDataException) throw;
                var backendFailure=ex as FlashBackendException;
                if(backendFailure!=null && backendFailure.NoRetry) throw;
                Note(ex.Message);
                // Once reachedWriteEnd is set, only a FastEraseRestartException is retried.
                if(reachedWriteEnd && !(ex is FastEraseRestartException)) throw;
            state.Text="正在重新开始烧录…";}
            await Task.Delay(1000);
            if(cancelRequested) throw new OperationCanceledException("烧录已取消。");
            BeginProgress(); attempt++;
        }
    }

    async Task<string> Backend(string script, bool write) {
        LicenseSession.Require();
        // The prepared firmware stream stays open for the whole process run. Reads pass null,
        // which using permits.
        using (FileStream preparedFirmware=write ? CloudFlash.OpenPreparedFirmware(Path.Combine(root,activeFirmwareName)) : null) {
            string configPath=Path.Combine(root,"auto.cfg");
            File.WriteAllText(configPath,script,Encoding.ASCII);
            return await Task.Run(() => RunOpenOcd(write));
        }
    }

    string RunOpenOcd(bool write) {
        var start=new ProcessStartInfo(Path.Combine(root,"source/bin/openocd.exe"),"-s source/scripts -f auto.cfg"){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Cancel flags are checked before start. They are checked again under processGate after
        // start, to catch a cancel that arrives in between.
        if (write && cancelRequested) throw new OperationCanceledException("烧录已取消，未启动烧录进程。");
        if (!write && readCancelled) throw new OperationCanceledException("DNA 读取已取消。");
        using (Process p=Process.Start(start)) {
            try {
                lock (processGate) {
                    // Storing the process under processGate lets cancel code find and kill it. If
                    // cancellation was already requested, the process is killed at once.
                    if (write) { activeWrite=p; if (cancelRequested && !p.HasExited) p.Kill(); }
                    else { activeRead=p; if (readCancelled && !p.HasExited) p.Kill(); }
                }
                var fastDetector=new FastWriteDetector();
                bool fastRestart=false;
                var all=new StringBuilder();
                var timed=new StringBuilder();
                var outputClock=Stopwatch.StartNew();
                object gate=new object();
                // This handler is raised on pool threads for both stdout and stderr, so the
                // builders and fastRestart are guarded by the local gate.
                DataReceivedEventHandler received=(s,e)=>{
                    if (e.Data==null) return;
                    bool stop=false;
                    lock (gate) {
                        all.AppendLine(e.Data);
                        if (write) {
                            Match writeMatch=Regex.Match(e.Data,"^\\s*Write:0x([0-9a-fA-F]{1,8})\\s*$",RegexOptions.IgnoreCase);
                            // A line such as "Write:0x1F000" yields 0x1F000, which IsWriteEnd
                            // checks against firmwareBytes. reachedWriteEnd then stays set for the
                            // retry rules.
                            if (writeMatch.Success && IsWriteEnd(Convert.ToInt64(writeMatch.Groups[1].Value,16),firmwareBytes)) reachedWriteEnd=true;
                        }
                        timed.AppendLine(outputClock.ElapsedMilliseconds.ToString()+" ms | "+e.Data);
                        // FastWriteDetector sees each line with its arrival time. Its first
                        // positive report kills the process outside gate, once per run and never
                        // during a user cancel.
                        if (write && !fastRestart && !cancelRequested && fastDetector.Observe(e.Data,outputClock.ElapsedMilliseconds)) { fastRestart=true; stop=true; }
                    }
                    Note(e.Data);
                    if (stop) {
                        lock (processGate) {
                            try { if (!cancelRequested && !p.HasExited) p.Kill(); }
                            catch (Exception ex) { Note("自动停止失败："+ex.Message); }
                        }
                    }
                };
                p.OutputDataReceived+=received;
                p.ErrorDataReceived+=received;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Writes wait without a limit. Reads get 8 seconds before they are killed and
                // reported as a timeout.
                if (write) p.WaitForExit();
                else if (!p.WaitForExit(8000)) {
                    try { p.Kill(); } catch { }
                    p.WaitForExit(2000);
                    throw new Exception("DNA 读取超时，已恢复操作；请检查供电和连接后重新读取。");
                }
                // The untimed WaitForExit also waits for the redirected output to drain, so all
                // holds every line before it is read.
                p.WaitForExit();
                string output=all.ToString();
                if (write) {
                    string summary=fastRestart ? "检测到异常扇区擦除耗时，本次已中止，准备重新开始。" : HasVerified(output) ? "固件写入与读回校验已通过。" : "未确认完整写入及校验结束。";
                    Note(summary);
                    try {
                        // Saving the log is best effort, and a failure is only noted. The random
                        // six-character suffix keeps file names distinct within the same second.
                        string logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"香菇头烧录","Logs");
                        Directory.CreateDirectory(logDir);
                        string logPath=Path.Combine(logDir,"flash-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".txt");
                        File.WriteAllText(logPath,"接口："+adapter+"\r\n退出码："+p.ExitCode+"\r\n取消："+cancelRequested+"\r\n"+summary+"\r\n"+output+"\r\n--- 接收时序（供排查，不代表实际扇区写入耗时）---\r\n"+timed.ToString(),Encoding.UTF8);
                        Note("本次烧录日志："+logPath);
                    } catch (Exception ex) { Note("日志保存失败："+ex.Message); }
                }
                // A cancel that arrives after a verified write is dropped, so the success is kept.
                if (write && !fastRestart && HasVerified(output) && cancelRequested) {
                    cancelRequested=false;
                    Note("固件写入与读回校验已通过，保留成功结果。");
                }
                if (write && cancelRequested) throw new OperationCanceledException("烧录已取消。固件可能不完整，请重新读取后完整烧录。");
                if (fastRestart) throw new FastEraseRestartException();
                // On exit code -1073741819, output that shows a write or reached the write end but
                // lacks verification is returned as an unverified completion.
                if (write && p.ExitCode==-1073741819 && !HasVerified(output) && (FlashOutcome.Written(output) || reachedWriteEnd)) {
                    completionUnverified=true;
                    completionWarning=FlashOutcome.Written(output) ? "写入完成，校验未完成。" : "写入末尾组件异常，校验未确认。";
                    Note(completionWarning);
                    return output;
                }
                if (p.ExitCode!=0) {
                    // Other non-zero exits are only a warning when verification passed. Otherwise
                    // the second constructor argument is true if the write end was reached or the
                    // exit code was -1073741819.
                    if (write && HasVerified(output)) {
                        completionWarning="固件写入与读回校验已通过，但后续板卡刷新或组件退出异常（0x"+p.ExitCode.ToString("X8")+"）。";
                        Note(completionWarning);
                    } else throw new FlashBackendException(StableScrollPanel.BackendFailure(output,p.ExitCode),reachedWriteEnd || p.ExitCode==-1073741819);
                }
                return output;
            } finally {
                // Clears the stored process even on exceptions, so later cancels do not target a
                // finished process.
                lock (processGate) { if (write) activeWrite=null; else activeRead=null; }
            }
        }
    }
}
