/*
 * Bundles a file name and an XML element under a key, which the constructor stores as Name;
 * private setters keep all three fixed for outside callers.
 */
using System.Xml;

namespace PostSharp.Extensibility
{
    public class ProjectData
    {
        public ProjectData( string key, string fileName, XmlElement xmlElement )
        {
            this.Name = key;
            this.FileName = fileName;
            this.XmlElement = xmlElement;
        }


        public string Name { get; private set; }
        public string FileName { get; private set; }
        public XmlElement XmlElement { get; private set; }
    }
}
