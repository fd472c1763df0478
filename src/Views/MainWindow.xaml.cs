using System.ComponentModel;
using System.Windows;
using VPN.ViewModels;

namespace VPN.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel = new();
    private bool disposed;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// The first close is held until the view model has stopped its loops and the tunnel; then the
    /// window closes for real.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (disposed || e.Cancel)
            return;

        e.Cancel = true;
        await viewModel.DisposeAsync();
        disposed = true;
        Close();
    }
}
