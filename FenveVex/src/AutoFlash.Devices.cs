/*
 * Finds the USB debug adapters this tool supports, installs bundled drivers for them, and holds
 * the form's event handlers plus the built-in rescue firmware lookup. Devices walks the SetupAPI
 * device list into Device records, and ManualDriver hands the first one to InstallDriver.
 * InstallDriver runs the driver tool off the UI thread, then restores the burn controls and starts
 * an automatic read through Tick. The handlers share the form's busy, ready and readingDna flags,
 * which gate what each click may do. Tests checks chip naming, firmware ID parsing, the generated
 * write scripts and the embedded payload.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class AutoFlash : Form {
 /// <summary>
 /// Adapter keys that Devices assigns and Tests feeds to WriteScript; the part before '|' is what
 /// gets shown as the driver name.
 /// </summary>
 static string[] supported={"CH347","RS232|6011","RS232|6014"};
 /// <summary>
 /// NoRetry lets a caller tell a failure that should not be retried from one that may be.
 /// </summary>
 internal sealed class FlashBackendException:Exception{internal readonly bool NoRetry;internal FlashBackendException(string message,bool noRetry):base(message){NoRetry=noRetry;}}
 /// <summary>
 /// Masking with 0x0fffffff drops the top four bits, so two chip IDs that differ only there pick
 /// the same rescue image. The chosen entry is read from the embedded rescue.zip and checked with
 /// FirmwareChip, so a mislabeled entry is refused before it is returned.
 /// </summary>
 static byte[] RescueData(uint id){string name;switch(id&0x0fffffff){
   case 0x0362D093:name="35t.bin";break;case 0x03632093:name="75t.bin";break;case 0x03631093:name="100t.bin";break;default:throw new Exception("当前型号没有内置救命固件，仅支持 35T、75T、100T。");}
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("rescue.zip")) using(ZipArchive z=new ZipArchive(s)){ZipArchiveEntry e=z.GetEntry(name);if(e==null)throw new Exception("内置救命固件缺失。");using(Stream f=e.Open())using(MemoryStream m=new MemoryStream()){f.CopyTo(m);byte[] data=m.ToArray();if(FirmwareChip(data)!=(id&0x0fffffff))throw new Exception("内置救命固件型号不匹配，已停止。");return data;}}}
 /// <summary>
 /// Choice 0 means the detected chip itself and 1 to 3 are fixed models. Any choice must equal the
 /// masked actual ID, so picking 75T on a 35T chip throws instead of returning a target.
 /// </summary>
 static uint RescueTarget(int choice,uint actual){
   uint[] targets={0,0x0362D093,0x03632093,0x03631093}; targets[0]=actual&0x0fffffff;
   if(choice<0||choice>=targets.Length)throw new Exception("请选择救命固件型号。");
   uint id=targets[choice];
   if(id!=(actual&0x0fffffff))throw new Exception("所选救命固件 "+Model(id).ToUpper()+" 与实际芯片 "+Model(actual).ToUpper()+" 不一致，未烧录。");
   return id;
 }
 /// <summary>
 /// Only authorized and attempted decide the result; cancelled is accepted but not read.
 /// </summary>
 static bool ShouldRemoveSource(bool authorized,bool attempted,bool cancelled){return authorized&&attempted;}
 /// <summary>
 /// With the form ready and idle, busy guards the run and the current reading is kept. Otherwise
 /// the DNA, chip and log are cleared before the driver step.
 /// </summary>
 async Task ManualDriver(){
  // The Substring offsets fit an ID like USB\VID_1A86&PID_55DD\...: offset 8 takes 1A86 and offset
  // 17 takes 55DD.
  if(ready&&!busy){busy=true;try{state.Text="USB";dna.Text="";var d=await Task.Run<List<Device>>(Devices);var c=d.Count>0?d[0]:null;if(c!=null){Note("USB VID_"+c.Key.Substring(8,4)+" PID_"+c.Key.Substring(17,4));if(c.Adapter!=""&&c.NeedsDriver)Note("USB驱动 "+c.Adapter.Split('|')[0]);}await InstallDriver(c,true);}finally{busy=false;RestoreBurnControls();}return;}
  state.Text="USB";dna.Text="";try{ready=false;choose.Visible=false;rescue.Visible=false;currentDna=null;chip=0;log.Clear();UpdateDnaButtonColor();var devices=await Task.Run<List<Device>>(Devices);var c=devices.Count>0?devices[0]:null;if(c!=null){Note("USB VID_"+c.Key.Substring(8,4)+" PID_"+c.Key.Substring(17,4));if(c.Adapter!=""&&c.NeedsDriver)Note("USB驱动 "+c.Adapter.Split('|')[0]);}await InstallDriver(c,true);state.Text="";}catch(Exception e){state.Text=e.Message;}}
 async Task InstallDriver(Device d,bool manual){
  try{
   if(d==null){state.Text="";Note("未检测到USB");return;}
   Note("USB VID_"+d.Key.Substring(8,4)+" PID_"+d.Key.Substring(17,4));
   // FTDI devices (VID_0403) are reported as needing the USBSER000 driver, not their adapter name.
   if(d.Adapter=="")Note("USB驱动 未识别");else if(d.Key.Contains("VID_0403&")){if(d.NeedsDriver)Note("USB驱动 USBSER000");}else if(d.NeedsDriver)Note("USB驱动 "+d.Adapter.Split('|')[0]);
   if(d.NeedsDriver){
    // FTDI devices install only usbser.inf; every other device installs all bundled INFs except
    // CH341PT.inf. The log ends with DriverDone once the loop finishes, and that suffix is what
    // the next step reads as success.
    var installOutput=await Task.Run<string>(delegate(){var root=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);if(d.Key.Contains("VID_8086&PID_0B95")){state.Text="加速版已安装，请尝试重新插拔";return "";}var tools=Path.Combine(root,"source");var infs=Array.FindAll(Directory.GetFiles(Path.Combine(tools,"drivers"),"*.inf"),delegate(string name){if(d.Key.Contains("VID_0403&"))return Path.GetFileName(name).ToLowerInvariant()=="usbser.inf";return Path.GetFileName(name)!="CH341PT.inf";});if(infs.Length==0)return "未找到同梱驱动("+(d.Key.Contains("VID_0403&")?"USBSER000":d.Adapter.Split('|')[0])+")";string log="";foreach(string inf in infs){log+="驱动安装:"+Path.GetFileName(inf).ToUpperInvariant()+"\n"+Cli(tools,"-u install-default-driver -p "+Quote("drivers\\"+Path.GetFileName(inf)))+"\n";}return log+"DriverDone";});
    // Output without the DriverDone suffix is treated as failure, and its full text reaches the
    // status line only for a manual request. Empty output counts as nothing to install.
    if(installOutput!=""&&!installOutput.EndsWith("DriverDone",StringComparison.Ordinal)){bool showFailure=manual&&!installOutput.StartsWith("加速版已安装");log.AppendText(installOutput);state.Text=showFailure?installOutput:"";Note(showFailure?installOutput:"驱动安装失败");}else if(installOutput.EndsWith("DriverDone",StringComparison.Ordinal)){log.AppendText("安装成功\n");state.Text="驱动安装成功！";Note("驱动安装成功");}else if(manual){log.AppendText("USB已正常\n");state.Text="驱动无需安装！";Note("驱动无需安装");}}
    else if(manual){log.AppendText("USB已正常\n");state.Text="驱动无需安装！";Note("驱动无需安装");}
  }catch(Exception e){state.Text="";Note(e.Message);}
  // The half-second pause comes before the automatic read, and a failure there is only noted, not
  // rethrown.
  RestoreBurnControls();try{await Task.Delay(500);await Tick(false);}catch(Exception e){state.Text="";Note("自动读取失败："+e.Message);}
 }
 /// <summary>
 /// The runas verb needs UseShellExecute, so this can raise an elevation prompt. The wait blocks a
 /// pool thread until the process exits and then returns its exit code.
 /// </summary>
 async Task<int> Elevated(string exe,string args){
  return await Task.Run<int>(delegate(){
   using(Process p=Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(exe),WindowStyle=ProcessWindowStyle.Hidden})){
    p.WaitForExit();
    return p.ExitCode;
   }
  });
 }
 /// <summary>
 /// Layout must match SP_DEVINFO_DATA, and cbSize must be set before each enumeration call.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]struct DevInfo{public uint cbSize;public Guid cls;public uint DevInst;public IntPtr reserved;}
 /// <summary>
 /// NeedsDriver starts true and is settled in Devices once every interface has been seen.
 /// </summary>
 class Device{public string Key,Adapter;public bool NeedsDriver;}
 /// <summary>
 /// Only whole devices with a supported VID/PID are returned, keyed by upper-cased instance ID. A
 /// device counts as driven when it, or for composite devices one of its interfaces, has a usable
 /// service.
 /// </summary>
 static List<Device> Devices(){
  Dictionary<string,Device> devices=new Dictionary<string,Device>();
  HashSet<string> driven=new HashSet<string>();
  // Flag 6 combines DIGCF_PRESENT and DIGCF_ALLCLASSES, limited to the USB enumerator.
  IntPtr set=SetupDiGetClassDevs(IntPtr.Zero,"USB",IntPtr.Zero,6);
  if(set==new IntPtr(-1))throw new Exception("无法枚举 USB 设备。");
  try{
   for(uint index=0;;index++){
    DevInfo info=new DevInfo();info.cbSize=(uint)Marshal.SizeOf(info);
    if(!SetupDiEnumDeviceInfo(set,index,ref info))break;
    StringBuilder id=new StringBuilder(1024);uint need;
    if(!SetupDiGetDeviceInstanceId(set,ref info,id,1024,out need)){continue;}
    string key=id.ToString().ToUpperInvariant();
    string adapter="";
    if(key.Contains("VID_1A86&PID_55DD"))adapter="CH347";
    else if(key.Contains("VID_0403&PID_6011"))adapter="RS232|6011";
    else if(key.Contains("VID_0403&PID_6014"))adapter="RS232|6014";
    else continue;
    byte[] data=new byte[1024];uint regType;string service="";
    // Property 4 is SPDRP_SERVICE, a UTF-16 string that the Trim strips of its trailing nulls.
    if(SetupDiGetDeviceRegistryProperty(set,ref info,4,out regType,data,1024,out need))service=Encoding.Unicode.GetString(data,0,(int)Math.Min(need,1024)).TrimEnd('\0');
    bool composite=key.Contains("&MI_");
    string owner=key;
    // An interface ID (&MI_) credits its parent device, since the returned list holds only whole
    // devices.
    if(composite){
     StringBuilder parent=new StringBuilder(1024);uint parentId;
     if(CM_Get_Parent(out parentId,info.DevInst,0)!=0||CM_Get_Device_ID(parentId,parent,1024,0)!=0)continue;
     owner=parent.ToString().ToUpperInvariant();
    }
    // CH347 accepts a CH341 or CH347 service. FTDI needs WinUSB on the whole device or on
    // interface 0 only, so WinUSB on a second channel alone leaves the device needing a driver.
    bool driverUsable=adapter=="CH347"
      ?(service.ToUpperInvariant().Contains("CH341")||service.ToUpperInvariant().Contains("CH347"))
      :(string.Equals(service,"WinUSB",StringComparison.OrdinalIgnoreCase)&&(!composite||key.Contains("&MI_00")));
    if(driverUsable)driven.Add(owner);
    if(!composite)devices[key]=new Device{Key=key,Adapter=adapter,NeedsDriver=true};
   }
  }finally{SetupDiDestroyDeviceInfoList(set);}
  // This runs after the loop because a parent can be listed before the interfaces that mark it
  // driven.
  foreach(Device device in devices.Values)device.NeedsDriver=!driven.Contains(device.Key);
  return new List<Device>(devices.Values);
 }
  /// <summary>
  /// Throws on the first failed self-check and returns normally when all pass.
  /// </summary>
  static void Tests(){
    uint[] ids={0x0362D093,0x0362C093,0x03632093,0x03631093};string[] models={"xc7a35t","xc7a50t","xc7a75t","xc7a100t"};
  for(int i=0;i<ids.Length;i++){
   if(Model(ids[i]|0x10000000)!=models[i])throw new Exception("Model");
   // Setting bit 28 in the ID passed to Model checks that the top bits are ignored. The 16-byte
   // buffer puts the ID big-endian in bytes 12 to 15 for FirmwareChip to read back.
   byte[] data=new byte[]{0xaa,0x99,0x55,0x66,0x20,0,0,0,0x30,1,0x80,1,0,0,0,0};data[12]=(byte)(ids[i]>>24);data[13]=(byte)(ids[i]>>16);data[14]=(byte)(ids[i]>>8);data[15]=(byte)ids[i];if(FirmwareChip(data)!=ids[i])throw new Exception("Firmware");
   // For every adapter and chip, the script must contain the BOARD_CHANGED guard before
   // jtagspi_init, name the matching .bit file and emit the verified stage marker.
   foreach(string adapter in supported){string script=WriteScript(adapter,ids[i],"005c4d4a6f31685c");
    if(script.IndexOf("BOARD_CHANGED")<0||script.IndexOf("BOARD_CHANGED")>script.IndexOf("jtagspi_init")||!script.Contains(models[i]+".bit")||!script.Contains("AUTO_STAGE:VERIFIED"))throw new Exception("Guard");}}
   {bool invalid=false;try{FirmwareChip(new byte[]{1,2,3,4});}catch{invalid=true;}if(!invalid)throw new Exception("Invalid file accepted");}
   // Also fails if the payload holds no bundled openocd.exe at source/bin.
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))using(ZipArchive z=new ZipArchive(s))if(z.GetEntry("source/bin/openocd.exe")==null)throw new Exception("Payload");
  }
 void PickFirmwareClick(object o,EventArgs x){
 if(busy)return;
 using(OpenFileDialog d=new OpenFileDialog()){
  d.Filter="BIN 固件 (*.bin)|*.bin";
  d.Title="选择固件";
  d.Multiselect=false;
  if(d.ShowDialog(this)!=DialogResult.OK)return;
  selectedFirmwarePath=d.FileName;
  // A picked file only enables the choose button when the form is ready and idle.
  firmwareName.Text=Path.GetFileName(selectedFirmwarePath);choose.Enabled=ready&&!busy;
 }
 }
 void CopyDnaClick(object o,EventArgs x){try{Clipboard.SetText(dna.Text);}catch(Exception ex){Note(ex.Message);}}
 async void ReadClick(object o,EventArgs x){
  // While a DNA read runs, the same button cancels it. Otherwise ready is cleared before a forced
  // read.
  if(readingDna){CancelDnaRead();return;}
  ready=false; await Tick(true);}
 async void DriverClick(object o,EventArgs x){
  choose.Visible=false;
  await ManualDriver();}
 void CancelClick(object o,EventArgs x){CancelWrite();}
 void KeepSourceChanged(object o,EventArgs x){if(keepSource.Checked)ResetDeletionChoice();}
 void KeepSourceClick(object o,EventArgs x){ResetDeletionChoice();}
 /// <summary>
 /// Mirrors the checkbox into deletionAuthorized, the value ShouldRemoveSource takes as authorized.
 /// </summary>
 void DeleteSourceChanged(object o,EventArgs x){deletionAuthorized=deleteSource.Checked;}
 void SendWechatClick(object o,EventArgs x){
   if(qrWindow!=null&&!qrWindow.IsDisposed){qrWindow.BringToFront();return;}
   // One chat window is reused. Its callback returns the DNA and upper-case model only while
   // ready, and null otherwise.
   try{qrWindow=new EmbeddedWeChat(delegate{return ready?new string[]{currentDna,Model(chip).ToUpper()}:null;});qrWindow.OpenBeside(this);}
   catch(Exception){state.Text="内嵌微信窗口启动失败，请重新打开。";}
 }
 void MoreToolsClick(object o,EventArgs x){
  ShowMoreTools(!toolsExpanded);
 }
 void LogCopyClick(object o,EventArgs x){
  try{FlushNotes(true);if(log.TextLength>0)Clipboard.SetText(log.Text);}
  catch(Exception ex){MessageBox.Show(this,ex.Message,"复制日志失败");}
 }
 void PlayClick(object o,EventArgs x){ActivationForm.OpenRelief(this);}
 void DeletionToggleClick(object o,EventArgs x){deletionExpanded=!deletionExpanded;LayoutLowerSections();}
 void RescueToggleClick(object o,EventArgs x){rescueExpanded=!rescueExpanded;LayoutLowerSections();}
 void FormResize(object o,EventArgs x){LayoutLowerSections();}
 /// <summary>
 /// Clamps minimum size, size and then position into the screen's working area. A 1400-wide form on
 /// a 1280-wide area becomes 1280 wide, and Left is pulled between area.Left and area.Right minus
 /// Width.
 /// </summary>
 void FitToScreen(object o,EventArgs x){
  Rectangle area=Screen.FromControl(this).WorkingArea;
  MinimumSize=new Size(Math.Min(MinimumSize.Width,area.Width),Math.Min(MinimumSize.Height,area.Height));
  Size=new Size(Math.Min(Width,area.Width),Math.Min(Height,area.Height));
  Location=new Point(Math.Max(area.Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-Height)));
 }
 void FormClosingGuard(object o,FormClosingEventArgs x){
  // Closing during a DNA read is refused for now; closeAfterRead is set and the read is cancelled.
  if(readingDna){x.Cancel=true;closeAfterRead=true;CancelDnaRead();return;}
  // Any other busy operation simply blocks closing, with a message that depends on flashing.
  if(busy){x.Cancel=true;state.Text=flashing?"正在烧录，请等待完成后关闭。":"操作进行中，请稍后关闭。";}
 }
 void ThemeChanged(){UpdateDnaButtonColor();UpdateSpeedActions();}
 void LogTimerTick(object o,EventArgs x){FlushNotes(false);}
 /// <summary>
 /// Stops and disposes all four timers and closes the chat window if it is still open.
 /// </summary>
 void FormClosedCleanup(object o,FormClosedEventArgs x){logTimer.Stop();logTimer.Dispose();driverStateTimer.Stop();driverStateTimer.Dispose();speedPortTimer.Stop();speedPortTimer.Dispose();timer.Stop();timer.Dispose();if(qrWindow!=null&&!qrWindow.IsDisposed)qrWindow.Close();}
 static string SpeedDesktopShortcut(){return SpeedTools.DesktopShortcut();}
}
