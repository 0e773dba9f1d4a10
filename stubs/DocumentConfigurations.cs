/*
 * Stand-in for the configuration types of the auditing service
 * (ObtaTia.FileAuditAPI.DocumentConfigurations): audited and configured paths, servers, cloud
 * providers, options and database settings, as the stand-in service reads them from its data file.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;

namespace ObtaTia.FileAuditAPI.DocumentConfigurations
{
  public class AuditedPath
  {
    public string Provider { get; }
    public string Path { get; }
    public string Account { get; }

    /// <summary>
    /// An on-premise path such as \\server or \\server\D$\Data.
    /// </summary>
    public AuditedPath(string path) : this(null, path, null)
    {
    }

    /// <summary>
    /// A path of a cloud provider, "*" for all of its files; a null account covers every account.
    /// </summary>
    public AuditedPath(string provider, string path, string account)
    {
      Provider = provider;
      Path = path;
      Account = account;
    }

    /// <summary>
    /// Covers the events of the same provider whose file is the path or lies under it.
    /// </summary>
    internal bool Covers(AccessEvent accessEvent)
    {
      StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
      return String.Equals(Provider, accessEvent.Provider, ignoreCase)
        && (Account == null || String.Equals(Account, accessEvent.UserAccount, ignoreCase))
        && (Path == "*" || String.Equals(Path, accessEvent.FileName, ignoreCase) || accessEvent.FileName.StartsWith(Path.TrimEnd('\\') + "\\", ignoreCase));
    }
  }

  /// <summary>
  /// A configured folder; it covers the events under its admin path, the form in which the
  /// service records file names.
  /// </summary>
  public class ConfiguredPath : AuditedPath
  {
    public string ServerName { get; }
    public string ServerAddress { get; }
    public string PathType { get; }
    public string LocalPath { get; }
    public string EffectivePath { get; }
    public string AdminPath { get; }
    public bool NtfsAudit { get; }

    internal ConfiguredPath(XElement element) : base((string)element.Attribute("AdminPath"))
    {
      ServerName = (string)element.Attribute("Server");
      ServerAddress = (string)element.Attribute("ServerAddress");
      PathType = (string)element.Attribute("Type");
      LocalPath = (string)element.Attribute("LocalPath");
      EffectivePath = (string)element.Attribute("UncPath");
      AdminPath = Path;
      NtfsAudit = (bool?)element.Attribute("NtfsAudit") ?? false;
    }
  }

  public class ConfiguredServer
  {
    public string NetBIOSName { get; }
    public string NetAddress { get; }
    public bool IsLicensed { get { return false; } }
    public bool IsScheduled { get; }
    public bool ObjectAuditEnabled { get; }
    public bool ManuallyConfigured { get; }

    internal ConfiguredServer(XElement element)
    {
      NetBIOSName = (string)element.Attribute("NetBIOSName");
      NetAddress = (string)element.Attribute("NetAddress");
      IsScheduled = (bool?)element.Attribute("Scheduled") ?? false;
      ObjectAuditEnabled = (bool?)element.Attribute("AuditEnabled") ?? false;
      ManuallyConfigured = (bool?)element.Attribute("ManuallyConfigured") ?? false;
    }
  }

  public class CloudProvider
  {
    public string NetBIOSName { get; }

    internal CloudProvider(XElement element)
    {
      NetBIOSName = (string)element.Attribute("Name");
    }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class DisplaySettingAttribute : Attribute
  {
    public string Value { get; }

    public DisplaySettingAttribute(string value)
    {
      Value = value;
    }

    public override bool Match(object obj)
    {
      return obj is DisplaySettingAttribute other && other.Value == Value;
    }
  }

  public class OptionsConfig
  {
    /// <summary>
    /// The most access events that one GetAccessEvents call returns.
    /// </summary>
    [DisplaySetting("Show")]
    public int MaxRetrievedEvents { get; set; } = 10000;
    [DisplaySetting("Show")]
    public int ActiveDirectoryQueriesLatency { get; set; }
    [DisplaySetting("Show")]
    public string ActiveDirectoryDomain { get; set; }
    [DisplaySetting("Show")]
    public string ActiveDirectoryUser { get; set; }
    public string ActiveDirectoryUserPassword { get; set; }

    public object GetPropertyValue(string name)
    {
      return typeof(OptionsConfig).GetProperty(name).GetValue(this);
    }

    /// <summary>
    /// Each attribute of the Options element sets the property of its name.
    /// </summary>
    internal static OptionsConfig FromXml(XElement element)
    {
      OptionsConfig options = new OptionsConfig();
      foreach (XAttribute attribute in element?.Attributes() ?? new XAttribute[0])
      {
        var property = typeof(OptionsConfig).GetProperty(attribute.Name.LocalName);
        property.SetValue(options, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
      }
      return options;
    }
  }

  public class DatabaseConnectionSettings
  {
    public string DatabaseProvider { get; set; }
    public string ConnectionString { get; set; }
  }

  public class SyncDatabaseConnectionSettings
  {
    public DatabaseConnectionSettings DatabaseConnectionSettings { get; set; }
  }
}
