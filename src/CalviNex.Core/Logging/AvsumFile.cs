using System;
using System.IO;
using System.Text;

namespace CalviNex.Core.Logging
{
    /// <summary>File header for one AVSUM summary, fixed at 256 bytes.</summary>
    public sealed class AvsumHeader
    {
        /// <summary>
        /// Size is written into the header and ReadFile rejects any other value.
        /// </summary>
        public const int Size = 256;
        public const int CurrentVersion = 1;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AVSM");

        public int ChannelCount;
        public int RowsPerRecord;
        public Guid SessionId;
        public int FileSequence;
        /// <summary>First AVREC sample a record summarizes.</summary>
        public long FirstSampleIndex;

        /// <summary>
        /// Each record holds three doubles per channel: min, max and mean. With 2 channels, a
        /// record is 48 bytes.
        /// </summary>
        public int RecordBytes { get { return ChannelCount * 3 * 8; } }

        public byte[] ToBytes()
        {
            // The fields are written into a zero-filled fixed array, so the unused tail of the 256
            // bytes stays zero. The stream cannot grow past the array.
            var bytes = new byte[Size];
            using (var writer = new BinaryWriter(new MemoryStream(bytes)))
            {
                writer.Write(Magic);
                writer.Write(CurrentVersion);
                writer.Write(Size);
                writer.Write(ChannelCount);
                writer.Write(RowsPerRecord);
                writer.Write(SessionId.ToByteArray());
                writer.Write(FileSequence);
                writer.Write(FirstSampleIndex);
            }
            return bytes;
        }

        public static AvsumHeader ReadFile(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new BinaryReader(fs))
            {
                byte[] magic = reader.ReadBytes(4);
                // ReadBytes returns fewer bytes on a short file instead of throwing, so the length
                // is checked first.
                if (magic.Length < 4 || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
                    throw new InvalidDataException(CoreText.Get("Fmt_NotAvsum"));
                if (reader.ReadInt32() != CurrentVersion) throw new InvalidDataException(CoreText.Get("Fmt_AvsumVersion"));
                if (reader.ReadInt32() != Size) throw new InvalidDataException(CoreText.Get("Fmt_AvsumHeaderSize"));
                // An object initializer runs in textual order, so these reads must stay in the
                // same order as the writes in ToBytes.
                return new AvsumHeader
                {
                    ChannelCount = reader.ReadInt32(),
                    RowsPerRecord = reader.ReadInt32(),
                    SessionId = new Guid(reader.ReadBytes(16)),
                    FileSequence = reader.ReadInt32(),
                    FirstSampleIndex = reader.ReadInt64()
                };
            }
        }
    }
}
