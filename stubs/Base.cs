/*
 * Stand-in for the maker's base library (ObtaTia.Base): the trace helpers that src/ calls.
 * TraceLog writes information, warning and error lines through Trace, and ConsoleTraceListenerEx
 * writes them to the console, errors in red and warnings in yellow.
 */
using System;
using System.Diagnostics;

namespace ObtaTia.Base
{
  public static class TraceLog
  {
    public static void TraceInformation(string format, params object[] args)
    {
      Trace.TraceInformation(Format(format, args));
    }

    public static void TraceWarning(string format, params object[] args)
    {
      Trace.TraceWarning(Format(format, args));
    }

    public static void TraceError(string format, params object[] args)
    {
      Trace.TraceError(Format(format, args));
    }

    /// <summary>
    /// A message without arguments is written as it is, so braces in an exception text stay.
    /// </summary>
    static string Format(string format, object[] args)
    {
      return args == null || args.Length == 0 ? format : String.Format(format, args);
    }
  }

  public class ConsoleTraceListenerEx : ConsoleTraceListener
  {
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
    {
      ConsoleColor previousColor = Console.ForegroundColor;
      if (eventType == TraceEventType.Error)
        Console.ForegroundColor = ConsoleColor.Red;
      else if (eventType == TraceEventType.Warning)
        Console.ForegroundColor = ConsoleColor.Yellow;
      WriteLine(message);
      Console.ForegroundColor = previousColor;
    }
  }
}
