/*
 * Builds a modal key-entry dialog entirely in code and writes straight to MvSep.ApiKey from its
 * button handlers, so a caller only shows it and reads the result. The constructor reads
 * MvSep.HasKey to decide whether to add the replacement note and the Remove button. Save trims the
 * pasted text and refuses an empty value. Remove clears the stored key and closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using StemCellResearch.Models;

namespace StemCellResearch.Views;

/// <summary>
/// One-field dialog for the user's MVSep API key (stored on
/// <see cref="MvSep.ApiKey"/>). Returns `true` when a key was saved; remove is
/// `false` with the key cleared — callers check <see cref="MvSep.HasKey"/> afterwards.
/// </summary>
public sealed class MvSepKeyWindow : Window
{
	/// <summary>
	/// Masked input field; its Password is read only when Save is clicked.
	/// </summary>
	private readonly PasswordBox _box = new()
	{
		Margin = new Thickness(0, 10, 0, 0),
		Padding = new Thickness(6, 5, 6, 5)
	};

	public MvSepKeyWindow()
	{
		Title = "MVSep API Key";
		Width = 460;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		// Resource references rather than fixed values, so the theme brushes and font are looked
		// up in the application resources and follow them if they change.
		SetResourceReference(BackgroundProperty, "WindowBackground");
		SetResourceReference(ForegroundProperty, "TextPrimary");
		SetResourceReference(FontFamilyProperty, "UiFont");
		FontSize = 13;
		// The title bar can only be styled once the native window handle exists, which
		// SourceInitialized signals.
		SourceInitialized += (_, _) => Controls.DarkTitleBar.Apply(this);

		var root = new StackPanel { Margin = new Thickness(18) };
		root.Children.Add(new TextBlock
		{
			Text = "MVSep API Key",
			FontSize = 17,
			FontWeight = FontWeights.Bold
		});

		var note = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0)
		};
		note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
		note.Inlines.Add("“6 Stems · Cloud” uploads the song to MVSep and separates it with BS-RoFormer SW. Paste the API token from your MVSep account page (");
		var link = new Hyperlink(new Run("mvsep.com/full_api")) { NavigateUri = new Uri("https://mvsep.com/full_api") };
		// Opens the address through the shell, with whatever handler is registered for it; a
		// failure to start it is swallowed, and the event is marked handled either way.
		link.RequestNavigate += (_, e) =>
		{
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
			catch { }
			e.Handled = true;
		};
		note.Inlines.Add(link);
		note.Inlines.Add("). It is stored encrypted for your Windows account.");
		root.Children.Add(note);

		root.Children.Add(_box);

		// HasKey is read only while the dialog is being built, so the note and the Remove button
		// reflect the state at the moment it was opened.
		if (MvSep.HasKey)
		{
			var keep = new TextBlock
			{
				Text = "A key is saved. Paste a new one to replace it, or remove it.",
				Margin = new Thickness(0, 6, 0, 0),
				FontSize = 11.5
			};
			keep.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiary");
			root.Children.Add(keep);
		}

		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
			Margin = new Thickness(0, 16, 0, 0)
		};
		if (MvSep.HasKey)
		{
			var remove = new Button
			{
				Content = "Remove Key",
				Margin = new Thickness(0, 0, 8, 0)
			};
			remove.Click += (_, _) =>
			{
				MvSep.ApiKey = null;
				// Setting DialogResult on a dialog shown with ShowDialog closes it.
				DialogResult = false;
			};
			buttons.Children.Add(remove);
		}
		var cancel = new Button
		{
			Content = "Cancel",
			IsCancel = true,
			Margin = new Thickness(0, 0, 8, 0)
		};
		var save = new Button
		{
			Content = "Save",
			IsDefault = true
		};
		save.SetResourceReference(StyleProperty, "PrimaryButton");
		save.Click += (_, _) =>
		{
			// Whitespace around a pasted token is dropped: "  abc " is stored as "abc".
			// Whitespace-only input keeps the dialog open and puts focus back in the box.
			var key = _box.Password.Trim();
			if (key.Length == 0) { _box.Focus(); return; }
			MvSep.ApiKey = key;
			DialogResult = true;
		};
		buttons.Children.Add(cancel);
		buttons.Children.Add(save);
		root.Children.Add(buttons);

		Content = root;
		// Focus is set on Loaded so the user can paste at once; during the constructor the box is
		// not yet in a visual tree.
		Loaded += (_, _) => _box.Focus();
	}
}
