/*
 * Makes one MainViewModel the window's data context and disposes it when the window closes. The
 * drag handlers keep the view model's IsDragOver flag in step with a file drag and pass on only
 * the first dropped path.
 */
using System.Windows;
using PRJ2_Extractor.ViewModels;

namespace PRJ2_Extractor;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        bool files = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = files ? DragDropEffects.Copy : DragDropEffects.None;
        _viewModel.IsDragOver = files;
        // Marks the event handled so that the Copy or None effect set here is the one that
        // applies.
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => _viewModel.IsDragOver = false;

    private void OnDrop(object sender, DragEventArgs e)
    {
        _viewModel.IsDragOver = false;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            _viewModel.OpenDroppedFile(files[0]);
    }
}
