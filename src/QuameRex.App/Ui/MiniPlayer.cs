/*
 * Builds the mini player bar from a PlayerState on each Build call and keeps the progress strip so
 * Tick can move it between rebuilds. Build stacks an optional progress strip above a row made of a
 * tappable now-playing area (swatch, title, status) and transport buttons wired to App.Player.
 * Tick updates the strip most recently created by Build, and does nothing before any such Build.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuameRex.Core;

namespace QuameRex.App.Ui;

/// <summary>The persistent mini player bar.</summary>
public sealed class MiniPlayer
{
	private readonly Shell shell;

	private Kit.Bar? progress;

	public MiniPlayer(Shell shell) { this.shell = shell; }

	private AppModel App => shell.Model;

	public UIElement Build(PlayerState state)
	{
		var s = App.Strings;
		var (title, subtitle) = NowPlaying.Of(state.Media, App);
		// While running, the swatch shows an equaliser animation; otherwise it shows the
		// recitation number, the verse number or a radio icon, and any other media gets an empty
		// border.
		var swatch = new Border
		{
			Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
			Background = Theme.B(Theme.P.Ink100),
			Child = state.Running
				? Motion.MiniEq(true, Theme.P.Ink500)
				: state.Media switch
				{
					Media.Recitation r => Kit.Text($"{r.Number}", Ty.TitleS, Theme.P.Ink500),
					Media.Ayah a => Kit.Text($"{a.Verse}", Ty.TitleS, Theme.P.Ink500),
					Media.Station => Kit.Icon(Ic.Radio, 24, Theme.P.Ink500),
					_ => new Border(),
				},
		};
		// Centres whichever glyph the switch produced inside the 40x40 swatch.
		if (swatch.Child is FrameworkElement glyph) { glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center; }

		var status = NowPlaying.Status(state, s, subtitle);
		var text = Kit.Col(2, Kit.Text(title, Ty.TitleS, Theme.P.Text), Kit.Text(status, Ty.BodyS, state.Phase == Phase.Error ? Kit.ErrorColor : Theme.P.Muted));

		// Tapping the now-playing part opens the player; the controls beside it have their own taps.
		var nowPlaying = Kit.Tap(Kit.Row(12, swatch, Kit.W(text)), shell.OpenPlayer, title,
			padding: new Thickness(14, 6, 6, 6));

		var row = Kit.Row(0,
			Kit.W(nowPlaying),
			Kit.IconButton(Ic.SkipPrevious, s["ui.previous"], App.Player.Previous, box: 44),
			Kit.PlayButton(state.Running, state.Phase == Phase.Buffering, 44, App.Player.Toggle, s[state.Running ? "ui.pause" : "ui.play"]),
			Kit.IconButton(Ic.SkipNext, s["ui.next"], App.Player.Next, box: 44),
			Kit.Margin(Kit.IconButton(Ic.Close, s["a11y.close"], App.Player.Stop, Theme.P.Muted, box: 44), 0, 0, 4, 0));

		var bar = new StackPanel
		{
			Background = Theme.B(Theme.P.Card),
			BorderBrush = Theme.B(Theme.P.Line),
			BorderThickness = new Thickness(0, 0.5, 0, 0),
		};
		// Only media without a station get the 2-pixel strip, which is filled from
		// App.Player.Fraction.
		if (state.Station is null)
		{
			progress = new Kit.Bar(App.Player.Fraction, 2, false, null, Theme.B(Theme.P.Ink500)) { CornerRadius = new CornerRadius(0) };
			bar.Children.Add(progress);
		}
		bar.Children.Add(row);
		return bar;
	}

	/// <summary>
	/// Moves the existing strip to the current fraction without rebuilding the bar.
	/// </summary>
	public void Tick() => progress?.Set(App.Player.Fraction);
}
