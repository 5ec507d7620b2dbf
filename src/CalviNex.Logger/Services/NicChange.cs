/*
 * Holds the data shapes for NIC advanced-setting changes. One is an in-memory change record with
 * raw and display values before and after, plus a ready-made summary line. The other is an
 * XML-serializable list of original setting values per adapter, stored under a NicOriginals root
 * with one Setting element per entry.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalviNex.Logger.Services
{
    /// <summary>설정 변경 한 줄: 원래 값과 목표 값.</summary>
    internal sealed class NicChange
    {
        public string Keyword;
        public string DisplayName;
        public string FromValue;
        public string FromDisplay;
        public string ToValue;
        public string ToDisplay;
        /// <summary>
        /// Joins a bullet, the display name, and the from and to display texts with an arrow; null
        /// parts concatenate as empty text.
        /// </summary>
        public string Line { get { return "• " + DisplayName + ": " + FromDisplay + " → " + ToDisplay; } }
    }

    public sealed class NicOriginal
    {
        [XmlAttribute] public string Adapter { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string Keyword { get; set; }
        [XmlAttribute] public string DisplayName { get; set; }
        [XmlAttribute] public string RegistryValue { get; set; }
        [XmlAttribute] public string DisplayValue { get; set; }
        [XmlAttribute] public string SavedUtc { get; set; }
    }

    [XmlRoot("NicOriginals")]
    public sealed class NicOriginalFile
    {
        [XmlElement("Setting")]
        public List<NicOriginal> Settings { get; set; } = new List<NicOriginal>();
    }
}
