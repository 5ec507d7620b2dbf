using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalviNex.Core.Logging
{
    /// <summary>File header for one AVREC recording, fixed at 4096 bytes.
    /// The channel list in the header describes the recorded
    /// column set so a truncated file still identifies its columns.</summary>
    public sealed class AvrecHeader
    {
        /// <summary>
        /// Size is written into every header and Read rejects any other value, so changing it makes
        /// existing files unreadable. Row data always starts at byte Size, and RowCount relies on
        /// that.
        /// </summary>
        public const int Size = 4096;
        public const int CurrentVersion = 1;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AVRC");

        public int Version = CurrentVersion;
        /// <summary>The recorded channels, in file column order.</summary>
        public List<ChannelConfig> Channels = new List<ChannelConfig>();
        public double RequestedPeriodMs;
        public double ActualPeriodMs;
        public Guid SessionId;
        public int FileSequence;
        public long FirstSampleIndex;
        public DateTime FirstRowUtc;          // UTC of the row's WriteTime
        public double FirstRowControllerTime; // ms, same moment

        public int ChannelCount { get { return Channels.Count; } }
        /// <summary>
        /// Column 0 is the row's time stamp and the channels follow it, so there is one more column
        /// than channels. Every column is an 8-byte double: 3 channels give 4 columns and 32-byte
        /// rows.
        /// </summary>
        public int Columns { get { return ChannelCount + 1; }}
        public int RowBytes { get { return Columns * 8; }}

        /// <summary>Header bytes needed for this channel list. The header is a fixed
        /// 4096-byte contract and every channel entry persists two
        /// strings, so a sizeable selection can outgrow it; then this throws with the size needed.</summary>
        public static int MeasureSize(IList<ChannelConfig> channels)
        {
            // This serializes a throwaway header unpadded, so the InvalidOperationException from
            // ToBytes reaches the caller when the list does not fit.
            var tmp = new AvrecHeader();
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
                writer.Write(RequestedPeriodMs);
                writer.Write(ActualPeriodMs);
                writer.Write(SessionId.ToByteArray());
                writer.Write(FileSequence);
                // Reserved slot. Read skips it, and it must stay in place to keep the offsets of
                // every field after it.
                writer.Write(0); // reserved
                writer.Write(FirstSampleIndex);
                // Stored as UTC ticks, and Read rebuilds the value with DateTimeKind.Utc. A value
                // of Unspecified kind is treated as local time by ToUniversalTime.
                writer.Write(FirstRowUtc.ToUniversalTime().Ticks);
                writer.Write(FirstRowControllerTime);
                foreach (ChannelConfig c in Channels)
                {
                    // A null name is written as an empty string. BinaryWriter prefixes each string
                    // with its length, so long names grow the header.
                    writer.Write(c.Variable ?? "");
                    writer.Write(c.Unit ?? "");
                }
                writer.Flush();
                // This check runs before padding, so the message can report the real length.
                if (ms.Length > Size)
                    throw new InvalidOperationException(CoreText.Format("Fmt_HeaderTooLong", Size, ms.Length));
                if (!padded)
                    return ms.ToArray();
                var result = new byte[Size];
                // GetBuffer can be longer than the data written, so only Length bytes are copied
                // and the rest of the header stays zero.
                Array.Copy(ms.GetBuffer(), result, (int)ms.Length);
                return result;
            }
        }

        public static AvrecHeader Read(Stream s)
        {
            var bytes = new byte[Size];
            int total = 0;
            // Stream.Read may return fewer bytes than requested, so this loops until the whole
            // header is in. An end of stream before Size counts as a truncated header.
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
                    throw new InvalidDataException(CoreText.Get("Fmt_NotAvrec"));

                var h = new AvrecHeader();
                h.Version = reader.ReadInt32();
                if (h.Version != CurrentVersion)
                    throw new InvalidDataException(CoreText.Format("Fmt_AvrecVersion", h.Version));
                int headerSize = reader.ReadInt32();
                if (headerSize != Size) throw new InvalidDataException(CoreText.Get("Fmt_AvrecHeaderSize"));
                int channelCount = reader.ReadInt32();
                // The count is bounded before the loop so a corrupt value cannot drive the string
                // reads. At least one channel is guaranteed from here on.
                if (channelCount < 1 || channelCount > 64) throw new InvalidDataException(CoreText.Format("Fmt_ChannelCount", channelCount));
                h.RequestedPeriodMs = reader.ReadDouble();
                h.ActualPeriodMs = reader.ReadDouble();
                h.SessionId = new Guid(reader.ReadBytes(16));
                h.FileSequence = reader.ReadInt32();
                reader.ReadInt32();
                h.FirstSampleIndex = reader.ReadInt64();
                h.FirstRowUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                h.FirstRowControllerTime = reader.ReadDouble();
                for (int i = 0; i < channelCount; i++)
                    h.Channels.Add(new ChannelConfig(reader.ReadString(), reader.ReadString()));
                return h;
            }
        }

        public static AvrecHeader ReadFile(string path)
        {
            // ReadWrite and Delete sharing let the header be read while a writer still holds the
            // file open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
                return Read(fs);
        }

        /// <summary>Row count implied by a file of this length.</summary>
        public long RowCount(long fileLength)
        {
            // A partial trailing row is not counted. With RowBytes 32, a length of 4096 + 100
            // gives 3 rows and 4 leftover bytes.
            return fileLength <= Size ? 0 : (fileLength - Size) / RowBytes;
        }
    }
}
