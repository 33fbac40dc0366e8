using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using PRJ2_Extractor.Models;

namespace PRJ2_Extractor.Core;

/// <summary>
/// Reads a classic Tomb Raider 1-5 level (.phd/.tub, .tr2, .tr4 incl. TRNG, .trc): rooms, sectors and their floordata,
/// entities, AI objects, cameras, flyby cameras, sound sources and the texture tiles. Meshes, animations, models,
/// boxes, zones, object and sprite textures and sounds are skipped. Objects use the same plain models as the TombEngine
/// reader, so TenObjects places both alike.
/// </summary>
public sealed class TrLevel
{
    /// <summary>1 to 5: Tomb Raider 1 to 5.</summary>
    public int Game;
    /// <summary>The NG chunk table of a TRNG level, or null.</summary>
    public NgTail? Ng;
    /// <summary>A TRNG level that uses the NG trigger format.</summary>
    public bool IsNg;
    public TrRoom[] Rooms = Array.Empty<TrRoom>();
    public short[] FloorData = Array.Empty<short>();
    public List<TenItem> Items = new();
    public List<TenAiObject> AiObjects = new();
    /// <summary>Cameras and sinks share one list; an UnderwaterCurrent trigger action names a sink.</summary>
    public List<TenCamera> Cameras = new();
    public List<TenFlybyCamera> FlybyCameras = new();
    public List<TenSoundSource> SoundSources = new();
    /// <summary>The texture tiles, 256x256 each, stacked top to bottom in 32-bit BGRA.</summary>
    public byte[] Atlas = Array.Empty<byte>();

    private const int TileBytes = 256 * 256 * 4;

