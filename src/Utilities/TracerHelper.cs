/*
 * Two log sinks: errors go to standard error and information to the Trace listeners, both in the
 * form [category] source: message.
 */
using System;
using System.Diagnostics;

namespace ValtaTo.Utilities
{
    public static class TracerHelper
    {
        public static void Error(string message, string category, string source)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", category, source, message);
        }

        public static void Info(string message, string category, string source)
        {
            Trace.TraceInformation("[{0}] {1}: {2}", category, source, message);
        }
    }

    public static class ErrorHandler
    {
        public static void AppHandleError(Exception ex, string context)
        {
            // Appends the whole exception text, including any stack trace, logged with the source
            // ErrorHandler.
            TracerHelper.Error(context + ": " + ex, "Platform", "ErrorHandler");
        }
    }
}
