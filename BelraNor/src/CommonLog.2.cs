/*
 * Writes messages to the Windows event log, under a source registered once and then cached, and
 * sends Error entries to a remote TorbeRa gateway as well. The gateway is used only when the
 * connection settings hold a URL, a user name and a decrypted password. Every LogEvent overload
 * funnels into the three-argument form, which always writes the event log entry first. Both paths
 * format exceptions through ExpandException, which combines the messages, type names and stack
 * traces of the whole inner-exception chain. A failure while sending to the gateway is written
 * only to the event log, so it can never loop back into another gateway call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace BelraNor
{
    internal static class CommonLog
    {
        /// <summary>
        /// Guards the one-time registration of the event source so that two threads on their first
        /// call don't both try to create it.
        /// </summary>
        private static object _syncLock = new object();
        private static string _eventSourceName;

        private static string EventSourceName
        {
            get
            {
                // Double-checked initialisation: this outer check skips the lock once a name is
                // cached, and the inner check stops a thread that waited on the lock from
                // registering again.
                if (String.IsNullOrEmpty(_eventSourceName))
                {
                    lock (_syncLock)
                    {
                        if (String.IsNullOrEmpty(_eventSourceName))
                        {
                            string eventSourceName = PluginMain.ProductName;
                            try
                            {
                                if (!EventLog.SourceExists(eventSourceName))
                                {
                                    EventLog.CreateEventSource(eventSourceName, "Application");
                                }

                                // Assigned only after the source is confirmed or created, so a
                                // thread reading outside the lock never sees a name whose source
                                // isn't there yet.
                                _eventSourceName = eventSourceName;
                            }
                            catch (Exception) { _eventSourceName = "Application Error"; }
                        }
                    }
                }
                return _eventSourceName;
            }
        }

        #region Logging Methods

        public static void LogEvent(Exception ex)
        {
            CommonLog.LogEvent(ex.Message, ex, EventLogEntryType.Error);
        }

        public static void LogEvent(String message, Exception ex)
        {
            CommonLog.LogEvent(message, ex, EventLogEntryType.Error);
        }

        public static void LogEvent(String message, Exception ex, EventLogEntryType eType)
        {
            // Every entry goes to the event log, but only Error entries reach the gateway, so
            // Warning and Information entries stay local.
            CommonLog.Log_EventLog(message, ex, eType);

			// Log to the other servers for TorbeRa customers.
			if (eType == EventLogEntryType.Error)
			{
				CommonLog.Log_TorbeRa(message, ex);
			}
        }

        public static void LogEvents(IEnumerable<Exception> errors)
        {
            // A null collection is ignored; each exception becomes its own Error entry, so each
            // one also goes to the gateway.
            if (errors != null)
            {
                foreach (Exception ex in errors)
                {
                    LogEvent(ex);
                }
            }
        }

        #endregion

        public static void Log_EventLog(String message, Exception ex, EventLogEntryType eType)
		{
			// Exception details follow the message after a newline only when ex is not null;
			// otherwise only the message is written.
			EventLog.WriteEntry(EventSourceName, message + (ex == null ? String.Empty : Environment.NewLine + ExpandException(ex)), eType);
		}

		private static void Log_TorbeRa(String message, Exception ex)
		{
			try
			{
				var settings			= PluginMain.ConnectionSettings;

				// When the settings are missing or any of the three values is empty, the method
				// returns silently and nothing is sent.
				if (settings != null
					&& !String.IsNullOrEmpty(settings.TorbeRaURLAsString)
					&& !String.IsNullOrEmpty(settings.TorbeRaUserName)
					&& !String.IsNullOrEmpty(settings.TorbeRaPasswordDecrypted))
				{
					var gateway			= new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
					var log				= new clDAL.nLog.cVendorExceptionLogMessage();

					// The text takes the form "{message} [RE {host version}, Plugin {executing
					// assembly version}]".
					log.exception_message = String.Format("{0} [RE {1}, Plugin {2}]", message, PluginMain.RaiserEdgeVersion, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
					log.stack_trace		= (ex == null ? null : ExpandException(ex));
					log.url				= settings.TorbeRaURLAsString;
					log.vendor_key		= "whplugin";
					log.client_os		= Environment.OSVersion.ToString();
					log.major_version	= PluginMain.RaiserEdgeMajorVersion;

					gateway.LogError(log);
				}
			}
			catch (Exception innerEx)
			{
				// Catching here keeps a gateway failure from escaping into the caller's own error
				// handling.
				Log_EventLog("An error occurred while logging an error with the \"on\" products.", innerEx, EventLogEntryType.Error);
			}
		}

        /// <summary>
        /// Builds a message for the exception
        /// </summary>
        private static string ExpandException(Exception ex)
        {
            StringBuilder message = new StringBuilder("");

            if (ex != null)
            {
                message.Append(ex.Message);
                message.Append(Environment.NewLine);
                message.Append(ex.GetType().ToString());
                message.Append(Environment.NewLine);

                // An inner message identical to the outermost message is skipped, but the walk
                // continues deeper; for outer "A", inner "A" and innermost "B", only a "    +B"
                // line is added.
                Exception tempException = ex.InnerException;
                while (tempException != null)
                {
                    if (ex.Message != tempException.Message)
                    {
                        message.Append(Environment.NewLine);
                        message.Append("    +");
                        message.Append(tempException.Message);
                        message.Append(Environment.NewLine);
                        message.Append(tempException.GetType().ToString());
                    }
                    tempException = tempException.InnerException;
                }

                message.Append(Environment.NewLine);
                message.Append("Stack trace:");
                message.Append(Environment.NewLine);

                tempException = ex;
                string stackTrace = "";

                while (tempException != null)
                {
                    // Each trace is prepended, so the innermost exception's stack trace comes
                    // first and the outermost comes last, each followed by a newline.
                    stackTrace = tempException.StackTrace + Environment.NewLine + stackTrace;
                    tempException = tempException.InnerException;
                }

                message.Append(stackTrace);
            }

            return message.ToString();
        }
    }
}
