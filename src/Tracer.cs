using System;
using System.Diagnostics;
using System.IO;

namespace MetaVideoEditorEvolved.Helper
{
    public class Tracer
    {
        /// <summary>
        /// Event ids written with each entry so error, information and success traces can be told
        /// apart in the log.
        /// </summary>
        private const int ExceptionEvent = 1000;
        private const int InformationEvent = 1001;
        private const int SuccessEvent = 1002;

        private static Tracer tracer;
        private TraceSource source;
        private TracerLevel tracerLevel;
        private string filename;

        private static object syncRoot = new Object();

        public static Tracer TracerInstance
        {
            get
            {
                // Checked again inside the lock, so two threads arriving together share one instance.
                if (tracer == null)
                {
                    lock (syncRoot)
                    {
                        if (tracer == null)
                        {
                            tracer = new Tracer();
                        }
                    }
                }

                return tracer;
            }
        }

        public TracerLevel Level
        {
            get
            {
                return tracerLevel;
            }
            set
            {
                tracerLevel = value;
            }
        }  

        /// <summary>
        /// Entries go only to the listener added here, in Logs under the name plus ".txt".
        /// </summary>
        public string FileName
        {
            get
            {
                return filename;
            }
            set
            {
                this.filename = value;
                // Closing and clearing first means only one file receives traces at a time, and
                // setting the same name again opens that file anew.
                source.Close();
                source.Listeners.Clear();
                source.Listeners.Add(new TextWriterTraceListener(Path.Combine(ApplicationPath.Logs, filename + ".txt")));
            }
        }

        private Tracer()
        {
            // The source lets every entry through, Level decides what is written; each entry is
            // flushed to the file as it is traced.
            source = new TraceSource("MetaVideoEditorEvolved", SourceLevels.All);
            Trace.AutoFlush = true;
            // The default level is Error, so information and success messages are dropped until
            // Level is set to Verbose.
            tracerLevel = TracerLevel.Error;
            filename = string.Empty;
        }

        /// <summary>
        /// Trace the error
        /// </summary>
        public void TraceError(Exception exception)
        {
            // Errors are written at both levels; only Verbose also writes information messages.
            if (tracerLevel == TracerLevel.Verbose || tracerLevel == TracerLevel.Error)
            {
                source.TraceData(TraceEventType.Error, ExceptionEvent, exception);
            }
        }

        /// <summary>
        /// Trace the error with the message
        /// </summary>
        public void TraceError(string message, Exception exception)
        {
            if (tracerLevel == TracerLevel.Verbose || tracerLevel == TracerLevel.Error)
            {
                source.TraceData(TraceEventType.Error, ExceptionEvent, string.Format("{0} - Exception : {1}", message, exception));
            }
        }

        /// <summary>
        /// Trace a message
        /// </summary>
        public void TraceError(string message)
        {
            if (tracerLevel == TracerLevel.Verbose || tracerLevel == TracerLevel.Error)
            {
                source.TraceData(TraceEventType.Error, ExceptionEvent, message);
            }
        }

        /// <summary>
        /// Trace something
        /// </summary>
        public void TraceInformation(string message)
        {
            if (tracerLevel == TracerLevel.Verbose)
            {
                source.TraceData(TraceEventType.Information, InformationEvent, message);
            }
        }

        /// <summary>
        /// Trace when we complete an operation
        /// </summary>
        public void TraceSuccessOperation(string message)
        {
            if (tracerLevel == TracerLevel.Verbose)
            {
                source.TraceData(TraceEventType.Information, SuccessEvent, message);
            }
        }
    }

    public enum TracerLevel
    {
        Verbose = 0,
        Error = 1
    }

}
