using System;
using System.IO;
using System.Xml;

namespace CalviNex.Logger.Services
{
    /// <summary>
    /// Small preferences for how the logger looks and behaves while it runs.
    ///
    /// Kept apart from the logger.xml the controller reads, so switching the tray balloons off does not put a comment inside a file the device itself writes. A bad file falls back to the defaults rather than stopping the tool.
    /// </summary>
    internal sealed class LoggerUiOptions
    {
        public const string FileName = "logger-ui.xml";

        public bool TrayNotifications = true;

        public static string PathFor(string configPath)
        {
            // GetFullPath first, so a bare name such as "logger.xml" still yields a directory, the
            // current one, for the options file.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), FileName);
        }

        public static LoggerUiOptions Load(string path, out string error)
        {
            error = null;
            var o = new LoggerUiOptions();
            // No file is not an error: defaults come back and error stays null.
            if (!File.Exists(path))
            {
                return o;
            }
            try
            {
                // With no resolver, external entities and DTDs named in the file are not fetched
                // while it loads.
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(path);
                XmlNode n = doc.SelectSingleNode("/LoggerUiOptions/TrayNotifications");
                bool v;
                // A missing element or a value other than true or false, in any letter case, keeps
                // the default of true.
                if (n != null && bool.TryParse(n.InnerText.Trim(), out v))
                {
                    o.TrayNotifications = v;
                }
            }
            catch (Exception ex)
            {
                // A parse failure is reported through error, but the defaults are still returned
                // so the caller can go on.
                error = ex.Message;
            }
            return o;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            var s = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new System.Text.UTF8Encoding(true) };
            using (XmlWriter w = XmlWriter.Create(path, s))
            {
                w.WriteStartElement("LoggerUiOptions");
                w.WriteComment(" Tray notifications (bottom right) for start, stop, connection lost and the like. true / false ");
                w.WriteElementString("TrayNotifications", TrayNotifications ? "true" : "false");
                w.WriteEndElement();
            }
        }
    }
}
