/*
 * Prints each log line to the console and, when Enabled is set, also appends it to a file named
 * from a per-user registry folder. Enabled and FilePath are static and shared by every caller, so
 * Initialize must run before anything is written to the file.
 */
using System;
using System.IO;

using Microsoft.Win32;

namespace XMPPHelper
{
  public class Log
  {
    public static int Line = 1;
    public static bool Enabled = false;
    public static string FilePath = null;
    private static object syncLock = new object();

    public static void log(string sLogLine, Exception e)
    {
      log(sLogLine + " (" + e.ToString() + ")");
    }

    public static void log(string sLogLine)
    {
      Console.Out.WriteLine(sLogLine);
      if (!Log.Enabled)
      {
        return;
      }
      lock (syncLock)
      {
        using (var writer = new StreamWriter(Log.FilePath, true))
        {
          // Example: with Line at 3, the text "X" is written as "<3> (current local time) X", and
          // Line then becomes 4.
          sLogLine = "<" + Convert.ToString(Line) + "> (" + DateTime.Now.ToString() + ") " + sLogLine;
          writer.WriteLine(sLogLine);
          writer.Close();
        }
        Line++;
      }
    }

    public static void Initialize()
    {
      string sPPCLog = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\BradaVex", "PPCLog", null);
      if (sPPCLog != null && sPPCLog.Length > 0)
      {
        Log.Enabled = true;
        Log.FilePath = Path.Combine(sPPCLog, "LanviRioLog.txt");
      }
      else
      {
        Log.Enabled = false;
        Log.FilePath = null;
      }
    }
  }
}
