/*
 * Loads a TombEngine .ten level from disk and fills the public fields with what it finds. Load
 * checks the TEN header, then reads the version and two hashes. It then unpacks three LZ4 blocks
 * in a fixed order (media, geometry, dynamic) and hands each one to its own parser through an
 * in-memory reader. Geometry must be parsed before dynamic data, because the dynamic block is
 * checked against the room count and adds names, statics and volumes to the rooms already built.
 * Trigger chains are decoded on demand from the stored floordata words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using K4os.Compression.LZ4;
using PRJ2_Extractor.Models;

namespace PRJ2_Extractor.Core;

/// <summary>
/// Reads a TombEngine .ten level into the editor's own model: textures, geometry, sectors, floordata,
/// lights and dynamic data (items, AI, cameras, sinks, sound sources, event sets, properties).
/// </summary>
public sealed class TenLevel
{
    /// <summary>
    /// Version holds the four raw version bytes that follow the header; VersionText shows only the
    /// first three.
    /// </summary>
    public byte[] Version = new byte[4];
    public List<TenRoom> Rooms = new();
    /// <summary>
    /// FloorData holds raw 16-bit floordata words, kept undecoded until ReadTrigger walks a chain
    /// that starts at a given index.
    /// </summary>
    public short[] FloorData = Array.Empty<short>();
    public List<TenItem> Items = new();
    public List<TenAiObject> AiObjects = new();
    public List<TenCamera> Cameras = new();
    public List<TenFlybyCamera> FlybyCameras = new();
    public List<TenSink> Sinks = new();
    public List<TenSoundSource> SoundSources = new();
    public List<TenEventSet> GlobalEventSets = new();
    public List<TenEventSet> VolumeEventSets = new();
    /// <summary>
    /// Properties stays empty when the dynamic block reports zero property bytes.
    /// </summary>
    public string Properties = "";
    /// <summary>
    /// MediaBlock keeps the whole unpacked media block, even though only the room and animated
    /// texture pages are parsed out of it.
    /// </summary>
    public byte[] MediaBlock = Array.Empty<byte>();
    public List<TenAtlas> RoomAtlases = new();     // loaded room textures, in page order
    public List<TenAtlas> AnimatedAtlases = new(); // loaded animated textures

    /// <summary>
    /// For example, version bytes 1, 3, 2, 0 give "1.3.2".
    /// </summary>
    public string VersionText => $"{Version[0]}.{Version[1]}.{Version[2]}";
    /// <summary>
    /// Both hashes are read from the header and stored; nothing here compares them.
    /// </summary>
    public int SystemHash, LevelHash;

    /// <summary>
    /// Reports whether the file starts with the bytes T, E, N. The fourth header byte is not
    /// checked, and only an IOException is turned into false; any other exception reaches the
    /// caller.
    /// </summary>
    public static bool IsTenFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[4];
            // A file shorter than four bytes fails the length test before any byte is compared.
            return fs.Read(h, 0, 4) == 4 && h[0] == 'T' && h[1] == 'E' && h[2] == 'N';
        }
        catch (IOException) { return false; }
    }

    /// <summary>Returns null on success, otherwise an error message. The progress reports per-chunk %.</summary>
    public string? Load(string path, IProgress<int>? progress = null)
    {
        // Fields are filled in file order, so if the level fails to load, the parts read before
        // the failure stay set.
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            var header = br.ReadBytes(4);
            if (header.Length < 4 || header[0] != 'T' || header[1] != 'E' || header[2] != 'N')
                return "Not a TombEngine level (header is not TEN).";

            Version = br.ReadBytes(4);
            SystemHash = br.ReadInt32();
            LevelHash = br.ReadInt32();
            // Progress jumps through the fixed steps 5, 30, 70 and 100, one after each stage.
            progress?.Report(5);

            // Media: textures + data (only texture pages are kept)
            MediaBlock = ReadBlock(br);
            // Each block gets its own reader over its unpacked bytes, so a parser that reads too
            // much or too little cannot move the file reader; only the dynamic parser checks that
            // it used its whole block.
            using (var mr = new BinaryReader(new MemoryStream(MediaBlock)))
                ReadAtlases(mr);
            progress?.Report(30);

            // Geometry
            var geoBlock = ReadBlock(br);
            using (var gr = new BinaryReader(new MemoryStream(geoBlock)))
                ReadGeometry(gr);
            progress?.Report(70);

            // Dynamic (items, AI, cameras, triggers, sound…)
            var dynBlock = ReadBlock(br);
            using (var dr = new BinaryReader(new MemoryStream(dynBlock)))
                ReadDynamic(dr);
            progress?.Report(100);
            // Null means success. A truncated file raises EndOfStreamException, which is an
            // IOException, so it comes back as a message just like the size checks.
            return null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        { return ex.Message; }
    }

    // ---- chunk helpers ----
    /// <summary>Reads a [long unpacked][long packed][LZ4 chunks…] block into one unpacked buffer.</summary>
    private static byte[] ReadBlock(BinaryReader br)
    {
        // A block starts with its total unpacked length and its packed length, both 64-bit.
        long unpacked = br.ReadInt64();
        long packed = br.ReadInt64();
        // The packed length must fit in what is left of the file, so a damaged size is caught
        // before the buffer is allocated.
        if (unpacked <= 0 || packed <= 0 || packed > br.BaseStream.Length - br.BaseStream.Position)
            throw new InvalidDataException("Data block size is incorrect (older level version?).");
        // Byte arrays are indexed by int, so larger blocks cannot be held in one buffer.
        if (unpacked > int.MaxValue)
            throw new InvalidDataException("Level data block exceeds 2 GB.");
        var packedData = br.ReadBytes((int)packed);
        var output = new byte[unpacked];
        int pos = 0, outPos = 0;
        // The packed data holds a chunk count, then for each chunk its unpacked size, its
        // compressed size and its compressed bytes. Each chunk is decoded into the next part of
        // the output.
        uint chunks = BitConverter.ToUInt32(packedData, pos); pos += 4;
        for (uint c = 0; c < chunks; c++)
        {
            int chunkSize = (int)BitConverter.ToUInt32(packedData, pos); pos += 4;
            int compressedSize = (int)BitConverter.ToUInt32(packedData, pos); pos += 4;
            // Decode returns the number of bytes it wrote; any value other than the declared chunk
            // size counts as a failure.
            int n = LZ4Codec.Decode(packedData, pos, compressedSize, output, outPos, chunkSize);
            if (n != chunkSize) throw new InvalidDataException("LZ4 decompression failed.");
            pos += compressedSize; outPos += chunkSize;
        }
        // The chunk sizes must add up exactly to the header's total. For example, two chunks of
        // 65536 bytes need a declared total of 131072.
        if (outPos != unpacked) throw new InvalidDataException("Decompressed size mismatch.");
        return output;
    }

    /// <summary>
    /// Reads a non-negative int32 count capped at max. The default cap is 1,048,576; callers raise
    /// it for vertex and polygon counts and lower it to 4096 for texture pages.
    /// </summary>
    private static int Count(BinaryReader r, int max = 1_048_576)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > max) throw new InvalidDataException("Level data block has incorrect size (older level version?).");
        return n;
    }

    /// <summary>
    /// Vector components are read as consecutive floats in X, Y, Z, W order.
    /// </summary>
    private static Vector2 V2(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle());
    private static Vector3 V3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Vector4 V4(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private void ReadGeometry(BinaryReader r)
    {
        int roomCount = Count(r);
        Rooms = new List<TenRoom>(roomCount);
        for (int i = 0; i < roomCount; i++)
        {
            var room = new TenRoom { X = r.ReadInt32(), Z = r.ReadInt32(), BottomHeight = r.ReadInt32(), TopHeight = r.ReadInt32() };
            // Positions, colours and effects are stored as three separate runs of posCount Vector3
            // values, 12 bytes each, hence 36 bytes per vertex. For example, 1000 vertices need
            // 36000 bytes left in the block.
            int posCount = Count(r, 1_073_741_824);
            if ((long)posCount * 36 > r.BaseStream.Length - r.BaseStream.Position)
                throw new InvalidDataException("Room vertex count is incorrect.");
            room.Positions = new Vector3[posCount];
            room.Colors = new Vector3[posCount];
            room.Effects = new Vector3[posCount];
            for (int k = 0; k < posCount; k++) room.Positions[k] = V3(r);
            for (int k = 0; k < posCount; k++) room.Colors[k] = V3(r);
            for (int k = 0; k < posCount; k++) room.Effects[k] = V3(r);

            int bucketCount = Count(r);
            for (int b = 0; b < bucketCount; b++)
            {
                // A bucket header is int texture, byte blend mode, int material and bool animated,
                // read in that order.
                var bucket = new TenBucket
                {
                    Texture = r.ReadInt32(), BlendMode = r.ReadByte(), Material = r.ReadInt32(), Animated = r.ReadBoolean()
                };
                int polyCount = Count(r, 1_073_741_824);
                // 24 bytes is only the fixed part of a polygon (three ints and a normal), so this
                // check is a lower bound. A full triangle takes 168 bytes.
                if ((long)polyCount * 24 > r.BaseStream.Length - r.BaseStream.Position)
                    throw new InvalidDataException("Room polygon count is incorrect.");
                bucket.Polygons.Capacity = polyCount;
                for (int p = 0; p < polyCount; p++)
                {
                    var poly = new TenPolygon { Shape = r.ReadInt32(), AnimatedSequence = r.ReadInt32(), AnimatedFrame = r.ReadInt32(), Normal = V3(r) };
                    // Shape 0 is read as a quad with four corners; any other shape value is read
                    // as a triangle.
                    int n = poly.Shape == 0 ? 4 : 3;
                    poly.Indices = new int[n]; poly.Uv = new Vector2[n];
                    for (int j = 0; j < n; j++) poly.Indices[j] = r.ReadInt32();
                    for (int j = 0; j < n; j++) poly.Uv[j] = V2(r);
                    // That is 144 bytes skipped for a quad and 108 for a triangle.
                    r.BaseStream.Seek(3 * n * 12, SeekOrigin.Current); // normal, binormal, tangent unused
                    bucket.Polygons.Add(poly);
                }
                room.Buckets.Add(bucket);
            }

            int portalCount = Count(r);
            for (int p = 0; p < portalCount; p++)
            {
                // A portal is a short room number, three int normal components, then twelve ints
                // of vertex data.
                var portal = new TenPortal { RoomNumber = r.ReadInt16(), NormalX = r.ReadInt32(), NormalY = r.ReadInt32(), NormalZ = r.ReadInt32() };
                for (int j = 0; j < 12; j++) portal.Vertices[j] = r.ReadInt32();
                room.Portals.Add(portal);
            }

            // Z size is stored before X size.
            room.ZSize = r.ReadInt32();
            room.XSize = r.ReadInt32();
            // The product is capped at 1,048,576 sectors, for example 1024 by 1024.
            if (room.XSize < 0 || room.ZSize < 0 || (long)room.XSize * room.ZSize > 1_048_576)
                throw new InvalidDataException("Room size is incorrect.");
            room.Sectors = new TenSector[room.XSize * room.ZSize];
            for (int s = 0; s < room.Sectors.Length; s++)
            {
                // Object initializers run in the order written, so this list is the sector's byte
                // layout: four ints, then a float, two ints and two planes for the floor, the same
                // for the ceiling, a side portal int and eight flags.
                var sec = new TenSector
                {
                    TriggerIndex = r.ReadInt32(), PathfindingBoxId = r.ReadInt32(), Material = r.ReadInt32(), Stopper = r.ReadInt32() != 0,
                    FloorSplitAngle = r.ReadSingle(),
                    FloorPortal = { [0] = r.ReadInt32(), [1] = r.ReadInt32() },
                    FloorPlane = { [0] = V3(r), [1] = V3(r) },
                    CeilingSplitAngle = r.ReadSingle(),
                    CeilingPortal = { [0] = r.ReadInt32(), [1] = r.ReadInt32() },
                    CeilingPlane = { [0] = V3(r), [1] = V3(r) },
                    SidePortal = r.ReadInt32(),
                    Death = r.ReadBoolean(), Monkeyswing = r.ReadBoolean(),
                    ClimbNorth = r.ReadBoolean(), ClimbSouth = r.ReadBoolean(), ClimbEast = r.ReadBoolean(), ClimbWest = r.ReadBoolean(),
                    MarkTriggerer = r.ReadBoolean(), MarkBeetle = r.ReadBoolean()
                };
                room.Sectors[s] = sec;
            }

            int lightCount = Count(r);
            for (int j = 0; j < lightCount; j++)
            {
                // A light is three int coordinates, a float direction, float RGB colour, five
                // float shape values, a type byte and a shadow flag.
                var l = new TenLight { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
                l.Dx = r.ReadSingle(); l.Dy = r.ReadSingle(); l.Dz = r.ReadSingle();
                l.R = r.ReadSingle(); l.G = r.ReadSingle(); l.B = r.ReadSingle();
                l.Intensity = r.ReadSingle(); l.In = r.ReadSingle(); l.Out = r.ReadSingle(); l.Length = r.ReadSingle(); l.Cutoff = r.ReadSingle();
                l.Type = r.ReadByte(); l.CastShadows = r.ReadBoolean();
                room.Lights.Add(l);
            }
            Rooms.Add(room);
        }

        // The floordata length is read directly rather than through Count. It is limited only by
        // the bytes left, at two bytes per word.
        int fd = r.ReadInt32();
        if (fd < 0 || (long)fd * 2 > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException("Floordata size is incorrect.");
        FloorData = new short[fd];
        for (int i = 0; i < fd; i++) FloorData[i] = r.ReadInt16();
    }

    /// <summary>Reads the trigger chain starting at a floordata index. Null if it's not a valid trigger.</summary>
    public TrTrigger? ReadTrigger(int index) => ReadTrigger(FloorData, index, type => type is 1 or 12 or 16 or 17, out _);

    /// <summary>
    /// Reads the trigger chain starting at a floordata index, in any level's floordata. Action types for which hasExtra
    /// is true are followed by an extra word; end is the index after the chain's last word.
    /// </summary>
    internal static TrTrigger? ReadTrigger(short[] floorData, int index, Func<int, bool> hasExtra, out int end)
    {
        // end is set before any early return, so a null result leaves end equal to index.
        end = index;
        // A chain needs at least a header word, a setup word and one action word.
        if (index < 0 || index + 2 >= floorData.Length) return null;
        var trigger = new TrTrigger
        {
            // Bits 8-14; bit 15 marks the sector's last floordata function.
            SubFunction = ((ushort)floorData[index] >> 8) & 0x7F,
            Setup = (ushort)floorData[index + 1],
        };
        // Action words start after the two header words.
        int pos = index + 2;
        ushort value;
        do
        {
            // Running past the end of floordata stops the chain quietly; the actions read so far
            // are still returned.
            if (pos >= floorData.Length) break;
            // Each action word holds the type in bits 10-14, the parameter in the low 10 bits, and
            // an end-of-chain flag in bit 15. For example, 0x8C05 gives type 3, parameter 5, and
            // ends the chain.
            value = (ushort)floorData[pos++];
            int type = (value >> 10) & 0x1F;
            var action = new TrTriggerAction { Type = type, Param = (ushort)(value & 0x3FF) };
            // The instance overload treats types 1, 12, 16 and 17 as having an extra word. When
            // one is read, value becomes that extra word, so the loop's bit-15 test is applied to
            // the extra word, not to the action word.
            if (hasExtra(type)) // action types followed by an extra word
            {
                if (pos >= floorData.Length) break;
                value = (ushort)floorData[pos++];
                action.HasExtra = true;
                action.Extra = value;
            }
            trigger.Actions.Add(action);
        } while ((value & 0x8000) == 0);
        if (trigger.Actions.Count > 0)
        {
            var last = trigger.Actions[^1];
            // On the last action, bit 15 of the extra word is the chain-end marker, so it is
            // cleared from the stored value.
            if (last.HasExtra) { last.Extra &= 0x7FFF; }
        }
        end = pos;
        // With no actions the result is null, but end still moves past the words that were read.
        return trigger.Actions.Count > 0 ? trigger : null;
    }

    // ---- textures ----
    private void ReadAtlases(BinaryReader r)
    {
        // The media block holds four texture groups in this fixed order: room, moveable, static,
        // animated. The middle two are parsed only to step past them.
        RoomAtlases = ReadAtlasGroup(r, keep: true);
        ReadAtlasGroup(r, keep: false); // moveables
        ReadAtlasGroup(r, keep: false); // statics
        AnimatedAtlases = ReadAtlasGroup(r, keep: true);
    }

    private static List<TenAtlas> ReadAtlasGroup(BinaryReader r, bool keep)
    {
        int count = Count(r, 4096);
        var atlases = new List<TenAtlas>(count);
        for (int i = 0; i < count; i++)
        {
            // Each page is width, height, a byte count and that many colour bytes.
            var atlas = new TenAtlas { Width = r.ReadInt32(), Height = r.ReadInt32() };
            int colorSize = r.ReadInt32();
            if (colorSize < 0 || colorSize > r.BaseStream.Length - r.BaseStream.Position)
                throw new InvalidDataException("Texture size is incorrect.");
            // For groups that are not kept, the colour bytes are skipped without being read.
            if (keep) atlas.ColorMap = r.ReadBytes(colorSize);
            else r.BaseStream.Seek(colorSize, SeekOrigin.Current);
            // three optional extra maps per atlas, skipped
            for (int m = 0; m < 3; m++)
            {
                // Each of the three extra maps has a presence flag; only a present map has a size
                // and data to skip.
                if (r.ReadBoolean())
                {
                    int mapSize = r.ReadInt32();
                    if (mapSize < 0 || mapSize > r.BaseStream.Length - r.BaseStream.Position)
                        throw new InvalidDataException("Texture map size is incorrect.");
                    r.BaseStream.Seek(mapSize, SeekOrigin.Current);
                }
            }
            // In groups that are not kept, pages are still parsed, but the returned list stays
            // empty.
            if (keep) atlases.Add(atlas);
        }
        return atlases;
    }

    // ---- dynamic (items, AI, cameras, triggers, sound…) ----
    private static TenEvent ReadEvent(BinaryReader r) => new()
    {
        Type = r.ReadInt32(), Mode = r.ReadInt32(), Function = r.ReadString(), Data = r.ReadString(),
        CallCounter = r.ReadInt32(), Enabled = r.ReadBoolean()
    };

    /// <summary>
    /// The first count must equal the room count from the geometry block, because the per-room
    /// records below are matched to rooms by position in the list.
    /// </summary>
    private void ReadDynamic(BinaryReader r)
    {
        if (Count(r) != Rooms.Count)
            throw new InvalidDataException("Dynamic room data count is inconsistent with room count.");

        foreach (var room in Rooms)
        {
            // Strings are BinaryReader strings, each with its own length prefix.
            room.Name = r.ReadString();
            int tags = Count(r);
            for (int i = 0; i < tags; i++) room.Tags.Add(r.ReadString());
            room.Ambient = V3(r);
            room.FlippedRoom = r.ReadInt32();
            room.Flags = r.ReadInt32();
            room.MeshEffect = r.ReadInt32();
            room.ReverbType = r.ReadInt32();
            room.FlipNumber = r.ReadInt32();

            int statics = Count(r);
            for (int i = 0; i < statics; i++)
            {
                // A static is int position, three unsigned 16-bit rotations in Y, X, Z order,
                // scale, flags, a colour Vector4, slot, hit points and name.
                var st = new TenStatic { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
                st.RotY = r.ReadUInt16(); st.RotX = r.ReadUInt16(); st.RotZ = r.ReadUInt16();
                st.Scale = r.ReadSingle(); st.Flags = r.ReadUInt16();
                st.Color = V4(r); st.Slot = r.ReadUInt16(); st.HitPoints = r.ReadInt16(); st.Name = r.ReadString();
                room.Statics.Add(st);
            }
            int volumes = Count(r);
            for (int i = 0; i < volumes; i++)
            {
                // A volume is type, position, orientation as a Vector4, scale, two flags, name and
                // event-set index.
                var v = new TenVolume { Type = r.ReadInt32() };
                v.Position = V3(r); v.Orientation = V4(r); v.Scale = V3(r);
                v.Enabled = r.ReadBoolean(); v.DetectInAdjacentRooms = r.ReadBoolean();
                v.Name = r.ReadString(); v.EventSetIndex = r.ReadInt32();
                room.Volumes.Add(v);
            }
        }

        int items = Count(r);
        for (int i = 0; i < items; i++)
        {
            // Items store rotations in Y, X, Z order after their position.
            var it = new TenItem { ObjectNumber = r.ReadInt16(), Room = r.ReadInt16(), X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
            it.RotY = r.ReadInt16(); it.RotX = r.ReadInt16(); it.RotZ = r.ReadInt16();
            it.Color = V4(r); it.TriggerFlags = r.ReadInt16(); it.Flags = r.ReadInt16(); it.Name = r.ReadString();
            Items.Add(it);
        }

        int ais = Count(r);
        for (int i = 0; i < ais; i++)
        {
            // AI objects match the item layout but have no colour, and add a box number before the
            // name.
            var ai = new TenAiObject { ObjectNumber = r.ReadInt16(), Room = r.ReadInt16(), X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
            ai.RotY = r.ReadInt16(); ai.RotX = r.ReadInt16(); ai.RotZ = r.ReadInt16();
            ai.TriggerFlags = r.ReadInt16(); ai.Flags = r.ReadInt16(); ai.BoxNumber = r.ReadInt32(); ai.Name = r.ReadString();
            AiObjects.Add(ai);
        }

        int cams = Count(r);
        for (int i = 0; i < cams; i++)
            Cameras.Add(new TenCamera { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), Room = r.ReadInt32(), Flags = r.ReadInt32(), Speed = r.ReadInt32(), Name = r.ReadString() });

        int flybys = Count(r);
        for (int i = 0; i < flybys; i++)
        {
            // The position and target coordinates come first, then the remaining fields in the
            // order of the lines below.
            var fb = new TenFlybyCamera
            {
                X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(),
                TargetX = r.ReadInt32(), TargetY = r.ReadInt32(), TargetZ = r.ReadInt32()
            };
            fb.Sequence = r.ReadInt32(); fb.Camera = r.ReadInt32();
            fb.Fov = r.ReadInt16(); fb.Roll = r.ReadInt16(); fb.Timer = r.ReadInt16(); fb.Speed = r.ReadInt16(); fb.Flags = r.ReadInt16();
            fb.Room = r.ReadInt32(); fb.DofMode = r.ReadInt32(); fb.DofDistance = r.ReadSingle(); fb.DofRange = r.ReadSingle(); fb.DofStrength = r.ReadSingle();
            FlybyCameras.Add(fb);
        }

        int sinks = Count(r);
        for (int i = 0; i < sinks; i++)
            Sinks.Add(new TenSink { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), Strength = r.ReadInt32(), BoxIndex = r.ReadInt32(), Name = r.ReadString() });

        int sounds = Count(r);
        for (int i = 0; i < sounds; i++)
            SoundSources.Add(new TenSoundSource { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), SoundId = r.ReadInt32(), Flags = r.ReadInt32(), Name = r.ReadString() });

        // Animated camera records are read only to step past them: a string, an int and six more
        // bytes each.
        int animCams = Count(r);
        for (int i = 0; i < animCams; i++)
        {
            r.ReadString();
            r.ReadInt32();
            r.BaseStream.Seek(6, SeekOrigin.Current);
        }

        // A non-zero int here means event sets follow; when it is zero, neither group of sets is
        // present.
        if (Count(r) != 0)
        {
            int globalSets = Count(r);
            for (int i = 0; i < globalSets; i++)
            {
                var set = new TenEventSet { Name = r.ReadString() };
                int n = Count(r);
                for (int j = 0; j < n; j++) set.Events.Add(ReadEvent(r));
                GlobalEventSets.Add(set);
            }
            int volumeSets = Count(r);
            for (int i = 0; i < volumeSets; i++)
            {
                // Volume event sets carry an Activators int after the name, which global sets
                // lack.
                var set = new TenEventSet { Name = r.ReadString(), Activators = r.ReadInt32() };
                int n = Count(r);
                for (int j = 0; j < n; j++) set.Events.Add(ReadEvent(r));
                VolumeEventSets.Add(set);
            }
        }

        // Trailing level properties.
        int propBytes = Count(r);
        // The property byte count is used only to tell whether a string follows; the string
        // carries its own length prefix.
        Properties = propBytes > 0 ? r.ReadString() : "";
        // Any leftover bytes mean the layout did not match, so the load fails instead of keeping
        // partly read data.
        if (r.BaseStream.Position != r.BaseStream.Length)
            throw new InvalidDataException($"Dynamic data block was not fully consumed ({r.BaseStream.Length - r.BaseStream.Position} bytes left).");
    }
}
