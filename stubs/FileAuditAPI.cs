/*
 * Stand-in for the client API of the local auditing service (ObtaTia.FileAuditAPI): the service
 * contract that src/ calls, its data types, the callback that receives pushed service events, and
 * the helper that connects to the in-process stand-in service (FileAuditClient).
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ObtaTia.FileAuditAPI.DocumentConfigurations;

namespace ObtaTia.FileAuditAPI.MonitorRules
{
  // Only the values that src/ passes; each keeps every event.
  public enum AccessStatus
  {
    SucceedOrFail,
  }

  public enum AccessTypeFilter
  {
    All,
  }
}

namespace ObtaTia.FileAuditAPI
{
  public enum LicenseStatus
  {
    Licensed,
    Unlicensed,
  }

  public enum ServiceEventLevel
  {
    Information,
    Warning,
    Error,
  }

  public class ServiceEvent
  {
    public DateTime EventTime { get; set; }
    public ServiceEventLevel Level { get; set; }
    public int Id { get; set; }
    public string Message { get; set; }
  }

  public interface IDisplayServiceEvents
  {
    void UpdateServiceEvents(ServiceEvent[] serviceEvents);
  }

  public class AccessEvent
  {
    public DateTime EventTime { get; set; }
    public string UserAccount { get; set; }
    public string FileName { get; set; }
    public string AccessType { get; set; }

    /// <summary>
    /// The cloud provider of the event, or null for an on-premise file.
    /// </summary>
    internal string Provider { get; set; }
  }

  public class AccessEventFilter
  {
    public List<AuditedPath> PathFilters { get; set; }
    public int FromDaysFromToday { get; set; }
    public MonitorRules.AccessStatus AccessStatus { get; set; }
    public MonitorRules.AccessTypeFilter AccessTypes { get; set; }

    /// <summary>
    /// An event matches from the start of the day FromDaysFromToday days ago, and when any path
    /// filter covers it; no path filter covers every event.
    /// </summary>
    internal bool Matches(AccessEvent accessEvent)
    {
      if (accessEvent.EventTime < DateTime.Today.AddDays(-FromDaysFromToday))
        return false;
      return PathFilters == null || PathFilters.Count == 0 || PathFilters.Exists(p => p.Covers(accessEvent));
    }
  }

  public class DatabaseInformation
  {
    public long RecordCount { get; set; }
    public DateTime? FirstEvent { get; set; }
    public DateTime? LastEvent { get; set; }
    public string DatabaseSizeText { get; set; }
  }

  public interface IFileAudit
  {
    void KeepAlive();
    bool IsLicenseOk { get; }
    LicenseStatus LicenseStatus { get; }
    DateTime? MaintenanceExpiration { get; }
    OptionsConfig Options { get; }
    SyncDatabaseConnectionSettings SyncDatabaseConnectionSettings { get; }
    ConfiguredPath[] OnPremisePaths { get; }
    ConfiguredServer[] OnPremiseServers { get; }
    CloudProvider[] CloudProviders { get; }
    Tuple<string, string, bool?> GetCloudAccount();
    DatabaseInformation GetDatabaseInformation(bool includeSize);
    int GetEventCount(AccessEventFilter filter);
    AccessEvent[] GetAccessEvents(AccessEventFilter filter, out bool isTruncated);
    int GetValuesCount(AccessEventFilter filter, string column);
    SortedList<string, int> GetPartialStatistics(AccessEventFilter filter, string column, char separator, int maxEvents);
    void Scan(List<string> servers);
    ServiceEvent[] GetServiceEvents();
    void StartRealTimeServiceEvents(Guid clientId);
    void StopRealTimeServiceEvents(Guid clientId);
  }

  /// <summary>
  /// The client side of the duplex contract: the service pushes service events here, and they are
  /// passed to the registered receiver.
  /// </summary>
  public class FileAuditCallBack
  {
    IDisplayServiceEvents _Receiver;

    public Guid ClientId { get; } = Guid.NewGuid();

    public void RegisterServiceEventsNotification(IDisplayServiceEvents receiver)
    {
      _Receiver = receiver;
    }

    public void UnRegisterServiceEventNotification()
    {
      _Receiver = null;
    }

    public void ServiceEventsNotification(ServiceEvent[] serviceEvents)
    {
      _Receiver?.UpdateServiceEvents(serviceEvents);
    }
  }

  public static class FileAuditHelper
  {
    /// <summary>
    /// Connects to the in-process stand-in service, which has no WCF channel: the channel comes
    /// back null, and the client is made when the caller gives none.
    /// </summary>
    public static IFileAudit GetLocalFileAudit(FileAuditCallBack callBack, out IClientChannel channel, ref FileAuditClient client)
    {
      channel = null;
      if (client == null)
        client = new FileAuditClient(callBack);
      return client;
    }
  }
}
