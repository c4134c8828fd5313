/*
 * Builds one storyboard in code that fades and springs each child of Tiles in sequence, stores it
 * as the Demo resource, and hands the control to DemoAnimation, which begins it whenever the
 * control becomes visible and stops it when hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WeldeRia.WPF.Views.WhatsNew;

/// <summary>
/// The cover's strip of four icon tiles, each settling in turn with a small spring — the
/// theme's "pop" vocabulary for lively-but-not-obnoxious motion (easing only, nothing that
/// loops on its own).
/// </summary>
public partial class CoverIcons : UserControl
{
    /// <summary>
    /// The first tile starts at 0.20 s, each later one 0.09 s after the previous, and each takes
    /// 0.32 s to settle.
    /// </summary>
    private static readonly TimeSpan FirstTile = TimeSpan.FromSeconds(0.20);
    private static readonly TimeSpan BetweenTiles = TimeSpan.FromSeconds(0.09);
    private static readonly TimeSpan Pop = TimeSpan.FromSeconds(0.32);

    public CoverIcons()
    {
        InitializeComponent();

        var demo = new Storyboard();
        // Shared easing curve for the scale keyframes: quick at first, slowing into each target.
        var spring = new KeySpline(0.25, 0.10, 0.25, 1);

        for (var i = 0; i < Tiles.Children.Count; i++)
        {
            var tile = (FrameworkElement)Tiles.Children[i];
            tile.Opacity = 0;
            tile.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            tile.RenderTransform = new ScaleTransform(0.6, 0.6);

            // Example: tile 2 starts at 0.20 + 0.09 × 2 = 0.38 s, is fully opaque at 0.572 s and
            // settles at 0.70 s.
            var start = FirstTile + BetweenTiles * i;

            // Hold on 0 until the tile's turn, then standard fade.
            var fade = new DoubleAnimationUsingKeyFrames();
            // The keyframe at zero pins opacity at 0 from the start instead of animating from the
            // current value.
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(start)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(start + Pop * 0.6)));
            Storyboard.SetTarget(fade, tile);
            Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
            demo.Children.Add(fade);

            // Spring overshoot: 0.6 → 1.08 → 1.
            foreach (var prop in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            {
                var pop = new DoubleAnimationUsingKeyFrames();
                pop.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                pop.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(start)));
                pop.KeyFrames.Add(new SplineDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(start + Pop * 0.6), spring));
                pop.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(start + Pop), spring));
                Storyboard.SetTarget(pop, tile);
                Storyboard.SetTargetProperty(
                    pop, new PropertyPath($"(UIElement.RenderTransform).({nameof(ScaleTransform)}.{prop.Name})"));
                demo.Children.Add(pop);
            }
        }

        // Must be stored before PlayWhileVisible, which looks up the Demo resource when called.
        Resources["Demo"] = demo;

        DemoAnimation.PlayWhileVisible(this);
    }
}
