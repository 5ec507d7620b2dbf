/*
 * Reads and writes the XML settings files. Load deserializes a file and reports format errors as
 * InvalidDataException. Save and SaveConfig serialize through an XDocument, with SaveConfig adding
 * description comments, and both pass it to Write, which writes a temporary file and swaps it into
 * place. LoadOrCreateConfig writes a default config when none exists, and SessionRecord puts its
 * file beside the config.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CalviNex.Core.Logging
{
    public static class SettingsStore
    {
        public const string ConfigFileName = "logger-config.xml";
        public const string SessionFileName = "logger-session.xml";

        public static string DefaultDirectory
        {
            // This path is relative to the application's base directory, not the working
            // directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings"); }
        }

        public static string DefaultConfigPath { get { return Path.Combine(DefaultDirectory, ConfigFileName); } }

        public static T Load<T>(string path) where T : class
        {
            // ReadWrite sharing lets the file be read while another handle has it open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
                }
                catch (InvalidOperationException ex)
                {
                    // XmlSerializer reports bad XML as InvalidOperationException with the detail
                    // in the inner exception, so both messages are joined.
                    string why = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
                    throw new InvalidDataException(CoreText.Format("Set_FormatError", Path.GetFileName(path), why), ex);
                }
            }
        }

        public static void Save<T>(string path, T value)
        {
            Write(path, ToDocument(value));
        }

        // The config is written with a descriptive comment above every described element and a
        // header comment.  Only comments are added: what is read back is the same LoggerConfig.
        public static void SaveConfig(string path, LoggerConfig cfg)
        {
            XDocument doc = ToDocument(cfg);

            // ToList takes a snapshot because adding comments changes the sibling list being
            // walked. Only elements listed in Descriptions get a comment.
            foreach (XElement e in doc.Root.Elements().ToList())
            {
                string descriptionKey;
                if (LoggerConfig.Descriptions.TryGetValue(e.Name.LocalName, out descriptionKey))
                    e.AddBeforeSelf(new XComment(CoreText.Get(descriptionKey)));
            }

            // AddFirst places the header comment above every per-element comment.
            doc.Root.AddFirst(new XComment(CoreText.Get("Cfg_Header")));
            Write(path, doc);
        }

        public static LoggerConfig LoadOrCreateConfig(string path)
        {
            if (!File.Exists(path))
            {
                // The default is saved at once, so later calls load it from disk.
                LoggerConfig cfg = LoggerConfig.CreateDefault();
                SaveConfig(path, cfg);
                return cfg;
            }
            return Load<LoggerConfig>(path);
        }

        static XDocument ToDocument<T>(T value)
        {
            XDocument doc = new XDocument();
            using (XmlWriter w = doc.CreateWriter())
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // An empty prefix mapping stops the serializer from adding its usual xsi and xsd
                // namespace declarations.
                ns.Add("", "");
                new XmlSerializer(typeof(T)).Serialize(w, value, ns);
            }
            return doc;
        }

        static void Write(string path, XDocument doc)
        {
            // The full path is used so that a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            XmlWriterSettings ws = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false),
                NewLineChars = "\r\n"
            };
            // The content goes to path.tmp first and is flushed to disk, so the real file is never
            // left half written. A leftover .tmp is overwritten by FileMode.Create.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (XmlWriter w = XmlWriter.Create(fs, ws))
                {
                    doc.Save(w);
                }
                fs.Flush(true);
            }
            // File.Replace swaps the temp file over an existing one without keeping a backup, and
            // a first save only renames it.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }

    // The last session's identity, kept in a file beside the config.
    [XmlRoot("LoggerSession")]
    public sealed class SessionRecord
    {
        public string SessionId { get; set; }
        public string ArrayName { get; set; }
        public string Controller { get; set; }
        public string StartedUtc { get; set; }

        public static string PathFor(string configPath)
        {
            // The config path is resolved to a full path first, so a relative config path still
            // puts the session file in the same folder.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), SettingsStore.SessionFileName);
        }
    }
}
