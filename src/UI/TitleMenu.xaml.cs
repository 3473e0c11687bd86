using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.UI;

/// <summary>The title: the cosmic scene plus a profile menu drawn in the game's colours.</summary>
internal partial class TitleMenu : UserControl
{
	/// <summary>
	/// held is the caller's pause and still is the player's animation switch; the scene stays
	/// paused while either is set, so neither one can restart it alone.
	/// </summary>
	private bool held, still;

	public TitleMenu()
	{
		InitializeComponent();
		// Preview so Enter plays even while the name box has focus. Delete acts only with focus
		// inside the list, so in the name box it still edits text.
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				Play();
				e.Handled = true;
			}
			else if (e.Key == Key.Delete && Profiles.IsKeyboardFocusWithin
			         && Profiles.SelectedItem is ListBoxItem { Tag: string name })
			{
				DeleteRequested?.Invoke(name);
				e.Handled = true;
			}
		};
	}

	/// <summary>Raised with the chosen name.</summary>
	public event Action<string>? PlayRequested;
	/// <summary>Raised with the name of a profile to delete.</summary>
	public event Action<string>? DeleteRequested;
	/// <summary>The Controls button.</summary>
	public event Action? ControlsRequested;
	/// <summary>The Remap Keys button.</summary>
	public event Action? RemapRequested;
	/// <summary>The About button.</summary>
	public event Action? AboutRequested;
	/// <summary>The Exit button.</summary>
	public event Action? ExitRequested;

	/// <summary>Whether the title is showing.</summary>
	public bool IsOpen => Visibility == Visibility.Visible;

	/// <summary>Holds the scene still while true.</summary>
	public bool Paused
	{
		get => held;
		set
		{
			held = value;
			Scene.Paused = held || still;
		}
	}

	/// <summary>Whether the cosmic scene is moving.</summary>
	public bool Animated
	{
		get => !still;
		set
		{
			still = !value;
			Scene.Paused = held || still;
			AnimationIcon.Symbol = still ? Wpf.Ui.Controls.SymbolRegular.Play24 : Wpf.Ui.Controls.SymbolRegular.Pause24;
			AnimationButton.ToolTip = still ? "Play the animation" : "Pause the animation";
		}
	}

	/// <summary>Raised when the player switches the animation, with the new state.</summary>
	public event Action<bool>? AnimatedChanged;

	private void OnToggleAnimation(object sender, RoutedEventArgs e)
	{
		// The setter raises nothing, so only the player's toggle reports a change and setting
		// Animated from code does not echo back.
		Animated = !Animated;
		AnimatedChanged?.Invoke(Animated);
	}

	/// <summary>The name a Play would use — the typed name, else the selected profile.</summary>
	public string? ChosenName
	{
		get
		{
			// A typed name wins over the selection. Whitespace alone counts as empty. The result
			// is null when nothing is typed and nothing is selected.
			string typed = NewProfile.Text.Trim();
			return typed.Length > 0
				? typed
				: (Profiles.SelectedItem as ListBoxItem)?.Tag as string;
		}
	}

	/// <summary>Shows the title over a scene, listing the saved profiles.</summary>
	public void Open(GameArt art, Palette palette, IReadOnlyList<(string Name, string Detail)> profiles, string last)
	{
		Scene.Start(art, palette);
		Profiles.Items.Clear();
		foreach ((string name, string detail) in profiles)
		{
			Profiles.Items.Add(new ListBoxItem
			{
				Content = ProfileCard(name, detail), Tag = name, Padding = new Thickness(8, 6, 8, 6),
				Style = (Style)Resources["ProfileItem"],
			});
		}
		Profiles.Visibility = profiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		NoProfiles.Visibility = profiles.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
		NewProfile.Text = "";

		// The match ignores case. FindIndex gives -1 when last is absent, and Math.Max then
		// selects the first profile.
		int index = profiles.Select(p => p.Name).ToList()
			.FindIndex(n => n.Equals(last, StringComparison.OrdinalIgnoreCase));
		if (profiles.Count > 0)
			Profiles.SelectedIndex = Math.Max(0, index);
		else
			NewProfile.Text = last.Length > 0 ? last : Environment.UserName;
		UpdatePlayText();

		Visibility = Visibility.Visible;
		// Deferred to idle so the menu has become visible and been laid out first; focus does not
		// move to a collapsed element.
		Dispatcher.BeginInvoke(FocusMenu, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
	}

	/// <summary>Hides the title.</summary>
	public void Close()
	{
		Visibility = Visibility.Collapsed;
	}

	/// <summary>Puts the keyboard where Enter plays: the list, or the name box.</summary>
	public void FocusMenu()
	{
		if (Profiles.SelectedItem is ListBoxItem item)
		{
			// The item itself takes focus, not the list, so arrow keys move the selection at once.
			item.Focus();
		}
		else
		{
			NewProfile.Focus();
			NewProfile.SelectAll();
		}
	}

	/// <summary>Raises PlayRequested for the chosen name.</summary>
	public void Play()
	{
		// With nothing chosen, Play sends the player to the name box instead of raising an event.
		if (ChosenName is { } name)
			PlayRequested?.Invoke(name);
		else
			NewProfile.Focus();
	}

	private UIElement ProfileCard(string name, string detail)
	{
		Border badge = new()
		{
			Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
			Background = new LinearGradientBrush(
				Color.FromRgb(0xFF, 0x6A, 0x50), Color.FromRgb(0x8A, 0x1A, 0x12), 60),
			Child = new TextBlock
			{
				Text = name[..1].ToUpperInvariant(), FontSize = 15, FontWeight = FontWeights.Bold,
				Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			},
		};
		StackPanel info = new()
		{
			Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF8)) },
				new TextBlock
				{
					Text = detail, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0x98, 0xAE)),
					TextTrimming = TextTrimming.CharacterEllipsis,
				},
			},
		};
		Wpf.Ui.Controls.Button delete = new()
		{
			Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss16),
			Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
			Padding = new Thickness(6), MinHeight = 0, Opacity = 0.45,
			VerticalAlignment = VerticalAlignment.Center, ToolTip = "Delete this profile",
		};
		delete.MouseEnter += (_, _) => delete.Opacity = 1;
		delete.MouseLeave += (_, _) => delete.Opacity = 0.45;
		delete.Click += (_, e) =>
		{
			e.Handled = true;                    // don't also select the card
			DeleteRequested?.Invoke(name);
		};

		Grid card = new();
		card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		card.ColumnDefinitions.Add(new ColumnDefinition());
		card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(info, 1);
		Grid.SetColumn(delete, 2);
		card.Children.Add(badge);
		card.Children.Add(info);
		card.Children.Add(delete);
		return card;
	}

	private void UpdatePlayText()
	{
		// This follows the same precedence as ChosenName: typed text first, then the selection.
		PlayText.Text = NewProfile.Text.Trim().Length > 0
			? $"New profile · Play"
			: ChosenName is { } name ? $"Play as {name}" : "Play";

	}

	private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
	{
		// Explicitly picking a profile clears the new name — selecting it is the intent,
		// and leaving free-text in the box would make the next Play ignore the pick.
		if (Profiles.SelectedIndex >= 0 && NewProfile.Text.Length > 0)
			NewProfile.Text = "";
		UpdatePlayText();
	}

	private void OnNewProfileChanged(object sender, TextChangedEventArgs e)
	{
		// Typing a name means you want a new profile, so stop pointing at an existing one.
		if (NewProfile.Text.Trim().Length > 0 && Profiles.SelectedIndex >= 0)
			Profiles.SelectedIndex = -1;
		UpdatePlayText();
	}

	private void OnProfileDoubleClick(object sender, MouseButtonEventArgs e)
	{
		// A double-click on empty list space, with nothing selected, does nothing.
		if (Profiles.SelectedItem != null) Play();
	}

	private void OnPlay(object sender, RoutedEventArgs e) => Play();
	private void OnControls(object sender, RoutedEventArgs e) =>
		ControlsRequested?.Invoke();
	private void OnRemapKeys(object sender, RoutedEventArgs e) =>
		RemapRequested?.Invoke();
	private void OnAbout(object sender, RoutedEventArgs e) =>
		AboutRequested?.Invoke();
	private void OnExit(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
}
