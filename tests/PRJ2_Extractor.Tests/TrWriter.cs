using System.IO.Compression;

namespace PRJ2_Extractor.Tests;

/// <summary>
/// Writes small classic (TR1-TR5) level files in code, following the layouts of file_formats.asc and
/// room_geometry.asc, with a count of 0 for every section the reader skips.
/// </summary>
internal sealed class TrWriter
{
    public sealed class RoomSpec
    {
        public int X, Z, YBottom, YTop = -2048, NumX, NumZ;
        /// <summary>x-major: FDindex, floor and ceiling in clicks (-127 is a wall).</summary>
        public (ushort Fd, sbyte Floor, sbyte Ceiling)[] Sectors = Array.Empty<(ushort, sbyte, sbyte)>();
        public List<(ushort Room, short[] Normal, short[] Vertices)> Portals = new();
        public List<(int X, int Y, int Z)> Lights = new();
        public List<(int X, int Y, int Z, ushort Rotation, ushort Mesh)> Statics = new();
        public short AlternateRoom = -1, Flags;
        public byte AlternateGroup;

        public void Set(int x, int z, ushort fd, sbyte floor = 0, sbyte ceiling = -8) => Sectors[x * NumZ + z] = (fd, floor, ceiling);
    }

    public int Game;
    public List<RoomSpec> Rooms = new();
    public List<ushort> FloorData = new() { 0 };
    public List<(int X, int Y, int Z, short Room, ushort Flag)> Cameras = new();
    public List<(short Type, short Room, int X, int Y, int Z, short Angle, short Ocb, ushort Flags)> Entities = new();
    public List<(short Type, short Room, int X, int Y, int Z, int Angle)> AiObjects = new();
    public List<(int X, int Y, int Z, int TargetX, int TargetY, int TargetZ, byte Sequence, byte Index, uint Room)> Flybys = new();
    public List<(int X, int Y, int Z, ushort Sound, ushort Flags)> SoundSources = new();
    /// <summary>Two tiles: the first pixel of the second is red, every other pixel black and transparent.</summary>
    public const int Tiles = 2;
    public byte[] Tail = Array.Empty<byte>();

    public TrWriter(int game) => Game = game;

    /// <summary>A room of floor sectors at height 0 with a 2048-unit ceiling, walled on its border.</summary>
    public RoomSpec AddRoom(int x, int z, int numX, int numZ)
    {
        var room = new RoomSpec { X = x, Z = z, NumX = numX, NumZ = numZ, Sectors = new (ushort, sbyte, sbyte)[numX * numZ] };
        for (int sx = 0; sx < numX; sx++)
            for (int sz = 0; sz < numZ; sz++)
            {
                bool border = sx == 0 || sz == 0 || sx == numX - 1 || sz == numZ - 1;
                room.Set(sx, sz, 0, border ? (sbyte)-127 : (sbyte)0, border ? (sbyte)-127 : (sbyte)-8);
            }
        Rooms.Add(room);
        return room;
    }

    /// <summary>Appends floordata words and returns the index of the first.</summary>
    public ushort Fd(params ushort[] words)
    {
        ushort index = (ushort)FloorData.Count;
        FloorData.AddRange(words);
        return index;
    }

