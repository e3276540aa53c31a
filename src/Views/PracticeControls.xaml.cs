/*
 * Code-behind that turns button clicks and the BPM field's Enter key into changes on the
 * PracticeTarget that is the control's DataContext. Each handler reads the DataContext again when
 * it runs and does nothing if it is not a PracticeTarget. As a result, the control can be rebound
 * without rewiring any events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StemCellResearch.Models;

namespace StemCellResearch.Views;

/// <summary>
/// The practice transport: tempo, speed and pitch controls, bound to a
/// <see cref="PracticeTarget"/>.
/// </summary>
public partial class PracticeControls : UserControl
{
	public PracticeControls()
	{
		InitializeComponent();
	}

	private PracticeTarget? Target => DataContext as PracticeTarget;

	private void ResetAll_Click(object sender, RoutedEventArgs e) => Target?.ResetAll();
	/// <summary>
	/// Rounds before stepping, so a fractional tempo snaps to whole numbers: up from 120.4 gives
	/// 121, and down from 120.4 gives 119.
	/// </summary>
	private void TempoUp_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.TargetBpm = Math.Round(t.TargetBpm) + 1; }
	private void TempoDown_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.TargetBpm = Math.Round(t.TargetBpm) - 1; }

	private void Speed_Click(object sender, RoutedEventArgs e)
	{
		if (Target is not { } t) return;
		// The speed preset comes from the button's Tag as a number string: Tag "75" calls
		// SetSpeedPercent(75). A missing or non-numeric Tag does nothing.
		if (sender is FrameworkElement fe && fe.Tag is string tag && double.TryParse(tag, out var pct))
			t.SetSpeedPercent(pct);
	}

	private void SourceHalf_Click(object sender, RoutedEventArgs e) => Target?.RescaleSource(0.5);
	private void SourceDouble_Click(object sender, RoutedEventArgs e) => Target?.RescaleSource(2);
	/// <summary>
	/// Halving and doubling are kept within 40 to 240 BPM: 70 halves to 40 rather than 35, and 150
	/// doubles to 240 rather than 300.
	/// </summary>
	private void TargetHalf_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.TargetBpm = Math.Max(40, t.TargetBpm / 2); }
	private void TargetDouble_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.TargetBpm = Math.Min(240, t.TargetBpm * 2); }
	private void ResetBpm_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.TargetBpm = t.SourceBpm; }

	private void KeyUp_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.Semitones += 1; }
	private void KeyDown_Click(object sender, RoutedEventArgs e) { if (Target is { } t) t.Semitones -= 1; }
	private void Tune440_Click(object sender, RoutedEventArgs e) => Target?.TuneTo440();
	private void ResetPitch_Click(object sender, RoutedEventArgs e) => Target?.ResetPitch();

	// The BPM field applies on Enter like a form input.
	private void BpmBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		// Pushes the typed text to the bound property right away instead of waiting for the
		// binding's own update trigger.
		BpmBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
		Keyboard.ClearFocus();
		// Logical focus in the scope is cleared as well as keyboard focus, so the box does not
		// take focus back when the window is reactivated.
		FocusManager.SetFocusedElement(FocusManager.GetFocusScope(BpmBox), null);
		e.Handled = true;
	}
}
