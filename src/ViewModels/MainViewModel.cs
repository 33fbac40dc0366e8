/*
 * Drives the main window. It holds the currently opened LevelSession and copies its name, format,
 * stats and texture into bindable properties. Loading and export run on background tasks:
 * LoadLevelAsync awaits LevelSession.LoadAsync and passes the result to ReplaceSession.
 * ExportAsync validates the output name and folder, asks before replacing a file, then awaits
 * ExportPrj2Async and logs the written files, notes and warnings. BeginBusy and EndBusy bracket
 * each background step, and each change of IsBusy makes WPF re-read every command guard.
 * Properties computed from _session are raised by hand whenever the session changes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PRJ2_Extractor.Core;
using PRJ2_Extractor.Services;

namespace PRJ2_Extractor.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    public const string Version = "0.3";
    /// <summary>
    /// Caps how many export warnings are logged one per line; any beyond this are summed in one
    /// line, so 75 warnings give 60 lines plus "...and 15 more."
    /// </summary>
    private const int MaxWarningsLogged = 60;

    private LevelSession? _session;
    private BitmapSource? _textureSource;
    private bool _isBusy;
    private bool _isIndeterminate;
    private int _progress;
    private string? _lastExportPath;
    private bool _isDragOver;
    private string _levelName = "";
    private string _levelFolder = "";
    private string _levelFormat = "";
    private IReadOnlyList<LevelStat> _stats = Array.Empty<LevelStat>();
    private double _zoom = 1.0;
    private string _outputFolder = "";
    private string _outputName = "";
    private string _busyText = "";
    private string _statusText = "Open a Tomb Raider 1-5, TRNG or TombEngine level to begin.";
    /// <summary>
    /// Chooses the caption wording: true for a classic level's 256-pixel tiles stacked vertically,
    /// false for a TombEngine first room atlas; ReplaceSession copies it from the session.
    /// </summary>
    private bool _textureTiled = true;

    public ObservableCollection<LogEntry> LogEntries { get; } = new();

    public MainViewModel()
    {
        // These guards are re-read whenever WPF's command manager requeries, which the IsBusy
        // setter forces; ShowInFolder, ClearLog and the zoom commands do not check IsBusy, so they
        // stay usable while work runs.
        OpenLevelCommand = new RelayCommand(OpenLevelDialog, () => !IsBusy);
        CloseLevelCommand = new RelayCommand(CloseLevel, () => HasLevel && !IsBusy);
        BrowseOutputCommand = new RelayCommand(BrowseOutput, () => HasLevel && !IsBusy);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => HasLevel && !IsBusy);
        SaveTgaCommand = new RelayCommand(SaveTga, () => TextureSource != null && !IsBusy);
        ShowInFolderCommand = new RelayCommand(ShowInFolder, () => LastExportPath != null);
        ClearLogCommand = new RelayCommand(() => LogEntries.Clear(), () => LogEntries.Count > 0);
        // Each step multiplies or divides by 1.25 and the Zoom setter clamps it: from 1.0, nine
        // zoom-ins reach about 7.45 and a tenth is held at 8.0, while seven zoom-outs would give
        // 0.21 and are held at 0.25.
        ZoomInCommand = new RelayCommand(() => Zoom *= 1.25);
        ZoomOutCommand = new RelayCommand(() => Zoom /= 1.25);
        ActualSizeCommand = new RelayCommand(() => Zoom = 1.0);
    }

    // ------------------------------------------------------------- level info

    public bool HasLevel => _session != null;

    public string LevelName { get => _levelName; private set => SetProperty(ref _levelName, value); }
    public string LevelFolder { get => _levelFolder; private set => SetProperty(ref _levelFolder, value); }
    public string LevelFormat { get => _levelFormat; private set => SetProperty(ref _levelFormat, value); }
    public IReadOnlyList<LevelStat> Stats { get => _stats; private set => SetProperty(ref _stats, value); }

    /// <summary>
    /// Depends on HasLevel, which has no setter of its own, so ReplaceSession and CloseLevel raise
    /// it by hand.
    /// </summary>
    public string WindowTitle => HasLevel ? $"{LevelName} - PRJ2 Extractor" : "PRJ2 Extractor";
    public string VersionText => $"v{Version}";

    // ------------------------------------------------------------ theme picker

    public bool IsSystemTheme
    {
        // Only a true write selects a theme; a false write is ignored, so clearing one option
        // never changes the choice by itself.
        get => ThemeService.Choice == ThemeChoice.System;
        set { if (value) SetTheme(ThemeChoice.System); }
    }

    public bool IsLightTheme
    {
        get => ThemeService.Choice == ThemeChoice.Light;
        set { if (value) SetTheme(ThemeChoice.Light); }
    }

    public bool IsDarkTheme
    {
        get => ThemeService.Choice == ThemeChoice.Dark;
        set { if (value) SetTheme(ThemeChoice.Dark); }
    }

    private void SetTheme(ThemeChoice choice)
    {
        // Returns early when nothing changes; otherwise all three flags are raised, because
        // selecting one option changes what the other two report.
        if (ThemeService.Choice == choice) return;
        ThemeService.SetChoice(choice);
        OnPropertyChanged(nameof(IsSystemTheme));
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    // ---------------------------------------------------------- texture atlas

    public BitmapSource? TextureSource
    {
        get => _textureSource;
        private set
        {
            // SetProperty returns true only when the bitmap reference changes, and only then are
            // the size and caption properties raised.
            if (SetProperty(ref _textureSource, value))
            {
                OnPropertyChanged(nameof(HasTexture));
                OnPropertyChanged(nameof(TextureWidth));
                OnPropertyChanged(nameof(TextureHeight));
                OnPropertyChanged(nameof(TextureCaption));
            }
        }
    }

    public bool HasTexture => _textureSource != null;
    public double TextureWidth => _textureSource?.PixelWidth ?? 0;
    public double TextureHeight => _textureSource?.PixelHeight ?? 0;

    /// <summary>
    /// The tile count is the height divided by 256, since classic tiles are stacked vertically: a
    /// 256 x 2048 atlas reads "256 x 2048 px - 8 tiles".
    /// </summary>
    public string TextureCaption => _textureSource is null
        ? "No texture loaded"
        : _textureTiled
            ? $"{_textureSource.PixelWidth} x {_textureSource.PixelHeight} px  -  {_textureSource.PixelHeight / 256} tiles"
            : $"{_textureSource.PixelWidth} x {_textureSource.PixelHeight} px  -  first room atlas";

    public double Zoom
    {
        get => _zoom;
        set
        {
            // Clamped before storing, so an out-of-range value is kept as the limit; ZoomText then
            // rounds the percentage, so 1.5625 shows as "156%".
            value = Math.Clamp(value, 0.25, 8.0);
            if (SetProperty(ref _zoom, value))
                OnPropertyChanged(nameof(ZoomText));
        }
    }

    public string ZoomText => $"{Math.Round(_zoom * 100.0)}%";

    // ------------------------------------------------------------------- output

    public string OutputFolder
    {
        get => _outputFolder;
        set { if (SetProperty(ref _outputFolder, value)) OnPropertyChanged(nameof(OutputSummary)); }
    }

    public string OutputName
    {
        get => _outputName;
        set { if (SetProperty(ref _outputName, value)) OnPropertyChanged(nameof(OutputSummary)); }
    }

    public string OutputSummary
    {
        get
        {
            // Previews the files an export writes, using the trimmed name as ValidateOutput does;
            // a blank name gives an empty summary.
            if (string.IsNullOrWhiteSpace(OutputName))
                return "";

            // Only a TombEngine session gets the PNG atlas folder wording; a classic session, or
            // none, shows the TGA line.
            return _session?.IsTen == true
                ? OutputName.Trim() + ".prj2  +  " + OutputName.Trim() + "_textures (.png atlases)"
                : OutputName.Trim() + ".prj2  +  texture atlas (.tga)";
        }
    }

    public string? LastExportPath
    {
        get => _lastExportPath;
        private set { if (SetProperty(ref _lastExportPath, value)) OnPropertyChanged(nameof(HasExport)); }
    }

    public bool HasExport => _lastExportPath != null;

    // ----------------------------------------------------------------- state

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // InvalidateRequerySuggested makes WPF call every command's CanExecute again, so the
            // commands guarded by !IsBusy turn on or off at once; CanEditOutput is raised because
            // it derives from IsBusy.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanEditOutput));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool CanEditOutput => HasLevel && !IsBusy;

    public bool IsIndeterminate { get => _isIndeterminate; private set => SetProperty(ref _isIndeterminate, value); }
    public int Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public string BusyText { get => _busyText; private set => SetProperty(ref _busyText, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool IsDragOver { get => _isDragOver; set => SetProperty(ref _isDragOver, value); }

    // --------------------------------------------------------------- commands

    public ICommand OpenLevelCommand { get; }
    public ICommand CloseLevelCommand { get; }
    public ICommand BrowseOutputCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand SaveTgaCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ActualSizeCommand { get; }

    // -------------------------------------------------- loading

    private void OpenLevelDialog()
    {
        // With no level open, or when its folder is gone, the start folder is left empty and the
        // dialog picks its own.
        var dialog = new OpenFileDialog
        {
            Title = "Open a Tomb Raider or TombEngine level",
            Filter = "Levels (*.phd;*.tub;*.tr2;*.tr4;*.trc;*.ten)|*.phd;*.tub;*.tr2;*.tr4;*.trc;*.ten"
                   + "|Tomb Raider 1 (*.phd;*.tub)|*.phd;*.tub"
                   + "|Tomb Raider 2 / 3 (*.tr2)|*.tr2"
                   + "|Tomb Raider 4 (*.tr4)|*.tr4"
                   + "|Tomb Raider 5 (*.trc)|*.trc"
                   + "|TombEngine (*.ten)|*.ten"
                   + "|All files (*.*)|*.*",
            InitialDirectory = HasLevel && Directory.Exists(LevelFolder) ? LevelFolder : ""
        };

        // The task is discarded; LoadLevelAsync catches and logs its own errors inside try/catch.
        if (dialog.ShowDialog() == true)
            _ = LoadLevelAsync(dialog.FileName);
    }

    public void OpenDroppedFile(string path)
    {
        // A drop during loading or export is ignored without a message.
        if (IsBusy)
            return;

        // The extension is checked before loading so an unsupported drop is rejected with a log
        // entry instead of a reader error.
        if (!LevelSession.IsSupportedExtension(path))
        {
            Log(LogLevel.Error, $"'{Path.GetFileName(path)}' is not a .phd, .tub, .tr2, .tr4, .trc or .ten level.");
            StatusText = "That file type is not supported.";
            return;
        }

        _ = LoadLevelAsync(path);
    }

    public async Task LoadLevelAsync(string path)
    {
        // Checked again because this method is public and can be called without going through
        // OpenDroppedFile or the dialog.
        if (IsBusy)
            return;

        BeginBusy($"Reading {Path.GetFileName(path)}...", false);

        try
        {
            // The Progress<int> is created here on the UI thread, so reports from the background
            // reader are posted back to it and setting Progress is safe.
            var progress = new Progress<int>(v => Progress = v);
            var session = await LevelSession.LoadAsync(path, progress);
            // Only reached after a successful load, so a failed load leaves the previous level
            // open.
            ReplaceSession(session);

            Log(LogLevel.Success, $"Opened {Path.GetFileName(path)} ({session.FormatName}): {session.RoomCount} rooms.");
            StatusText = $"{LevelName} is ready to export.";
        }
        catch (LevelLoadException ex)
        {
            // A LevelLoadException carries the reader's own message; any other exception is
            // labelled unexpected.
            Log(LogLevel.Error, $"{Path.GetFileName(path)}: {ex.Message}");
            StatusText = "The level could not be opened.";
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, $"{Path.GetFileName(path)}: unexpected error: {ex.Message}");
            StatusText = "The level could not be opened.";
        }
        finally
        {
            // In finally so IsBusy is cleared whether the load succeeds or throws.
            EndBusy();
        }
    }

    private void ReplaceSession(LevelSession session)
    {
        // The old session drops its decoded level and bitmap before the new one takes its place.
        _session?.Dispose();
        _session = session;

        LevelName = Path.GetFileNameWithoutExtension(session.FilePath);
        LevelFolder = Path.GetDirectoryName(session.FilePath) ?? "";
        LevelFormat = session.FormatName;
        Stats = session.Stats;
        _textureTiled = session.TextureIsTiled;
        // _textureTiled is set before this, so the caption raised from the TextureSource setter
        // already reads the new level's layout.
        TextureSource = session.TextureBitmap;
        Zoom = 1.0;

        // Output defaults to the level's own folder and name, each setter raising OutputSummary;
        // LastExportPath is cleared so Show in folder cannot point at the previous level's
        // project.
        OutputFolder = LevelFolder;
        OutputName = LevelName;
        LastExportPath = null;

        // HasLevel, CanEditOutput, WindowTitle and OutputSummary are computed from _session, so
        // they are raised by hand.
        OnPropertyChanged(nameof(HasLevel));
        OnPropertyChanged(nameof(CanEditOutput));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(OutputSummary));
        CommandManager.InvalidateRequerySuggested();
    }

    private void CloseLevel()
    {
        _session?.Dispose();
        _session = null;

        // Mirrors ReplaceSession with empty values; OutputSummary needs no manual raise here
        // because the OutputName setter raises it.
        LevelName = LevelFolder = LevelFormat = "";
        Stats = Array.Empty<LevelStat>();
        TextureSource = null;
        OutputName = OutputFolder = "";
        LastExportPath = null;
        StatusText = "Open a Tomb Raider 1-5, TRNG or TombEngine level to begin.";

        OnPropertyChanged(nameof(HasLevel));
        OnPropertyChanged(nameof(CanEditOutput));
        OnPropertyChanged(nameof(WindowTitle));
        CommandManager.InvalidateRequerySuggested();
    }

    private void BrowseOutput()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where to save the Tomb Editor project",
            InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder : LevelFolder
        };

        if (dialog.ShowDialog() == true)
            OutputFolder = dialog.FolderName;
    }

    // -------------------------------------------------- export

    /// <summary>Validates the output settings; returns an error message or null.</summary>
    private string? ValidateOutput(out string prj2Path)
    {
        // The out parameter must be assigned on every path, including each early error return.
        prj2Path = "";
        string name = OutputName.Trim();

        if (name.Length == 0)
            return "Enter a name for the project.";

        // Only the name is checked for invalid characters; the folder is checked by GetFullPath
        // below.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "The project name contains characters that a file name cannot have.";

        if (string.IsNullOrWhiteSpace(OutputFolder))
            return "Choose an output folder.";

        try
        {
            // GetFullPath throws on a malformed path, which becomes a message; for example, folder
            // "C:\Levels" and name "coast" give "C:\Levels\coast.prj2".
            prj2Path = Path.GetFullPath(Path.Combine(OutputFolder.Trim(), name + ".prj2"));
        }
        catch (Exception)
        {
            return "The output folder is not a valid path.";
        }

        return null;
    }

    private async Task ExportAsync()
    {
        if (_session == null)
            return;

        // Validation runs before BeginBusy, so a bad name or folder is reported without entering
        // the busy state.
        string? error = ValidateOutput(out string prj2Path);
        if (error != null)
        {
            Log(LogLevel.Error, error);
            StatusText = error;
            return;
        }

        // The dialog defaults to No, and any answer other than Yes cancels before anything is
        // written.
        if (File.Exists(prj2Path) &&
            MessageBox.Show(
                $"{Path.GetFileName(prj2Path)} already exists in this folder.\n\nReplace it?",
                "Replace project?",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Indeterminate, as the export reports no progress values.
        BeginBusy("Exporting the Tomb Editor project...", true);
        Log(LogLevel.Info, $"Exporting to {prj2Path}");

        try
        {
            // The await resumes on the UI thread, so the property sets and log additions after it
            // run there.
            var result = await _session.ExportPrj2Async(prj2Path);
            LastExportPath = result.Prj2Path;

            // WrittenFiles includes the project path; removing it, compared case-insensitively,
            // leaves only the atlas files, logged by file name, for example " and
            // coast_textures.tga".
            var extras = result.WrittenFiles
                .Where(f => !string.Equals(f, result.Prj2Path, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .ToList();

            string files = extras.Count > 0 ? " and " + string.Join(", ", extras) : "";

            Log(LogLevel.Success, $"Exported {Path.GetFileName(result.Prj2Path)}{files} in {result.Elapsed.TotalSeconds:F1} s.");

            // Notes is optional in ExportResult, hence the empty fallback.
            foreach (var note in result.Notes ?? Array.Empty<string>())
                Log(LogLevel.Info, note);

            if (result.Warnings.Count > 0)
            {
                Log(LogLevel.Warning, $"{result.Warnings.Count} warning(s) during the export:");
                foreach (var w in result.Warnings.Take(MaxWarningsLogged))
                    Log(LogLevel.Warning, w);
                if (result.Warnings.Count > MaxWarningsLogged)
                    Log(LogLevel.Warning, $"...and {result.Warnings.Count - MaxWarningsLogged} more.");
            }

            StatusText = result.Warnings.Count == 0
                ? $"Exported {Path.GetFileName(result.Prj2Path)}."
                : $"Exported {Path.GetFileName(result.Prj2Path)} with {result.Warnings.Count} warning(s).";
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, $"The export failed: {ex.Message}");
            StatusText = "The export failed.";
        }
        finally
        {
            EndBusy();
        }
    }

    private void ShowInFolder()
    {
        // Does nothing if the project was moved or deleted since the export; explorer's /select
        // opens the folder with the file highlighted.
        if (LastExportPath == null || !File.Exists(LastExportPath))
            return;

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{LastExportPath}\"") { UseShellExecute = true });
    }

    private void SaveTga()
    {
        var bitmap = _session?.TextureBitmap;
        // A missing or zero-sized bitmap is skipped before any dialog opens.
        if (bitmap is null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Save the level's texture atlas",
            DefaultExt = "tga",
            Filter = "Targa image (*.tga)|*.tga",
            FileName = LevelName + "_textures.tga",
            InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder : LevelFolder
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            TgaWriter.Save(bitmap, dialog.FileName);
            Log(LogLevel.Success, $"Saved {Path.GetFileName(dialog.FileName)} ({bitmap.PixelWidth} x {bitmap.PixelHeight} px).");
            StatusText = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            // A failed save is logged but leaves StatusText unchanged.
            Log(LogLevel.Error, $"Could not save the texture: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------- plumbing

    private void BeginBusy(string text, bool indeterminate)
    {
        BusyText = text;
        StatusText = text;
        Progress = 0;
        IsIndeterminate = indeterminate;
        // IsBusy is set last, so when its setter requeries the commands the busy text and progress
        // are already in place.
        IsBusy = true;
    }

    private void EndBusy()
    {
        // StatusText is not reset, so the result message the caller wrote stays visible.
        IsBusy = false;
        IsIndeterminate = false;
        Progress = 0;
        BusyText = "";
    }

    /// <summary>
    /// Stamps each entry with local time as hours, minutes and seconds; ClearLogCommand's guard
    /// reads this collection's count.
    /// </summary>
    private void Log(LogLevel level, string message)
        => LogEntries.Add(new LogEntry(DateTime.Now.ToString("HH:mm:ss"), level, message));

    /// <summary>
    /// Releases only the session; no other state needs tearing down.
    /// </summary>
    public void Dispose() => _session?.Dispose();
}
