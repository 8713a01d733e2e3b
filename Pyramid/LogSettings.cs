/*
 * Keeps two logging switches in App_Data/logsettings.xml. Default is loaded once, on type
 * initialization, through XmlSerializer, and a missing file gives both switches false. Load and
 * Save both map the path through HttpContext.Current, so they must run during a request.
 */
using System.IO;
using System.Xml.Serialization;
using System.Web;

namespace Pyramid
{
    public class LogSettings
    {
        private const string filename = "~/App_Data/logsettings.xml";

        public bool EnableLogging, AlsoLogRequestAndResponseContent;

        /// <summary>
        /// The lock is static, so saves from concurrent requests write the file one at a time.
        /// </summary>
        private static object saveLock = new object();

        private LogSettings() { }

        public static LogSettings Default = Load();

        private static LogSettings Load()
        {
            try
            {
                using (FileStream fs = File.OpenRead(HttpContext.Current.Server.MapPath(filename)))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(LogSettings));
                    return (LogSettings)ser.Deserialize(fs);
                }
            }
            catch (FileNotFoundException)
            {
                return new LogSettings(); // use default log settings
            }
        }

        public void Save()
        {
            lock (saveLock)
            {
                // File.Create truncates the file, so each save fully replaces the previous
                // contents.
                using (FileStream fs = File.Create(HttpContext.Current.Server.MapPath(filename)))
                {
                    XmlSerializerNamespaces xmlnsEmpty = new XmlSerializerNamespaces();
                    // Mapping the empty prefix stops XmlSerializer from adding xsi and xsd
                    // declarations to the root element.
                    xmlnsEmpty.Add("", ""); // Avoid unless XML schema is ever used
                    XmlSerializer ser = new XmlSerializer(this.GetType());
                    ser.Serialize(fs, this, xmlnsEmpty);
                }
            }
        }
    }
}
