/*
 * Declares the main window's state, native device-enumeration imports, layout scaling helpers and
 * the process entry point. Main sets up WinForms rendering and may hand off to a startup update
 * and exit. Otherwise it runs cleanup and browser initialization once, then loops: each successful
 * activation opens a fresh window. The loop repeats only when that window sets returnToActivation.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Text; using System.Windows.Forms; using System.Diagnostics; using System.Runtime.InteropServices;
partial class AutoFlash : Form {
  bool reliefGuideShown;float layoutScale;bool arrangingLayout;
  Label uiTitle;Label uiSubtitle;Label dnaHint;Label state;Label hardware;TextBox dna;FollowingLogBox log;
  Panel chipChoices;Panel interfaceChoices;RadioButton[] chipRadios;RadioButton[] interfaceRadios;EmbeddedWeChat qrWindow;
  Panel sourceOptions;RadioButton keepSource;RadioButton deleteSource;bool deletionAuthorized;string selectedFirmwarePath;Button pickFirmware;Label firmwareName;
  Button speedDriver;Button speedRun;Button speedDesktop;Button secondaryOptimizer;Button rescue;Panel rescueChoices;RadioButton[] rescueRadios;
  Panel extraTools;Button moreTools;bool toolsExpanded;StableScrollPanel controlsViewport;Panel logFrame;Button deletionToggle;Button rescueToggle;bool deletionExpanded;bool rescueExpanded;
  /// <summary>
  /// Declared volatile so a read on one thread sees the latest write from another without a lock.
  /// </summary>
  ProgressBar burnProgress;Label burnStage;Panel progressFrame;string activeFirmwareName;Button copyLog;long firmwareBytes;volatile bool reachedWriteEnd;bool completionUnverified;string completionWarning;
  /// <summary>
  /// cancelRequested and readCancelled are volatile for the same cross-thread visibility as
  /// reachedWriteEnd.
  /// </summary>
  Button choose;Button copy;Button read;Button driver;Button cancel;Button sendWechat;readonly Queue<string> pendingNotes=new Queue<string>();readonly object noteGate=new object();readonly Timer logTimer;readonly object processGate=new object();Process activeWrite;volatile bool cancelRequested;Process activeRead;volatile bool readCancelled;bool readingDna,closeAfterRead;
  Timer timer;string root,key,adapter,currentDna;uint chip;bool busy,flashing,ready;DateTime retryAt;HashSet<string> driverTried=new HashSet<string>();
  WindowTheme windowTheme;bool returnToActivation;Label speedPortStatus;Timer speedPortTimer;bool speedPortScanning,speedDriverInstalled;Timer driverStateTimer;
  bool burnPortConnected;bool deviceRefreshRunning;bool deviceRefreshPending;

  /// <summary>
  /// SetLastError lets Marshal.GetLastWin32Error report why a call failed; the returned set handle
  /// has to be released with SetupDiDestroyDeviceInfoList.
  /// </summary>
  [DllImport("setupapi.dll",EntryPoint="SetupDiGetClassDevs",CharSet=CharSet.Unicode,SetLastError=true)]
  static extern IntPtr SetupDiGetClassDevs(IntPtr guid,string enumerator,IntPtr parent,uint flags);
  [DllImport("setupapi.dll",EntryPoint="SetupDiEnumDeviceInfo",SetLastError=true)]
  static extern bool SetupDiEnumDeviceInfo(IntPtr set,uint index,ref DevInfo info);
  [DllImport("setupapi.dll",EntryPoint="SetupDiGetDeviceInstanceId",CharSet=CharSet.Unicode,SetLastError=true)]
  static extern bool SetupDiGetDeviceInstanceId(IntPtr set,ref DevInfo info,StringBuilder id,uint size,out uint need);
  [DllImport("setupapi.dll",EntryPoint="SetupDiGetDeviceRegistryProperty",CharSet=CharSet.Unicode,SetLastError=true)]
  static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set,ref DevInfo info,uint prop,out uint type,byte[] data,uint size,out uint need);
  [DllImport("setupapi.dll",EntryPoint="SetupDiDestroyDeviceInfoList")]
  static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
  /// <summary>
  /// Returns a CONFIGRET code, where zero means success, rather than a bool.
  /// </summary>
  [DllImport("cfgmgr32.dll",EntryPoint="CM_Get_Parent")]
  static extern uint CM_Get_Parent(out uint parent,uint child,uint flags);
  [DllImport("cfgmgr32.dll",EntryPoint="CM_Get_Device_ID",CharSet=CharSet.Unicode)]
  static extern uint CM_Get_Device_ID(uint dev,StringBuilder id,uint size,uint flags);

  /// <summary>
  /// Scales design units and rounds half to even, so 120 at 1.25 gives 150 and 10 at 1.25 gives
  /// 12.5, which rounds to 12.
  /// </summary>
  int U(int value){return (int)Math.Round(value*layoutScale);}
  void Place(Control control,int x,int y,int width,int height){control.SetBounds(U(x),U(y),U(width),U(height));}

  [STAThread]
  static int Main(string[] args){
    Application.EnableVisualStyles();
    // Has to run before any window is created, or WinForms throws InvalidOperationException.
    Application.SetCompatibleTextRenderingDefault(false);
    // Sits outside the try, so a failure here is not caught by the message box below; a true
    // result ends the process with code 0.
    if(FenveVex.StartupUpdate.CheckAndRun("flash",args))return 0;
    try{
      PendingSourceCleanup.Run();
      BrowserBoot.Init();
      // The window is disposed after each pass, so a return to activation always builds a new one.
      while(LicenseSession.Activate()){
        using(var window=new AutoFlash()){
          Application.Run(window);
          if(!window.returnToActivation)break;
        }
      }
      return 0;
    }catch(Exception error){
      MessageBox.Show(error.Message,"香菇头烧录启动失败");
      return 1;
    }
  }
}
