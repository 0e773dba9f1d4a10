/*
 * Tests that run the diagnostics report and the sample commands against a temporary XML data file
 * and check what they print to the console. Output writes the data file, points the program at it
 * through an environment variable, captures Console.Out around a connection from Program.Connect,
 * and afterwards restores the console and trace listeners and deletes the file. Report builds on
 * Output by passing the connection, optionally wrapped, to Diagnostics. FaultingChannel is a
 * RealProxy that makes one chosen interface method fail from then on, so tests can check that
 * later report sections still print after a channel fault.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using ObtaTia.FileAuditAPI;
using Xunit;

namespace FileAuditCmd.Tests
{
  public class ReportTests
  {
    /// <summary>
    /// Times are negative ISO 8601 durations. Traced: all seven events give "Records: 7"; dropping
    /// the ten-day one leaves 6 within 7 days; users within 30 days are u1 to u5, so 5. Path A has
    /// 2 recent events and path B has 1. Drive D$ has 4, from A, A, B and C. Box has 2.
    /// </summary>
    const string Configuration = @"
  <Options MaxRetrievedEvents='3' ActiveDirectoryUser='CORP\svc' ActiveDirectoryUserPassword='adsecret' />
  <CloudAccount Identifier='admin@corp' InstallationId='id1' Connected='true' />
  <Servers><Server NetBIOSName='S1' NetAddress='s1' Account='CORP\svc' ObjectAccessAudit='true'><SecurityLog Events='10' Oldest='-P1D' /></Server></Servers>
  <Paths>
    <Path Server='S1' ServerAddress='s1' Type='Share' LocalPath='D:\A' UncPath='\\s1\A' AdminPath='\\s1\D$\A' NtfsAudit='true' />
    <Path Server='S1' ServerAddress='s1' Type='Folder' LocalPath='D:\B' UncPath='\\s1\B' AdminPath='\\s1\D$\B' NtfsAudit='false' />
  </Paths>
  <CloudProviders><CloudProvider Name='Box' /></CloudProviders>
  <AccessEvents>
    <AccessEvent Time='-PT1H' UserAccount='u1' FileName='\\s1\D$\A\1.txt' AccessType='Write' />
    <AccessEvent Time='-P1D' UserAccount='u2' FileName='\\s1\D$\A\2.txt' />
    <AccessEvent Time='-P10D' UserAccount='u3' FileName='\\s1\D$\A\old.txt' />
    <AccessEvent Time='-P2D' UserAccount='u1' FileName='\\s1\D$\B\3.txt' />
    <AccessEvent Time='-P3D' UserAccount='u4' FileName='\\s1\D$\C\4.txt' />
    <AccessEvent Time='-P1D' UserAccount='u5' FileName='/5.txt' Provider='Box' />
    <AccessEvent Time='-P2D' UserAccount='u5' FileName='/6.txt' Provider='Box' />
  </AccessEvents>";

    /// <summary>
    /// Environment.NewLine matches the console's own line breaks, so an assertion can require
    /// several lines to be consecutive.
    /// </summary>
    static string Lines(params string[] lines)
    {
      return String.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Runs the report as Program joins it, on a data file with the given content, and returns
    /// what it wrote to the console. wrap may stand between the report and the connection.
    /// </summary>
    static string Report(string content, Func<IFileAudit, IFileAudit> wrap = null)
    {
      // A null wrap passes the connection from Program.Connect unchanged.
      return Output(content, fileAudit => new Diagnostics(wrap == null ? fileAudit : wrap(fileAudit)).Run());
    }

    /// <summary>
    /// Runs run on Program's connection to a data file with the given content, and returns what
    /// it wrote to the console.
    /// </summary>
    static string Output(string content, Action<IFileAudit> run)
    {
      string dataFile = Path.GetTempFileName();
      File.WriteAllText(dataFile, "<FileAudit>" + content + "</FileAudit>");
      // The data file path is set before Program.Connect, which reads it.
      Environment.SetEnvironmentVariable("FILEAUDIT_DATAFILE", dataFile);
      TextWriter console = Console.Out;
      // The current listener count is kept so that listeners added during the run can be trimmed
      // back in the finally block and don't pile up across tests.
      int listeners = Trace.Listeners.Count;
      StringWriter output = new StringWriter();
      Console.SetOut(output);
      try
      {
        run(Program.Connect());
      }
      finally
      {
        Console.SetOut(console);
        // Removing at the saved index repeatedly drops only the listeners added during the run.
        while (Trace.Listeners.Count > listeners)
          Trace.Listeners.RemoveAt(listeners);
        File.Delete(dataFile);
      }
      // If run throws, the exception propagates and no output is returned.
      return output.ToString();
    }

    [Fact]
    public void CountsFollowThePathServerAndProviderFiltersAndOnlyShownOptionsAreListed()
    {
      string output = Report(Configuration);

      Assert.Contains("Records: 7", output);
      Assert.Contains("Events since 7 days in the database: 6", output);
      Assert.Contains("Diferent users since 30 days in the database: 5", output);
      // Path A has 2 recent events, under MaxRetrievedEvents of 3, so the limit is not reached.
      Assert.Contains(Lines(@"Admin Path: \\s1\D$\A", "Audit is True", "Events count since 7 days: 2", "Retrieved events since 7 days: 2 (limit not reached)"), output);
      Assert.Contains(Lines(@"Admin Path: \\s1\D$\B", "Audit is False", "Events count since 7 days: 1"), output);
      // Drive D$ has 4 events, above the cap of 3, so 3 are retrieved and the limit is reached.
      Assert.Contains(Lines("Accesses per drive", "Drive D$ 4 accesses", "Event count since 7 days: 4", "Retrieved events since 7 days: 3 (limit reached)"), output);
      Assert.Contains(Lines("Provider: Box", "Subscribed = True", "Event count since 7 days: 2", "Retrieved events since 7 days: 2 (limit not reached)"), output);

      Assert.Contains(@"ActiveDirectoryUser: CORP\svc", output);
      Assert.DoesNotContain("adsecret", output);
    }

    /// <summary>
    /// Keys appear lowercased. In the third case the segment "Oops" has no '=', and the whole
    /// string is shown as hidden.
    /// </summary>
    [Theory]
    [InlineData("Data Source=db;Password=dbsecret", "data source=db;password=*****")]
    [InlineData("Data Source=db;Pwd=dbsecret", "data source=db;pwd=*****")]
    [InlineData("Data Source=db;Pwd=dbsecret;Oops", "(hidden)")]
    public void ConnectionStringPasswordIsMasked(string connectionString, string shown)
    {
      string output = Report(String.Format("<Database Provider='SqlServer' ConnectionString='{0}' />", connectionString));

      Assert.Contains("Connection string: " + shown + Environment.NewLine, output);
      Assert.DoesNotContain("dbsecret", output);
    }

    /// <summary>
    /// Stands for a channel that faults at its first call of the given method: from then on every
    /// call throws.
    /// </summary>
    class FaultingChannel : RealProxy
    {
      readonly IFileAudit _Target;
      readonly string _FaultsAt;
      /// <summary>
      /// Once set, this stays true for the life of the proxy.
      /// </summary>
      bool _Faulted;

      public FaultingChannel(IFileAudit target, string faultsAt) : base(typeof(IFileAudit))
      {
        _Target = target;
        _FaultsAt = faultsAt;
      }

      public override IMessage Invoke(IMessage message)
      {
        IMethodCallMessage call = (IMethodCallMessage)message;
        // The call that matches fails too, and so does every later call.
        _Faulted |= call.MethodName == _FaultsAt;
        if (_Faulted)
          return new ReturnMessage(new CommunicationObjectFaultedException("The channel is faulted."), call);
        // The same array is passed to the target and to the reply, so ref and out values written
        // by the target reach the caller.
        object[] args = call.Args;
        try
        {
          object result = call.MethodBase.Invoke(_Target, args);
          return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
        catch (TargetInvocationException ex)
        {
          // Unwrapping lets the caller see the target's own exception instead of
          // TargetInvocationException.
          return new ReturnMessage(ex.InnerException, call);
        }
      }
    }

    [Fact]
    public void FaultedChannelIsReplacedAndTheReportGoesOn()
    {
      // The fault starts at the first KeepAlive call, and the report is expected to print the
      // reconnection message and still finish the later path, drive and provider sections.
      string output = Report(Configuration, fileAudit => (IFileAudit)new FaultingChannel(fileAudit, "KeepAlive").GetTransparentProxy());

      Assert.Contains("Reconnection needed : The channel is faulted.", output);
      Assert.Contains(Lines(@"Admin Path: \\s1\D$\B", "Audit is False", "Events count since 7 days: 1"), output);
      Assert.Contains(Lines("Drive D$ 4 accesses", "Event count since 7 days: 4"), output);
      Assert.Contains(Lines("Provider: Box", "Subscribed = True", "Event count since 7 days: 2"), output);
      Assert.DoesNotContain("when analyzing", output);
    }

    [Fact]
    public void FailedPathListingLetsTheServerAndCloudSectionsRun()
    {
      // get_OnPremisePaths is the getter of the OnPremisePaths property, so the fault starts when
      // the paths are first listed.
      string output = Report(Configuration, fileAudit => (IFileAudit)new FaultingChannel(fileAudit, "get_OnPremisePaths").GetTransparentProxy());

      Assert.Contains("CommunicationObjectFaultedException: The channel is faulted.", output);
      Assert.Contains("Configured Servers ***", output);
      Assert.Contains("Cloud Providers ***", output);
    }

    [Fact]
    public void TestSamplesListsTheNewestEventsAndCountsPerUserAndFolder()
    {
      // Output is used directly because the sample methods take the connection themselves.
      string output = Output(Configuration, Samples.TestSamples);

      Assert.Contains("Access events since 7 days: 6 (limit reached)", output);
      Assert.Contains(@" u1 Write \\s1\D$\A\1.txt", output);
      // 3.txt, two days old, is not among the newest events listed.
      Assert.DoesNotContain("3.txt", output);
      // The users with events in the last 7 days are u1, u2, u4 and u5.
      Assert.Contains("Different users since 7 days: 4", output);
      Assert.Contains(Lines(@"Events since 7 days in \\s1\A: 2", @"Events since 7 days in \\s1\B: 1"), output);
    }

    [Fact]
    public void TestConfigurationListsShownOptionsPathsServersAndProviders()
    {
      string output = Output(Configuration, Samples.TestConfiguration);

      Assert.Contains(@"ActiveDirectoryUser: CORP\svc", output);
      Assert.DoesNotContain("adsecret", output);
      // Path B's NtfsAudit='false' is shown as "Audit: False".
      Assert.Contains(@"S1 Folder 'D:\B' UNC Path: \\s1\B Admin Path: \\s1\D$\B Audit: False", output);
      Assert.Contains("S1 (s1) Monitored = ", output);
      Assert.Contains(Lines("Cloud providers", "Box"), output);
    }
  }
}