    public byte[] Build()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        switch (Game)
        {
            case 1:
                w.Write(0x20u);
                w.Write((uint)Tiles);
                var tiles8 = new byte[Tiles * 65536];
                tiles8[65536] = 1;
                w.Write(tiles8);
                WriteLevelData(w);
                w.Write(new byte[8192]);
                var palette = new byte[768];
                palette[3] = 63; // entry 1: red
                w.Write(palette);
                break;
            case 2 or 3:
                w.Write(Game == 2 ? 0x2Du : 0xFF180038u);
                w.Write(new byte[768 + 1024]);
                w.Write((uint)Tiles);
                w.Write(new byte[Tiles * 65536]);
                var tiles16 = new byte[Tiles * 131072];
                tiles16[131073] = 0xFC; // 0xFC00: opaque, red 31
                w.Write(tiles16);
                WriteLevelData(w);
                break;
            default:
                w.Write("TR4\0"u8);
                w.Write((ushort)Tiles); w.Write((ushort)0); w.Write((ushort)0);
                var tiles32 = new byte[Tiles * 262144];
                tiles32[262146] = 255; tiles32[262147] = 255; // BGRA red
                Chunk(w, tiles32);
                Chunk(w, Array.Empty<byte>());
                Chunk(w, Array.Empty<byte>());
                var data = new MemoryStream();
                WriteLevelData(new BinaryWriter(data));
                if (Game == 4)
                    Chunk(w, data.ToArray());
                else
                {
                    w.Write(new byte[2 + 2 + 28]);
                    w.Write((uint)data.Length); w.Write((uint)data.Length);
                    w.Write(data.ToArray());
                }
                w.Write(0u); // no sound samples
                break;
        }
        w.Write(Tail);
        return ms.ToArray();
    }

    /// <summary>An NG tail: the 'NG' header, the chunk words, then 'NGLE' and the size of it all.</summary>
    public static byte[] NgTail(params ushort[] chunkWords)
    {
        ushort[] words = chunkWords.Prepend((ushort)18254).ToArray();
        return words.SelectMany(BitConverter.GetBytes).Concat(BitConverter.GetBytes(0x454C474Eu))
            .Concat(BitConverter.GetBytes((uint)(words.Length * 2 + 8))).ToArray();
    }

    private static void Chunk(BinaryWriter w, byte[] bytes)
    {
        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest, true))
            zlib.Write(bytes);
        w.Write((uint)bytes.Length);
        w.Write((uint)packed.Length);
        w.Write(packed.ToArray());
    }

    private void WriteLevelData(BinaryWriter w)
    {
        w.Write(0u);
        w.Write((ushort)Rooms.Count);
        foreach (RoomSpec room in Rooms)
            if (Game == 5) WriteTr5Room(w, room); else WriteRoom(w, room);
        w.Write((uint)FloorData.Count);
        foreach (ushort word in FloorData)
            w.Write(word);
        for (int i = 0; i < 8; i++)
            w.Write(0u); // mesh data, mesh pointers, animations ... frames
        w.Write(Game == 5 ? 1u : 0u); // models: TR5's ends in 0xFFEF
        if (Game == 5) { w.Write(0u); w.Write(new byte[14]); w.Write((ushort)0xFFEF); }
        w.Write(0u); // static meshes
        if (Game <= 2) w.Write(0u); // object textures
        if (Game == 4) w.Write("SPR"u8);
        if (Game == 5) w.Write("SPR\0"u8);
        w.Write(0u); w.Write(0u); // sprite textures and sequences
        w.Write((uint)Cameras.Count);
        foreach (var c in Cameras) { w.Write(c.X); w.Write(c.Y); w.Write(c.Z); w.Write(c.Room); w.Write(c.Flag); }
        if (Game >= 4)
        {
            w.Write((uint)Flybys.Count);
            foreach (var f in Flybys)
            {
                w.Write(f.X); w.Write(f.Y); w.Write(f.Z); w.Write(f.TargetX); w.Write(f.TargetY); w.Write(f.TargetZ);
                w.Write(f.Sequence); w.Write(f.Index);
                w.Write((ushort)16384); w.Write((short)0); w.Write((ushort)0); w.Write((ushort)6550); w.Write((ushort)0);
                w.Write(f.Room);
            }
        }
        w.Write((uint)SoundSources.Count);
        foreach (var s in SoundSources) { w.Write(s.X); w.Write(s.Y); w.Write(s.Z); w.Write(s.Sound); w.Write(s.Flags); }
        w.Write(0u); w.Write(0u); // boxes, overlaps (so no zones)
        w.Write(0u); // animated textures
        if (Game == 4) { w.Write((byte)0); w.Write("TEX"u8); }
        if (Game == 5) { w.Write((byte)0); w.Write("TEX\0"u8); }
        if (Game >= 3) w.Write(0u); // object textures
        w.Write((uint)Entities.Count);
        foreach (var e in Entities)
        {
            w.Write(e.Type); w.Write(e.Room); w.Write(e.X); w.Write(e.Y); w.Write(e.Z); w.Write(e.Angle);
            w.Write((short)0); // intensity
            if (Game is 2 or 3) w.Write((short)0);
            if (Game >= 4) w.Write(e.Ocb);
            w.Write(e.Flags);
        }
        if (Game >= 4)
        {
            w.Write((uint)AiObjects.Count);
            foreach (var a in AiObjects)
            {
                w.Write(a.Type); w.Write(a.Room); w.Write(a.X); w.Write(a.Y); w.Write(a.Z);
                w.Write((short)0); w.Write((ushort)0); w.Write(a.Angle);
            }
        }
    }

    private void WriteRoom(BinaryWriter w, RoomSpec r)
    {
        w.Write(r.X); w.Write(r.Z); w.Write(r.YBottom); w.Write(r.YTop);
        w.Write(0u); // no mesh data words
        WritePortals(w, r);
        w.Write((ushort)r.NumZ); w.Write((ushort)r.NumX);
        WriteSectors(w, r);
        switch (Game)
        {
            case 1: w.Write((short)0); break;
            case 2: w.Write((short)0); w.Write((short)0); w.Write((short)0); break;
            case 3: w.Write((short)0); w.Write((short)0); break;
            default: w.Write(0x00FF8000u); break;
        }
        w.Write((ushort)r.Lights.Count);
        foreach (var l in r.Lights)
        {
            w.Write(l.X); w.Write(l.Y); w.Write(l.Z);
            switch (Game)
            {
                case 1: w.Write((ushort)4096); w.Write(2048u); break;
                case 2: w.Write((ushort)4096); w.Write((ushort)4096); w.Write(2048u); w.Write(2048u); break;
                case 3: w.Write(new byte[] { 255, 128, 0, 1 }); w.Write(4096); w.Write(2048); break;
                default:
                    w.Write(new byte[] { 255, 128, 0, 1, 0xFF, 255 });
                    w.Write(0f); w.Write(2048f); w.Write(0f); w.Write(0f);
                    w.Write(0f); w.Write(0f); w.Write(0f);
                    break;
            }
        }
        WriteStatics(w, r);
        w.Write(r.AlternateRoom); w.Write(r.Flags);
        if (Game >= 3) { w.Write((byte)0); w.Write((byte)0); w.Write(r.AlternateGroup); }
    }

    /// <summary>A 216-byte header from "XELA" on, lights, a fog bulb, sectors, portals, a separator and statics.</summary>
    private static void WriteTr5Room(BinaryWriter w, RoomSpec r)
    {
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        b.Write(new byte[20]);
        b.Write(r.X); b.Write(0); b.Write(r.Z); b.Write(r.YBottom); b.Write(r.YTop);
        b.Write((ushort)r.NumZ); b.Write((ushort)r.NumX);
        b.Write(0x00FF8000u);
        b.Write((ushort)r.Lights.Count); b.Write((ushort)r.Statics.Count);
        b.Write((byte)0); b.Write(r.AlternateGroup); b.Write((ushort)0);
        b.Write(new byte[20]);
        b.Write(r.AlternateRoom); b.Write(r.Flags);
        b.Write(new byte[76]);
        b.Write(1u); // one fog bulb
        b.Write(new byte[48]);
        foreach (var l in r.Lights)
        {
            b.Write((float)l.X); b.Write((float)l.Y); b.Write((float)l.Z);
            b.Write(1f); b.Write(0.5f); b.Write(0f);
            b.Write(0xCDCDCDCDu);
            b.Write(0f); b.Write(2048f); b.Write(0f); b.Write(0f); b.Write(0f);
            b.Write(0f); b.Write(0f); b.Write(0f);
            b.Write(new byte[24]);
            b.Write((byte)1); b.Write(new byte[3]);
        }
        b.Write(new byte[36]); // the fog bulb
        WriteSectors(b, r);
        WritePortals(b, r);
        b.Write((ushort)0xCDCD);
        foreach (var s in r.Statics) { b.Write(s.X); b.Write(s.Y); b.Write(s.Z); b.Write(s.Rotation); b.Write((ushort)0x7FFF); b.Write((ushort)0); b.Write(s.Mesh); }
        b.Write(new byte[56]); // a layer, which the reader skips by the room's size
        w.Write("XELA"u8);
        w.Write((uint)body.Length);
        w.Write(body.ToArray());
    }

    private static void WritePortals(BinaryWriter w, RoomSpec r)
    {
        w.Write((ushort)r.Portals.Count);
        foreach (var p in r.Portals)
        {
            w.Write(p.Room);
            foreach (short v in p.Normal.Concat(p.Vertices)) w.Write(v);
        }
    }

    private static void WriteSectors(BinaryWriter w, RoomSpec r)
    {
        foreach (var s in r.Sectors)
        {
            w.Write(s.Fd); w.Write((ushort)0xFFFF); w.Write((byte)255); w.Write(s.Floor); w.Write((byte)255); w.Write(s.Ceiling);
        }
    }

    private void WriteStatics(BinaryWriter w, RoomSpec r)
    {
        w.Write((ushort)r.Statics.Count);
        foreach (var s in r.Statics)
        {
            w.Write(s.X); w.Write(s.Y); w.Write(s.Z); w.Write(s.Rotation);
            w.Write((ushort)0x7FFF);
            if (Game >= 2) w.Write((ushort)0);
            w.Write(s.Mesh);
        }
    }

    /// <summary>
    /// The level the reader and exporter tests share: room 0 (4x3 at the origin, water and horizon flags, flipped to
    /// room 2 in group 1) joined by a wall portal to room 1 (4x4 at X 3072, its bottom at Y 256), which holds a slanted, a triangulated
    /// (TR3 on), a wall and a kill-and-climb sector. Room 0's two inner sectors hold one pad trigger that names
    /// entity 0, camera 0 (with its extra word), the sink in camera entry 1, flipmap 1 and, in TR4/TR5, flyby 0.
    /// </summary>
    public static TrWriter Sample(int game)
    {
        var w = new TrWriter(game);
        RoomSpec a = w.AddRoom(0, 0, 4, 3);
        RoomSpec b = w.AddRoom(3072, 0, 4, 4);
        RoomSpec flipped = w.AddRoom(0, 0, 4, 3);
        b.YBottom = 256;
        a.Flags = 1 | 8;
        a.AlternateRoom = 2;
        a.AlternateGroup = flipped.AlternateGroup = 1;
        a.Portals.Add((1, new short[] { -1, 0, 0 }, new short[] { 3072, 0, 1024, 3072, -2048, 1024, 3072, -2048, 2048, 3072, 0, 2048 }));
        b.Portals.Add((0, new short[] { 1, 0, 0 }, new short[] { 1024, 0, 2048, 1024, -2048, 2048, 1024, -2048, 1024, 1024, 0, 1024 }));
        a.Lights.Add((1536, -1024, 1536));
        a.Statics.Add((2560, 0, 1536, 0x4000, 7));

        var trigger = new List<ushort> { 0x8104, 0x0105, 0x0000, 0x0400, 0x0003, 0x0801 };
        trigger.AddRange(game >= 4 ? new ushort[] { 0x0C01, 0x3000, 0x8100 } : new ushort[] { 0x8C01 });
        ushort pad = w.Fd(trigger.ToArray());
        a.Set(1, 1, pad);
        a.Set(2, 1, pad);
        b.Set(1, 1, w.Fd(0x8002, 0x0002)); // floor slant: X +2 clicks
        if (game >= 3)
            b.Set(2, 1, w.Fd(0x8007, 0x0102)); // floor triangles: corner 01 one click, 10 two clicks
        b.Set(1, 2, 0, -127, -127);
        b.Set(2, 2, w.Fd(0x0005, 0x8906)); // kill; climb +Z and -X

        w.Entities.Add((5, 0, 1536, 0, 1536, 0x4000, 3, 0x3E00));
        w.Entities.Add((6, 9, 1536, 0, 1536, 0, 0, 0));
        w.AiObjects.Add((400, 0, 2560, 0, 1536, 0));
        w.Cameras.Add((2048, -1024, 1536, 0, 1));
        w.Cameras.Add((4608, -512, 1536, 7, 3)); // a sink: strength 7, box 3
        w.Flybys.Add((1536, -1024, 1536, 2560, -1024, 1536, 0, 0, 0));
        w.SoundSources.Add((1536, -256, 1536, 12, 0));
        return w;
    }
}
