using System.ComponentModel;
using System.Windows;
using VellaRen.Core;

namespace VellaRen.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel = new();
    private bool previewMode, disposed;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ConnectionChanged += (state, name, _) =>
            Title = state == ConnectionState.Connected && name is not null ? "VellaRen - " + name : "VellaRen";
    }

    /// <summary>
    /// Shows a few sample results, so the screen can be seen without scanning.
    /// </summary>
    public bool PreviewMode
    {
        get => previewMode;
        set
        {
            previewMode = value;
            if (!value) return;
            var now = DateTimeOffset.UtcNow;
            ProbeOutcome[] passed = [new("discord", true, 60, 3, 3, "")];
            viewModel.InjectResults([
                new("preview-local", "Connection - node 001", ConnectionMethod.Method1, "Local", "", passed, now, null, new LinkMetrics(48, 5, null, null, null, 3, 3), "Local"),
                new("preview-de", "Germany - node 001", ConnectionMethod.Method2, "Sub1", "vless", passed, now, null, new LinkMetrics(72, 6, 0, 48.5, 12.1, 3, 3, 20, 20), "DE", "192.0.2.10"),
                new("preview-nl", "Netherlands - node 002", ConnectionMethod.Method2, "Sub2", "trojan", passed, now, null, new LinkMetrics(95, 11, 5, 21, 6.4, 3, 3, 20, 19), "NL", "192.0.2.20")]);
        }
    }

    // One page holds as many rows as the list has room for.
    private void ResultsSizeChanged(object sender, SizeChangedEventArgs e) =>
        viewModel.SetPageCapacity(Math.Max(1, (int)((e.NewSize.Height - 30) / 24)));

    // The view model stops the connection before the window goes.
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (disposed) return;
        e.Cancel = true;
        disposed = true;
        await viewModel.DisposeAsync();
        Close();
    }
}
