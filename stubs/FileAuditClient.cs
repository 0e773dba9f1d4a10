/*
 * Stand-in for the local auditing service and its client proxy: it runs in process and answers
 * from the XML data file (see DataFile). Counts, lists and statistics are computed from the access
 * events of the file by the filter. Its licence answers always refuse, so no scan is ever started.
 * The service-event feed watches the file and pushes the events added after it started to the
 * callback of the client that asked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ObtaTia.FileAuditAPI.DocumentConfigurations;

namespace ObtaTia.FileAuditAPI
{
  public class FileAuditClient : IFileAudit, IDisposable
  {
    /// <summary>
    /// The service side: the callbacks of the connected clients and the running feeds, by client id.
    /// </summary>
    static readonly Dictionary<Guid, FileAuditCallBack> _CallBacks = new Dictionary<Guid, FileAuditCallBack>();
    static readonly Dictionary<Guid, Timer> _Feeds = new Dictionary<Guid, Timer>();

    readonly XElement _Data;
    readonly AccessEvent[] _AccessEvents;
    readonly Guid _ClientId;
    bool _Closed;

    public FileAuditClient(FileAuditCallBack callBack)
    {
      _Data = DataFile.Load();
      _AccessEvents = _Data.Descendants("AccessEvent").Select(e => new AccessEvent
      {
        EventTime = DataFile.Time(e.Attribute("Time")),
        UserAccount = (string)e.Attribute("UserAccount"),
        FileName = (string)e.Attribute("FileName"),
        AccessType = (string)e.Attribute("AccessType"),
        Provider = (string)e.Attribute("Provider"),
      }).ToArray();
      _ClientId = callBack.ClientId;
      lock (_CallBacks)
        _CallBacks[_ClientId] = callBack;
    }

    void CheckConnected()
    {
      if (_Closed)
        throw new CommunicationObjectFaultedException("The connection to the service is closed.");
    }

    XElement Data
    {
      get
      {
        CheckConnected();
        return _Data;
      }
    }

    public void Dispose()
    {
      StopRealTimeServiceEvents(_ClientId);
      lock (_CallBacks)
        _CallBacks.Remove(_ClientId);
      _Closed = true;
    }

    public void KeepAlive()
    {
      CheckConnected();
    }

    public bool IsLicenseOk { get { return false; } }
    public LicenseStatus LicenseStatus { get { return LicenseStatus.Unlicensed; } }
    public DateTime? MaintenanceExpiration { get { return null; } }

    public void Scan(List<string> servers)
    {
      throw new FaultException("Scanning needs a valid licence.");
    }

    public OptionsConfig Options { get { return OptionsConfig.FromXml(Data.Element("Options")); } }

    public SyncDatabaseConnectionSettings SyncDatabaseConnectionSettings
    {
      get
      {
        XElement database = Data.Element("Database");
        return new SyncDatabaseConnectionSettings
        {
          DatabaseConnectionSettings = new DatabaseConnectionSettings
          {
            DatabaseProvider = (string)database?.Attribute("Provider"),
            ConnectionString = (string)database?.Attribute("ConnectionString"),
          }
        };
      }
    }

    public ConfiguredPath[] OnPremisePaths { get { return Data.Descendants("Path").Select(e => new ConfiguredPath(e)).ToArray(); } }
    public ConfiguredServer[] OnPremiseServers { get { return Data.Descendants("Server").Select(e => new ConfiguredServer(e)).ToArray(); } }
    public CloudProvider[] CloudProviders { get { return Data.Descendants("CloudProvider").Select(e => new CloudProvider(e)).ToArray(); } }

    /// <summary>
    /// The connection identifier, the installation ID and the connected flag, or null when no
    /// cloud account exists.
    /// </summary>
    public Tuple<string, string, bool?> GetCloudAccount()
    {
      XElement account = Data.Element("CloudAccount");
      return account == null ? null : Tuple.Create((string)account.Attribute("Identifier"), (string)account.Attribute("InstallationId"), (bool?)account.Attribute("Connected"));
    }

    /// <summary>
    /// The size is that of the stored access events, in kilobytes.
    /// </summary>
    public DatabaseInformation GetDatabaseInformation(bool includeSize)
    {
      XElement events = Data.Element("AccessEvents");
      return new DatabaseInformation
      {
        RecordCount = _AccessEvents.Length,
        FirstEvent = _AccessEvents.Length == 0 ? (DateTime?)null : _AccessEvents.Min(e => e.EventTime),
        LastEvent = _AccessEvents.Length == 0 ? (DateTime?)null : _AccessEvents.Max(e => e.EventTime),
        DatabaseSizeText = includeSize ? String.Format("{0:0.0} KB", (events == null ? 0 : Encoding.UTF8.GetByteCount(events.ToString())) / 1024.0) : null,
      };
    }

    /// <summary>
    /// The events that the filter keeps, newest first.
    /// </summary>
    IEnumerable<AccessEvent> Select(AccessEventFilter filter)
    {
      CheckConnected();
      return _AccessEvents.Where(filter.Matches).OrderByDescending(e => e.EventTime);
    }

    public int GetEventCount(AccessEventFilter filter)
    {
      return Select(filter).Count();
    }

    /// <summary>
    /// Returns at most MaxRetrievedEvents events; isTruncated tells that more matched.
    /// </summary>
    public AccessEvent[] GetAccessEvents(AccessEventFilter filter, out bool isTruncated)
    {
      int limit = Options.MaxRetrievedEvents;
      AccessEvent[] events = Select(filter).Take(limit + 1).ToArray();
      isTruncated = events.Length > limit;
      return events.Take(limit).ToArray();
    }

    static string Column(AccessEvent accessEvent, string column)
    {
      var property = typeof(AccessEvent).GetProperty(column);
      if (property == null)
        throw new FaultException(String.Format("Unknown column '{0}'.", column));
      return (string)property.GetValue(accessEvent);
    }

    /// <summary>
    /// Counts the distinct values of a column, ignoring case.
    /// </summary>
    public int GetValuesCount(AccessEventFilter filter, string column)
    {
      return Select(filter).Select(e => Column(e, column)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    /// <summary>
    /// Counts the newest maxEvents events by the segment of the column that follows the first
    /// path filter's path: for \\fs01 and \\fs01\D$\Data\a.txt, the segment is D$.
    /// </summary>
    public SortedList<string, int> GetPartialStatistics(AccessEventFilter filter, string column, char separator, int maxEvents)
    {
      string root = filter.PathFilters?.FirstOrDefault()?.Path ?? String.Empty;
      SortedList<string, int> counts = new SortedList<string, int>(StringComparer.OrdinalIgnoreCase);
      foreach (AccessEvent accessEvent in Select(filter).Take(maxEvents))
      {
        string value = Column(accessEvent, column);
        if (value.StartsWith(root, StringComparison.OrdinalIgnoreCase))
          value = value.Substring(root.Length);
        string segment = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? String.Empty;
        counts.TryGetValue(segment, out int count);
        counts[segment] = count + 1;
      }
      return counts;
    }

    static ServiceEvent[] ServiceEvents(XElement data)
    {
      return data.Descendants("ServiceEvent").Select(e => new ServiceEvent
      {
        EventTime = DataFile.Time(e.Attribute("Time")),
        Level = (ServiceEventLevel)Enum.Parse(typeof(ServiceEventLevel), (string)e.Attribute("Level") ?? "Information"),
        Id = (int?)e.Attribute("Id") ?? 0,
        Message = (string)e.Attribute("Message"),
      }).ToArray();
    }

    public ServiceEvent[] GetServiceEvents()
    {
      return ServiceEvents(Data);
    }

    static FileAuditCallBack CallBackOf(Guid clientId)
    {
      lock (_CallBacks)
      {
        if (!_CallBacks.TryGetValue(clientId, out FileAuditCallBack callBack))
          throw new FaultException(String.Format("Unknown client {0}.", clientId));
        return callBack;
      }
    }

    /// <summary>
    /// Reads the data file twice a second and pushes the service events that were added since the
    /// last push to the client's callback.
    /// </summary>
    public void StartRealTimeServiceEvents(Guid clientId)
    {
      FileAuditCallBack callBack = CallBackOf(clientId);
      int sent = ServiceEvents(DataFile.Load()).Length;
      object busy = new object();
      Timer timer = new Timer(state =>
      {
        if (!Monitor.TryEnter(busy))
          return;
        try
        {
          ServiceEvent[] events = ServiceEvents(DataFile.Load());
          if (events.Length > sent)
            callBack.ServiceEventsNotification(events.Skip(sent).ToArray());
          sent = events.Length;
        }
        catch (Exception)
        {
          // The file is being written: the next reading takes it.
        }
        finally
        {
          Monitor.Exit(busy);
        }
      }, null, 500, 500);
      lock (_Feeds)
      {
        StopRealTimeServiceEvents(clientId);
        _Feeds[clientId] = timer;
      }
    }

    public void StopRealTimeServiceEvents(Guid clientId)
    {
      CallBackOf(clientId);
      lock (_Feeds)
      {
        if (_Feeds.TryGetValue(clientId, out Timer timer))
        {
          timer.Dispose();
          _Feeds.Remove(clientId);
        }
      }
    }
  }
}