    /// <summary>Returns null on success, otherwise an error message. The progress reports %.</summary>
    public string? Load(string path, IProgress<int>? progress = null)
    {
        try
        {
            byte[] file = File.ReadAllBytes(path);
            using var br = new BinaryReader(new MemoryStream(file));
            uint version = br.ReadUInt32();
            Game = version switch
            {
                0x20 => 1,
                0x2D => 2,
                0xFF080038 or 0xFF180038 or 0xFF180034 => 3,
                0x00345254 => Path.GetExtension(path).Equals(".trc", StringComparison.OrdinalIgnoreCase) ? 5 : 4,
                _ => 0
            };
            if (Game == 0)
                return $"Not a Tomb Raider 1-5 level (unknown version 0x{version:X8}).";
            progress?.Report(5);

            if (Game <= 3)
                ReadTr1To3(br, progress);
            else
                ReadTr4To5(br, progress);

            // A TRNG level is a .tr4 file with an NG tail; its triggers carry extra words only when it says so.
            Ng = Game == 4 ? NgTail.TryRead(file) : null;
            IsNg = Ng?.UsesNgTriggers == true;
            foreach (TrRoom room in Rooms)
                foreach (TrSector sector in room.Sectors)
                    sector.FloorInfo = ParseFloorData(sector.FDindex);
            progress?.Report(100);
            return null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        { return ex.Message; }
    }

    // ---- whole-file layouts ----

    private void ReadTr1To3(BinaryReader r, IProgress<int>? progress)
    {
        if (Game >= 2)
            Skip(r, 1, 768 + 1024); // 8-bit and 16-bit palettes
        uint tiles = r.ReadUInt32();
        byte[] tiles8 = Bytes(r, tiles * 65536L);
        if (Game >= 2)
            Atlas = Argb1555ToBgra(Bytes(r, tiles * 131072L));
        progress?.Report(30);

        ReadLevelData(r, progress);

        if (Game == 1)
        {
            Skip(r, 1, 8192); // light map
            byte[] palette = Bytes(r, 768);
            Atlas = PaletteToBgra(tiles8, palette);
        }
    }

    private void ReadTr4To5(BinaryReader r, IProgress<int>? progress)
    {
        int tiles = r.ReadUInt16() + r.ReadUInt16() + r.ReadUInt16(); // room, object and bump tiles
        Atlas = Inflate(r);
        if (Atlas.Length < (long)tiles * TileBytes)
            throw new InvalidDataException("The level's texture tiles are incomplete.");
        SkipChunk(r); // 16-bit tiles
        SkipChunk(r); // sky and font tiles
        progress?.Report(30);

        if (Game == 4)
        {
            using var data = new BinaryReader(new MemoryStream(Inflate(r)));
            ReadLevelData(data, progress);
        }
        else
        {
            Skip(r, 1, 2 + 2 + 28); // Lara type, weather type, padding
            r.ReadUInt32(); // uncompressed size
            Need(r, r.ReadUInt32()); // TR5's level data is not compressed
            ReadLevelData(r, progress);
        }
    }

    /// <summary>From the unused word before the rooms up to the entities (TR1) or AI objects (TR4/TR5).</summary>
    private void ReadLevelData(BinaryReader r, IProgress<int>? progress)
    {
        r.ReadUInt32(); // unused
        Rooms = new TrRoom[r.ReadUInt16()];
        for (int i = 0; i < Rooms.Length; i++)
            Rooms[i] = Game == 5 ? ReadTr5Room(r) : ReadRoom(r);
        progress?.Report(70);

        uint floorData = r.ReadUInt32();
        Need(r, floorData * 2L);
        FloorData = new short[floorData];
        for (int i = 0; i < FloorData.Length; i++)
            FloorData[i] = r.ReadInt16();

        SkipCounted(r, 2); // mesh data words
        SkipCounted(r, 4); // mesh pointers
        SkipCounted(r, Game >= 4 ? 40 : 32); // animations
        SkipCounted(r, 6); // state changes
        SkipCounted(r, 8); // animation dispatches
        SkipCounted(r, 2); // animation commands
        SkipCounted(r, 4); // mesh trees
        SkipCounted(r, 2); // frames
        SkipCounted(r, Game == 5 ? 20 : 18); // models
        SkipCounted(r, 32); // static meshes
        if (Game <= 2)
            SkipCounted(r, 20); // object textures
        if (Game >= 4)
            Skip(r, 1, Game == 4 ? 3 : 4); // "SPR"
        SkipCounted(r, 16); // sprite textures
        SkipCounted(r, 8); // sprite sequences

        uint cameras = r.ReadUInt32();
        for (uint i = 0; i < cameras; i++)
            Cameras.Add(new TenCamera { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), Room = r.ReadInt16(), Flags = r.ReadUInt16() });

        if (Game >= 4)
        {
            uint flybys = r.ReadUInt32();
            for (uint i = 0; i < flybys; i++)
            {
                var fb = new TenFlybyCamera
                {
                    X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(),
                    TargetX = r.ReadInt32(), TargetY = r.ReadInt32(), TargetZ = r.ReadInt32()
                };
                fb.Sequence = r.ReadByte(); fb.Camera = r.ReadByte();
                fb.Fov = r.ReadInt16(); fb.Roll = r.ReadInt16(); fb.Timer = r.ReadInt16(); fb.Speed = r.ReadInt16(); fb.Flags = r.ReadInt16();
                fb.Room = (int)r.ReadUInt32();
                FlybyCameras.Add(fb);
            }
        }

        uint sounds = r.ReadUInt32();
        for (uint i = 0; i < sounds; i++)
            SoundSources.Add(new TenSoundSource { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), SoundId = r.ReadUInt16(), Flags = r.ReadUInt16() });

        uint boxes = SkipCounted(r, Game == 1 ? 20 : 8);
        SkipCounted(r, 2); // overlaps
        // Zones: six words per box in TR1 (three zones, each for normal and flipped rooms), ten from TR2 on.
        Skip(r, boxes, Game == 1 ? 12 : 20);
        SkipCounted(r, 2); // animated textures
        if (Game >= 4)
            Skip(r, 1, Game == 4 ? 4 : 5); // UV rotate count and "TEX"
        if (Game >= 3)
            SkipCounted(r, Game switch { 3 => 20, 4 => 38, _ => 40 }); // object textures

