/*
 * Forwards the form's button and timer events to async work and keeps the speed-port and device
 * status on screen up to date. The speed actions share one method and pass 0, 1 or 2 to pick the
 * action. RefreshSpeedPort runs detection on a worker thread, then updates the label, its colour
 * and the speed-action buttons. The flags speedPortScanning, deviceRefreshRunning and
 * deviceRefreshPending stop refreshes from overlapping.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class AutoFlash : Form
{
    private async void ManualDriverInstall()
    {
        await ManualDriver();
    }

    private async void ManualSpeedDriver()
    {
        await SpeedAction(0);
    }

    private async void ManualSpeedRun()
    {
        await SpeedAction(1);
    }

    private async void ManualSpeedDesktop()
    {
        await SpeedAction(2);
    }

    private async void ManualRescue()
    {
        await AutoRescue();
    }

    private async void ReturnToActivation()
    {
        // Precedence makes this flashing || (busy && !readingDna), so a running DNA read does not
        // block this; it is stopped first instead.
        if (flashing || busy && !readingDna) return;
        copyLog.Enabled = false;
        timer.Stop();
        try
        {
            if (readingDna)
            {
                bool stopped = await StopDnaForAction();
                // If the read cannot be stopped, returning here still runs finally, which turns
                // copyLog and the timer back on.
                if (!stopped) return;
            }
            LicenseSession.ResetActivation();
            // Set before Close so that finally does not restart the timer on a form that is
            // closing.
            returnToActivation = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "返回激活界面失败");
        }
        finally
        {
            if (!returnToActivation && !IsDisposed)
            {
                copyLog.Enabled = true;
                timer.Start();
            }
        }
    }

    private async void ManualSecondaryOptimizer()
    {
        secondaryOptimizer.Enabled = false;
        try { await SecondaryOptimizerEntry.OpenAsync(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "副机优化未能打开", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { if (!IsDisposed) secondaryOptimizer.Enabled = true; }
    }

    private async void SpeedPortMonitorTick()
    {
        speedPortTimer.Stop();
        await RefreshDeviceConnections();
    }

    private async Task RefreshSpeedPort()
    {
        // The flag is cleared in finally, so a failed scan does not block later ones.
        if(speedPortScanning||IsDisposed) return;
        speedPortScanning=true;
        try
        {
            bool installed=false;
            // installed is written inside the worker lambda before Read runs, and is read only
            // after the await.
            SpeedPortDetector.Result result=await Task.Run(delegate
            {
                installed=SpeedPortDetector.DriverInstalled();
                return SpeedPortDetector.Read();
            });
            if(IsDisposed) return;
            // Example: Ready 0, Connected 0 and the driver installed gives true; Connected 1 and
            // Ready 0 gives false whatever installed is.
            speedDriverInstalled=result.Ready>0||(result.Connected==0&&installed);
            UpdateSpeedActions();
            speedPortStatus.Text=result.Connected==0? (installed? "测速口：未连接 · 驱动已安装" : "测速口：未连接 · 驱动未安装") : result.Text;
            // Green when every connected port is ready, amber when some are connected, grey when
            // none are; the dark theme below replaces these.
            speedPortStatus.ForeColor=result.Ready>0&&result.Ready==result.Connected? Color.FromArgb(7,130,69):result.Connected>0? Color.FromArgb(165,91,20):Color.FromArgb(75,85,79);
            if(windowTheme!=null&&windowTheme.Dark)
            {
                speedPortStatus.ForeColor=result.Ready>0&&result.Ready==result.Connected? Color.FromArgb(242,111,130):Color.FromArgb(240,243,245);
            }
        }
        catch
        {
            if(!IsDisposed)
            {
                speedDriverInstalled=false;
                UpdateSpeedActions();
                speedPortStatus.Text="测速口：检测失败";
            }
        }
        finally
        {
            speedPortScanning=false;
        }
    }

    private async void BurnPortTimerTick()
    {
        if(speedPortScanning||busy) return;
        await RefreshSpeedPort();
    }

    private async void RefreshBurnPort()
    {
        if(speedPortScanning||busy) return;
        await RefreshSpeedPort();
    }

    private async void TimerTick()
    {
        await Tick(false);
    }

    private async void ResumeTick()
    {
        timer.Start();
        await Tick(false);
    }

    private async void DriverStateTimerTick()
    {
        await RefreshSpeedPort();
        driverStateTimer.Start();
    }

    private async Task RefreshDeviceConnections()
    {
        // A call made during a refresh only sets pending, so the running loop goes round once more
        // instead of starting a second refresh.
        if(deviceRefreshRunning)
        {
            deviceRefreshPending=true;
            return;
        }
        deviceRefreshRunning=true;
        try
        {
            do
            {
                deviceRefreshPending=false;
                await RefreshSpeedPort();
                if(IsDisposed) return;
                // Counts as connected only when exactly one device is chosen; an exception counts
                // as not connected.
                try { burnPortConnected=ChosenDevices().Count==1; } catch { burnPortConnected=false; }
                UpdateDnaButtonColor();
                await Tick(false);
            }while(deviceRefreshPending&&!IsDisposed);
        }
        finally
        {
            deviceRefreshRunning=false;
        }
    }
}
