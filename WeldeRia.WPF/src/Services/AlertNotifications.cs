using System;
using System.IO;
using System.Media;
using MaterialDesignThemes.Wpf;
using Serilog;

namespace WeldeRia.WPF.Services
{
    /// <summary>
    /// The app's notices, shown as a bar in the window through a snackbar queue.
    /// </summary>
    /// <remarks>
    /// This queue lives and dies with the window like the dialogs do.
    /// </remarks>
    public sealed class AlertNotifications
    {
        /// <summary>
        /// How long a notice stays up — long enough that it stays until somebody dismisses it.
        /// <see cref="SnackbarMessageQueue"/> takes its duration as a <see cref="TimeSpan"/>.
        /// </summary>
        private static readonly TimeSpan UntilDismissed = TimeSpan.FromDays(1);

        /// <summary>
        /// Five seconds is only the queue's default; every notice this class shows overrides it.
        /// </summary>
        public SnackbarMessageQueue Queue { get; } = new SnackbarMessageQueue(TimeSpan.FromSeconds(5));

        /// <summary>
        /// Holds one notice only: a second one while covered replaces the first.
        /// </summary>
        private string? _waiting;
        private bool _isWindowCovered;

        /// <summary>
        /// Whether something else is filling the window, so the notice should wait until it comes off rather
        /// than be shown behind it. The last notice held back is shown once the window is clear.
        /// </summary>
        public bool IsWindowCovered
        {
            get => _isWindowCovered;
            set
            {
                // Stored before the held notice is shown, so Show sees the window as clear and
                // does not hold it again.
                _isWindowCovered = value;

                if (value)
                    return;

                var waiting = _waiting;
                // Cleared before showing so the same notice is never shown twice.
                _waiting = null;

                if (waiting != null)
                    Show(waiting);
            }
        }

        public void Show(string message)
        {
            if (_isWindowCovered)
            {
                _waiting = message;
                return;
            }

            // A burst of refusals would otherwise replay the old ones once each has timed out
            Queue.Clear();

            // The button only dismisses the notice
            Queue.Enqueue(message, "ENTENDIDO", _ => { }, null, promote: true, neverConsiderToBeDuplicate: true, durationOverride: UntilDismissed);
        }
    }

    /// <summary>
    /// The sound a refusal makes, taken from Windows' own sounds rather than shipped with the app.
    /// </summary>
    public static class AlertSound
    {
        /// <summary>
        /// The player, created on first use.
        /// </summary>
        /// <remarks>
        /// The file is resolved and loaded once rather than on every refusal, and a machine where the file
        /// is missing simply plays nothing — a refusal still shows.
        /// </remarks>
        private static readonly Lazy<SoundPlayer?> Player = new Lazy<SoundPlayer?>(CreatePlayer);

        /// <summary>Plays the sound, without waiting for it to finish and without ever raising.</summary>
        public static void PlayRefusal()
        {
            // The player is built on the first refusal, so a failure to load it is logged then and
            // afterwards plays nothing.
            try { Player.Value?.Play(); }
            catch (Exception ex) { Log.Warning(ex, "Could not play the refusal sound"); }
        }

        private static SoundPlayer? CreatePlayer()
        {
            var path = WindowsSoundPath;

            // A machine with no such file at all should play nothing
            try
            {
                if (!File.Exists(path))
                {
                    Log.Information("The refusal sound {Path} is not on this machine; refusals will be silent", path);
                    return null;
                }

                var player = new SoundPlayer(path);
                // Loading now reads the file synchronously, so Play later does not stall on disk
                // access.
                player.Load();
                return player;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not load the refusal sound {Path}", path);
                return null;
            }
        }

        internal static string WindowsSoundPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Windows Background.wav");
    }
}
