/*
 * Shows a borderless, centered splash card while an update installs and closes it when a marker
 * file named by an environment variable disappears, or after 90 seconds at most. UpdateCopy picks
 * the title, description and status text from a locale override variable or the UI culture. The
 * window builds its whole visual tree in code and creates three dispatcher timers in its
 * constructor. It starts them in OnLoaded and stops them in OnClosed. Program runs the window as
 * the main window, so closing it ends the process.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dorriro.UpdateSplash {
    internal sealed class UpdateCopy {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Status { get; private set; }

        public UpdateCopy(string title, string description, string status) {
            Title = title;
            Description = description;
            Status = status;
        }

        /// <summary>
        /// The DORRIRO_UPDATE_LOCALE variable wins over the UI culture. Only the language part
        /// before the first '-' or '_' is matched, case-insensitively, so "sr_Latn_RS" and
        /// "SR-Cyrl" both give Serbian text. Any other language, and the invariant culture's empty
        /// name, falls through to English.
        /// </summary>
        public static UpdateCopy ForCurrentLocale() {
            string locale = Environment.GetEnvironmentVariable("DORRIRO_UPDATE_LOCALE");
            if (string.IsNullOrWhiteSpace(locale)) {
                locale = CultureInfo.CurrentUICulture.Name;
            }

            // Both separators are accepted because culture names use '-' while POSIX-style locale
            // strings use '_'.
            int separator = locale.IndexOfAny(new[] { '-', '_' });
            string language = (separator >= 0 ? locale.Substring(0, separator) : locale).ToLowerInvariant();

            switch (language) {
                case "sr":
                    return new UpdateCopy("Završavamo ažuriranje", "Dorriro će se automatski otvoriti čim instalacija bude završena.", "Instalacija je u toku");
                case "de":
                    return new UpdateCopy("Update wird abgeschlossen", "Dorriro wird automatisch geöffnet, sobald die Installation abgeschlossen ist.", "Update wird installiert");
                case "sl":
                    return new UpdateCopy("Zaključujemo posodobitev", "Dorriro se bo samodejno odprl, ko bo namestitev končana.", "Posodobitev se namešča");
                default:
                    return new UpdateCopy("Finalizing update", "Dorriro will open automatically when the installation is complete.", "Installing update");
            }
        }
    }

    /// <summary>
    /// A transparent, chromeless window whose only content is a rounded card with a drop shadow, a
    /// looping progress bar and localized text.
    /// </summary>
    internal sealed class UpdateSplashWindow : Window {
        private const double ContentWidth = 410;
        private const double ContentHeight = 216;
        /// <summary>
        /// The window is the card plus this margin on every side, 434 by 240, so the drop shadow
        /// has room to render inside the transparent window.
        /// </summary>
        private const double ShadowMargin = 12;
        private const double ProgressSegmentWidth = 118;
        /// <summary>
        /// Empty when the marker variable is unset, which turns the handoff check off and leaves
        /// only the safety timeout to close the window.
        /// </summary>
        private readonly string markerPath;
        private readonly DispatcherTimer progressTimer;
        private readonly DispatcherTimer handoffTimer;
        private readonly DispatcherTimer safetyTimer;
        private readonly Canvas progressCanvas;
        private readonly Border progressSegment;
        /// <summary>
        /// Set in OnLoaded, so the progress animation phase is measured from when the window
        /// appears, not from construction.
        /// </summary>
        private DateTime animationStartedAt;

        public UpdateSplashWindow() {
            UpdateCopy copy = UpdateCopy.ForCurrentLocale();
            markerPath = Environment.GetEnvironmentVariable("DORRIRO_UPDATE_MARKER") ?? string.Empty;
            Title = "Dorriro Updater";
            Width = ContentWidth + (ShadowMargin * 2);
            Height = ContentHeight + (ShadowMargin * 2);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF only allows transparency with WindowStyle.None, which is why the style is set on
            // the line above.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            AutomationProperties.SetName(this, copy.Title);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);

            Border card = new Border {
                Width = ContentWidth,
                Height = ContentHeight,
                Margin = new Thickness(ShadowMargin),
                Padding = new Thickness(28, 25, 28, 23),
                Background = Brush("#11151D"),
                BorderBrush = Brush("#2A303B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new DropShadowEffect {
                    Color = Colors.Black,
                    BlurRadius = 20,
                    Direction = 270,
                    ShadowDepth = 4,
                    Opacity = 0.32,
                    RenderingBias = RenderingBias.Performance
                }
            };

            StackPanel layout = new StackPanel();
            card.Child = layout;
            Content = card;

            layout.Children.Add(CreateBrand());
            layout.Children.Add(CreateText(copy.Title, 19, FontWeights.SemiBold, "#F4F6F8", new Thickness(0, 25, 0, 0)));

            TextBlock description = CreateText(copy.Description, 12, FontWeights.Normal, "#A5ADBA", new Thickness(0, 8, 0, 0));
            description.Width = 330;
            description.TextWrapping = TextWrapping.Wrap;
            description.LineHeight = 18;
            description.TextTrimming = TextTrimming.None;
            layout.Children.Add(description);

            Border progressTrack = new Border {
                Height = 4,
                Margin = new Thickness(0, 23, 0, 0),
                Background = Brush("#242A35"),
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true
            };
            // Clipping hides the segment while it slides in from the left and out past the right
            // edge of the track.
            progressCanvas = new Canvas { ClipToBounds = true };
            progressSegment = new Border {
                Width = ProgressSegmentWidth,
                Height = 4,
                Background = Brush("#5795F8"),
                CornerRadius = new CornerRadius(2)
            };
            progressCanvas.Children.Add(progressSegment);
            progressTrack.Child = progressCanvas;
            layout.Children.Add(progressTrack);

            layout.Children.Add(CreateText(copy.Status, 11, FontWeights.Normal, "#8993A2", new Thickness(0, 10, 0, 0)));

            MouseLeftButtonDown += OnMouseLeftButtonDown;
            Closed += OnClosed;
            Loaded += OnLoaded;

            // Render priority with a 16 ms interval gives roughly 60 updates per second for the
            // moving segment.
            progressTimer = new DispatcherTimer(DispatcherPriority.Render) {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            progressTimer.Tick += AnimateProgress;

            // Polls for the marker file five times a second.
            handoffTimer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            handoffTimer.Tick += CheckForAppHandoff;

            // Upper bound on how long the splash can stay open, whatever happens to the marker
            // file.
            safetyTimer = new DispatcherTimer {
                Interval = TimeSpan.FromSeconds(90)
            };
            safetyTimer.Tick += CloseAfterTimeout;
        }

        /// <summary>
        /// Parses a "#RRGGBB" string. Freezing makes the brush immutable, so WPF can share it
        /// without tracking changes.
        /// </summary>
        private static SolidColorBrush Brush(string color) {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        private static TextBlock CreateText(string text, double size, FontWeight weight, string color, Thickness margin) {
            return new TextBlock {
                Text = text,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = size,
                FontWeight = weight,
                Foreground = Brush(color),
                Margin = margin
            };
        }

        private static FrameworkElement CreateBrand() {
            StackPanel panel = new StackPanel {
                Orientation = Orientation.Horizontal
            };

            // The icon is looked up next to the executable. OnLoad caching reads the whole file at
            // EndInit, so the file is not held open afterwards.
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dorriro.png");
            try {
                BitmapImage source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.UriSource = new Uri(iconPath, UriKind.Absolute);
                source.EndInit();
                source.Freeze();
                panel.Children.Add(new Image {
                    Source = source,
                    Width = 30,
                    Height = 30,
                    Stretch = Stretch.Uniform
                });
            } catch {
                // An empty 30 by 30 box stands in for a missing or unreadable icon, so the brand
                // labels keep their position.
                panel.Children.Add(new Border { Width = 30, Height = 30 });
            }

            StackPanel labels = new StackPanel {
                Margin = new Thickness(11, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            labels.Children.Add(CreateText("Dorriro", 13, FontWeights.SemiBold, "#F4F6F8", new Thickness(0)));
            labels.Children.Add(CreateText("Desktop", 10, FontWeights.Normal, "#818A99", new Thickness(0, 2, 0, 0)));
            panel.Children.Add(labels);

            return panel;
        }

        private void OnLoaded(object sender, RoutedEventArgs eventArgs) {
            animationStartedAt = DateTime.UtcNow;
            // Parks the segment fully left of the track until the first animation tick moves it.
            Canvas.SetLeft(progressSegment, -ProgressSegmentWidth);
            progressTimer.Start();
            handoffTimer.Start();
            safetyTimer.Start();
        }

        private void AnimateProgress(object sender, EventArgs eventArgs) {
            // ActualWidth is zero before the first layout pass, and a zero-width track would give
            // no visible motion.
            double trackWidth = progressCanvas.ActualWidth;
            if (trackWidth <= 0) {
                return;
            }

            double elapsed = (DateTime.UtcNow - animationStartedAt).TotalMilliseconds;
            // One sweep takes 1250 ms. The remainder restarts each cycle, so the segment jumps
            // back to the left edge every 1.25 seconds.
            double progress = (elapsed % 1250) / 1250.0;
            // Cosine ease-in-out maps 0..1 to 0..1, slow at both ends and fastest in the middle.
            double eased = 0.5 - (Math.Cos(progress * Math.PI) / 2.0);
            // Moves from -118, just hidden on the left, to trackWidth, just hidden on the right.
            // For example, with a 352-wide track at 625 ms, eased is 0.5 and the left edge is -118
            // + 470 × 0.5 = 117.
            double position = -ProgressSegmentWidth + ((trackWidth + ProgressSegmentWidth) * eased);
            Canvas.SetLeft(progressSegment, position);
        }

        /// <summary>
        /// A marker file that still exists means installation is in progress. Once it is gone the
        /// window closes, which shuts the application down.
        /// </summary>
        private void CheckForAppHandoff(object sender, EventArgs eventArgs) {
            if (string.IsNullOrWhiteSpace(markerPath)) {
                return;
            }

            if (File.Exists(markerPath)) {
                return;
            }

            Close();
        }

        private void CloseAfterTimeout(object sender, EventArgs eventArgs) {
            // Stops the timer before closing so it cannot fire again. OnClosed stops it too, which
            // does no harm.
            safetyTimer.Stop();
            Close();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs) {
            // DragMove is only valid while the left button is held down.
            if (eventArgs.ButtonState != MouseButtonState.Pressed) {
                return;
            }

            // Any exception from DragMove is discarded, so a failed drag leaves the window open.
            try {
                DragMove();
            } catch {
            }
        }

        private void OnClosed(object sender, EventArgs eventArgs) {
            // Stops all three timers so no tick runs against a closed window.
            progressTimer.Stop();
            handoffTimer.Stop();
            safetyTimer.Stop();
        }
    }

    internal static class Program {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main() {
            // The window passed to Run becomes the main window, so each way of closing it, whether
            // handoff, timeout or otherwise, ends the process.
            Application application = new Application {
                ShutdownMode = ShutdownMode.OnMainWindowClose
            };
            application.Run(new UpdateSplashWindow());
        }
    }
}
