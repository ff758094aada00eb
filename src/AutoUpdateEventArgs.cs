/*
 * Defines the payloads the updater raises: a message-only base, a log variant with a severity, and
 * success and error variants for controller events. The error variant keeps the exception and
 * reuses its message as the event text. EventLogType uses the same numeric values as
 * EventLogEntryType, so a value can be cast from one to the other.
 */
namespace AutoUpdate
{
    using System;

    public enum EventLogType
    {
        Error = System.Diagnostics.EventLogEntryType.Error,
        Warning = System.Diagnostics.EventLogEntryType.Warning,
        Information = System.Diagnostics.EventLogEntryType.Information
    }

    public class InfoEventArgs : EventArgs
    {
        public string EventMessage { get; private set; }

        public InfoEventArgs(string message = "") : base()
        {
            this.EventMessage = message;
        }
    }

    public class LogEventArgs : InfoEventArgs
    {
        public EventLogType EventType { get; set; }

        public LogEventArgs(string message, EventLogType type) : base(message)
        {
            this.EventType = type;
        }
    }

    public class UpdateApplicationErrorEventArgs : InfoEventArgs
    {
        public UpdateApplicationErrorEventArgs(Exception e)
            : base(e.Message)
        {
            this.Error = e;
        }

        public Exception Error { get; private set; }
    }

    public class UpdateApplicationEventArgs : InfoEventArgs
    {
        public UpdateApplicationEventArgs(string message)
            : base(message)
        {
        }
    }
}
