/*
 * Sweeps a shine across the wordmark by animating ShineShift's X from -1 to 1. Loading and every
 * Paused change re-run UpdateShine, which either restarts the looping sweep or, when paused, not
 * loaded or system animation is off, parks the shine at -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Thexder.UI;

/// <summary>The THEXDER wordmark with a diagonal shine that sweeps across it.</summary>
internal partial class Wordmark : UserControl
{
	private bool paused;

	public Wordmark()
	{
		InitializeComponent();
		Loaded += (_, _) => UpdateShine();
	}

	/// <summary>Stops the shine while true.</summary>
	public bool Paused
	{
		get => paused;
		set
		{
			paused = value;
			UpdateShine();
		}
	}

	private void UpdateShine()
	{
		if (paused || !IsLoaded || !SystemParameters.ClientAreaAnimation)
		{
			// Passing null removes the running animation, so the local X set next is what shows.
			ShineShift.BeginAnimation(TranslateTransform.XProperty, null);
			ShineShift.X = -1;
			return;
		}

		DoubleAnimationUsingKeyFrames travel = new()
		{
			BeginTime = TimeSpan.FromMilliseconds(900),
			Duration = TimeSpan.FromSeconds(6),
			RepeatBehavior = RepeatBehavior.Forever,
		};
		// Each 6 s loop jumps to -1, eases to 1 by 1.3 s, then holds at 1 for the remaining 4.7 s.
		travel.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
		travel.KeyFrames.Add(new EasingDoubleKeyFrame(
			1.0,
			KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1300)),
			new SineEase { EasingMode = EasingMode.EaseInOut }));
		ShineShift.BeginAnimation(TranslateTransform.XProperty, travel);
	}
}
