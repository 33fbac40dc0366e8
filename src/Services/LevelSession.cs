namespace PRJ2_Extractor.Services;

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
