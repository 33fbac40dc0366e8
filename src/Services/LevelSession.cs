using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PRJ2_Extractor.Core;

namespace PRJ2_Extractor.Services;

/// <summary>One line of the level panel: what is counted and how many there are.</summary>
public sealed record LevelStat(string Name, int Value);

/// <summary>
/// An opened level, TombEngine or classic (Tomb Raider 1-5, TRNG), with what the window shows of it and its export.
/// </summary>
public sealed class LevelSession : IDisposable
{
    private const string InfoPrefix = "Info: ";

    private TenLevel? _ten;
    private TrLevel? _tr;

    public string FilePath { get; }
    public bool IsTen { get; }
    public int RoomCount { get; }
    public string FormatName { get; }
    public IReadOnlyList<LevelStat> Stats { get; }
    /// <summary>TombEngine: the first room atlas; classic: every texture tile. Frozen, as it is made off the UI thread.</summary>
    public BitmapSource? TextureBitmap { get; private set; }
    public bool TextureIsTiled { get; }

    private LevelSession(string path, TenLevel ten)
    {
        FilePath = path;
        _ten = ten;
        IsTen = true;
        RoomCount = ten.Rooms.Count;
        FormatName = "TombEngine " + ten.VersionText;
        Stats = CountStats(ten.Rooms.Count, ten.Items.Count, ten.AiObjects.Count, ten.Rooms.Sum(r => r.Statics.Count),
            ten.Rooms.Sum(r => r.Lights.Count), ten.Cameras.Count, ten.FlybyCameras.Count, ten.Sinks.Count,
            ten.SoundSources.Count, new LevelStat("Room atlases", ten.RoomAtlases.Count));

        byte[]? png = ten.RoomAtlases.FirstOrDefault()?.ColorMap;
        if (png != null && TenTextures.IsPng(png))
        {
            var decoder = new PngBitmapDecoder(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            TextureBitmap = decoder.Frames[0];
            TextureBitmap.Freeze();
        }
    }

    private LevelSession(string path, TrLevel tr)
    {
        FilePath = path;
        _tr = tr;
        RoomCount = tr.Rooms.Length;
        FormatName = tr.IsNg ? "TRNG" + (tr.Ng?.Version is { } version ? " " + version : "") : "Tomb Raider " + tr.Game;
        int sinks = tr.SinkIndices().Count(i => i < tr.Cameras.Count);
        int tiles = tr.Atlas.Length / (256 * 256 * 4);
        Stats = CountStats(tr.Rooms.Length, tr.Items.Count, tr.AiObjects.Count, tr.Rooms.Sum(r => r.Statics.Count),
            tr.Rooms.Sum(r => r.Lights.Count), tr.Cameras.Count - sinks, tr.FlybyCameras.Count, sinks,
            tr.SoundSources.Count, new LevelStat("Texture tiles", tiles));

        TextureIsTiled = true;
        if (tiles > 0)
        {
            TextureBitmap = BitmapSource.Create(256, tiles * 256, 96, 96, PixelFormats.Bgra32, null, tr.Atlas, 256 * 4);
            TextureBitmap.Freeze();
        }
    }

    private static LevelStat[] CountStats(int rooms, int moveables, int aiObjects, int statics, int lights, int cameras,
        int flybys, int sinks, int soundSources, LevelStat textures) => new[]
    {
        new LevelStat("Rooms", rooms),
        new LevelStat("Moveables", moveables),
        new LevelStat("AI objects", aiObjects),
        new LevelStat("Statics", statics),
        new LevelStat("Lights", lights),
        new LevelStat("Cameras", cameras),
        new LevelStat("Flyby cameras", flybys),
        new LevelStat("Sinks", sinks),
        new LevelStat("Sound sources", soundSources),
        textures,
    };

    /// <summary>The extensions that OpenDroppedFile accepts, in any letter case.</summary>
    public static bool IsSupportedExtension(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".phd" or ".tub" or ".tr2" or ".tr4" or ".trc" or ".ten";

    /// <summary>Reads the level on a background task; a reader's message becomes a LevelLoadException.</summary>
    public static Task<LevelSession> LoadAsync(string path, IProgress<int> progress) => Task.Run(() =>
    {
        if (TenLevel.IsTenFile(path))
        {
            var ten = new TenLevel();
            if (ten.Load(path, progress) is { } error)
                throw new LevelLoadException(error);
            return new LevelSession(path, ten);
        }

        var tr = new TrLevel();
        if (tr.Load(path, progress) is { } message)
            throw new LevelLoadException(message);
        return new LevelSession(path, tr);
    });

    /// <summary>
    /// Exports on a background task. A classic level's atlas is written first, as "name_textures.tga" beside the
    /// project. The exporters' "Info: " lines become notes.
    /// </summary>
    public Task<ExportResult> ExportPrj2Async(string prj2Path) => Task.Run(() =>
    {
        var watch = Stopwatch.StartNew();
        DateTime started = DateTime.UtcNow;
        var written = new List<string> { prj2Path };
        string folder = Path.GetDirectoryName(prj2Path) ?? ".";
        string name = Path.GetFileNameWithoutExtension(prj2Path);
        List<string> lines;

        if (_ten != null)
        {
            lines = TenExporter.Export(_ten, prj2Path);
            // The atlases TenExporter wrote this time, in "name_textures" beside the project; the 2 s allow for
            // coarse file times.
            string textures = Path.Combine(folder, name + "_textures");
            if (Directory.Exists(textures))
                written.AddRange(Directory.GetFiles(textures, "*.png")
                    .Where(f => File.GetLastWriteTimeUtc(f) >= started.AddSeconds(-2)).Order());
        }
        else
        {
            string? atlas = null;
            if (TextureBitmap != null)
            {
                atlas = Path.Combine(folder, name + "_textures.tga");
                TgaWriter.Save(TextureBitmap, atlas);
                written.Add(atlas);
            }
            lines = TrExporter.Export(_tr!, prj2Path, atlas);
        }

        var notes = lines.Where(l => l.StartsWith(InfoPrefix, StringComparison.Ordinal)).Select(l => l[InfoPrefix.Length..]).ToList();
        var warnings = lines.Where(l => !l.StartsWith(InfoPrefix, StringComparison.Ordinal)).ToList();
        return new ExportResult(prj2Path, warnings, written, watch.Elapsed, notes);
    });

    /// <summary>Lets go of the decoded level and bitmap.</summary>
    public void Dispose()
    {
        _ten = null;
        _tr = null;
        TextureBitmap = null;
    }
}

/// <summary>
/// Thrown when a level cannot be opened, with a message that is safe to show on-screen.
/// </summary>
public sealed class LevelLoadException : Exception
{
    /// <summary>
    /// LoadLevelAsync logs this message as is, after the file name, so it must read as a
    /// user-facing sentence.
    /// </summary>
    public LevelLoadException(string message) : base(message) { }
}

/// <summary>
/// Everything the writer produced when a <see cref="LevelSession"/> was exported.
/// </summary>
public sealed record ExportResult(
    string Prj2Path,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> WrittenFiles,
    TimeSpan Elapsed,
    IReadOnlyList<string>? Notes = null);
