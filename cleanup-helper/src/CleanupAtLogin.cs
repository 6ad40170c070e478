using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

class CleanupAtLogin
{
  private static void Main(string[] args)
  {
    try
    {
      if (args.Length == 3)
      {
        int processId = int.Parse(args[0]);
        long processStarted = long.Parse(args[1]);
        try
        {
          using (Process process = Process.GetProcessById(processId))
          {
            DateTime started = process.StartTime;
            if (started.ToUniversalTime().Ticks == processStarted)
              process.WaitForExit();
          }
        }
        catch (ArgumentException) { }
        for (int attempt = 0; attempt < 120 && File.Exists(args[2]); attempt++)
        {
          PendingSourceCleanup.RunRecord(args[2]);
          if (File.Exists(args[2]))
            Thread.Sleep(2000);
        }
        return;
      }
      for (int attempt = 0; attempt < 5; attempt++)
      {
        PendingSourceCleanup.Run();
        if (!Directory.Exists(PendingSourceCleanup.Folder) ||
            Directory.GetFiles(PendingSourceCleanup.Folder, "*.pending").Length == 0)
          return;
        if (attempt < 4)
          Thread.Sleep(30000);
      }
    }
    catch { }
  }
}
