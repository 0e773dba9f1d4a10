/*
 * Gathers a diagnostic report for the auditing service and writes it to the trace listeners, which
 * include a console listener. Run fixes the order: host hardware and OS, application version and
 * licence, database statistics, displayed settings, audited folders grouped by server, audited
 * servers and cloud providers. All service calls go through the shared _FileAudit connection.
 * Several sections replace it with the result of Program.Connect() when a WCF call faults, so
 * every later section and loop step uses the new connection. Each section traps its own
 * exceptions, so a failure is logged and the report moves on to the next section.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceModel;
using ObtaTia.Base;
using ObtaTia.DocumentLibrary;
using ObtaTia.FileAccessLibrary;
using ObtaTia.FileAuditAPI;
using ObtaTia.FileAuditAPI.ADServices;
using ObtaTia.FileAuditAPI.DocumentConfigurations;
using NativeLibrary;



namespace FileAuditCmd
{
  /// <summary>
  /// Owns one service connection for a whole diagnostic run; create it with a connected IFileAudit
  /// and call Run once.
  /// </summary>
  class Diagnostics
  {
    /// <summary>
    /// Shared by every section and replaced on reconnection by TestConnection and by the catch
    /// blocks, so never cache it in a local across service calls.
    /// </summary>
    IFileAudit _FileAudit;

    public Diagnostics(IFileAudit fileAudit)
    {
      _FileAudit = fileAudit;
    }
    public void Run()
    {
      // The listener is added before the first line is written, so the whole report reaches the
      // console.
      Trace.Listeners.Add(new ObtaTia.Base.ConsoleTraceListenerEx());

      Trace.WriteLine("FileAudit Diagnostics Tool - Copyright IS Decisions 2019" + Environment.NewLine);

      // Passwords are loaded before any section runs, ahead of the impersonation scopes used in
      // the folder and server sections.
      Connection.LoadPasswords();

      // GetSecurityLog requires the SeSecurityPrivilege on this server.
      PathManager.SetSecurityNamePrivilege();


      // Each Log method has its own try except LogOptions. An exception from LogOptions therefore
      // lands in the outer catch and skips the folder, server and cloud sections.
      try
      {
        LogSystemInformation();
        LogApplicationInformation();
        LogDatabaseInformation();
        LogOptions();
        LogConfiguredOnPremiseFoldersInformation();
        LogConfiguredOnPremiseServersInformation();
        LogConfiguredCloudProvidersInformation();
      }
      catch (Exception ex)
      {
        TraceLog.TraceError("{0}: {1}{2}{3}", ex.GetType().Name, ex.Message, Environment.NewLine, ex);
      }
    }

    /// <summary>
    /// For each configured server, logs its licence and audit flags and the health of its Security
    /// log. It then logs seven days of access counts and, when the licence allows, starts a scan of
    /// that server.
    /// </summary>
    void LogConfiguredOnPremiseServersInformation()
    {
      Trace.WriteLine(Environment.NewLine + Environment.NewLine + "------------------------------------------------------------------");
      Trace.WriteLine("*********************** Configured Servers ***********************");
      Trace.WriteLine("------------------------------------------------------------------");



      try
      {
        // A failure while enumerating OnPremiseServers falls to the outer catch; a failure for one
        // server falls to the inner catches, and the loop goes on to the next server.
        foreach (ConfiguredServer server in _FileAudit.OnPremiseServers)
        {
          try
          {
            string logMessage = string.Format("Server '{1}'{0}Licensed = {2}{0}Monitored = {3}{0}Audit Enabled = {4}{0}Audit Manually Configured = {5}{0}",
                                               Environment.NewLine, server.NetBIOSName, server.IsLicensed, server.IsScheduled, server.ObjectAuditEnabled, server.ManuallyConfigured);
            // The object-access audit check runs before impersonation starts, under the tool's own
            // identity.
            logMessage += string.Format("Checking object access audit... {0}{1}{1}", PathManager.CheckObjectAudit(server.NetAddress) ? "Audit is enabled." : "Audit is disabled.", Environment.NewLine);

            // Impersonation covers the event-log reads and the service queries for this server. It
            // ends before the scan, so the scan runs under the tool's own identity.
            using (new ImpersonateEngine(server.NetAddress))
            {
              // Get the security event log of remote system.
              long securityLogMaxSize = GetSecurityLogMaxSize(server);

              Int32 eventCount = 0;
              DateTime oldestEvent = DateTime.MinValue;
              DateTime youngestEvent = DateTime.MinValue;
              bool isFull = false;
              bool probableLocked = false;

              // The five values are filled by reference. Their defaults (0, DateTime.MinValue,
              // false) remain if the call does not set them.
              PathManager.GetSecurityLogInformation(server.NetAddress, ref eventCount, ref oldestEvent, ref youngestEvent, ref isFull, ref probableLocked);

              // The recycle time spans from the oldest retained event to now. Example: 86,400
              // events with the oldest one day old give an average rate of 1 evt/s. If oldestEvent
              // stays at DateTime.MinValue, the span covers about two thousand years and the rate
              // prints near zero.
              TimeSpan recycle = DateTime.Now - oldestEvent;

              logMessage += string.Format("Security Log{0}Oldest event: {1}{0}More recent event: {2}{0}Number of events: {3}{0}Is Full: {4}{0}Recycling Time: {5}{0}Average event rate: {6} evt/s{0}Max Size: {7}MB{0}",
                Environment.NewLine, oldestEvent, youngestEvent, eventCount, isFull, recycle, eventCount / recycle.TotalSeconds, securityLogMaxSize);

              TraceLog.TraceInformation(logMessage);
              // The warning is logged after the health block, so it appears directly beneath that
              // server's figures.
              if (probableLocked)
              {
                TraceLog.TraceWarning("The security log may be corrupted! Rebooting the server generally solves the issue.");
              }

              // Check if the connection to localhost is still active. IObjectMonitor call in GetSecurityLog family of functions seem to be recycling the default WCF connection.
              // This is a temporary fix.
              TestConnection();

              Int32 accessCount;
              bool isTruncated;

              // The filter is scoped to the UNC root of the server, for example \\fs01, so it
              // matches every audited path on that server over the last seven days, both succeeded
              // and failed, of every access type. It is reused for the counts below.
              AccessEventFilter filter = new AccessEventFilter
              {
                PathFilters = new List<AuditedPath> { new AuditedPath(@"\\" + server.NetAddress) },
                FromDaysFromToday = 7,
                AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
                AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
              };

              try
              {
                // Counts are returned in a SortedList, so drives are logged in key order. The call
                // is wrapped on its own so that a failure here does not prevent the event counts
                // below.
                SortedList<string, Int32> countsByDriveLetter = _FileAudit.GetPartialStatistics(filter, "FileName", '\\', 10000);
                // logMessage is reset here because its security-log text was already traced. If
                // the statistics call throws before this line, that text stays in logMessage and
                // is traced again ahead of the counts.
                logMessage =  "Accesses per drive" + Environment.NewLine;
                foreach (KeyValuePair<string, Int32> item in countsByDriveLetter)
                {
                  logMessage += string.Format("Drive {0} {1} accesses{2}", item.Key, item.Value, Environment.NewLine);
                }
              }
              catch (Exception ex)
              {
                TraceLog.TraceError("Unable to get audited drive list: {0}", ex);
              }


              // GetEventCount reports the full count for the filter. GetAccessEvents reports how
              // many events were actually returned and whether a limit cut them short, so the two
              // lines can differ.
              accessCount = _FileAudit.GetEventCount(filter);
              logMessage += String.Format("Event count since {1} days: {0}{2}", accessCount, filter.FromDaysFromToday, Environment.NewLine);

              // isTruncated is true when the limit was reached. The message then reads "(limit
              // reached)", and otherwise "(limit not reached)".
              AccessEvent[] accesses = _FileAudit.GetAccessEvents(filter, out isTruncated);
              logMessage += String.Format("Retrieved events since {1} days: {0} (limit {2}reached)", accesses.Length, filter.FromDaysFromToday, isTruncated ? string.Empty : "not ");
              TraceLog.TraceInformation(logMessage);
            }

            // A scan is only started when the service reports the licence as valid.
            if (_FileAudit.IsLicenseOk)
            {
              TraceLog.TraceInformation("Scanning {0}", server.NetAddress);
              _FileAudit.Scan(new List<string>() { server.NetAddress });
              TraceLog.TraceInformation("Scan done for {0}", server.NetAddress);

              Trace.WriteLine("------------------------------" + Environment.NewLine);
            }
          }
          catch (CommunicationObjectFaultedException ex)
          {
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            // After any of these three WCF-related exceptions the connection is rebuilt before
            // logging, so the next server is queried on a fresh channel.
            TraceLog.TraceError("CommunicationObjectFaultedException when analyzing {0}: {1}{2}{3}", server.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (TimeoutException ex)
          {
            // Most TimeoutException should have been translated by a ServiceModelTimeoutException by the interface.
            // In case I would have missed a method, here is the generic catch.
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            TraceLog.TraceError("TimeoutException when analyzing {0}: {1}{2}{3}", server.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (InvalidMessageContractException ex)
          {
            // Have seen in a situation where server reboot without clearing the connections while we are refreshing local IObjectMonitor.
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            TraceLog.TraceError("InvalidMessageContractException when analyzing {0}: {1}{2}{3}", server.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (Exception ex)
          {
            // Any other exception is only logged and the connection is kept.
            TraceLog.TraceError("{0} when analyzing {1}: {2}{3}{4}", ex.GetType().Name, server.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
        }
      }
      catch (Exception ex)
      {
        // Reached only if enumerating the server list itself fails.
        TraceLog.TraceError("{0}: {1}{2}{3}", ex.GetType().Name, ex.Message, Environment.NewLine, ex);
      }

    }
    /// <summary>
    /// Logs the cloud account state, then the seven-day event counts for each provider. The report
    /// is built into one string and traced once after the loop, so per-provider errors appear in
    /// the log before the report.
    /// </summary>
    void LogConfiguredCloudProvidersInformation()
    {
      Trace.WriteLine(Environment.NewLine + Environment.NewLine + "------------------------------------------------------------------");
      Trace.WriteLine("*********************** Cloud Providers ***********************");
      Trace.WriteLine("------------------------------------------------------------------");

      try
      {
        // Item1 holds the connection identifier, Item2 the installation ID and Item3 the connected
        // flag (a nullable bool). A null result still lets the provider loop run, under a "No
        // Cloud account existing." heading.
        Tuple<string, string, bool?> cloudAccount = _FileAudit.GetCloudAccount();
        string result = cloudAccount != null ? string.Format("{3}Connection identifier: {0}{3}Is Connected: {1}{3}Installation ID: {2}{3}{3}", cloudAccount.Item1, cloudAccount.Item3, cloudAccount.Item2, Environment.NewLine) : string.Format("{0}No Cloud account existing.", Environment.NewLine);


        foreach (CloudProvider provider in _FileAudit.CloudProviders)
        {
          try
          {
            // Only an explicit true counts as subscribed. Both a false and a null flag print
            // "Undetermined (disconnected)".
            bool subscribed = cloudAccount != null && cloudAccount.Item3 == true;
            result += string.Format("Provider: {1}{0}Subscribed = {2}{0}", 
              Environment.NewLine,
              provider.NetBIOSName,
              subscribed ? "True" : "Undetermined (disconnected)");


            // A path filter of the provider name with "*" is used to cover every item of that
            // provider.
            AccessEventFilter filter = new AccessEventFilter
            {
              PathFilters = new List<AuditedPath> { new AuditedPath(provider.NetBIOSName, "*", null) },
              FromDaysFromToday = 7,
              AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
              AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
            };

            Int32 accessCount = _FileAudit.GetEventCount(filter);
            result += String.Format("Event count since {1} days: {0}{2}", accessCount, filter.FromDaysFromToday, Environment.NewLine);

            bool isTruncated;
            AccessEvent[] accesses = _FileAudit.GetAccessEvents(filter, out isTruncated);
            // Unlike the server and folder sections, this block ends with a blank line so that
            // provider entries are separated inside the single combined message.
            result += String.Format("Retrieved events since {1} days: {0} (limit {2}reached){3}{3}", accesses.Length, filter.FromDaysFromToday, isTruncated ? string.Empty : "not ", Environment.NewLine);
          }
          catch (CommunicationObjectFaultedException ex)
          {
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            TraceLog.TraceError("CommunicationObjectFaultedException when analyzing {0}: {1}{2}{3}", provider.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (TimeoutException ex)
          {
            // Most TimeoutException should have been translated by a ServiceModelTimeoutException by the interface.
            // In case I would have missed a method, here is the generic catch.
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            TraceLog.TraceError("TimeoutException when analyzing {0}: {1}{2}{3}", provider.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (InvalidMessageContractException ex)
          {
            // Have seen in a situation where server reboot without clearing the connections while we are refreshing local IObjectMonitor.
            // Sometimes we recover the connection from the service.
            _FileAudit = Program.Connect();

            TraceLog.TraceError("InvalidMessageContractException when analyzing {0}: {1}{2}{3}", provider.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
          catch (Exception ex)
          {
            TraceLog.TraceError("{0} when analyzing {1}: {2}{3}{4}", ex.GetType().Name, provider.NetBIOSName, ex.Message, Environment.NewLine, ex);
          }
        }
        // Traced even if every provider failed, so at least the account header is logged.
        TraceLog.TraceInformation(result);
      }
      catch (Exception ex)
      {
        TraceLog.TraceError("{0}: {1}{2}{3}", ex.GetType().Name, ex.Message, Environment.NewLine, ex);
      }
    }

    /// <summary>
    /// Returns the maximum size of the remote Security log in whole megabytes, or -1 if the log is
    /// not found or cannot be read. Example: 20,480 KB gives 20. Integer division drops a
    /// remainder, so 1,023 KB gives 0.
    /// </summary>
    Int64 GetSecurityLogMaxSize(ConfiguredServer configuredServer)
    {
      try
      {
        // Create instance of EventLog for a remote machine.
        EventLog securityEventLog = EventLog.GetEventLogs(configuredServer.NetAddress).Where(evtLog => evtLog.LogDisplayName == "Security").SingleOrDefault();
        if (securityEventLog != null)
        {
          // MaximumKilobytes is a long, so the division is integer division.
          return securityEventLog.MaximumKilobytes / 1024;
        }
      }
      catch (Exception ex)
      {
        TraceLog.TraceError("{0} when retrieving {1} Security EventLog max size: {2}{3}{4}", ex.GetType().Name, configuredServer.NetBIOSName, ex.Message, Environment.NewLine, ex);
      }
      // A value of -1 is printed as "Max Size: -1MB" by the caller.
      return -1;
    }

    /// <summary>
    /// Groups the configured paths by server name. For each path it logs its type, UNC, admin path,
    /// NTFS audit state and seven-day event counts, and then runs an NTFS audit check on the admin
    /// path.
    /// </summary>
    void LogConfiguredOnPremiseFoldersInformation()
    {
      // Because a SortedList is used, servers are logged in name order. Paths on the same server
      // keep the order in which OnPremisePaths returned them.
      SortedList<string, List<ConfiguredPath>> configuredPaths = new SortedList<string, List<ConfiguredPath>>();
      try
      {
        foreach (ConfiguredPath configuredPath in _FileAudit.OnPremisePaths)
        {
          List<ConfiguredPath> thisSourceConfigured;
          if (!configuredPaths.TryGetValue(configuredPath.ServerName, out thisSourceConfigured))
          {
            thisSourceConfigured = new List<ConfiguredPath>();
            configuredPaths[configuredPath.ServerName] = thisSourceConfigured;
          }
          thisSourceConfigured.Add(configuredPath);
        }
      }
      catch (Exception ex)
      {
        // Reached if listing or grouping the configured paths fails. The paths grouped until then
        // are shown, and the server and cloud sections still run.
        TraceLog.TraceError("{0}: {1}{2}{3}", ex.GetType().Name, ex.Message, Environment.NewLine, ex);
      }

      Trace.WriteLine(Environment.NewLine + Environment.NewLine + "------------------------------------------------------------------");
      Trace.WriteLine("************************ Configured Paths ************************");

      foreach (KeyValuePair<string, List<ConfiguredPath>> item in configuredPaths)
      {
        Trace.WriteLine("------------------------------------------------------------------");
        TraceLog.TraceInformation("Configured paths for {0}", item.Key);
        Trace.WriteLine("-----------------------------------------------------------------");

        // This try is per server. An exception stops the remaining paths of that server only, and
        // the next server group still runs.
        try
        {
          // Sometimes method calls to IFileAudit are failing because the service loose the reference
          // to the monitor. As soon as the connection is reconnected, all is fine.
          // This is workarounded by building a list before the loop so we don't need to access _FileAudit.
          foreach (ConfiguredPath configured in item.Value)
          {
            // Each path is handled under the identity used for its own server address.
            using (new ImpersonateEngine(configured.ServerAddress))
            {
              string configuredPathInfo = string.Format("{1} '{2}'{0}UNC Path: {3}{0}Admin Path: {4}{0}Audit is {5}{0}",
                Environment.NewLine, configured.PathType, configured.LocalPath, configured.EffectivePath, configured.AdminPath, configured.NtfsAudit);

              // The configured path itself serves as the only path filter, so the counts cover
              // just that folder.
              AccessEventFilter filter = new AccessEventFilter
              {
                PathFilters = new List<AuditedPath> { configured },
                FromDaysFromToday = 7,
                AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
                AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
              };

              Int32 accessCount = _FileAudit.GetEventCount(filter);
              configuredPathInfo += String.Format("Events count since {2} days: {1}{0}", Environment.NewLine, accessCount, filter.FromDaysFromToday);

              bool isTruncated;
              AccessEvent[] accesses = _FileAudit.GetAccessEvents(filter, out isTruncated);
              configuredPathInfo += String.Format("Retrieved events since {2} days: {1} (limit {3}reached){0}", Environment.NewLine, accesses.Length, filter.FromDaysFromToday, isTruncated ? string.Empty : "not ");

              TraceLog.TraceInformation(configuredPathInfo);

              try
              {
                bool ntfsAudited;
                // The out value is discarded. Only an exception from the check is reported, and
                // that exception is caught so that it does not end the loop over paths.
                PathManager.CheckNtfsAuditEx(configured.ServerAddress, configured.AdminPath, NtfsAuditCheckLevel.InvalidEntriesIncluded, out ntfsAudited);

              }
              catch (Exception ex)
              {
                TraceLog.TraceError("Unable to check NTFS audit of {1}{0} ({2} exception: {3})", Environment.NewLine, configured.AdminPath, ex.GetType().ToString(), ex);
              }
            }
            // The connection is checked after leaving impersonation and before the next path. A
            // faulted channel is therefore replaced before the next service call.
            TestConnection();
            Trace.WriteLine("---------------------------------");
          }
        }
        catch (CommunicationObjectFaultedException ex)
        {
          // Sometimes we recover the connection from the service.
          _FileAudit = Program.Connect();

          TraceLog.TraceError("CommunicationObjectFaultedException when analyzing {0}: {1}{2}{3}", item.Key, ex.Message, Environment.NewLine, ex);
        }
        catch (Exception ex)
        {
          TraceLog.TraceError("{0} when analyzing {1}: {2}{3}{4}", ex.GetType().Name, item.Key, ex.Message, Environment.NewLine, ex);
        }
      }
    }

    /// <summary>
    /// Logs record count, date range, size, provider and a masked connection string. It then logs
    /// the seven-day event count and rate and the number of distinct users over thirty days.
    /// </summary>
    void LogDatabaseInformation()
    {
      try
      {
        // Log useful information.
        DatabaseConnectionSettings databaseConnectionSettings = _FileAudit.SyncDatabaseConnectionSettings.DatabaseConnectionSettings;
        DatabaseInformation databaseInformation = _FileAudit.GetDatabaseInformation(true);

        string result = string.Format("Database information{0}Records: {1}{0}First event: {2}{0}Last event: {3}{0}Size: {4}{0}Provider: {5}{0}Connection string: {6}{0}",
          Environment.NewLine,
          databaseInformation.RecordCount, databaseInformation.FirstEvent, databaseInformation.LastEvent, databaseInformation.DatabaseSizeText, databaseConnectionSettings.DatabaseProvider, MaskConnectionStringPassword(databaseConnectionSettings.ConnectionString));


        // There are no path filters, so the count covers every audited event in the database.
        AccessEventFilter filter = new AccessEventFilter
        {
          FromDaysFromToday = 7,
          AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
          AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
        };
        Int32 accessCount = _FileAudit.GetEventCount(filter);

        // The rate is events divided by the seconds in the window. Seven days is 604,800 seconds,
        // so 604,800 events give 1 evt/s. The double cast keeps the rate from being truncated to
        // zero.
        result += string.Format("Events since {1} days in the database: {2}{0}Average event rate: {3} evt/s{0}", Environment.NewLine,
          filter.FromDaysFromToday, accessCount, accessCount / ((double)filter.FromDaysFromToday * 24 * 3600));



        // A new filter is built because the user count uses a thirty-day window instead of seven.
        filter = new AccessEventFilter
        {
          FromDaysFromToday = 30,
          AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
          AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
        };
        // Counts distinct values of the UserAccount column that match the filter.
        Int32 userCount = _FileAudit.GetValuesCount(filter, "UserAccount");

        result += string.Format("Diferent users since {1} days in the database: {2}{0}", Environment.NewLine,
          filter.FromDaysFromToday, userCount);

        TraceLog.TraceInformation(result);
      }
      catch (Exception ex)
      {
        TraceLog.TraceError(string.Format("Exception while retrieving database information: {0}{1}{2}", ex.Message, Environment.NewLine, ex));
      }
    }

    /// <summary>
    /// Replaces the value of any Password or Pwd key with asterisks. If the string cannot be
    /// parsed, "(hidden)" is returned in place of the connection string, so the raw text is never
    /// logged.
    /// </summary>
    string MaskConnectionStringPassword(string connectionString)
    {
      try
      {
        // DbConnectionStringBuilder keys are case-insensitive, so "PWD" and "password" are matched
        // as well.
        DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (string key in new[] { "Password", "Pwd" })
        {
          if (builder.ContainsKey(key))
          {
            builder[key] = "*****";
          }
        }
        return builder.ConnectionString;
      }
      catch (ArgumentException)
      {
        // The parser throws ArgumentException on a malformed string, and this branch handles that
        // case.
        return "(hidden)";
      }
    }

    /// <summary>
    /// Sends KeepAlive and reconnects if the channel has faulted. Any other exception goes to the
    /// caller's catch block.
    /// </summary>
    void TestConnection()
    {
      try
      {
        _FileAudit.KeepAlive();
      }
      catch (CommunicationObjectFaultedException ex)
      {
        // The warning is logged after the reconnect, so it marks that the later calls are running
        // on the new connection.
        _FileAudit = Program.Connect();    
        TraceLog.TraceWarning("Reconnection needed : {0}", ex.Message);
      }
    }

    /// <summary>
    /// Each helper catches its own errors and returns the error text in place of its section.
    /// Because of this, one failing probe still lets the others appear in the combined block.
    /// </summary>
    void LogSystemInformation()
    {
      try
      {
        string basicInformation = GetBasicInformation();
        string cpuInformation = GetCpuInformation();
        string memoryInformation = GetMemoryInformation();
        string diskInformation = GetDiskInformation();
        
        TraceLog.TraceInformation(string.Format("System Information{0}{1}{0}{2}{0}{3}{0}{4}{0}",
          Environment.NewLine, basicInformation, cpuInformation, memoryInformation, diskInformation));
      }
      catch (Exception ex)
      {
        TraceLog.TraceError(string.Format("Exception while retrieving system information: {0}{1}{2}", ex.Message, Environment.NewLine, ex));
      }
    }

    /// <summary>
    /// Returns machine name, OS version and time-zone name with its current UTC offset.
    /// </summary>
    string GetBasicInformation()
    {
      try
      {
        TimeZone localZone = TimeZone.CurrentTimeZone;
        // A "+" is added only for positive offsets, because a negative TimeSpan already prints its
        // own "-". Example: UTC+1 prints "(+01:00:00)" and UTC prints "(00:00:00)".
        return string.Format("Local computer name: {1}{0}Version of Windows: {2}{0}Time zone: {3} ({4}{5}).{0}",
          Environment.NewLine, Environment.MachineName, Environment.OSVersion,
          localZone.StandardName, localZone.GetUtcOffset(DateTime.Now) > new TimeSpan() ? "+" : "", localZone.GetUtcOffset(DateTime.Now));
      }
      catch (Exception ex)
      {
        return string.Format("Exception while retrieving basic system information: {0}{1}{2}", ex.Message, Environment.NewLine, ex);
      }
    }

    /// <summary>
    /// Returns the physical CPU, physical core and logical core counts reported by CpuInfo.
    /// </summary>
    string GetCpuInformation()
    {
      try
      {
        CpuInfo cpuInfo = CpuInfo.Get();
        return String.Format("Physical Cpu(s): {0} - Physical Cores: {1} - Logical Cores: {2}.{3}", cpuInfo.PhysicalCpus, cpuInfo.PhysicalCores, cpuInfo.LogicalCores, Environment.NewLine);
      }
      catch (Exception ex)
      {
        return string.Format("Exception while retrieving cpu information: {0}{1}{2}", ex.Message, Environment.NewLine, ex);
      }
    }
    /// <summary>
    /// Sums Win32_PhysicalMemory capacities and reports the module count, total size in GiB and the
    /// memory type code of the first module that reports one.
    /// </summary>
    string GetMemoryInformation()
    {
      try
      {
        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
        UInt64 capacity = 0;
        ushort type = 0; // UNKNOWN
        int moduleCount = 0;
        foreach (ManagementObject ram in searcher.Get())
        {
          moduleCount++;
          // Capacity is in bytes. Example: two 8 GiB modules give 17,179,869,184.
          capacity += (UInt64)ram["Capacity"];
          if (type == 0)
          {
            // Get the first RAM type. 
            // I assume that it is enough since RAM modules are generally all the same.
            // This information can be retrieved from the Memory Device defined in SMBios that is not available in WMI.
            type = (ushort)ram["MemoryType"];
          }
        }
        // Example: 17,179,869,184 bytes divided by 1024³ gives 16, printed as "16". The "00"
        // format rounds to a whole number of at least two digits, so 4 GiB prints as "04".
        double gigabytes = capacity / Math.Pow(1024, 3);
        return String.Format("Memory Modules: {0} - Physical Memory: {1} GB - Type: {2}.{3}", moduleCount, gigabytes.ToString("00"), type, Environment.NewLine);
      }
      catch (Exception ex)
      {
        return string.Format("Exception while retrieving memory information: {0}{1}{2}", ex.Message, Environment.NewLine, ex);
      }
    }
    /// <summary>
    /// Lists each fixed logical disk with its size, file system and an SSD guess based on the model
    /// and spindle speed of its physical disk.
    /// </summary>
    string GetDiskInformation()
    {
      try
      {
        // Get Fixed drives.
        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DriveType = " + (int)DriveType.Fixed); 
        string fixedDrivesInformation = string.Empty;
        int drivesCount = 0;
        foreach (ManagementObject drive in searcher.Get())
        {
          drivesCount++;
          // DeviceId has the form "C:", and the letter is used for the partition lookup.
          char driveLetter = (drive["DeviceId"] as string)[0]; // from C:
          // GetSSDInformation returns null when its lookups fail. The drive is then listed as not
          // SSD, with an empty model and speed.
          Tuple<string, uint> modelAndSpeed  = GetSSDInformation(driveLetter);
          bool isSsd = modelAndSpeed != null && IsSSD(modelAndSpeed.Item1, modelAndSpeed.Item2);
          // Size is in bytes and is divided by 1024³ as whole numbers. A 500,107,862,016-byte
          // drive gives 465.
          int gigabytes = (int)((ulong)drive["Size"] / (ulong)Math.Pow(1024, 3));

          fixedDrivesInformation += String.Format("Drive {0} - Size: {1} GB - FileSystem: {2} - SSD: {3} (Model:{4} - Speed: {5}){6}",
            drive["DeviceId"] as string, gigabytes.ToString(), drive["FileSystem"] as string, isSsd, modelAndSpeed?.Item1, modelAndSpeed?.Item2, Environment.NewLine);
        }

        // The count comes first, then one line per drive.
        return string.Format("{1} local disks found:{0}{2}{0}",
          Environment.NewLine, drivesCount, fixedDrivesInformation);
      }
      catch (Exception ex)
      {
        return string.Format("Exception while retrieving memory information: {0}{1}{2}", ex.Message, Environment.NewLine, ex);
      }
    }


    /// <summary>
    /// Maps a drive letter to a partition, then the partition's disk number to a physical disk,
    /// using the local Storage WMI namespace. Returns the upper-cased model and spindle speed, or
    /// null if either step finds nothing or throws.
    /// </summary>
    Tuple<string, UInt32> GetSSDInformation(char driveLetter)
    {
      try
      {
        string scope = @"\\localhost\ROOT\Microsoft\Windows\Storage";
        string query = string.Format("SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='{0}'", driveLetter);

        using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(scope, query))
        {
          // Single throws if the letter matches no partition or more than one. The catch below
          // logs that and the method returns null.
          ManagementBaseObject partition = partitionSearcher.Get().Cast<ManagementBaseObject>().Single();
          var diskNumber = partition["DiskNumber"];
          query = string.Format("SELECT Model, SpindleSpeed FROM MSFT_PhysicalDisk WHERE DeviceId = '{0}'", diskNumber);

          using (ManagementObjectSearcher physicalDiskSearcher = new ManagementObjectSearcher(scope, query))
          {
            // With SingleOrDefault, a missing physical disk falls through to the null return
            // instead of throwing.
            ManagementBaseObject physicalDisk = physicalDiskSearcher.Get().Cast<ManagementBaseObject>().SingleOrDefault();
            if (physicalDisk != null)
            {
              // The model is upper-cased here so that the substring tests in IsSSD match
              // regardless of case.
              return new Tuple<string, UInt32>((physicalDisk["Model"] as string).ToUpper(), (UInt32)physicalDisk["SpindleSpeed"]);
            }
          }
        }
      }
      catch (Exception e)
      {
        TraceLog.TraceError(string.Format("Exception while retrieving SSD Disk information: {0}{1}{2}", e.Message, Environment.NewLine, e));
      }
      return null;
    }

    /// <summary>
    /// Decides in this order: a model containing "SSD" is solid state, a virtual disk model is not,
    /// and otherwise a spindle speed of 0 is read as solid state.
    /// </summary>
    private bool IsSSD(string model, UInt32 speed)
    {
      if (model.Contains("SSD"))
      {
        return true;
      }
      else if (model.Contains("VIRTUAL HD")) // Microsoft VirtualDisk
      {
        // No way to know if underlying (virtual) disk is SSD.
        return false;
      }
      // A spinning disk reports a non-zero speed such as 7200, so 0 is read as having no spindle.
      return speed == 0;
    }

    /// <summary>
    /// Logs the file version of the console executable and the licence maintenance expiration and
    /// status.
    /// </summary>
    void LogApplicationInformation()
    {
      try
      {
        // Use the current folder here.
        string uiLocation = System.IO.Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), "FileAuditMetro.exe");
        // The fallback path is tried only when the executable is missing from the tool's own
        // folder, and the warning records whether that fallback exists.
        if (!File.Exists(uiLocation))
        {
          string prefix = string.Format(@"{0} not found.{1}Executing from an alternative folder? Try to find the console at the default location: ", uiLocation, Environment.NewLine);
          // The fallback is the default install folder under Program Files (x86).
          uiLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\ObtaTia\FileAudit\FileAuditMetro.exe";
          TraceLog.TraceWarning(prefix + (File.Exists(uiLocation) ? "success" : "failure"));
        }
        // The version line is omitted when neither location holds the executable.
        if (File.Exists(uiLocation))
        {
          FileVersionInfo uiVersion = FileVersionInfo.GetVersionInfo(uiLocation);
          TraceLog.TraceInformation(string.Format("FileAudit version: {0}.", uiVersion?.FileVersion.ToString() ?? "?" ));
        }


        // The licence lines are logged even when no version was found.
        TraceLog.TraceInformation(string.Format("License Maintenance expiration:  {0}", _FileAudit.MaintenanceExpiration));
        TraceLog.TraceInformation(string.Format("License status:  {0}{1}", _FileAudit.LicenseStatus, Environment.NewLine));
      }
      catch (Exception ex)
      {
        TraceLog.TraceError(string.Format("{0} while retrieving application information.{1}{2}{1}{3}{1}", ex.GetType().Name, Environment.NewLine, ex.Message, ex));
      }
    }

    /// <summary>
    /// Uses reflection to log every public OptionsConfig property whose DisplaySetting attribute
    /// matches "Show", using the options object that this session already holds.
    /// </summary>
    void LogOptions()
    {
      Trace.WriteLine("");

      TraceLog.TraceInformation("Advanced Settings Values", Environment.NewLine);

      // this session cached version of options, may not be up to date anymore (if a user running the configuration dialog has changed an option value)
      OptionsConfig options = _FileAudit.Options;

      // Properties without the attribute, or whose attribute does not match, are skipped.
      foreach (PropertyInfo item in typeof(OptionsConfig).GetProperties())
      {
        DisplaySettingAttribute optionsAttribute = item.GetCustomAttributes(typeof(DisplaySettingAttribute), false).Cast<DisplaySettingAttribute>().SingleOrDefault();
        if (optionsAttribute != null && optionsAttribute.Match(new DisplaySettingAttribute("Show")))
        {
          TraceLog.TraceInformation("{0}: {1}", item.Name, options.GetPropertyValue(item.Name));
        }
      }
    }

    /// <summary>
    /// Starts the AD services with the configured domain, account and latency. If they started, it
    /// then blocks until OnEndADQuery clears _isADRunning. It stops the services afterwards.
    /// </summary>
    void LogActiveDirectoryServices()
    {
      Trace.WriteLine("");
      OptionsConfig options = _FileAudit.Options;

      // The configured latency is multiplied by 1000, so a setting of 5 is passed as 5000.
      ADServicesManager adServices = new ADServicesManager(options.ActiveDirectoryQueriesLatency * 1000, options.ActiveDirectoryDomain, options.ActiveDirectoryUser, options.ActiveDirectoryUserPassword);
      adServices.OnStartQuery += OnStartADQuery;
      adServices.OnEndQuery += OnEndADQuery;

      TraceLog.TraceInformation("Starting AD Services Diagnostics{0}", Environment.NewLine);
      // The flag is set before Start, so an end event raised at once still clears it. Start's
      // result is logged, and the wait below runs only when Start succeeded.
      _isADRunning = true;
      bool success = adServices.Start();
      TraceLog.TraceInformation(string.Format("AD Services Thread {0}.", success ? "started" : "failed to start."));
      // Sleep(0) yields the rest of the time slice on each pass while waiting for the end-of-query
      // event.
      while (success && _isADRunning)
      {
        System.Threading.Thread.Sleep(0);
      }
      adServices.Stop();
    }
    /// <summary>
    /// Set by LogActiveDirectoryServices before its wait loop and cleared by OnEndADQuery to
    /// release that loop.
    /// </summary>
    bool _isADRunning;

    /// <summary>
    /// Logs the domain, primary domain controller and item count carried by the start event.
    /// </summary>
    void OnStartADQuery(object sender, EventArgs e)
    {
      ADStartQueryEventArgs eventArgs = e as ADStartQueryEventArgs;
      TraceLog.TraceInformation(string.Format("Starting to query AD on domain {0} - Primary domain Controller is {1} ({2} AD groups found)...", eventArgs.DomainName, eventArgs.PrimaryDomainController, eventArgs.ItemsCount));
    }

    /// <summary>
    /// Logs the query duration and group count, or the error and the switch to WorkGroup mode. It
    /// then releases the wait in LogActiveDirectoryServices.
    /// </summary>
    void OnEndADQuery(object sender, EventArgs e)
    {
      ADEndQueryEventArgs eventArgs = e as ADEndQueryEventArgs;
      if (eventArgs != null)
      {
        if (eventArgs.Error == null)
        {
          TraceLog.TraceInformation(string.Format("AD query was {0} ms long - Found {1} user groups.", eventArgs.RequestDuration, eventArgs.GroupsCount));
        }
        else
        {
          TraceLog.TraceWarning(string.Format("Error while querying AD - {0} caught: {1}. Switch to WorkGroup mode.", eventArgs.Error.GetType().Name, eventArgs.Error.Message));
        }
      }
      // The flag is cleared even when the arguments are not of the expected type, so the wait
      // still ends.
      _isADRunning = false;
    }
  }
}
