// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
using System.Buffers.Binary;

namespace TombLib.LevelData;

public static class TRVersion
{
    public enum Game
    {
        TR1,
        TR2,
        TR3,
        TR4,
        TRNG,
        TR5,
        TombEngine
    }
}

public enum VariableType
{
    LevelDirectory
}

public sealed class Level
{
    public LevelSettings Settings { get; } = new();

    /// <summary>Room slots by index; empty slots are null.</summary>
    public Room?[] Rooms { get; } = new Room?[2048];
}

public sealed class LevelSettings
{
    public TRVersion.Game GameVersion { get; set; } = TRVersion.Game.TR4;
    /// <summary>The project's own path; relative texture paths start from its folder.</summary>
    public string? LevelFilePath { get; set; }
    public List<LevelTexture> Textures { get; } = new();

    public string LevelDirectory => Path.GetDirectoryName(Path.GetFullPath(LevelFilePath ?? ".")) ?? ".";

    /// <summary>A path relative to the folder that <paramref name="type"/> names.</summary>
    public string MakeRelative(string path, VariableType type) => Path.GetRelativePath(LevelDirectory, path);
}

/// <summary>A texture file of the level. Only the image's size is read, from its PNG or TGA header.</summary>
public sealed class LevelTexture
{
    public string Path { get; }
    public int Width { get; }
    public int Height { get; }
    public Exception? LoadException { get; }

    public LevelTexture(LevelSettings settings, string path, bool convert512PixelsToDoubleRows = false, bool replaceMagentaWithTransparency = true)
    {
        Path = path;
        try
        {
            using var stream = File.OpenRead(System.IO.Path.Combine(settings.LevelDirectory, path));
            // A PNG's size ends at byte 24, a TGA's header at byte 18.
            var header = new byte[24];
            stream.ReadAtLeast(header, 18);
            if (header.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }))
            {
                // The IHDR chunk comes first: its width and height are big-endian.
                Width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
                Height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
            }
            else if (header[1] == 0 && header[2] is 2 or 10)
            {
                // Uncompressed or RLE true-colour TGA: width and height at bytes 12 and 14.
                Width = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12));
                Height = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14));
            }
            else
                throw new InvalidDataException("The file is neither a PNG nor a true-colour TGA image.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            LoadException = ex;
        }
    }
}
