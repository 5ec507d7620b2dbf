/*
 * Describes the channels the logger records and expands them into per-column expressions.
 * ChannelConfig is an XML-serializable description of one channel. AsyncLayout turns channels into
 * a column count, the expression for each column, a short label and the expressions to check. A
 * scalar gives one column, and a vector gives Size columns of consecutive indexed elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace CalviNex.Core.Logging
{
    // One thing the logger records: either a scalar expression, optionally indexed as
    // Variable(Index1)(Index2), or a vector of Size consecutive elements starting at Index1.
    public enum AsyncKind
    {
        Scalar,
        Vector
    }

    public sealed class ChannelConfig
    {
        [XmlAttribute] public string Variable { get; set; }
        [XmlAttribute] public string Unit { get; set; }
        [XmlAttribute] public string Description { get; set; }
        /// <summary>
        /// With DefaultValue, XmlSerializer leaves out attributes that equal the default. Index1
        /// and Index2 are initialised to -1 to match, so an omitted index reads back as -1.
        /// </summary>
        [XmlAttribute, DefaultValue(AsyncKind.Scalar)] public AsyncKind Type { get; set; }
        [XmlAttribute, DefaultValue(0)] public int Size { get; set; }
        [XmlAttribute, DefaultValue(-1)] public int Index1 { get; set; } = -1;
        [XmlAttribute, DefaultValue(-1)] public int Index2 { get; set; } = -1;

        public ChannelConfig() { }

        public ChannelConfig(string variable, string unit)
        {
            Variable = variable; Unit = unit;
        }

        public ChannelConfig Clone()
        {
            // The copy trims Variable, while Unit and the other fields are copied unchanged.
            return new ChannelConfig((Variable ?? "").Trim(), Unit) { Description = Description, Type = Type, Index1 = Index1, Index2 = Index2, Size = Size };
        }
    }

    // The only place that knows how a ChannelConfig becomes AsyncData() columns.
    public static class AsyncLayout
    {
        public const int MaxVectorSize = 256;
        public const int MaxColumns = 1024;
        /// <summary>
        /// Matches a letter or underscore followed by letters, digits or underscores. IsIdentifier
        /// trims first and treats null as empty, which does not match.
        /// </summary>
        private static readonly Regex Identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

        public static bool IsIdentifier(string s) { return Identifier.IsMatch((s ?? "").Trim()); }

        public static int ColumnCount(ChannelConfig c)
        {
            // A vector with a negative Size counts as zero columns, and a scalar always counts as
            // one.
            return c.Type == AsyncKind.Vector ? Math.Max(0, c.Size) : 1;
        }

        public static int ColumnCount(IEnumerable<ChannelConfig> channels)
        {
            return channels.Sum(c => ColumnCount(c));
        }

        public static string ScalarExpression(ChannelConfig c)
        {
            string v = (c.Variable ?? "").Trim();
            // An Index1 below 0 gives the bare name and ignores Index2. For example, P with Index1
            // 3 gives P(3), and with Index2 2 as well it gives P(3)(2).
            return c.Index1 < 0 ? v : v + "(" + c.Index1.ToString(CultureInfo.InvariantCulture) + ")" + (c.Index2 >= 0 ? "(" + c.Index2.ToString(CultureInfo.InvariantCulture) + ")" : "");
        }

        public static string Element(string variable, int index)
        {
            return (variable ?? "").Trim() + "(" + index.ToString(CultureInfo.InvariantCulture) + ")";
        }

        public static System.Collections.Generic.IList<string> CheckExpressions(ChannelConfig c)
        {
            if (c.Type != AsyncKind.Vector) return new[] { ScalarExpression(c) };
            // A vector checks only its first and last elements: V with Index1 10 and Size 4 gives
            // V(10) and V(13), and a Size of 1 or less gives V(10) alone.
            if (c.Size <= 1) return new[] { Element(c.Variable, c.Index1) };
            return new[] { Element(c.Variable, c.Index1), Element(c.Variable, c.Index1 + c.Size - 1) };
        }

        public static string Label(ChannelConfig c)
        {
            if (c.Type != AsyncKind.Vector) return ScalarExpression(c);
            // For example, V with Index1 10 and Size 4 gives V(10..13).
            return (c.Variable ?? "").Trim() + "(" + c.Index1.ToString(CultureInfo.InvariantCulture)
                 + ".." + (c.Index1 + c.Size - 1).ToString(CultureInfo.InvariantCulture) + ")";
        }

        // Expanded one column per output column, in order:
        //   Scalar  -> one column, the scalar expression
        //   Vector  -> Size columns, VAR(Index1) .. VAR(Index1 + Size - 1)
        public static List<ChannelConfig> Columns(IEnumerable<ChannelConfig> channels)
        {
            List<ChannelConfig> cols = new List<ChannelConfig>();
            foreach (ChannelConfig c in channels)
            {
                if (c.Type != AsyncKind.Vector)
                {
                    // The column keeps only the expression and Unit; Description, the indices and
                    // Type fall back to their defaults, so the column is a plain scalar.
                    cols.Add(new ChannelConfig(ScalarExpression(c), c.Unit));
                }
                else
                {
                    // A Size of zero or less adds no columns, which matches ColumnCount.
                    for (int i = 0; i < c.Size; i++)
                        cols.Add(new ChannelConfig(Element(c.Variable, c.Index1 + i), c.Unit));
                }
            }
            return cols;
        }
    }
}
