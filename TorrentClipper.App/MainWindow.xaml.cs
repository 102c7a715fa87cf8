using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorrentClipper.App.ViewModels;

namespace TorrentClipper.App;

/// <summary>
/// Joins what XAML can't: the video surface handle, keyboard shortcuts, dropped .torrent files and
/// the fullscreen window state.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.SetVideoSurface(VideoPanel.Handle);
        viewModel.PropertyChanged += OnViewModelChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        Drop += OnDrop;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.IsFullscreen)) return;
        WindowStyle = _viewModel.IsFullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = _viewModel.IsFullscreen ? WindowState.Maximized : WindowState.Normal;
    }

    /// <summary>The keys Loc.ShortcutsHint lists, except while typing in a text box.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox || Keyboard.Modifiers != ModifierKeys.None) return;
        ICommand? command = e.Key switch
        {
            Key.Space => _viewModel.PlayPauseCommand,
            Key.Left => _viewModel.SeekBackCommand,
            Key.Right => _viewModel.SeekForwardCommand,
            Key.I => _viewModel.StartAtPlayheadCommand,
            Key.O => _viewModel.EndAtPlayheadCommand,
            Key.S => _viewModel.SnapshotCommand,
            Key.F => _viewModel.FullscreenCommand,
            Key.Escape => _viewModel.ExitFullscreenCommand,
            _ => null,
        };
        if (command is null || !command.CanExecute(null)) return;
        command.Execute(null);
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        var torrent = (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .FirstOrDefault(f => string.Equals(Path.GetExtension(f), ".torrent", StringComparison.OrdinalIgnoreCase));
        if (torrent is null) return;
        try
        {
            await _viewModel.OpenSourceAsync(torrent);
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = ex.Message;
        }
    }
}
