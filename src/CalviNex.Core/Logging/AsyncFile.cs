using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalviNex.Core.Logging
{
    /// <summary>AVAS file header — fixed 4096 bytes, same contract as AVREC.
    /// The channel list carries each column's configuration so a
    /// truncated file still names its columns; the async interval and the DC period and
    /// start time ride along for self-description.</summary>
    public sealed class AsyncHeader
    {
        /// <summary>
        /// Field order in ToBytes is the file format: Read consumes exactly that order and rejects
        /// any other Version or Size.
        /// </summary>
        public const int Size = 4096;
        public const int CurrentVersion = 1;
        /// <summary>Columns before the vector payload: Time start/end, UtcTicks, ReadMs.</summary>
        public const int FixedColumns = 4;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AVAS");

        public int Version = CurrentVersion;
        public List<ChannelConfig> Channels = new List<ChannelConfig>();
        public double AsyncIntervalMs;
        public double DcPeriodMs;
        public double DcT0;
        public Guid SessionId;
        public int FileSequence;

        public int ChannelCount { get { return Channels.Count; } }
        public int ColumnCount { get { return AsyncLayout.ColumnCount(Channels); } }
        public List<ChannelConfig> Columns { get { return AsyncLayout.Columns(Channels); } }
        /// <summary>
        /// Example: 3 columns give (4 + 3) * 8 = 56 bytes per row.
        /// </summary>
        public int RowBytes { get { return (FixedColumns + ColumnCount) * 8; } }

        /// <summary>Header bytes needed for this channel list; throws when the list does
        /// not fit the fixed header.</summary>
        public static int MeasureSize(IList<ChannelConfig> channels)
        {
            // Throws InvalidOperationException via ToBytes when the list exceeds Size.
            var tmp = new AsyncHeader();
            tmp.Channels.AddRange(channels);
            return tmp.ToBytes(false).Length;
        }

        /// <param name="padded">false: only the bytes written, without the padding to Size.</param>
        public byte[] ToBytes(bool padded = true)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, new UTF8Encoding(false)))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(Size);
                writer.Write(Channels.Count);
                writer.Write(AsyncIntervalMs);
                writer.Write(DcPeriodMs);
                writer.Write(DcT0);
                writer.Write(SessionId.ToByteArray());
                writer.Write(FileSequence);
                foreach (ChannelConfig c in Channels)
                {
                    writer.Write((byte)c.Type);
                    // Strings are length-prefixed UTF-8, and null is written as empty, so null
                    // reads back as "".
                    writer.Write(c.Variable ?? "");
                    writer.Write(c.Unit ?? "");
                    writer.Write(c.Index1);
                    writer.Write(c.Index2);
                    writer.Write(c.Size);
                }
                writer.Flush();
                // A header of exactly Size bytes is accepted.
                if (ms.Length > Size)
                    throw new InvalidOperationException(CoreText.Format("Fmt_AsyncHeaderTooLong", Size, ms.Length));
                if (!padded)
                    return ms.ToArray();
                var result = new byte[Size];
                // GetBuffer can be longer than the data, so only Length bytes are copied; the rest
                // stays zero padding.
                Array.Copy(ms.GetBuffer(), result, (int)ms.Length);
                return result;
            }
        }

        public static AsyncHeader Read(Stream s)
        {
            var bytes = new byte[Size];
            int total = 0;
            // Stream.Read may return fewer bytes than asked. The loop leaves the stream at Size,
            // where rows begin.
            while (total < Size)
            {
                int n = s.Read(bytes, total, Size - total);
                if (n <= 0) throw new InvalidDataException(CoreText.Get("Fmt_HeaderTruncated"));
                total += n;
            }
            using (var reader = new BinaryReader(new MemoryStream(bytes), new UTF8Encoding(false)))
            {
                byte[] magic = reader.ReadBytes(4);
                if (magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
                    throw new InvalidDataException(CoreText.Get("Fmt_NotAsync"));

                var h = new AsyncHeader();
                h.Version = reader.ReadInt32();
                if (h.Version != CurrentVersion)
                    throw new InvalidDataException(CoreText.Format("Fmt_AsyncVersion", h.Version));
                if (reader.ReadInt32() != Size) throw new InvalidDataException(CoreText.Get("Fmt_AsyncHeaderSize"));
                int channelCount = reader.ReadInt32();
                // A header written with an empty channel list is rejected here.
                if (channelCount < 1 || channelCount > Size)
                    throw new InvalidDataException(CoreText.Format("Fmt_ChannelCount", channelCount));
                h.AsyncIntervalMs = reader.ReadDouble();
                h.DcPeriodMs = reader.ReadDouble();
                h.DcT0 = reader.ReadDouble();
                h.SessionId = new Guid(reader.ReadBytes(16));
                h.FileSequence = reader.ReadInt32();
                for (int i = 0; i < channelCount; i++)
                {
                    var kind = (AsyncKind)reader.ReadByte();
                    var c = new ChannelConfig(reader.ReadString(), reader.ReadString());
                    c.Type = kind;
                    c.Index1 = reader.ReadInt32();
                    c.Index2 = reader.ReadInt32();
                    c.Size = reader.ReadInt32();
                    if (kind != AsyncKind.Scalar && kind != AsyncKind.Vector)
                        throw new InvalidDataException(CoreText.Format("Fmt_AsyncChannelType", (int)kind));
                    // Vector channels must declare 1..65536 elements.
                    if (kind == AsyncKind.Vector && (c.Size < 1 || c.Size > 65536))
                        throw new InvalidDataException(CoreText.Format("Fmt_ChannelCount", c.Size));
                    h.Channels.Add(c);
                }
                return h;
            }
        }

        public static AsyncHeader ReadFile(string path)
        {
            // The sharing flags allow opening a file an AsyncWriter still holds open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
                return Read(fs);
        }

        public long RowCount(long fileLength)
        {
            // Integer division drops a partial trailing row. Example: 56-byte rows and a length of
            // 4096 + 120 give 2 rows.
            return fileLength <= Size ? 0 : (fileLength - Size) / RowBytes;
        }
    }

    /// <summary>Typed column view over a whole load (header included): one array per
    /// column, aligned with the file's rows. Columns are laid out by AsyncLayout, so a
    /// scalar channel and an element of a vector channel are read the same way.</summary>
    public sealed class AsyncData
    {
        public AsyncHeader Header;
        public int Rows;
        public double[] TimeStart, TimeEnd;
        public long[] UtcTicks;
        public double[] ReadMs;
        public double[][] Values; // one per column, each Rows long
    }

    /// <summary>Append-only writer for one AVAS file; the caller chooses when to Flush(true).</summary>
    public sealed class AsyncWriter : IDisposable
    {
        private readonly FileStream _fs;
        private readonly byte[] _row;
        private readonly int _columns;

        public string Path { get; private set; }
        public AsyncHeader Header { get; private set; }
        public long RowCount { get; private set; }

        public AsyncWriter(string path, AsyncHeader header)
        {
            Path = path;
            Header = header;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            byte[] hb = header.ToBytes();
            // CreateNew never overwrites; an existing file throws IOException. The padded header
            // is written first, so rows always start at Size.
            _fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
            _fs.Write(hb, 0, hb.Length);
            // The row buffer is reused for every row, and its width is fixed here from the header.
            _row = new byte[header.RowBytes];
            _columns = header.ColumnCount;
        }

        /// <param name="values">Per-column values, <paramref name="offset"/> onward
        /// (1-D column order).</param>
        public void WriteRow(double timeStart, double timeEnd, long utcTicks,
            double readMs, double[] values, int offset)
        {
            Put(0, timeStart);
            Put(1, timeEnd);
            // ticks (int64) are not doubles: write them as their own bit pattern.
            Buffer.BlockCopy(BitConverter.GetBytes(utcTicks), 0, _row, 2 * 8, 8);
            Put(3, readMs);
            // Offsets are in bytes. values must hold offset + ColumnCount doubles, or BlockCopy
            // throws.
            Buffer.BlockCopy(values, offset * 8, _row, AsyncHeader.FixedColumns * 8, _columns * 8);
            _fs.Write(_row, 0, _row.Length);
            RowCount++;
        }

        private void Put(int column, double v)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(v), 0, _row, column * 8, 8);
        }

        public void Flush(bool toDisk)
        {
            // true forces the data to the disk; false only hands it to the operating system.
            _fs.Flush(toDisk);
        }

        public void Dispose()
        {
            // The stream is disposed even if the final flush throws.
            try { _fs.Flush(true); }
            finally { _fs.Dispose(); }
        }
    }

    /// <summary>Whole-file loader for one AVAS file.</summary>
    public static class AsyncReader
    {
        public static AsyncData ReadFile(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            {
                AsyncHeader header = AsyncHeader.Read(fs);
                long rows = header.RowCount(fs.Length);
                // Keeps each per-column array's byte size, rows * 8, within the int range.
                if (rows > int.MaxValue / 8) throw new InvalidDataException(CoreText.Format("Fmt_ChannelCount", rows));
                int n = (int)rows;
                int columns = header.ColumnCount;
                var data = new AsyncData { Header = header, Rows = n,
                    TimeStart = new double[n], TimeEnd = new double[n], UtcTicks = new long[n],
                    ReadMs = new double[n], Values = new double[columns][] };
                for (int c = 0; c < columns; c++) data.Values[c] = new double[n];

                // Example: 56-byte rows make a 229,376-byte read buffer.
                const int block = 4096;
                var raw = new byte[block * header.RowBytes];
                int rowDoubles = AsyncHeader.FixedColumns + columns;
                // Reading continues right after the header, where Read left the stream.
                for (int first = 0; first < n; first += block)
                {
                    int blockRows = Math.Min(block, n - first);
                    int need = blockRows * header.RowBytes;
                    int got = 0;
                    while (got < need)
                    {
                        int k = fs.Read(raw, got, need - got);
                        // A file that shrinks below its computed length during the load throws
                        // here.
                        if (k <= 0) throw new EndOfStreamException();
                        got += k;
                    }
                    for (int r = 0; r < blockRows; r++)
                    {
                        // rowDoubles * 8 equals RowBytes.
                        int baseIdx = r * rowDoubles * 8;
                        int row = first + r;
                        data.TimeStart[row] = BitConverter.ToDouble(raw, baseIdx);
                        data.TimeEnd[row] = BitConverter.ToDouble(raw, baseIdx + 8);
                        data.UtcTicks[row] = BitConverter.ToInt64(raw, baseIdx + 16);
                        data.ReadMs[row] = BitConverter.ToDouble(raw, baseIdx + 24);
                        for (int c = 0; c < columns; c++)
                            data.Values[c][row] = BitConverter.ToDouble(raw, baseIdx + (AsyncHeader.FixedColumns + c) * 8);
                    }
                }
                return data;
            }
        }
    }
}
