using System.Windows;

namespace StemCellResearch;

/// <summary>The start: opens the main window in the theme, and shows any error the window
/// thread did not handle instead of closing.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        window.SetResourceReference(Window.ForegroundProperty, "TextPrimary");
        window.SetResourceReference(Window.FontFamilyProperty, "UiFont");
        DispatcherUnhandledException += (_, args) =>
        {
            window.ShowError(args.Exception.Message);
            args.Handled = true;
        };
        MainWindow = window;
        window.Show();
    }
}
