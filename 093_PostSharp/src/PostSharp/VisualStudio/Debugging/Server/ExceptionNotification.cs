/*
 * A serializable carrier of exception details held as plain strings. The exception constructor
 * writes the exception as XML through ExceptionXmlFormatter into Description and records the
 * runtime type's full name and the stack trace. The other constructor stores strings the caller
 * has already extracted.
 */
using System;
using System.IO;
using System.Xml;
using Metalama.Backstage.Telemetry;

namespace PostSharp.VisualStudio.Debugging.Server
{
    [Serializable]
    public class ExceptionNotification
    {
        public ExceptionNotification(Exception ex)
        {
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(textWriter))
                {
                    ExceptionXmlFormatter.WriteException(xmlWriter, ex);
                }
                // This is read after the XmlTextWriter has been disposed, so its buffered output
                // has been flushed into the StringWriter.
                this.Description = textWriter.ToString();
                this.ExceptionType = ex.GetType().FullName;
                this.StackTrace = ex.StackTrace;
            }
        }

        public ExceptionNotification(string description, string exceptionType, string stackTrace)
        {
            this.Description = description;
            this.ExceptionType = exceptionType;
            this.StackTrace = stackTrace;
        }

        public string StackTrace { get; private set; }

        public string ExceptionType { get; private set; }

        public string Description { get; private set; }
    }
}
