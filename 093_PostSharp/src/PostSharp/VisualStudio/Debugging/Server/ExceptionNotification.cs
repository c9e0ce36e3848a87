using System;
using System.IO;
using System.Xml;
using PostSharp.Sdk.User;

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
                this.Description = textWriter.ToString();
                this.ExceptionType = ex.GetType().FullName;
                this.StackTrace = ex.StackTrace;
            }
        }

        public string StackTrace { get; private set; }

        public string ExceptionType { get; private set; }

        public string Description { get; private set; }
    }
}
