using System.Windows;

namespace StemCellResearch.Views;

/// <summary>What every dialog built in code shares: its size rules, its place over the owner and the theme.</summary>
internal static class Dialog
{
	public static void Theme(Window window, string title, double width)
	{
		window.Title = title;
		window.Width = width;
		window.SizeToContent = SizeToContent.Height;
		window.ResizeMode = ResizeMode.NoResize;
		window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		window.ShowInTaskbar = false;
		window.SetResourceReference(Window.BackgroundProperty, "WindowBackground");
		window.SetResourceReference(Window.ForegroundProperty, "TextPrimary");
		window.SetResourceReference(Window.FontFamilyProperty, "UiFont");
		window.FontSize = 13;
		window.SourceInitialized += (_, _) => Controls.DarkTitleBar.Apply(window);
	}
}
