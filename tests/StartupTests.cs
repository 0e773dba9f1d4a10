using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace FileAuditCmd.Tests
{
  public class StartupTests
  {
    /// <summary>
    /// Starts the program as a user does, under Mono in a terminal, with the data file setting
    /// pointing at path. Mono's Console.ReadKey waits for a key only on a terminal, so script
    /// gives it one and passes on what the test writes.
    /// </summary>
    static Process Start(string dataFile, string mode)
    {
      ProcessStartInfo start = new ProcessStartInfo("script", String.Format("-qfec \"mono '{0}' x {1}\" /dev/null", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileAuditCmd.exe"), mode))
      {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
      };
      start.EnvironmentVariables["FILEAUDIT_DATAFILE"] = dataFile;
      start.EnvironmentVariables["TERM"] = "xterm";
      return Process.Start(start);
    }

    /// <summary>
    /// Starts the program and answers its key prompt.
    /// </summary>
    static string Run(string dataFile, string mode)
    {
      using (Process process = Start(dataFile, mode))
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

    /// <summary>
    /// Reads the program's lines until one holds text, and returns that line.
    /// </summary>
    static string WaitFor(Process process, string text)
    {
      while (true)
      {
        Task<string> line = process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(30000), String.Format("No line with \"{0}\"", text));
        Assert.NotNull(line.Result);
        if (line.Result.Contains(text))
          return line.Result;
      }
    }

    [Fact]
    public void ServiceEventsShowsTheHeldEventsThenTheAddedOnesUntilAKey()
    {
      string dataFile = Path.GetTempFileName();
      string held = "<ServiceEvent Level='Warning' Id='7' Message='held' />";
      File.WriteAllText(dataFile, String.Format("<FileAudit><ServiceEvents>{0}</ServiceEvents></FileAudit>", held));
      using (Process process = Start(dataFile, "/SERVICEEVENTS"))
      {
        Assert.Matches(@"\u001b\[33m[^\u001b]* Warning 7 held", WaitFor(process, "held"));
        WaitFor(process, "Service event monitor started!");

        File.WriteAllText(dataFile, String.Format("<FileAudit><ServiceEvents>{0}<ServiceEvent Level='Error' Id='8' Message='added' /></ServiceEvents></FileAudit>", held));
        Assert.Matches(@"\u001b\[31m[^\u001b]* Error 8 added", WaitFor(process, "added"));

        process.StandardInput.WriteLine("x");
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
        Assert.DoesNotContain("An exception occured", process.StandardOutput.ReadToEnd());
      }
      File.Delete(dataFile);
    }
  }
}
