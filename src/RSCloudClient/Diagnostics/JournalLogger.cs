using System;
using Autodesk.Bcg.Diagnostics;

namespace RSCloudClient.Diagnostics
{
    /// <summary>
    /// Adapter that sends this logging framework's output to the application's journal through
    /// DataStorageClientUtils.
    /// </summary>
    public class JournalLogger: AbstractLog
    {
        /// <summary>
        /// Create an instance of <see cref="JournalLogger"/> class.
        /// </summary>
        /// <param name="name">The name of the logger.</param>
        public JournalLogger(string name) : base(name, null) { }

        /// <summary>
        /// gets a value indicating whether this instance is debug enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is debug enabled; otherwise, <c>false</c>.
        /// </value>
        public override bool IsDebugEnabled
        {
            // Every level reports enabled, so the framework never filters a message before
            // WriteInternal; any filtering must happen in the journal itself.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is error enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is error enabled; otherwise, <c>false</c>.
        /// </value>
        public override bool IsErrorEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is fatal enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is fatal enabled; otherwise, <c>false</c>.
        /// </value>
        public override bool IsFatalEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is info enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is info enabled; otherwise, <c>false</c>.
        /// </value>
        public override bool IsInfoEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is warn enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is warn enabled; otherwise, <c>false</c>.
        /// </value>
        public override bool IsWarnEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Writes the specified message and exception to the journal.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        protected override void WriteInternal(LogLevel level, object message, Exception exception)
        {
            // The level is ignored. A message that is not a string, for example a formatted
            // object, is dropped without a word; only string messages and exceptions reach the
            // journal.
            String logMessage = message as String;
            if (logMessage != null)
            {
                DataStorageClient.DataStorageClientUtils.LogMessage(logMessage);
            }
            // When both are present, the message and the exception are written as two separate
            // journal entries, message first.
            if (exception != null)
            {
                DataStorageClient.DataStorageClientUtils.LogMessage(exception);
            }
        }
    }
}
