using System.Windows;
using System.Windows.Media.Animation;

namespace WeldeRia.WPF.Views.WhatsNew;

/// <summary>
/// Plays a page's loop demo (a named "Demo" storyboard in the picture's Resources) only while
/// the slide is on screen: restarted from the top on every show, halted on hide so the loop
/// never runs unseen and never visibly jumps. The sub-slides already contribute their demo
/// length as page time, so restarting in step keeps the pacing comfortable.
/// </summary>
internal static class DemoAnimation
{
    public static void PlayWhileVisible(FrameworkElement picture)
    {
        // Throws if the "Demo" resource is missing or isn't a Storyboard.
        var demo = (Storyboard)picture.Resources["Demo"];
        picture.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Controllable begin, which the matching Stop needs in order to halt this
                // instance.
                demo.Begin(picture, true);
            }
            else
            {
                demo.Stop(picture);
            }
        };
    }
}
