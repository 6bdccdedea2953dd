/*
 * Writes diagnostic messages and exceptions to the Windows event log and, for errors, also sends
 * them to a remote error-logging gateway. Every LogEvent overload ends in the three-argument form.
 * That form always writes the event-log entry first and then forwards only Error entries to
 * Log_TorbeRa. The event source name is resolved lazily, once, under a lock, and all later writes
 * share it. ExpandException turns an exception chain into one block of text, and both destinations
 * use it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using clDAL.nLog;
using BelraNor.Settings;

namespace BelraNor
{
    internal static class CommonLog
    {
        /// <summary>
        /// Guards the one-time resolution of the event source, so concurrent first callers don't
        /// both try to register it.
        /// </summary>
        private static object _syncLock = new object();
        private static string _eventSourceName;
        private static string EventSourceName
        {
            get
            {
                // Double-checked: the outer test skips the lock once a name is cached. The inner
                // test stops a thread that waited on the lock from repeating the registration.
                if (String.IsNullOrEmpty(_eventSourceName))
                {
                    lock (_syncLock)
                    {
                        if (String.IsNullOrEmpty(_eventSourceName))
                        {
                            string desiredEventSourceName = PluginMain.ProductName;
                            try
                            {
                                // The source is registered only when it is missing, and it goes
                                // into the standard Application log.
                                if (!EventLog.SourceExists(desiredEventSourceName))
                                {
                                    EventLog.CreateEventSource(desiredEventSourceName, "Application");
                                }
                                // Cached only after the check or creation succeeds. On failure the
                                // catch caches the fallback name instead, so either way this block
                                // runs only until a name is stored.
                                _eventSourceName = desiredEventSourceName;
                            }
                            catch (Exception)
                            {
                                // This typically fails if the person doesn't have admin permissions or see
                                // https://blogs.msdn.microsoft.com/seealso/2008/11/01/eventsourceincorrectlycreateslocalsourcenothingwritten/
                                _eventSourceName = "Application Error";
                            }
                        }
                    }
                }
                return _eventSourceName;
            }
        }

        public static void LogEvent(Exception ex)
        {
            LogEvent(ex.Message, ex, EventLogEntryType.Error);
        }

        public static void LogEvent(string message, Exception ex)
        {
            LogEvent(message, ex, EventLogEntryType.Error);
        }

        public static void LogEvent(string message, Exception ex, EventLogEntryType eType)
        {
            Log_EventLog(message, ex, eType);

            // Warnings and information entries stay local; only errors are also reported remotely.
            if(eType == EventLogEntryType.Error)
            {
                Log_TorbeRa(message, ex);
            }
        }

        public static void LogEvents(IEnumerable<Exception> errors)
        {
            // A null sequence is ignored. Each exception is logged separately as an Error, with
            // its own message as the text.
            if(errors != null)
            {
                foreach(Exception ex in errors)
                {
                    LogEvent(ex);
                }
            }
        }

        public static void Log_EventLog(string message, Exception ex, EventLogEntryType eType)
        {
            // With no exception the entry is just the message; otherwise the expanded details
            // follow on a new line.
            EventLog.WriteEntry(EventSourceName, message + (ex == null ? String.Empty : Environment.NewLine + ExpandException(ex)), eType);
        }

        private static void Log_TorbeRa(string message, Exception ex)
        {
            try
            {
                ConnectionSettings settings = PluginMain.ConnectionSettings;
                // Remote reporting is skipped silently unless settings exist and the URL, user
                // name and decrypted password are all non-empty.
                if (settings != null
                  && !String.IsNullOrEmpty(settings.TorbeRaURLAsString)
                  && !String.IsNullOrEmpty(settings.TorbeRaUserName)
                  && !String.IsNullOrEmpty(settings.TorbeRaPasswordDecrypted))
                {
                    TorbeRaGateway gw = new TorbeRaGateway(settings.TorbeRaUserName,
                                                                      settings.TorbeRaPasswordDecrypted,
                                                                      settings.TorbeRaURLAsString);
                    // The message is tagged with PluginMain.RaiserEdgeVersion and the executing
                    // assembly's version, and the stack trace field gets the same expanded text
                    // that the event log receives.
                    gw.LogError(new cVendorExceptionLogMessage()
                    {
                        exception_message = message + " [RE " + PluginMain.RaiserEdgeVersion + ", Plugin " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + "]",
                        stack_trace = ex == null ? null : ExpandException(ex),
                        url = settings.TorbeRaURLAsString,
                        vendor_key = "whplugin",
                        client_os = Environment.OSVersion.ToString(),
                        major_version = PluginMain.RaiserEdgeMajorVersion
                    });
                }
            }
            catch (Exception whEx)
            {
                // A failure while reporting goes straight to Log_EventLog rather than LogEvent. It
                // therefore never re-enters this method and cannot loop.
                Log_EventLog("An error occurred while logging an error with the \"on\" products.", whEx, EventLogEntryType.Error);
            }
        }

        private static String ExpandException(Exception ex)
        {
            StringBuilder errorDetail = new StringBuilder("");

            // A null exception yields an empty string.
            if (ex != null)
            {
                errorDetail.Append(ex.Message);
                errorDetail.Append(Environment.NewLine);
                errorDetail.Append(ex.GetType().ToString());
                errorDetail.Append(Environment.NewLine);

                Exception InnerEx = ex.InnerException;

                while (InnerEx != null)
                {
                    // Inner exceptions whose message repeats the outermost message are left out of
                    // the summary, but the loop keeps walking past them to deeper ones.
                    if (ex.Message != InnerEx.Message)
                    {
                        errorDetail.Append(Environment.NewLine);
                        errorDetail.Append("    +");
                        errorDetail.Append(InnerEx.Message);
                        errorDetail.Append(Environment.NewLine);
                        errorDetail.Append(InnerEx.GetType().ToString());
                    }

                    InnerEx = InnerEx.InnerException;
                }

                errorDetail.Append(Environment.NewLine);
                errorDetail.Append("Stack trace:");
                errorDetail.Append(Environment.NewLine);

                InnerEx = ex;
                string ErrorStackTrace = "";
                while (InnerEx != null)
                {
                    // Each trace is prepended, so the innermost exception's trace comes first and
                    // the outermost last. For ex wrapping I, the text reads I's trace, newline,
                    // ex's trace, newline.
                    ErrorStackTrace = InnerEx.StackTrace + Environment.NewLine + ErrorStackTrace;
                    InnerEx = InnerEx.InnerException;
                }

                errorDetail.Append(ErrorStackTrace);
            }
            return errorDetail.ToString();
        }
    }
}
