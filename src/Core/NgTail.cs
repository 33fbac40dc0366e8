using System;
using System.Collections.Generic;
using System.Linq;

namespace PRJ2_Extractor.Core
{
    /// <summary>
    /// One chunk of the NG .prj2 tail table.
    ///
    /// A size word with the high bit set extends the size to 31 bits across two words;
    /// otherwise the size is one word. The type word follows the size. The size counts words
    /// including the header. Data excludes the size and type fields.
    /// </summary>
    public sealed record NgChunk(ushort Type, ushort[] Data);

    /// <summary>
    /// The NG chunk table that follows the classic room tail in a .prj2.
    /// The block starts with the u16 'NG' header (18254) and ends with the trailer:
    /// [u32 'NGLE'][u32 block size].
    /// </summary>
    public sealed class NgTail
    {
        public const ushort TagAnimatedTextures = 0x8002;
        public const ushort TagRemapObjects     = 0x8005;
        public const ushort TagExtraInfoRooms   = 0x8009;
        public const ushort TagLevelFlags       = 0x800D;
        public const ushort TagRemapTails       = 0x8018;
        public const ushort TagRemapStatics     = 0x8021;
        public const ushort TagVersionHeader    = 0x8024;
        public const ushort TagRemapRooms       = 0x8037;

        /// <summary>Level flag: the expanded trigger format.</summary>
        public const int FlagNewTriggers = 1;

        public IReadOnlyList<NgChunk> Chunks { get; }
        public string? Version { get; }      // 0x8024: four words joined with dots
        public int? LevelFlags { get; }      // 0x800D: bit 0 = FlagNewTriggers

        /// <summary>True when the file declares the expanded NG trigger format, or has no level flags.</summary>
        public bool UsesNgTriggers => !LevelFlags.HasValue || (LevelFlags.Value & FlagNewTriggers) != 0;

        private NgTail(List<NgChunk> chunks)
        {
            Chunks = chunks;
            // Only the first chunk of a given type is used here and in Find; later chunks of the
            // same type are ignored.
            var flags = chunks.FirstOrDefault(c => c.Type == TagLevelFlags);
            // A shorter chunk leaves LevelFlags null, which UsesNgTriggers treats as NG triggers.
            if (flags?.Data is { Length: >= 2 })
                LevelFlags = flags.Data[0] | (flags.Data[1] << 16);
            var ver = chunks.FirstOrDefault(c => c.Type == TagVersionHeader);
            if (ver?.Data is { Length: >= 4 })
                Version = $"{ver.Data[0]}.{ver.Data[1]}.{ver.Data[2]}.{ver.Data[3]}";
        }

        public NgChunk? Find(ushort type)
            => Chunks.FirstOrDefault(c => c.Type == type);

        /// <summary>
        /// Reads the remap-statics chunk as (slot, id) word pairs. Each pair with a non-negative id
        /// is keyed (slot, id) and maps to its pair index. First occurrence wins.
        /// </summary>
        public Dictionary<(int Main, int Sub), uint> StaticScriptIds()
        {
            var ids = new Dictionary<(int Main, int Sub), uint>();
            var chunk = Find(TagRemapStatics);
            if (chunk is null)
                return ids;
            // An odd trailing word is ignored.
            for (int k = 0; k < chunk.Data.Length / 2; k++)
            {
                short slot = (short)chunk.Data[k * 2];
                short id = (short)chunk.Data[k * 2 + 1];
                // Skipped negative ids still advance k, so a value is the pair's position in the
                // chunk, not a count of kept pairs.
                if (id >= 0)
                    ids.TryAdd((slot, id), (uint)k);
            }
            return ids;
        }

        /// <summary>Parse the chunk table, or null if the tail is missing/garbled (classic prj2 or truncated).</summary>
        public static NgTail? TryRead(byte[] file)
        {
            if (file.Length < 16)
                return null;

            // Tail trailer: NGLE 4B @ [len-8], and NG extended block size @ [len-4] (includes its own 18254 header).
            if (BitConverter.ToUInt32(file, file.Length - 8) != 0x454C474Eu)
                return null;

            uint block = BitConverter.ToUInt32(file, file.Length - 4);
            // Below 12 the header and trailer cannot fit. Above the file length, start would go
            // negative.
            if (block < 12 || block > file.Length)
                return null;

            int start = file.Length - (int)block;
            if (BitConverter.ToUInt16(file, start) != 18254)
                return null;

            // Counts the words between the 2-byte header and the 8-byte trailer. For example,
            // block 20 gives (20 - 10) / 2 = 5 words. An odd byte is dropped.
            int count = (int)(block - 2 - 8) / 2;
            var d = new ushort[count];
            for (int i = 0; i < count; i++)
                d[i] = BitConverter.ToUInt16(file, start + 2 + 2 * i);

            var chunks = new List<NgChunk>();
            int p = 0;
            while (p < count)
            {
                int tagSize, headerLen, type;
                if ((d[p] & 0x8000) != 0)
                {
                    // The extended header needs three words, so the table stops rather than
                    // reading past d.
                    if (p + 2 >= count) break;
                    // For example, words 0x8001, 0x0002 give a size of 0x10002 = 65538 words.
                    tagSize   = ((d[p] & 0x7FFF) << 16) | d[p + 1];
                    headerLen = 3;
                    type      = d[p + 2];
                }
                else
                {
                    if (p + 1 >= count) break;
                    tagSize   = d[p];
                    headerLen = 2;
                    type      = d[p + 1];
                }

                if (tagSize == 0)   // terminator
                    break;

                if (tagSize < headerLen || tagSize > count - p)
                {
                    // Trailing garbage after the real chunks (seen in some files) - keep what parsed.
                    return chunks.Count > 0 ? new NgTail(chunks) : null;
                }

                var data = new ushort[tagSize - headerLen];
                Array.Copy(d, p + headerLen, data, 0, data.Length);
                chunks.Add(new NgChunk((ushort)type, data));
                // tagSize is at least headerLen, so p always moves forward by at least two.
                p += tagSize;
            }

            return new NgTail(chunks);
        }
    }
}
