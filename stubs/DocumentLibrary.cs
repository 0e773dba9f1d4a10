/*
 * Stand-in for the maker's document library (ObtaTia.DocumentLibrary and the document
 * configuration namespaces): application folders, the log file, the culture and the registry of
 * configuration types that src/ sets up at start-up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace ObtaTia.DocumentLibrary
{
  public static class Global
  {
    public static string ApplicationName { get; set; }
    static string _ApplicationDataFolder;
    public static string CommonApplicationDataFolder { get; private set; }

    public static void InitApplicationDataFolder()
    {
      _ApplicationDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationName);
      Directory.CreateDirectory(_ApplicationDataFolder);
    }

    public static void InitCommonApplicationDataFolder(bool create)
    {
      CommonApplicationDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationName);
      if (create)
        Directory.CreateDirectory(CommonApplicationDataFolder);
    }

    /// <summary>
    /// Opens name.txt in the common or the user's data folder as a trace listener, replacing an
    /// earlier file when overwrite is set and appending to it otherwise.
    /// </summary>
    public static void InitLogFile(bool common, string name, bool overwrite)
    {
      string path = Path.Combine(common ? CommonApplicationDataFolder : _ApplicationDataFolder, name + ".txt");
      StreamWriter writer = new StreamWriter(path, !overwrite);
      Trace.Listeners.Add(new TextWriterTraceListener(writer, name));
      Trace.AutoFlush = true;
    }

    /// <summary>
    /// The culture of the user is given to every thread, so lines written by the service callbacks
    /// read like those of the main thread.
    /// </summary>
    public static void InitCulture()
    {
      CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
      CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;
    }
  }

  public static class DocumentTreeHelper
  {
    /// <summary>
    /// Maps the full name of each configuration type to the assembly that holds it.
    /// </summary>
    public static readonly Dictionary<string, Assembly> DocumentTree = new Dictionary<string, Assembly>();

    /// <summary>
    /// Registers the types of the assembly's DocumentConfigurations namespaces.
    /// </summary>
    public static void LoadDocumentConfigurations(Assembly assembly)
    {
      foreach (Type type in assembly.GetTypes())
      {
        if (type.Namespace != null && type.Namespace.EndsWith("DocumentConfigurations"))
          DocumentTree[type.FullName] = assembly;
      }
    }

    /// <summary>
    /// Loads each assembly of the Plugins folder beside the program, when there is one, and
    /// registers its configuration types.
    /// </summary>
    public static void LoadPlugins()
    {
      string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
      if (!Directory.Exists(folder))
        return;
      foreach (string file in Directory.GetFiles(folder, "*.dll"))
      {
        LoadDocumentConfigurations(Assembly.LoadFrom(file));
      }
    }
  }
}

namespace ObtaTia.FileAuditLibrary.DocumentConfigurations
{
  public class FileAuditFolderEnumeration
  {
  }
}

namespace ObtaTia.DocumentConfigurations.DocumentConfigurations
{
  public class EmailNotificationConfiguration
  {
  }
}
