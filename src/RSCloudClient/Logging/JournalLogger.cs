/*
 * Writes every log entry, at any level, to the journal with a local timestamp in front. IsEnabled
 * always returns true, and BeginScope returns no scope object, so scopes have no effect. A
 * formatter, when one is given, decides the text.
 */
using DataStorageClient;
using Microsoft.Extensions.Logging;
using System;

namespace RSCloudClient.Logging
{
    public class JournalLogger : ILogger
    {
        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            string logMsg;
            if (formatter != null)
            {
                logMsg = formatter(state, exception);
            }
            else
            {
                // Without a formatter, the state is written as JSON, and the exception message is
                // added on its own line.
                logMsg = Newtonsoft.Json.JsonConvert.SerializeObject(state);
                if (exception != null)
                {
                    logMsg += "\n" + exception.Message + "\n";
                }
            }

            // Uses local time on a 24-hour clock.
            string time = DateTime.Now.ToString("dd-MMM-yyy HH:mm:ss:fff");
            DataStorageClientUtils.LogMessage(time + "; " + logMsg);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
