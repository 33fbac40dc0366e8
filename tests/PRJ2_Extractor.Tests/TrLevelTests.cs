using PRJ2_Extractor.Core;
using PRJ2_Extractor.Models;

namespace PRJ2_Extractor.Tests;

public sealed class TrLevelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("trlevel").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private TrLevel Load(byte[] file, string extension, out string? error)
    {
        string path = Path.Combine(_folder, "level" + extension);
        File.WriteAllBytes(path, file);
        var level = new TrLevel();
        error = level.Load(path);
        return level;
    }

    [Theory]
    [InlineData(1, ".phd")]
    [InlineData(2, ".tr2")]
    [InlineData(3, ".tr2")]
    [InlineData(4, ".tr4")]
    [InlineData(5, ".trc")]
    public void Reads_rooms_floordata_objects_and_tiles(int game, string extension)
    {
        var progress = new List<int>();
        string path = Path.Combine(_folder, "level" + extension);
        File.WriteAllBytes(path, TrWriter.Sample(game).Build());
        var level = new TrLevel();

        Assert.Null(level.Load(path, new SyncProgress(progress.Add)));

        Assert.Equal(game, level.Game);
        Assert.False(level.IsNg);
        Assert.Equal(100, progress[^1]);
        Assert.Equal(3, level.Rooms.Length);
        TrRoom a = level.Rooms[0], b = level.Rooms[1];
        Assert.Equal((0, 3072, 4, 3, 4, 4), (a.X, b.X, a.NumX, a.NumZ, b.NumX, b.NumZ));
        Assert.Equal((0, -2048), (a.YBottom, a.YTop));
        Assert.Equal((2, 9), ((int)a.AlternateRoom, a.Flags));
        Assert.Equal(game >= 4 ? 1 : 0, a.AlternateGroup);
        Assert.Equal((-127, -127), ((int)a.Sectors[0].Floor, (int)a.Sectors[0].Ceiling));
        Assert.Equal((0, -8), ((int)a.Sectors[1 * 3 + 1].Floor, (int)a.Sectors[1 * 3 + 1].Ceiling));

        TenPortal portal = Assert.Single(a.Portals);
        Assert.Equal((1, -1, 3072, 2048), ((int)portal.RoomNumber, portal.NormalX, portal.Vertices[0], portal.Vertices[11]));
        Assert.Equal(1536, Assert.Single(a.Lights).X);
        TenStatic st = Assert.Single(a.Statics);
        Assert.Equal((2560, 0x4000, 7), (st.X, (int)st.RotY, (int)st.Slot));

        // The pad trigger: object 0, camera 0 with its extra word, the sink, flipmap 1 and (TR4/TR5) flyby 0.
        ParsedFloorData fd = Assert.Single(a.Sectors[1 * 3 + 1].FloorInfo!);
        TrTrigger trigger = fd.Trigger!;
        Assert.Equal((1, 0x0105), (trigger.SubFunction, (int)trigger.Setup));
        var expected = new List<(int, ushort, bool, ushort)> { (0, 0, false, 0), (1, 0, true, 3), (2, 1, false, 0), (3, 1, false, 0) };
        if (game >= 4)
            expected.Add((12, 0, true, 0x100));
        Assert.Equal(expected, trigger.Actions.Select(x => (x.Type, x.Param, x.HasExtra, x.Extra)));

        Assert.Equal(new[] { 2, 0 }, b.Sectors[1 * 4 + 1].FloorInfo![0].Values);
        if (game >= 3)
            Assert.Equal(new[] { 0, 0, 0, 1, 2, 0 }, b.Sectors[2 * 4 + 1].FloorInfo![0].Values);
        // TR1 has no climbable walls: its parse stops at the unknown function.
        Assert.Equal(new[] { (5, 0), (6, 9) }.Take(game == 1 ? 1 : 2), b.Sectors[2 * 4 + 2].FloorInfo!.Select(f => (f.Function, f.SubFunction)));
        Assert.Null(b.Sectors[0].FloorInfo);

        Assert.Equal(new[] { (5, 0, 0x4000, 0x3E00), (6, 9, 0, 0) }, level.Items.Select(i => ((int)i.ObjectNumber, (int)i.Room, (int)i.RotY, (int)i.Flags)));
        Assert.Equal(game >= 4 ? 3 : 0, level.Items[0].TriggerFlags);
        Assert.Equal(game >= 4 ? 1 : 0, level.AiObjects.Count);
        Assert.Equal(new[] { (2048, -1024, 0, 1), (4608, -512, 7, 3) }, level.Cameras.Select(c => (c.X, c.Y, c.Room, c.Flags)));
        Assert.Equal(game >= 4 ? 1 : 0, level.FlybyCameras.Count);
        Assert.Equal(12, Assert.Single(level.SoundSources).SoundId);
        Assert.Equal(new HashSet<int> { 1 }, level.SinkIndices());

        // Two 256x256 tiles in BGRA; the second tile's first pixel is red (TR1's 6-bit palette times 4).
        Assert.Equal(TrWriter.Tiles * 256 * 256 * 4, level.Atlas.Length);
        Assert.Equal(new byte[] { 0, 0, game == 1 ? (byte)252 : (byte)255, 255 }, level.Atlas[262144..262148]);
        Assert.Equal(new byte[4], level.Atlas[..4]);
    }

    [Fact]
    public void A_tr4_file_with_an_ng_tail_is_trng_and_keeps_the_extra_words_of_flipeffects()
    {
        var writer = new TrWriter(4);
        TrWriter.RoomSpec room = writer.AddRoom(0, 0, 3, 3);
        // Flipeffect 10 followed by its extra word, then object 0 (the end).
        room.Set(1, 1, writer.Fd(0x8004, 0x0000, 0x240A, 0x0305, 0x8000));
        // A level flags chunk saying it uses the NG triggers, and a version chunk.
        writer.Tail = TrWriter.NgTail(4, 0x800D, 1, 0, 6, 0x8024, 1, 3, 0, 7);

        TrLevel level = Load(writer.Build(), ".tr4", out string? error);

        Assert.Null(error);
        Assert.True(level.IsNg);
        Assert.Equal("1.3.0.7", level.Ng!.Version);
        TrTrigger trigger = level.Rooms[0].Sectors[4].FloorInfo![0].Trigger!;
        Assert.Equal(new[] { (9, 10, true, 0x0305), (0, 0, false, 0) }, trigger.Actions.Select(a => (a.Type, (int)a.Param, a.HasExtra, (int)a.Extra)));
    }

    [Fact]
    public void An_unknown_version_and_a_truncated_file_give_a_message()
    {
        Load(BitConverter.GetBytes(0x12345678u).Concat(new byte[64]).ToArray(), ".phd", out string? unknown);
        Assert.Equal("Not a Tomb Raider 1-5 level (unknown version 0x12345678).", unknown);

        byte[] file = TrWriter.Sample(4).Build();
        foreach (int length in new[] { 3, 40, file.Length / 2 })
        {
            Load(file[..length], ".tr4", out string? truncated);
            Assert.False(string.IsNullOrEmpty(truncated));
        }
        byte[] tr1 = TrWriter.Sample(1).Build();
        Load(tr1[..(tr1.Length - 100)], ".phd", out string? cut);
        Assert.False(string.IsNullOrEmpty(cut));
    }

    /// <summary>Reports at once, on the reader's own thread.</summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
