/*
 * Filesystem and process helpers: directory and file listings returned as List<object>, a
 * comparison of two files' last write times, and a runner for an external program that can capture
 * its output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace Caltafen.Functions
{
  public class OS
  {
    public static object DirectoryList(String path)
    {
      return new List<object>(Directory.EnumerateDirectories(path));
    }

    public static object FilesList(String path, String filter)
    {
      return new List<object>(Directory.EnumerateFiles(path, filter));
    }

    /// <summary>
    /// Existence is checked before times, file1 first, so -1 wins when both files are missing.
    /// Otherwise 1 or 2 names the file with the later UTC write time, and 0 means the times are
    /// equal.
    /// </summary>
    public static decimal WichIsNewer(String file1, String file2)
    {
      FileInfo f1 = new FileInfo(file1);
      FileInfo f2 = new FileInfo(file2);
      if (!f1.Exists) return -1; // Ni idea que pasa con el 1
      if (!f2.Exists) return -2; // Ni idea que pasa con el 2
      if (f1.LastWriteTimeUtc > f2.LastWriteTimeUtc) return 1; // El 1 es mas nuevo
      if (f2.LastWriteTimeUtc > f1.LastWriteTimeUtc) return 2; // El 2 es mas nuevo
      return 0; // Tienen la misma fecha
    }

    public static String shell_exec(String exe, String args, bool wait, int mls, bool riseError)
    {
      using System.Diagnostics.Process pProcess = new System.Diagnostics.Process();

      pProcess.StartInfo.FileName = exe;
      pProcess.StartInfo.Arguments = args;

      // Output is captured only when waiting; without wait the process is started and an empty
      // string is returned at once. UseShellExecute must be false for the redirection to work.
      if (wait)
      {
        pProcess.StartInfo.UseShellExecute = false;
        pProcess.StartInfo.RedirectStandardOutput = true;

      }
      if (riseError & wait) pProcess.StartInfo.RedirectStandardError = true;
      pProcess.Start();
      // Both streams are read while the process runs, so a full pipe never blocks it.
      System.Threading.Tasks.Task<string> outRead = wait ? pProcess.StandardOutput.ReadToEndAsync() : null;
      System.Threading.Tasks.Task<string> errRead = (riseError & wait) ? pProcess.StandardError.ReadToEndAsync() : null;
      if (wait)
      {
        if (mls > 0) 
          pProcess.WaitForExit(mls); 
        else
          pProcess.WaitForExit();
      }

      string output = "";
      string eOutput = "";
      if (wait)
        output = outRead.Result;
      if (riseError & wait)
      {
        eOutput = errRead.Result;
        // Any non-blank standard error text becomes an exception, even when the process also wrote
        // normal output.
        if (!String.IsNullOrWhiteSpace(eOutput) & riseError) throw new Exception(eOutput);
      }
      return output;
    }


    }
}
