/*
 * Checks the TombEngine import end to end. WriteTen builds a small .ten file in memory: a header,
 * then media, geometry and dynamic blocks, each LZ4-packed as one chunk. TenLevel loads that file,
 * and TenExporter.BuildLevel turns it into a Level whose rooms, sectors, portals, objects,
 * triggers and textured faces are compared with the values written. Export then writes the stub's
 * text listing, which is searched for the textured face. A second test feeds a header that is not
 * TEN and expects Load's message instead of null.
 */
using System.Numerics;
using K4os.Compression.LZ4;
using PRJ2_Extractor.Core;
using TombLib;
using TombLib.LevelData;
using TombLib.LevelData.SectorEnums;
using TombLib.Utils;
using TombLib.Wad;

namespace PRJ2_Extractor.Tests;

public sealed class TenExporterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into a fresh folder, and
    /// Dispose deletes it with everything the exporter put there.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("tenexport").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>The start of a 64x64 PNG: its signature and IHDR chunk, all the texture reader looks at.</summary>
    private static readonly byte[] Png =
    {
        0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
        0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0, 0, 0, 0, 0
    };

    [Fact]
    public void Exports_a_ten_level_with_its_rooms_objects_triggers_and_textured_faces()
    {
        string path = Path.Combine(_folder, "level.ten");
        File.WriteAllBytes(path, WriteTen());
        var ten = new TenLevel();
        // Load returns null on success and a message otherwise, as the second test shows.
        Assert.Null(ten.Load(path));
        string prj2 = Path.Combine(_folder, "out", "level.prj2");
        // The .prj2 goes into a subfolder that has to exist first; the texture path asserted below
        // is relative to this folder.
        Directory.CreateDirectory(Path.GetDirectoryName(prj2)!);
        var warnings = new List<string>();

        Level level = TenExporter.BuildLevel(ten, prj2, warnings);

        Room a = level.Rooms[0]!, b = level.Rooms[1]!;
        // Room 1 was written with an empty name and is expected as Room1; its X of 3072 units
        // becomes sector 3 (3072 / 1024).
        Assert.Equal(("Entrance", "Room1", new VectorInt3(0, 0, 0), new VectorInt3(3, 0, 0)), (a.Name, b.Name, a.Position, b.Position));
        Assert.Equal(SectorType.BorderWall, a.Sectors[0, 0].Type);
        // The ceiling plane was written as -2048 and comes out as corner height 2048, so heights
        // are read with Y negated.
        Assert.Equal((0, 0, 0, 0), TrExporterTests.Corners(a.Sectors[1, 1].Floor));
        Assert.Equal((2048, 2048, 2048, 2048), TrExporterTests.Corners(a.Sectors[1, 1].Ceiling));
        // The plane (-0.25, 0, -128) written for (2,1) fits these corners if it is taken from the
        // sector centre with Y negated: at -512 on X, 128 - 128 gives 0; at +512, -128 - 128 gives
        // -256, which is 256 up.
        Assert.Equal((0, 256, 0, 256), TrExporterTests.Corners(a.Sectors[2, 1].Floor));
        PortalInstance portal = Assert.Single(a.Portals);
        // The wall written at local X 3072, with normal -1 on X and over Z 1024 to 2048, lands on
        // column 3 (the last of 4) and row 1.
        Assert.Equal((PortalDirection.WallPositiveX, new RectangleInt2(3, 1, 3, 1), b), (portal.Direction, portal.Area, portal.AdjoiningRoom));
        // Room 1 also wrote a portal back, yet each room holds only one, so the pair ends up as
        // one portal and the mirror that Room.AddObject makes.
        Assert.Equal(PortalDirection.WallNegativeX, Assert.Single(b.Portals).Direction);

        MoveableInstance moveable = Assert.Single(a.Objects.OfType<MoveableInstance>());
        // 0x4000 out of a full turn of 65536 is 90 degrees.
        Assert.Equal((new Vector3(1536, 0, 1536), 90f, "door"), (moveable.Position, moveable.RotationY, moveable.LuaName));
        CameraInstance camera = Assert.Single(a.Objects.OfType<CameraInstance>());
        FlybyCameraInstance flyby = Assert.Single(a.Objects.OfType<FlybyCameraInstance>());
        SinkInstance sink = Assert.Single(a.Objects.OfType<SinkInstance>());
        // The sink was written at Y -512 and comes out at 512, because Y is flipped to point up.
        Assert.Equal((new Vector3(1536, 512, 1536), (short)3), (sink.Position, sink.Strength));
        Assert.Equal(5, Assert.Single(a.Objects.OfType<SoundSourceInstance>()).SoundId);
        Assert.Equal(new WadStaticId(9), Assert.Single(a.Objects.OfType<StaticInstance>()).WadObjectId);
        Assert.Equal(LightType.Point, Assert.Single(a.Objects.OfType<LightInstance>()).Type);

        // The targets follow the order of the floordata words that start at index 0.
        Assert.Equal(new ITriggerParameter[] { moveable, camera, sink, flyby }, a.Triggers.Select(t => t.Target!));
        // Only sector (1,1) was given floordata index 0; every other sector has -1.
        Assert.All(a.Triggers, t => Assert.Equal(new RectangleInt2(1, 1, 1, 1), t.Area));
        // Triggers[1] is the camera's trigger; the extra word after it becomes its timer, 2.
        Assert.Equal((ushort)2, ((TriggerParameterUshort)a.Triggers[1].Timer!).Key);

        LevelTexture texture = Assert.Single(level.Settings.Textures);
        Assert.Equal(Path.Combine("level_textures", "room00.png"), texture.Path);
        TextureArea area = a.Sectors[1, 1].FaceTextures[SectorFace.Floor];
        Assert.Same(texture, area.Texture);
        // The quad's UVs of 0 to 1 are scaled by the 64-pixel atlas. The corners come out in
        // another order than written, starting at UV (1,1).
        Assert.Equal((new Vector2(64, 64), new Vector2(0, 64), new Vector2(0, 0), new Vector2(64, 0)),
            (area.TexCoord0, area.TexCoord1, area.TexCoord2, area.TexCoord3));
        // There are six faces: room 0 has two inner sectors and room 1 has one, each with a floor
        // and a ceiling. Only the floor over (1,1) had a polygon.
        Assert.Contains("Info: 1 of 6 room faces textured", warnings[^1]);

        TenExporter.Export(ten, prj2);
        // The face line gives the texture's index in Settings.Textures, here 0.
        Assert.Contains("  face (1,1) Floor texture 0", File.ReadAllText(prj2));
    }

    [Fact]
    public void Loading_a_file_that_is_not_a_ten_level_returns_a_message()
    {
        string path = Path.Combine(_folder, "level.ten");
        File.WriteAllBytes(path, new byte[] { 0x20, 0, 0, 0, 1, 2, 3, 4 });

        // The first four bytes are not TEN\0, so Load stops at the header.
        Assert.Equal("Not a TombEngine level (header is not TEN).", new TenLevel().Load(path));
    }

    // ---- a small .ten, written in the layout TenLevel reads ----

    private static byte[] WriteTen()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("TEN\0"u8);
        w.Write(new byte[] { 1, 7, 0, 0 });
        w.Write(0); w.Write(0);
        // The three blocks follow the header in this order.
        Block(w, Media);
        Block(w, Geometry);
        Block(w, Dynamic);
        return ms.ToArray();
    }

    /// <summary>[long unpacked][long packed][uint chunks][uint size, uint packed size, LZ4 bytes] in one chunk.</summary>
    private static void Block(BinaryWriter w, Action<BinaryWriter> write)
    {
        var data = new MemoryStream();
        write(new BinaryWriter(data));
        byte[] raw = data.ToArray();
        // MaximumOutputSize sizes the buffer for data that does not compress; Encode returns the
        // number of bytes it actually wrote.
        var packed = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
        int size = LZ4Codec.Encode(raw, 0, raw.Length, packed, 0, packed.Length);
        w.Write((long)raw.Length);
        // The packed length also counts the chunk header, three uints or 12 bytes.
        w.Write((long)size + 12);
        w.Write(1u); w.Write((uint)raw.Length); w.Write((uint)size);
        w.Write(packed, 0, size);
    }

    private static void Media(BinaryWriter w)
    {
        w.Write(1); // one room atlas, then no moveable, static or animated atlases
        // The atlas is given as width, height and byte count, then the PNG start, whose IHDR also
        // says 64x64.
        w.Write(64); w.Write(64); w.Write(Png.Length); w.Write(Png);
        w.Write(false); w.Write(false); w.Write(false);
        w.Write(0); w.Write(0); w.Write(0);
    }

    private static void V3(BinaryWriter w, float x, float y, float z) { w.Write(x); w.Write(y); w.Write(z); }

    private static void Geometry(BinaryWriter w)
    {
        w.Write(2);
        // Room 0: 4x3 at the origin, a textured floor quad over sector (1,1), a slope at (2,1), a portal to room 1.
        w.Write(0); w.Write(0); w.Write(0); w.Write(-2048);
        // These are the room-local corners of sector (1,1), all at height 0.
        var quad = new[] { new Vector3(1024, 0, 1024), new Vector3(2048, 0, 1024), new Vector3(2048, 0, 2048), new Vector3(1024, 0, 2048) };
        w.Write(quad.Length);
        for (int i = 0; i < 3; i++)
            foreach (Vector3 v in quad) V3(w, v.X, v.Y, v.Z); // positions, colours, effects
        w.Write(1); // bucket
        w.Write(0); w.Write((byte)0); w.Write(0); w.Write(false);
        w.Write(1); // polygon
        w.Write(0); w.Write(0); w.Write(0); V3(w, 0, -1, 0);
        foreach (int i in new[] { 0, 1, 2, 3 }) w.Write(i);
        // Each vertex gets one UV pair: (0,0), (1,0), (1,1) and (0,1).
        foreach (float uv in new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }) w.Write(uv);
        w.Write(new byte[3 * 4 * 12]);
        // 3072 is the start of room 0's last column, so the wall portal sits on column 3.
        Portal(w, 1, -1, 3072);
        // Only sector (1,1) gets floordata index 0; this is the trigger sector that the asserts
        // expect.
        Sectors(w, 4, 3, (x, z) => x == 1 && z == 1 ? 0 : -1);
        w.Write(1); // a point light
        // The light sits over the centre of sector (1,1) in X and Z.
        w.Write(1536); w.Write(-1024); w.Write(1536);
        foreach (float f in new float[] { 0, 0, 0, 1, 1, 1, 1, 512, 2048, 0, 0 }) w.Write(f);
        w.Write((byte)1); w.Write(false);

        // Room 1: 3x3 at X 3072, no faces, the portal back.
        w.Write(3072); w.Write(0); w.Write(0); w.Write(-2048);
        w.Write(0); w.Write(0);
        // Room 1's portal back names room 0 and faces +X at its local X 1024.
        Portal(w, 0, 1, 1024);
        Sectors(w, 3, 3, (_, _) => -1);
        w.Write(0);

        // Floordata: a trigger naming moveable 0, camera 0 (extra word: timer 2), sink 0 and flyby 0 (extra word).
        short[] fd = { 0x0004, 0x0105, 0x0000, 0x0400, 0x0002, 0x0800, 0x3000, unchecked((short)0x8000) };
        w.Write(fd.Length);
        foreach (short word in fd) w.Write(word);
    }

    /// <summary>A room's one portal: a wall at local X x, over row 1.</summary>
    private static void Portal(BinaryWriter w, short room, int normalX, int x)
    {
        w.Write(1);
        w.Write(room); w.Write(normalX); w.Write(0); w.Write(0);
        foreach (int v in new[] { x, 0, 1024, x, -2048, 1024, x, -2048, 2048, x, 0, 2048 }) w.Write(v);
    }

    /// <summary>Border walls, a floor at 0 with a 2048 ceiling inside, and room 0's (2,1) sloped on X.</summary>
    private static void Sectors(BinaryWriter w, int xSize, int zSize, Func<int, int, int> trigger)
    {
        // The Z size goes first, then X, while the loops write the sectors with X outer and Z
        // inner.
        w.Write(zSize); w.Write(xSize);
        for (int x = 0; x < xSize; x++)
            for (int z = 0; z < zSize; z++)
            {
                bool wall = x == 0 || z == 0 || x == xSize - 1 || z == zSize - 1;
                // Only the 4-wide room 0 slopes, and only at its inner sector in column 2.
                Vector3 floor = !wall && xSize == 4 && x == 2 ? new Vector3(-0.25f, 0, -128) : Vector3.Zero;
                Vector3 ceiling = wall ? Vector3.Zero : new Vector3(0, 0, -2048);
                w.Write(trigger(x, z)); w.Write(0); w.Write(0); w.Write(0);
                // The same plane is written twice for each surface.
                w.Write(0f); w.Write(0); w.Write(0); V3(w, floor.X, floor.Y, floor.Z); V3(w, floor.X, floor.Y, floor.Z);
                w.Write(0f); w.Write(0); w.Write(0); V3(w, ceiling.X, ceiling.Y, ceiling.Z); V3(w, ceiling.X, ceiling.Y, ceiling.Z);
                w.Write(0);
                w.Write(new byte[8]);
            }
    }

    private static void Dynamic(BinaryWriter w)
    {
        w.Write(2);
        // Room 1's empty name is the case that the test expects to come out as Room1.
        foreach (string name in new[] { "Entrance", "" })
        {
            w.Write(name);
            w.Write(0); // tags
            V3(w, 0.5f, 0.5f, 0.5f);
            w.Write(-1); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            // Only room 0 gets a static, the one with id 9 that is asserted above.
            w.Write(name.Length > 0 ? 1 : 0); // statics
            if (name.Length > 0)
            {
                w.Write(2560); w.Write(0); w.Write(1536);
                w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(1f); w.Write((ushort)0);
                w.Write(0.5f); w.Write(0.5f); w.Write(0.5f); w.Write(1f); w.Write((ushort)9); w.Write((short)0); w.Write("");
            }
            w.Write(0); // volumes
        }
        w.Write(1); // moveable
        w.Write((short)12); w.Write((short)0); w.Write(1536); w.Write(0); w.Write(1536);
        // 0x4000 is the rotation asserted as 90 degrees.
        w.Write((short)0x4000); w.Write((short)0); w.Write((short)0);
        w.Write(0.5f); w.Write(0.5f); w.Write(0.5f); w.Write(1f); w.Write((short)0); w.Write((short)0); w.Write("door");
        w.Write(0); // AI objects
        w.Write(1); // camera
        w.Write(2048); w.Write(-1024); w.Write(1536); w.Write(0); w.Write(1); w.Write(0); w.Write("");
        w.Write(1); // flyby
        foreach (int v in new[] { 1536, -1024, 1536, 2560, -1024, 1536, 0, 0 }) w.Write(v);
        foreach (short v in new short[] { 16384, 0, 0, 6550, 0 }) w.Write(v);
        w.Write(0); w.Write(0); w.Write(0f); w.Write(0f); w.Write(0f);
        w.Write(1); // sink
        // The asserts expect Y -512 to come out as 512 and the strength as 3.
        w.Write(1536); w.Write(-512); w.Write(1536); w.Write(3); w.Write(0); w.Write("");
        w.Write(1); // sound source
        w.Write(1536); w.Write(-256); w.Write(1536); w.Write(5); w.Write(0); w.Write("");
        w.Write(0); // animated cameras
        w.Write(0); // no event sets
        w.Write(0); // no properties
    }
}
