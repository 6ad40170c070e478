/*
 * Runs the form's three long jobs: identifying the single connected board's chip and DNA, burning
 * a built-in rescue image matched to that chip, and burning a user-chosen .bin file. The jobs
 * share the busy flag, the device key and adapter, chip, currentDna and the ready flag, which only
 * a successful read sets. Both burn paths need ready, recheck that the same single device is
 * attached, have CloudFlash inspect the image, write it under root and run a write script. Each
 * burn path then ends the cloud session whether or not the burn succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
internal partial class AutoFlash : Form
{
    /// <summary>
    /// Identifies the board: with exactly one device attached, it runs the backend read script and
    /// sends the raw output to CloudFlash.Identify for chip, DNA and model. force skips both the
    /// already-ready shortcut and the retry wait.
    /// </summary>
    private async System.Threading.Tasks.Task Tick(bool force){
        // busy makes overlapping calls return at once; controlsLocked lets finally undo
        // ControlsBusy only when it was applied.
        if(busy)return;busy=true;bool controlsLocked=false;
        try{
            var chosen=ChosenDevices();
            burnPortConnected=chosen.Count==1;
            // With zero or several devices, identification is cleared and nothing is read.
            if(chosen.Count!=1){
                ready=false;key="";dna.Clear();copy.Enabled=false;choose.Enabled=false;
                state.Text=chosen.Count==0?"等待连接烧录口…":"检测到多个烧录设备，请只连接一块板卡。";return;}
            var d=chosen[0];
            // A different device key resets identification and the retry time so a newly attached
            // board is read at once.
            if(key!=d.Key){key=d.Key;adapter=d.Adapter;ready=false;dna.Clear();copy.Enabled=false;retryAt=DateTime.MinValue;}
            hardware.Text="接口："+adapter+(ready?"    芯片："+Model(chip).ToUpper():"    正在识别芯片");
            if(ready && !force)return;
            // retryAt throttles automatic rereads. It is set 15 seconds ahead after a driver
            // failure and to MaxValue after a read failure, so only force or a new key tries
            // again.
            if(!force && DateTime.Now<retryAt)return;
            ControlsBusy(true);controlsLocked=true;
            // driverTried limits automatic driver installation to one attempt per key. After a
            // 2-second wait the list must hold exactly one device that no longer needs a driver.
            await CloudFlash.BeginRead(adapter,key);if(d.NeedsDriver&&!driverTried.Contains(key)){
                driverTried.Add(key);
                try{
                    await InstallDriver(d,false);
                    await System.Threading.Tasks.Task.Delay(2000);
                    var afterInstall=ChosenDevices();
                    if(afterInstall.Count!=1||afterInstall[0].NeedsDriver)throw new Exception("未检测到可用的匹配驱动，请手动完成安装后重新读取。");
                }catch(Exception driverException){
                    state.Text="自动安装驱动失败，请点击“手动安装驱动”。";Note(state.Text);Note(driverException.Message);
                    retryAt=DateTime.Now.AddSeconds(15);
                    MessageBox.Show(this,"自动安装驱动未完成：\n"+driverException.Message+"\n\n点击“手动安装驱动”可直接打开对应安装程序。","驱动安装提示",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                    return;
                }
            }
            readingDna=true;readCancelled=false;ready=false;currentDna="";dna.Clear();ReadingControls();state.Text="正在读取 DNA，可点击“取消读取”…";ClearNotes();
            string raw=await Backend(ReadScript(adapter),false);
            // The cancel flag is checked once the backend returns, so a cancelled read ends in the
            // catch with the cancelled message rather than the exception text.
            if(readCancelled)throw new OperationCanceledException("DNA 读取已取消。");
            var current=ChosenDevices();
            // The device list is read again so a board swapped during the read cannot receive the
            // other board's DNA.
            if(current.Count!=1||current[0].Key!=key)throw new Exception("设备已更换，请等待重新识别。");
            var result=await CloudFlash.Identify(raw);
            chip=(uint)CloudFlash.Number(result,"chip");currentDna=CloudFlash.Text(result,"dna");
            // The model reported by the service must equal the local Model(chip), otherwise
            // identification fails.
            if(CloudFlash.Text(result,"model")!=Model(chip))throw new Exception("服务端型号与本机执行组件不一致。");
            dna.Text=currentDna;copy.Enabled=true;ready=true;hardware.Text="接口："+adapter+"    芯片："+Model(chip).ToUpper();
            state.Text="DNA 读取成功。选择固件后，点击“开始烧录”。";
        }catch(Exception ex){
            ready=false;currentDna="";dna.Clear();copy.Enabled=false;
            state.Text=readCancelled?"DNA 读取已取消，可操作其他功能。":ex.Message;retryAt=DateTime.MaxValue;Note(state.Text);
        }finally{
            readingDna=false;busy=false;read.Text="读取 DNA";if(controlsLocked)ControlsBusy(false);
            rescue.Enabled=!busy&&ready;UpdateDnaButtonColor();
            // Closing is deferred through BeginInvoke so the form closes only after this handler
            // has finished.
            if(closeAfterRead){closeAfterRead=false;BeginInvoke(new Action(Close));}
        }
    }
    /// <summary>
    /// Forces a fresh read, then burns the rescue image for the chip and radio selection; it stops
    /// silently when the read did not make the board ready.
    /// </summary>
    private async System.Threading.Tasks.Task AutoRescue(){
        if(busy)return;
        await Tick(true);
        if(!ready)return;busy=true;ControlsBusy(true);bool flashStarted=false,completionClaimed=false;
        try{
            try{
                // The checked radio index and the detected chip choose the target, and RescueData
                // supplies its image bytes.
                int idx=Array.FindIndex(rescueRadios,r=>r.Checked);uint target=RescueTarget(idx,chip);byte[] rescueData=RescueData(target);
                var current=ChosenDevices();if(current.Count!=1||current[0].Key!=key)throw new Exception("设备连接已变化，未烧录。");
                await CloudFlash.InspectFirmware(rescueData);
                await CloudFlash.PrepareWrite(key,false);
                string fileName="rescue-"+Model(target)+".bin";
                // The image is saved as rescue-<model>.bin, and the script's firmware.bin
                // reference is replaced with that name.
                activeFirmwareName=fileName;System.IO.File.WriteAllBytes(Path.Combine(root,fileName),rescueData);
                ClearNotes();Note("自动匹配救命固件："+Model(chip).ToUpper()+"；DNA："+currentDna);
                // Once flashing has begun, a failure reports an unfinished burn and stops progress
                // instead of reporting that nothing started.
                cancelRequested=false;flashing=true;cancel.Enabled=true;BeginProgress();flashStarted=true;state.Text="正在刷入出厂开机救命固件，请勿断电或拔线…";
                string raw=await BurnWithRecovery(WriteScript(adapter,chip,currentDna).Replace("firmware.bin",activeFirmwareName));
                // A missing verification marker is an error unless the burn already reported
                // completionUnverified.
                if(!HasVerified(raw)&&!completionUnverified)throw new Exception("未确认救命固件写入及校验完成，请查看日志。");
                if(!completionUnverified&&!FlashOutcome.Marker(raw,"AUTO_RESULT:SUCCESS")){
                    completionWarning+=" 固件写入与读回校验已通过，但未确认自动刷新完成。";
                }
                completionClaimed=!completionUnverified;
            }catch(Exception ex){ready=false;copy.Enabled=false;state.Text=flashStarted?"烧录未完成":"未开始烧录";Note(ex.Message);retryAt=DateTime.MaxValue;}
            finally{cancel.Enabled=false;if(completionClaimed)CompleteProgress();else if(flashStarted&&completionUnverified)CompleteUnverified();else if(flashStarted)StopProgress();else burnStage.Text="未开始烧录";flashing=false;}
            await FinishCloudSession();
        }finally{busy=false;ResetDeletionChoice();ControlsBusy(false);}
    }
    /// <summary>
    /// Burns the chosen file only when idle, identified and with a path selected.
    /// </summary>
    private async System.Threading.Tasks.Task StartBurn(){
        if(busy||!ready||string.IsNullOrEmpty(selectedFirmwarePath))return;
        // The source is deleted only when the checkbox is ticked and deletion has been authorized.
        bool delete=deleteSource.Checked&&deletionAuthorized;bool completionClaimed=false,consumedFirmware=false;
        FirmwareSourceLease source=null;
        byte[] fwCopy=null;string srcPath=null;uint selectedChip=0;
        busy=true;ControlsBusy(true);
        try{
            try{
                selectedChip=SelectedChip();
                // Only the low 28 bits of chip are compared. For example, chip 0x10000042 matches
                // a selection of 0x42.
                if(selectedChip!=(chip&0x0fffffffu))throw new Exception("手动选择型号与实际芯片不一致，未烧录。");
                source=new FirmwareSourceLease(selectedFirmwarePath,delete);
                srcPath=source.PathName;
                fwCopy=source.Data;
                await CloudFlash.InspectFirmware(fwCopy);
                var current=ChosenDevices();
                if(current.Count!=1||current[0].Key!=key)throw new Exception("设备连接已变化，未烧录。");
                activeFirmwareName="firmware.bin";
                File.WriteAllBytes(Path.Combine(root,"firmware.bin"),fwCopy);
                ClearNotes();Note("固件："+Path.GetFileName(srcPath));
                Note("源文件已独占锁定，烧录期间阻止其他普通程序读取。 ");
                Note("芯片："+Model(chip)+" / DNA："+currentDna);
                cancelRequested=false;BeginProgress();state.Text="正在准备固件…";
                string script=WriteScript(adapter,chip,currentDna);
                await CloudFlash.PrepareWrite(key,false);
                // With deletion on, the cleanup installer and internal copy are prepared before
                // the burn, while the lease still holds the source.
                if(delete){
                    StartupCleanupInstaller.Ensure();
                    InternalFirmwareCopy.Prepare(source,Path.Combine(root,"firmware.bin"));
                }
                // From here a failure counts as a started burn, which affects the progress ending
                // and source removal.
                consumedFirmware=true;
                flashing=true;cancel.Enabled=true;state.Text="正在烧录，请勿断电或拔线…";
                string raw=await BurnWithRecovery(script);
                if(!HasVerified(raw)&&!completionUnverified)throw new Exception("未确认完整写入及校验结束，请查看日志。");
                if(!completionUnverified&&!FlashOutcome.Marker(raw,"AUTO_RESULT:SUCCESS")){
                    completionWarning+=" 固件写入与读回校验已通过，但未确认自动刷新完成。";
                    Note(completionWarning);
                }
                completionClaimed=!completionUnverified;
            }catch(Exception ex){if(!consumedFirmware)burnStage.Text="未开始烧录";state.Text=flashing?"烧录未完成":ex.Message;Note(ex.Message);ready=false;retryAt=DateTime.MaxValue;}
            finally{cancel.Enabled=false;
                if(source!=null){try{source.Dispose();}catch(Exception ex){Note("固件源文件句柄释放异常："+ex.Message);}}
                // ShouldRemoveSource decides on removal. A failure to delete the source is added
                // to the warning and shown in a dialog, while the temporary copy is cleaned up
                // separately.
                if(ShouldRemoveSource(delete,consumedFirmware,cancelRequested)){try{if(File.Exists(srcPath))SourceRemoval.Remove(srcPath,fwCopy);}catch(Exception ex){completionWarning+=" 源文件删除失败。";Note("源文件删除失败："+ex.Message);MessageBox.Show(this,ex.Message,"源文件删除失败",MessageBoxButtons.OK,MessageBoxIcon.Warning);}try{SourceRemoval.Remove(Path.Combine(root,"firmware.bin"),fwCopy);}catch(Exception ex){Note("临时固件清理失败："+ex.Message);}}
                if(completionClaimed)CompleteProgress();else if(consumedFirmware&&completionUnverified)CompleteUnverified();else if(consumedFirmware)StopProgress();flashing=false;}
            await FinishCloudSession();
        }finally{
            busy=false;
            // A source file that no longer exists, for example after deletion, clears the
            // selection.
            if(!File.Exists(selectedFirmwarePath)){selectedFirmwarePath="";firmwareName.Text="尚未选择 .bin 固件";}
            ResetDeletionChoice();ControlsBusy(false);
        }
    }
    /// <summary>
    /// Errors from ending the cloud session are only noted and never change the local burn result.
    /// </summary>
    private async System.Threading.Tasks.Task FinishCloudSession(){try{await CloudFlash.End();}catch(Exception ex){Note("云端会话收尾未完成（不改变本地烧录结果）："+ex.Message);}}
}
