using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FileAuditCmd.Tests
{
  public class StartupTests
  {
    /// <summary>
    /// Starts the program as a user does, under Mono, with the data file setting pointing at path,
    /// and answers its key prompt.
    /// </summary>
    static string Run(string dataFile, string mode)
    {
      ProcessStartInfo start = new ProcessStartInfo("mono", String.Format("\"{0}\" x {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileAuditCmd.exe"), mode))
      {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
      };
      start.EnvironmentVariables["FILEAUDIT_DATAFILE"] = dataFile;
      using (Process process = Process.Start(start))
      {
        process.StandardInput.WriteLine("x");
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return output;
      }
    }

    [Fact]
    public void StartsOnTheDataFileAndReportsAMissingOne()
    {
      string dataFile = Path.GetTempFileName();
      File.WriteAllText(dataFile, "<FileAudit><Servers><Server NetBIOSName='SRV9' NetAddress='srv9' /></Servers></FileAudit>");

      string output = Run(dataFile, "/DISPLAYCONFIG");
      Assert.Contains("SRV9 (srv9)", output);
      Assert.DoesNotContain("An exception occured", output);

      File.Delete(dataFile);
      output = Run(dataFile, "/DISPLAYCONFIG");
      Assert.Contains("An exception occured: System.IO.FileNotFoundException", output);
    }
  }
}
