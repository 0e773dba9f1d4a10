/*
 * Stand-ins for the Windows-side libraries that src/ calls: the checks of remote Windows servers
 * and the impersonation (ObtaTia.FileAccessLibrary), which answer from the server's or path's
 * entry in the data file of the stand-in service; the processor count (NativeLibrary), read from
 * this machine; and the Active Directory services (ObtaTia.FileAuditAPI.ADServices), which find no
 * domain here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ObtaTia.FileAuditAPI;

namespace ObtaTia.FileAccessLibrary
{
  public enum NtfsAuditCheckLevel
  {
    InvalidEntriesIncluded,
  }

  public static class PathManager
  {
    /// <summary>
    /// The privilege is a right of a Windows token; there is none to take here.
    /// </summary>
    public static void SetSecurityNamePrivilege()
    {
    }

    public static bool CheckObjectAudit(string netAddress)
    {
      return (bool?)DataFile.Find("Server", "NetAddress", netAddress).Attribute("ObjectAccessAudit") ?? false;
    }

    /// <summary>
    /// Fills the figures of the server's SecurityLog entry; those it lacks keep their values.
    /// </summary>
    public static void GetSecurityLogInformation(string netAddress, ref int eventCount, ref DateTime oldestEvent, ref DateTime youngestEvent, ref bool isFull, ref bool probableLocked)
    {
      XElement log = DataFile.Find("Server", "NetAddress", netAddress).Element("SecurityLog");
      if (log == null)
        return;
      eventCount = (int?)log.Attribute("Events") ?? eventCount;
      if (log.Attribute("Oldest") != null)
        oldestEvent = DataFile.Time(log.Attribute("Oldest"));
      if (log.Attribute("Newest") != null)
        youngestEvent = DataFile.Time(log.Attribute("Newest"));
      isFull = (bool?)log.Attribute("Full") ?? isFull;
      probableLocked = (bool?)log.Attribute("Locked") ?? probableLocked;
    }

    public static void CheckNtfsAuditEx(string serverAddress, string adminPath, NtfsAuditCheckLevel level, out bool audited)
    {
      audited = (bool?)DataFile.Find("Path", "AdminPath", adminPath).Attribute("NtfsAudit") ?? false;
    }
  }

  public static class Connection
  {
    static readonly Dictionary<string, string> _Accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the stored account of each configured server.
    /// </summary>
    public static void LoadPasswords()
    {
      lock (_Accounts)
      {
        _Accounts.Clear();
        foreach (XElement server in DataFile.Load().Descendants("Server"))
        {
          if (server.Attribute("Account") != null)
            _Accounts[(string)server.Attribute("NetAddress")] = (string)server.Attribute("Account");
        }
      }
    }

    internal static string AccountOf(string netAddress)
    {
      lock (_Accounts)
      {
        if (!_Accounts.TryGetValue(netAddress, out string account))
          throw new UnauthorizedAccessException(String.Format("No account is stored for {0}.", netAddress));
        return account;
      }
    }
  }

  /// <summary>
  /// Logs on as the stored account of a server for the scope; here no Windows logon exists, so it
  /// only needs one to be stored.
  /// </summary>
  public class ImpersonateEngine : IDisposable
  {
    public string Account { get; }

    public ImpersonateEngine(string netAddress)
    {
      Account = Connection.AccountOf(netAddress);
    }

    public void Dispose()
    {
    }
  }
}

namespace NativeLibrary
{
  public class CpuInfo
  {
    public int PhysicalCpus { get; private set; }
    public int PhysicalCores { get; private set; }
    public int LogicalCores { get; private set; }

    /// <summary>
    /// Counts the processors of /proc/cpuinfo, their distinct physical ids and their distinct
    /// cores; where the machine gives no ids, one processor with a core per logical core.
    /// </summary>
    public static CpuInfo Get()
    {
      int logical = 0;
      string physicalId = "0";
      HashSet<string> cpus = new HashSet<string>();
      HashSet<string> cores = new HashSet<string>();
      foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
      {
        string[] parts = line.Split(new[] { ':' }, 2);
        string value = parts.Length == 2 ? parts[1].Trim() : null;
        switch (parts[0].Trim())
        {
          case "processor":
            logical++;
            break;
          case "physical id":
            physicalId = value;
            cpus.Add(value);
            break;
          case "core id":
            cores.Add(physicalId + ":" + value);
            break;
        }
      }
      return new CpuInfo { LogicalCores = logical, PhysicalCpus = Math.Max(1, cpus.Count), PhysicalCores = cores.Count == 0 ? logical : cores.Count };
    }
  }
}

namespace ObtaTia.FileAuditAPI.ADServices
{
  public class ADStartQueryEventArgs : EventArgs
  {
    public string DomainName { get; set; }
    public string PrimaryDomainController { get; set; }
    public int ItemsCount { get; set; }
  }

  public class ADEndQueryEventArgs : EventArgs
  {
    public Exception Error { get; set; }
    public long RequestDuration { get; set; }
    public int GroupsCount { get; set; }
  }

  /// <summary>
  /// A plain stand-in: no domain controller can be reached from here, so the query ends at once
  /// with that error.
  /// </summary>
  public class ADServicesManager
  {
    readonly string _Domain;

    public event EventHandler OnStartQuery;
    public event EventHandler OnEndQuery;

    public ADServicesManager(int latency, string domain, string user, string password)
    {
      _Domain = domain;
    }

    public bool Start()
    {
      ThreadPool.QueueUserWorkItem(state => OnEndQuery?.Invoke(this, new ADEndQueryEventArgs { Error = new NotSupportedException(String.Format("No domain controller of '{0}' can be reached.", _Domain)) }));
      return true;
    }

    public void Stop()
    {
    }
  }
}
