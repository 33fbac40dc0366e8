/*
 * Records the chosen theme and applies it to the running WPF application's ThemeMode, so one call
 * both stores and shows the choice.
 */
using System.Windows;

namespace PRJ2_Extractor.Services;

public enum ThemeChoice
{
    System,
    Light,
    Dark
}

/// <summary>The running application's theme, switched through WPF's own ThemeMode.</summary>
public static class ThemeService
{
    /// <summary>
    /// Starts as System, and only SetChoice changes it.
    /// </summary>
    public static ThemeChoice Choice { get; private set; } = ThemeChoice.System;

    public static void SetChoice(ThemeChoice choice)
    {
        Choice = choice;
#pragma warning disable WPF0001 // ThemeMode is marked for evaluation
        // Light and Dark map directly; System and any other value, such as an out-of-range cast,
        // become ThemeMode.System.
        Application.Current.ThemeMode = choice switch
        {
            ThemeChoice.Light => ThemeMode.Light,
            ThemeChoice.Dark => ThemeMode.Dark,
            _ => ThemeMode.System
        };
#pragma warning restore WPF0001
    }
}
