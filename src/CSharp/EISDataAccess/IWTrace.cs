/*
 * Writes a line to System.Diagnostics.Trace when a method is entered, with the start time in
 * round-trip format, and another on exit with the time elapsed in milliseconds; for example, a 250
 * ms gap prints "after 250 ms". Both switches read "TraceEnabled" on every call, so changing the
 * setting takes effect at once. Entry and Exit themselves do not check it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Minotia.Configuration;

namespace MinoTia.Tracing
{
    // writes the entry and exit of the DAL's methods to System.Diagnostics.Trace
    // while the service setting "TraceEnabled" is "1"
    public static class IWTrace
    {
        public static bool IsEntryEnabled
        {
            get { return ConfigurationManager.ServiceAppSettings["TraceEnabled"] == "1"; }
        }

        public static bool IsExitEnabled
        {
            get { return IsEntryEnabled; }
        }

        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine(String.Format("Entry {0}.{1} at {2:O}", method.DeclaringType.FullName, method.Name, start));
        }

        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            Trace.WriteLine(String.Format("Exit {0}.{1} after {2} ms", method.DeclaringType.FullName, method.Name, (end - start).TotalMilliseconds));
        }
    }
}
