/*
 * Builds a small dialog in code where a pasted link is passed to a shared AudioDownloader, and
 * that downloader's Status is bound to a text line under the link. Pressing Download (or Enter,
 * since it is the default button) runs Download, which disables the button while the download is
 * awaited with a new cancellation token. A non-null path is raised through Imported and then the
 * window closes; a null path leaves it open. Closing the window cancels the token of the latest
 * download.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using StemCellResearch.Models;

namespace StemCellResearch.Views;

/// <summary>
/// Imports a song from a YouTube link: the link is handed to the <see cref="AudioDownloader"/>,
/// whose Status is shown while it works. On success <see cref="Imported"/> names the file and the
/// window closes.
/// </summary>
public sealed class YouTubeWindow : Window
{
	private readonly AudioDownloader _downloader;
	private readonly TextBox _link = new() { Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(6, 5, 6, 5) };
	private readonly Button _download = new() { Content = "Download", IsDefault = true };
	/// <summary>
	/// Replaced by each Download call and null until the first one, so closing before any download
	/// cancels nothing.
	/// </summary>
	private CancellationTokenSource? _token;

	public event Action<string>? Imported;

	public YouTubeWindow(AudioDownloader downloader)
	{
		_downloader = downloader;
		Title = "Import from YouTube";
		Width = 500;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		SetResourceReference(BackgroundProperty, "WindowBackground");
		SetResourceReference(ForegroundProperty, "TextPrimary");
		SetResourceReference(FontFamilyProperty, "UiFont");
		FontSize = 13;
		SourceInitialized += (_, _) => Controls.DarkTitleBar.Apply(this);

		var root = new StackPanel { Margin = new Thickness(18) };
		root.Children.Add(new TextBlock { Text = "Import from YouTube", FontSize = 17, FontWeight = FontWeights.Bold });
		var note = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0),
			Text = "Paste a link to a video. Its audio is downloaded and opened in the Song Editor."
		};
		note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		root.Children.Add(note);
		root.Children.Add(_link);

		var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 12 };
		status.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		status.SetBinding(TextBlock.TextProperty, new Binding(nameof(AudioDownloader.Status)) { Source = downloader });
		root.Children.Add(status);

		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 16, 0, 0)
		};
		var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
		_download.SetResourceReference(StyleProperty, "PrimaryButton");
		_download.Click += async (_, _) => await Download();
		buttons.Children.Add(cancel);
		buttons.Children.Add(_download);
		root.Children.Add(buttons);

		// Cancel (and closing) stops a download that is under way.
		Closed += (_, _) => _token?.Cancel();
		Content = root;
		Loaded += (_, _) => _link.Focus();
	}

	private async Task Download()
	{
		var url = _link.Text.Trim();
		// An empty link or a downloader already at work starts nothing, and focus goes back to the
		// link box.
		if (url.Length == 0 || _downloader.Busy) { _link.Focus(); return; }
		_download.IsEnabled = false;
		_token = new CancellationTokenSource();
		var path = await _downloader.DownloadAsync(url, _token.Token);
		// The button is re-enabled before the result is checked, so it can be used again when no
		// path comes back.
		_download.IsEnabled = true;
		if (path is null) return;
		// Subscribers get the path before Close, whose Closed handler then cancels a token whose
		// download has already finished.
		Imported?.Invoke(path);
		Close();
	}
}
