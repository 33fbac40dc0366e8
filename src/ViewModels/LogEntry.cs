namespace PRJ2_Extractor.ViewModels;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>One line of the window's log.</summary>
public sealed record LogEntry(string Time, LogLevel Level, string Message);