        uint entities = r.ReadUInt32();
        for (uint i = 0; i < entities; i++)
        {
            var it = new TenItem { ObjectNumber = r.ReadInt16(), Room = r.ReadInt16(), X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
            it.RotY = r.ReadInt16();
            r.ReadInt16(); // intensity
            if (Game is 2 or 3)
                r.ReadInt16(); // second intensity
            else if (Game >= 4)
                it.TriggerFlags = r.ReadInt16(); // OCB
            it.Flags = r.ReadInt16();
            // Entities keep their room's lighting: a neutral colour.
            it.Color = new Vector4(0.5f, 0.5f, 0.5f, 1f);
            Items.Add(it);
        }

        if (Game >= 4)
        {
            uint ais = r.ReadUInt32();
            for (uint i = 0; i < ais; i++)
            {
                var ai = new TenAiObject { ObjectNumber = r.ReadInt16(), Room = r.ReadInt16(), X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
                ai.TriggerFlags = r.ReadInt16(); ai.Flags = r.ReadInt16(); ai.RotY = (short)r.ReadInt32();
                AiObjects.Add(ai);
            }
        }
    }

    // ---- rooms ----

    /// <summary>A TR1-TR4 room: info, mesh words, portals, sectors, ambient, lights, statics, flip and flags.</summary>
    private TrRoom ReadRoom(BinaryReader r)
    {
        var room = new TrRoom { X = r.ReadInt32(), Z = r.ReadInt32(), YBottom = r.ReadInt32(), YTop = r.ReadInt32() };
        SkipCounted(r, 2); // the room mesh's data words
        ReadPortals(r, room);
        room.NumZ = r.ReadUInt16();
        room.NumX = r.ReadUInt16();
        ReadSectors(r, room);

        if (Game == 4)
            room.Ambient = Rgb(r.ReadUInt32());
        else
        {
            // 0 is bright, 0x1FFF dark.
            room.Ambient = new Vector3(1f - Math.Clamp(r.ReadInt16() / 8191f, 0f, 1f));
            if (Game == 2)
                r.ReadInt16(); // second intensity
            if (Game >= 2)
                r.ReadInt16(); // light mode
        }

        int lights = r.ReadUInt16();
        for (int i = 0; i < lights; i++)
            room.Lights.Add(Game switch { 1 or 2 => ReadTr1Light(r), 3 => ReadTr3Light(r), _ => ReadTr4Light(r) });

        int statics = r.ReadUInt16();
        for (int i = 0; i < statics; i++)
            room.Statics.Add(ReadStatic(r));

        room.AlternateRoom = r.ReadInt16();
        room.Flags = r.ReadUInt16();
        if (Game >= 3)
        {
            r.ReadByte(); // water scheme
            r.ReadByte(); // reverb
            byte group = r.ReadByte(); // a filler in TR3
            if (Game == 4)
                room.AlternateGroup = group;
        }
        return room;
    }

    /// <summary>A TR5 room: a 216-byte header, lights, fog bulbs, sectors, portals and statics, then layers, faces and vertices.</summary>
    private TrRoom ReadTr5Room(BinaryReader r)
    {
        if (r.ReadUInt32() != 0x414C4558) // "XELA"
            throw new InvalidDataException("A TR5 room does not start with its XELA mark.");
        uint size = r.ReadUInt32();
        long end = r.BaseStream.Position + size;
        Need(r, size);
        Skip(r, 1, 20); // separators and offsets
        var room = new TrRoom { X = r.ReadInt32() };
        r.ReadInt32(); // y
        room.Z = r.ReadInt32(); room.YBottom = r.ReadInt32(); room.YTop = r.ReadInt32();
        room.NumZ = r.ReadUInt16();
        room.NumX = r.ReadUInt16();
        room.Ambient = Rgb(r.ReadUInt32());
        int lights = r.ReadUInt16();
        int statics = r.ReadUInt16();
        r.ReadByte(); // reverb
        room.AlternateGroup = r.ReadByte();
        r.ReadUInt16(); // water scheme
        Skip(r, 1, 20); // fillers and separators
        room.AlternateRoom = r.ReadInt16();
        room.Flags = r.ReadUInt16();
        Skip(r, 1, 76); // unknowns, position, face counts, light offsets and the second light count
        uint fogBulbs = r.ReadUInt32();
        Skip(r, 1, 48); // the rest of the header

        for (int i = 0; i < lights; i++)
            room.Lights.Add(ReadTr5Light(r));
        Skip(r, fogBulbs, 36); // fog bulbs
        ReadSectors(r, room);
        ReadPortals(r, room);
        r.ReadUInt16(); // separator
        for (int i = 0; i < statics; i++)
            room.Statics.Add(ReadStatic(r));
        r.BaseStream.Seek(end, SeekOrigin.Begin); // layers, faces and vertices
        return room;
    }

    private static void ReadPortals(BinaryReader r, TrRoom room)
    {
        int portals = r.ReadUInt16();
        for (int i = 0; i < portals; i++)
        {
            var portal = new TenPortal { RoomNumber = (short)r.ReadUInt16(), NormalX = r.ReadInt16(), NormalY = r.ReadInt16(), NormalZ = r.ReadInt16() };
            for (int j = 0; j < 12; j++) portal.Vertices[j] = r.ReadInt16();
            room.Portals.Add(portal);
        }
    }

    private static void ReadSectors(BinaryReader r, TrRoom room)
    {
        Need(r, (long)room.NumX * room.NumZ * 8);
        room.Sectors = new TrSector[room.NumX * room.NumZ];
        for (int s = 0; s < room.Sectors.Length; s++)
            room.Sectors[s] = new TrSector
            {
                FDindex = r.ReadUInt16(), BoxIndex = r.ReadUInt16(), RoomBelow = r.ReadByte(), Floor = r.ReadSByte(),
                RoomAbove = r.ReadByte(), Ceiling = r.ReadSByte()
            };
    }

    /// <summary>TR1 has one intensity and fade, TR2 two of each; the light is a white point light.</summary>
    private TenLight ReadTr1Light(BinaryReader r)
    {
        var l = new TenLight { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), Type = 1, R = 0.5f, G = 0.5f, B = 0.5f };
        l.Intensity = r.ReadUInt16() / 8191f;
        if (Game == 2)
            r.ReadUInt16();
        l.Out = r.ReadUInt32();
        if (Game == 2)
            r.ReadUInt32();
        return l;
    }

