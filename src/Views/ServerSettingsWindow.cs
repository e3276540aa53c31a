/*
 * Builds a modal settings dialog in code for a remote separation server, prefilled from
 * StemServer's Url, Token and Enabled. The license key box starts empty even when a key is saved,
 * and both Test and Save treat an empty box as "keep the stored key". Test Connection passes the
 * current field values to StemServer.TestAsync without storing them. Only Save writes back to
 * StemServer and closes with true; Cancel changes nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using StemCellResearch.Controls;
using StemCellResearch.Models;

namespace StemCellResearch.Views;

/// <summary>
/// One-screen setup for the own-GPU server path: the server address, the license
/// key, and the switch that makes the 4 Stems and 6 Stems modes use it.
/// </summary>
public sealed class ServerSettingsWindow : Window
{
	/// <summary>
	/// Kept as fields so that the Test and Save handlers can read what the user entered.
	/// </summary>
	private readonly TextBox _url = new() { Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6, 5, 6, 5) };
	private readonly PasswordBox _token = new() { Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6, 5, 6, 5) };
	private readonly CheckBox _use = new() { Content = "Run the 4 Stems and 6 Stems modes on this server", Margin = new Thickness(0, 12, 0, 0) };
	private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 12 };

	public ServerSettingsWindow()
	{
		Title = "My GPU Server";
		Width = 500;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		SetResourceReference(BackgroundProperty, "WindowBackground");
		SetResourceReference(ForegroundProperty, "TextPrimary");
		SetResourceReference(FontFamilyProperty, "UiFont");
		FontSize = 13;
		SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

		var root = new StackPanel { Margin = new Thickness(18) };
		root.Children.Add(new TextBlock { Text = "My GPU Server", FontSize = 17, FontWeight = FontWeights.Bold });
		var note = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 4),
			Text = "Separate 4 Stems and 6 Stems on fast cloud GPUs instead of this PC, with the same Demucs models. Paste the license key you were sent."
		};
		note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		root.Children.Add(note);

		// The label tells the user whether a key is already stored, because the password box
		// itself never shows it.
		root.Children.Add(Label(StemServer.Token is null ? "License key" : "License key (saved — leave blank to keep it)"));
		root.Children.Add(_token);
		root.Children.Add(Label("Server address (leave as is unless you were given a different one)"));
		// With no stored address, the field is prefilled with a default.
		_url.Text = StemServer.Url ?? "https://stem-api.example";
		root.Children.Add(_url);
		_use.IsChecked = StemServer.Enabled;
		_use.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
		root.Children.Add(_use);

		_result.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		root.Children.Add(_result);

		var row = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
		var test = new Button { Content = "Test Connection" };
		test.Click += async (_, _) =>
		{
			// An empty box falls back to the saved key, so a test works without retyping it. If
			// neither exists, the token is empty and the test is refused below.
			var token = _token.Password.Length > 0 ? _token.Password : StemServer.Token ?? "";
			if (_url.Text.Trim().Length == 0 || token.Length == 0)
			{
				_result.Text = "Enter your license key first.";
				return;
			}
			// The button is disabled while the request is awaited. The returned text then replaces
			// the progress message.
			test.IsEnabled = false;
			_result.Text = "Testing… (the first call can take a few seconds)";
			_result.Text = await StemServer.TestAsync(_url.Text, token);
			test.IsEnabled = true;
		};
		DockPanel.SetDock(test, Dock.Left);
		row.Children.Add(test);

		var save = new Button { Content = "Save", IsDefault = true };
		save.SetResourceReference(StyleProperty, "PrimaryButton");
		save.Click += (_, _) =>
		{
			// The address is stored as typed. The token is replaced only when something was
			// entered.
			StemServer.Url = _url.Text;
			if (_token.Password.Length > 0) StemServer.Token = _token.Password;
			// Enabled stays false unless the box is ticked and IsConfigured is true. IsConfigured
			// is read after the new Url and Token are assigned.
			StemServer.Enabled = _use.IsChecked == true && StemServer.IsConfigured;
			DialogResult = true;
		};
		var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
		// With LastChildFill off, right-docked children stack inward from the right edge in the
		// order they are added, so Save sits rightmost with Cancel to its left.
		DockPanel.SetDock(save, Dock.Right);
		DockPanel.SetDock(cancel, Dock.Right);
		row.Children.Add(save);
		row.Children.Add(cancel);
		root.Children.Add(row);
		Content = root;
	}

	/// <summary>
	/// Secondary-colored caption placed above each input; the top margin separates it from the
	/// control before it.
	/// </summary>
	private static TextBlock Label(string text)
	{
		var label = new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 0), FontSize = 12 };
		label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		return label;
	}
}
