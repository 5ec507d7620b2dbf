/*
 * Holds UI options (language, theme family, dark mode, chart renderer and anti-aliasing) and
 * stores them as XML under a Settings folder in the application base directory. Current holds the
 * active copy. Load replaces it with what Read finds, and Save makes the given object current and
 * then writes it. Neither throws on file or XML errors: each records the exception message in
 * LastError, Read then returns defaults and Save returns false.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace UI.ViewKit
{
    public sealed class SharedUiOptions
    {
        public const string FileName = "AppSettings_Common.xml";
        public const string DefaultLanguage = "en";
        public const string DefaultChartRenderer = "GpuAuto";
        public const string DefaultChartAntiAliasing = "Msaa4x";

        /// <summary>
        /// Holds defaults until Load or Save replaces it.
        /// </summary>
        public static SharedUiOptions Current { get; private set; } = new SharedUiOptions();

        public static string LastError { get; private set; }

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", FileName); }
        }

        public string Language { get; set; } = DefaultLanguage;

        public string ThemeFamily { get; set; } = ThemeService.DefaultFamily;

        public bool DarkTheme { get; set; }

        public string ChartRenderer { get; set; } = DefaultChartRenderer;

        public string ChartAntiAliasing { get; set; } = DefaultChartAntiAliasing;

        public SharedUiOptions Clone()
        {
            // A shallow copy fully separates the two objects because every property is a string or
            // a bool.
            return (SharedUiOptions)MemberwiseClone();
        }

        public static void Load()
        {
            Current = Read();
        }

        public static SharedUiOptions Read()
        {
            LastError = null;
            var path = FilePath;
            try
            {
                // A missing file is not an error: defaults are returned and LastError stays null.
                if (!File.Exists(path))
                    return new SharedUiOptions();
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                    };
                    using (var reader = XmlReader.Create(stream, settings))
                    {
                        // Elements missing from the XML keep their initializer defaults, since the
                        // serializer constructs the object before filling it.
                        return new XmlSerializer(typeof(SharedUiOptions)).Deserialize(reader) as SharedUiOptions
                            ?? new SharedUiOptions();
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return new SharedUiOptions();
            }
        }

        public static bool Save(SharedUiOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            // Current is changed even if the write below fails.
            Current = options;
            LastError = null;
            var path = FilePath;
            // Writing to a .tmp sibling first means an interrupted write leaves the previous file
            // intact.
            var temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(temp))
                {
                    var settings = new XmlWriterSettings { Indent = true, IndentChars = "  " };
                    using (var writer = XmlWriter.Create(stream, settings))
                        new XmlSerializer(typeof(SharedUiOptions)).Serialize(writer, options);
                }
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (Exception) { /* leave the temporary file */ }
                return false;
            }
        }
    }
}
