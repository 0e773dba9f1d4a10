/*
 * Stand-in for the storage of the local auditing service: one XML data file holds its
 * configuration, its access events and its service events. The FILEAUDIT_DATAFILE environment
 * variable points at it; without it, FileAuditData.xml in the common application data folder of
 * FileAudit is read. The stand-in service, the remote server checks and the impersonation all
 * answer from this file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ObtaTia.FileAuditAPI
{
  static class DataFile
  {
    public static string Path
    {
      get
      {
        return Environment.GetEnvironmentVariable("FILEAUDIT_DATAFILE")
          ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FileAudit", "FileAuditData.xml");
      }
    }

    /// <summary>
    /// Reads the whole file; a missing or malformed file throws.
    /// </summary>
    public static XElement Load()
    {
      return XDocument.Load(Path).Root;
    }

    /// <summary>
    /// Returns the element of the given kind whose attribute has the value, ignoring case, or
    /// throws when the file holds none.
    /// </summary>
    public static XElement Find(string kind, string attribute, string value)
    {
      XElement element = Load().Descendants(kind).FirstOrDefault(e => String.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
      if (element == null)
        throw new IOException(String.Format("The network path was not found: no {0} with {1} '{2}' in {3}", kind, attribute, value, Path));
      return element;
    }

    /// <summary>
    /// A time is either an XML date and time or a negative XML duration counted back from now,
    /// such as -P2DT3H for two days and three hours ago.
    /// </summary>
    public static DateTime Time(XAttribute attribute)
    {
      string value = (string)attribute;
      if (value == null)
        return DateTime.MinValue;
      if (value.StartsWith("-P"))
        return DateTime.Now + XmlConvert.ToTimeSpan(value);
      return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
    }
  }
}