    /// <summary>A TR3 sun (type 0) keeps a direction; a point light (type 1) an intensity and fade.</summary>
    private static TenLight ReadTr3Light(BinaryReader r)
    {
        var l = new TenLight { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
        l.R = r.ReadByte() / 255f; l.G = r.ReadByte() / 255f; l.B = r.ReadByte() / 255f;
        l.Type = r.ReadByte();
        if (l.Type == 0)
        {
            l.Dx = r.ReadInt16(); l.Dy = r.ReadInt16(); l.Dz = r.ReadInt16();
            r.ReadInt16(); // unused
            l.Intensity = 1f;
        }
        else
        {
            l.Intensity = r.ReadInt32() / 8191f;
            l.Out = r.ReadInt32();
        }
        return l;
    }

    private static TenLight ReadTr4Light(BinaryReader r)
    {
        var l = new TenLight { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32() };
        l.R = r.ReadByte() / 255f; l.G = r.ReadByte() / 255f; l.B = r.ReadByte() / 255f;
        l.Type = r.ReadByte();
        r.ReadByte(); // filler
        l.Intensity = r.ReadByte() / 255f;
        l.In = r.ReadSingle(); l.Out = r.ReadSingle(); l.Length = r.ReadSingle(); l.Cutoff = r.ReadSingle();
        l.Dx = r.ReadSingle(); l.Dy = r.ReadSingle(); l.Dz = r.ReadSingle();
        return l;
    }

    private static TenLight ReadTr5Light(BinaryReader r)
    {
        var l = new TenLight { X = (int)r.ReadSingle(), Y = (int)r.ReadSingle(), Z = (int)r.ReadSingle() };
        l.R = r.ReadSingle(); l.G = r.ReadSingle(); l.B = r.ReadSingle();
        r.ReadUInt32(); // separator
        l.In = r.ReadSingle(); l.Out = r.ReadSingle();
        r.ReadSingle(); r.ReadSingle(); // radians in and out
        l.Length = l.Cutoff = r.ReadSingle(); // range
        l.Dx = r.ReadSingle(); l.Dy = r.ReadSingle(); l.Dz = r.ReadSingle();
        Skip(r, 1, 24); // the same position and direction as integers
        l.Type = r.ReadByte();
        Skip(r, 1, 3); // filler
        l.Intensity = 1f;
        return l;
    }

    /// <summary>TR1 has one intensity, TR2 two; TR3-TR5 a 15-bit colour and an unused word.</summary>
    private TenStatic ReadStatic(BinaryReader r)
    {
        var st = new TenStatic { X = r.ReadInt32(), Y = r.ReadInt32(), Z = r.ReadInt32(), RotY = r.ReadUInt16(), Scale = 1f };
        ushort light = r.ReadUInt16();
        if (Game >= 2)
            r.ReadUInt16();
        st.Color = Game >= 3
            ? new Vector4(((light >> 10) & 31) / 31f, ((light >> 5) & 31) / 31f, (light & 31) / 31f, 1f)
            : new Vector4(0.5f, 0.5f, 0.5f, 1f);
        st.Slot = r.ReadUInt16();
        return st;
    }

    // ---- floordata ----

    /// <summary>Parses a sector's floordata functions, from its FDindex to the function with the end bit.</summary>
    private List<ParsedFloorData>? ParseFloorData(int index)
    {
        // Index 0 is the dummy entry of sectors without floordata.
        if (index <= 0 || index >= FloorData.Length)
            return null;
        var list = new List<ParsedFloorData>();
        int pos = index;
        while (pos < FloorData.Length)
        {
            int start = pos;
            ushort entry = (ushort)FloorData[pos++];
            var fd = new ParsedFloorData { Function = entry & 0x1F, SubFunction = (entry >> 8) & 0x7F };
            switch (fd.Function)
            {
                case 1 when pos < FloorData.Length: // portal
                    fd.Values = new[] { (int)(ushort)FloorData[pos++] };
                    break;
                case 2 or 3 when pos < FloorData.Length: // floor or ceiling slant: low byte X, high byte Z
                    ushort slant = (ushort)FloorData[pos++];
                    fd.Values = new[] { (int)(sbyte)(slant & 0xFF), (sbyte)(slant >> 8) };
                    break;
                case 4:
                    fd.Trigger = TenLevel.ReadTrigger(FloorData, start, HasExtraWord, out pos);
                    break;
                case 5: // kill
                case 6 when Game >= 2: // climbable walls
                case 19 when Game >= 3: // monkeyswing
                case 20 when Game >= 3: // TR3 minecart left, TR4/TR5 trigger triggerer
                case 21 when Game is 3 or 4: // TR3 minecart right, TR4 beetle
                    break;
                case >= 7 and <= 18 when Game >= 3 && pos < FloorData.Length: // triangulation
                    ushort corners = (ushort)FloorData[pos++];
                    fd.Values = new[]
                    {
                        Signed5(entry >> 5), Signed5(entry >> 10),
                        (corners >> 4) & 15, (corners >> 8) & 15, corners & 15, (corners >> 12) & 15
                    };
                    break;
                default:
                    return list;
            }
            list.Add(fd);
            if ((entry & 0x8000) != 0)
                break;
        }
        return list;
    }

    /// <summary>The indices of the camera entries that some trigger's UnderwaterCurrent action (type 2) names: sinks.</summary>
    public HashSet<int> SinkIndices() => Rooms.SelectMany(r => r.Sectors).SelectMany(s => s.FloorInfo ?? new List<ParsedFloorData>())
        .SelectMany(f => f.Trigger?.Actions ?? new List<TrTriggerAction>())
        .Where(a => a.Type == 2).Select(a => (int)a.Param).ToHashSet();

    /// <summary>Camera actions, TR4/TR5 flyby actions and, in a TRNG level, flipeffects and actions take an extra word.</summary>
    private bool HasExtraWord(int type) => type == 1 || (Game >= 4 && type == 12) || (IsNg && type is 9 or 11);

    private static int Signed5(int value) => ((value & 31) ^ 16) - 16;

    // ---- helpers ----

    private static Vector3 Rgb(uint argb) => new(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f);

    private static void Need(BinaryReader r, long bytes)
    {
        if (bytes < 0 || bytes > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException("The level file is truncated or damaged.");
    }

    private static void Skip(BinaryReader r, long count, int size)
    {
        Need(r, count * size);
        r.BaseStream.Seek(count * size, SeekOrigin.Current);
    }

    /// <summary>Skips a section of a uint32 count and count elements of the given size; returns the count.</summary>
    private static uint SkipCounted(BinaryReader r, int size)
    {
        uint count = r.ReadUInt32();
        Skip(r, count, size);
        return count;
    }

    private static byte[] Bytes(BinaryReader r, long count)
    {
        Need(r, count);
        return r.ReadBytes((int)count);
    }

    /// <summary>A zlib chunk: uncompressed size, compressed size, then the compressed bytes.</summary>
    private static byte[] Inflate(BinaryReader r)
    {
        uint size = r.ReadUInt32();
        byte[] packed = Bytes(r, r.ReadUInt32());
        if (size > Array.MaxLength)
            throw new InvalidDataException("A compressed block of the level is too large.");
        var output = new byte[size];
        using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        zlib.ReadExactly(output);
        return output;
    }

    private static void SkipChunk(BinaryReader r)
    {
        r.ReadUInt32();
        Skip(r, r.ReadUInt32(), 1);
    }

    /// <summary>TR1's 8-bit tiles through the palette, whose 6-bit values are multiplied by 4; index 0 is transparent.</summary>
    private static byte[] PaletteToBgra(byte[] indices, byte[] palette)
    {
        var bgra = new byte[indices.Length * 4];
        for (int i = 0; i < indices.Length; i++)
        {
            int c = indices[i] * 3;
            bgra[i * 4] = (byte)(palette[c + 2] * 4);
            bgra[i * 4 + 1] = (byte)(palette[c + 1] * 4);
            bgra[i * 4 + 2] = (byte)(palette[c] * 4);
            bgra[i * 4 + 3] = indices[i] == 0 ? (byte)0 : (byte)255;
        }
        return bgra;
    }

    /// <summary>TR2/TR3's 16-bit ARGB1555 tiles, each 5-bit channel widened to 8 bits.</summary>
    private static byte[] Argb1555ToBgra(byte[] words)
    {
        var bgra = new byte[words.Length * 2];
        for (int i = 0; i < words.Length / 2; i++)
        {
            int v = words[i * 2] | (words[i * 2 + 1] << 8);
            bgra[i * 4] = Widen(v);
            bgra[i * 4 + 1] = Widen(v >> 5);
            bgra[i * 4 + 2] = Widen(v >> 10);
            bgra[i * 4 + 3] = (v & 0x8000) != 0 ? (byte)255 : (byte)0;
        }
        return bgra;
    }

    private static byte Widen(int channel) => (byte)(((channel & 31) << 3) | ((channel & 31) >> 2));
}
