/*
 * Builds the kiosk window's button brushes and templates, loads product images through a small
 * most-recently-used cache, picks the data folder and writes a rotating log, and runs the admin
 * login and the settings save. Button visuals go through ApplyConfiguredButtonVisual, which takes
 * brushes from the static brush cache according to the configured style and then installs a
 * rounded template whose border binds to the button's own brushes. A login runs TryAdminUnlock,
 * which checks the staff entry and then the admin entry, and then either CompleteAdminUnlock or
 * the failure counter, which locks the inputs for ten seconds after three misses.
 * SaveAdminSettings validates the settings groups in a fixed order and returns at the first
 * failure, so SaveAdminConfig runs only when every group applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private const string DefaultButtonGradientEndColor = "#FF5C9A";
        /// <summary>
        /// Besides its name, this value 92 is read by AccentOutlineBrush as the green channel of
        /// the end gradient stop.
        /// </summary>
        private const double FontIdleTitle = 92;
        // The cache comes before ButtonFocusVisualStyle: that initialiser calls Solid, which reads
        // the cache, and only initialisers in the same file run in a known order.
        private static readonly Dictionary<string, Brush> _brushCache = new Dictionary<string, Brush>();
        /// <summary>
        /// Built once per process, so the focus ring always uses its fixed yellow colour rather
        /// than the configured button colours.
        /// </summary>
        private static readonly Style ButtonFocusVisualStyle = CreateButtonFocusVisualStyle();
        /// <summary>
        /// Static, so every window instance serialises its log appends and rotations through the
        /// same lock.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// While this is null, LogLine drops every message without error.
        /// </summary>
        private static string staticLogFile;
        /// <summary>
        /// Keys are full path plus last-write ticks, so an edited file gets a new key and its stale
        /// entry simply ages out of the order list.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _imageCache = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Keys from least to most recently used; LoadImage trims the front so at most 24 images
        /// stay cached.
        /// </summary>
        private readonly LinkedList<string> _imageCacheOrder = new LinkedList<string>();
        /// <summary>
        /// Guards both the dictionary and the order list, which must always hold the same keys.
        /// </summary>
        private readonly object _imageCacheLock = new object();
        /// <summary>
        /// Seconds each product stays on screen in rotation, kept within 3..120 by
        /// ClampRotationSeconds when saved from the admin form.
        /// </summary>
        private int rotationSeconds;
        /// <summary>
        /// Holds a value already passed through NormalizeMotionMode when set from the admin form.
        /// </summary>
        private string productMotionMode;
        /// <summary>
        /// The start and end colours swap places when a gradient button is drawn in its active
        /// state.
        /// </summary>
        private string buttonGradientStartColor;
        private string buttonGradientEndColor;
        private PasswordBox passwordBox;
        // Plain-text twin of passwordBox, shown in its place while the password is revealed.
        private TextBox adminPasswordRevealBox;
        /// <summary>
        /// True while the reveal box replaces passwordBox on screen; GetAdminPasswordInput and the
        /// focus and select helpers read from whichever input this selects.
        /// </summary>
        private bool adminPasswordRevealed;
        private Button adminPasswordToggleButton;
        private Button adminLoginSubmitButton;
        private Button adminLoginExitButton;
        private TextBlock adminFeedback;
        private TextBlock adminLoginAttemptsLabel;
        /// <summary>
        /// Consecutive wrong passwords; reset to 0 both when the lock engages and on a successful
        /// unlock.
        /// </summary>
        private int adminLoginAttempts;
        /// <summary>
        /// DateTime.MinValue means not locked; any later value keeps the login locked until that
        /// local time passes.
        /// </summary>
        private DateTime adminLoginLockedUntil;
        private Button adminNavProductsButton;

        /// <summary>
        /// Both colours are validated first, so an invalid value falls back to its default and
        /// shares the cached brush of that default pair.
        /// </summary>
        private Brush BuildButtonGradientBrush(string left, string right)
        {
            left = ValidateHexColor(left, DefaultButtonGradientStartColor);
            right = ValidateHexColor(right, DefaultButtonGradientEndColor);

            // For example colours "#111111" and "#222222" give the key
            // "button-gradient|#111111|#222222"; a second call with the same pair returns the same
            // brush instance.
            string key = "button-gradient|" + left + "|" + right;
            Brush cached;
            if (_brushCache.TryGetValue(key, out cached)) return cached;

            LinearGradientBrush brush = new LinearGradientBrush();
            // Start and end points at mid-height of the left and right edges make the gradient run
            // horizontally.
            brush.StartPoint = new Point(0, 0.5);
            brush.EndPoint = new Point(1, 0.5);
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(left), 0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(right), 1));
            // Freezing makes the brush read-only, so one cached instance can be shared by many
            // buttons and used from any thread.
            brush.Freeze();
            _brushCache[key] = brush;
            return brush;
        }

        /// <summary>
        /// Chooses brushes from the configured button style: outline draws only a border in the
        /// background colour, soft uses a translucent fill, gradient uses the two configured
        /// gradient colours, and any other style gets a solid fill. The active flag selects the
        /// stronger or swapped variant.
        /// </summary>
        private void ApplyConfiguredButtonVisual(Button button, string background, string foreground, bool active)
        {
            if (button == null) return;

            string normalizedBackground = ValidateHexColor(background, "#FFF071");
            string normalizedForeground = ValidateHexColor(foreground, "#1A1320");
            string style = NormalizeButtonStyle(buttonStyle);

            if (style == ButtonStyleOutline)
            {
                button.Background = Brushes.Transparent;
                button.BorderBrush = Solid(normalizedBackground);
                // A near-white text colour on a transparent outline button is replaced by the
                // outline colour; for example "#F0F0F0" becomes the border colour, while "#EBEAFF"
                // keeps its own colour because its green channel 234 is below 235.
                button.Foreground = Solid(IsNearWhite(normalizedForeground) ? normalizedBackground : normalizedForeground);
            }
            else if (style == ButtonStyleSoft)
            {
                // Alpha 244 against 218 makes the active fill about 96% opaque and the idle fill
                // about 85%.
                button.Background = SolidWithAlpha(normalizedBackground, active ? (byte)244 : (byte)218);
                button.BorderBrush = SolidWithAlpha("#FFFFFF", 150);
                button.Foreground = Solid(normalizedForeground);
            }
            else if (style == ButtonStyleGradient)
            {
                // Active swaps the two stops, so an idle button shading start to end from left to
                // right shades end to start when active.
                string gradientStart = ValidateHexColor(active ? buttonGradientEndColor : buttonGradientStartColor, DefaultButtonGradientStartColor);
                string gradientEnd = ValidateHexColor(active ? buttonGradientStartColor : buttonGradientEndColor, DefaultButtonGradientEndColor);
                button.Background = BuildButtonGradientBrush(gradientStart, gradientEnd);
                button.BorderBrush = Brushes.Transparent;
                button.Foreground = Solid(normalizedForeground);
            }
            else
            {
                button.Background = Solid(normalizedBackground);
                button.BorderBrush = Brushes.Transparent;
                button.Foreground = Solid(normalizedForeground);
            }

            // Only the outline style gets a visible border of BorderMid width; the others get zero
            // so their transparent border takes no space.
            button.BorderThickness = new Thickness(style == ButtonStyleOutline ? BorderMid : 0);
            // The template is rebuilt on every call; because it binds to Background, BorderBrush
            // and BorderThickness, the brushes set above show through it.
            ApplyRoundedButtonTemplate(button, GetButtonCornerRadius());
        }

        /// <summary>
        /// Mirrors the button overload for a plain Border, which has no foreground, so only
        /// background and border are set and the corner radius is applied directly instead of
        /// through a template.
        /// </summary>
        private void ApplyConfiguredButtonVisual(Border border, string background, string foreground, bool active)
        {
            if (border == null) return;

            string normalizedBackground = ValidateHexColor(background, "#FFF071");
            string style = NormalizeButtonStyle(buttonStyle);

            if (style == ButtonStyleOutline)
            {
                border.Background = Brushes.Transparent;
                border.BorderBrush = Solid(normalizedBackground);
            }
            else if (style == ButtonStyleSoft)
            {
                border.Background = SolidWithAlpha(normalizedBackground, active ? (byte)244 : (byte)218);
                border.BorderBrush = SolidWithAlpha("#FFFFFF", 150);
            }
            else if (style == ButtonStyleGradient)
            {
                string gradientStart = ValidateHexColor(active ? buttonGradientEndColor : buttonGradientStartColor, DefaultButtonGradientStartColor);
                string gradientEnd = ValidateHexColor(active ? buttonGradientStartColor : buttonGradientEndColor, DefaultButtonGradientEndColor);
                border.Background = BuildButtonGradientBrush(gradientStart, gradientEnd);
                border.BorderBrush = Brushes.Transparent;
            }
            else
            {
                border.Background = Solid(normalizedBackground);
                border.BorderBrush = Brushes.Transparent;
            }

            border.CornerRadius = new CornerRadius(GetButtonCornerRadius());
            border.BorderThickness = new Thickness(style == ButtonStyleOutline ? BorderMid : 0);
        }

        private static bool IsNearWhite(string hex)
        {
            try
            {
                Color c = (Color)ColorConverter.ConvertFromString(hex);
                // Each of R, G and B must be at least 235; alpha is ignored.
                return c.R >= 235 && c.G >= 235 && c.B >= 235;
            }
            catch (Exception exC)
            {
                MainWindow.LogLine("[BellaDex] IsNearWhite : " + exC.Message);
                return false;
            }
        }

        /// <summary>
        /// Every action button starts in the inactive visual state and gets the shared hover and
        /// press feedback.
        /// </summary>
        private Button BuildActionButton(string text, string background, string foreground)
        {
            Button button = new Button();
            button.Content = text;
            button.MinHeight = DeliberateMoveDistancePx;
            button.Padding = new Thickness(DeviceMinPingSeconds, 11, DeviceMinPingSeconds, 11);
            button.FontSize = PriceFontSmall;
            button.FontWeight = FontWeights.Bold;
            ApplyConfiguredButtonVisual(button, background, foreground, false);
            ApplyHoverPressFeedback(button);
            return button;
        }

        /// <summary>
        /// Attaches hover and press feedback: entering scales to 102%, pressing shrinks to 98% and
        /// dims to 0.92, and leaving or releasing resets the transform and opacity.
        /// </summary>
        private void ApplyHoverPressFeedback(Control control)
        {
            // Captured once when the handlers are attached, so leave and release restore the
            // opacity the control had then, not 1.
            double initialOpacity = control.Opacity;
            control.Cursor = Cursors.Hand;
            control.Focusable = true;
            control.FocusVisualStyle = ButtonFocusVisualStyle;
            // Scaling around the centre keeps the control in place instead of growing from its
            // top-left corner.
            control.RenderTransformOrigin = new Point(0.5, 0.5);
            control.MouseEnter += delegate
            {
                control.RenderTransform = new ScaleTransform(1.02, 1.02);
                control.Opacity = 1;
            };
            // The Preview event fires before the control's own mouse handling, so the pressed look
            // appears even if a click handler marks the event handled.
            control.PreviewMouseDown += delegate
            {
                control.RenderTransform = new ScaleTransform(0.98, 0.98);
                control.Opacity = 0.92;
            };
            control.MouseLeave += delegate
            {
                control.RenderTransform = Transform.Identity;
                control.Opacity = initialOpacity;
            };
            control.PreviewMouseUp += delegate
            {
                control.RenderTransform = Transform.Identity;
                control.Opacity = initialOpacity;
            };
        }

        /// <summary>
        /// Cached under the fixed key "accent-outline", so the brush is built once and reused by
        /// every caller.
        /// </summary>
        private Brush AccentOutlineBrush()
        {
            Brush cached;
            if (_brushCache.TryGetValue("accent-outline", out cached)) return cached;
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0.5);
            brush.EndPoint = new Point(1, 0.5);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(113, 70, 255), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, (byte)FontIdleTitle, 154), 1));
            brush.Freeze();
            _brushCache["accent-outline"] = brush;
            return brush;
        }

        /// <summary>
        /// The focus ring is a 2-pixel border with 6-pixel rounded corners drawn around the
        /// control.
        /// </summary>
        private static Style CreateButtonFocusVisualStyle()
        {
            Style style = new Style();
            ControlTemplate template = new ControlTemplate(typeof(Control));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, Solid("#FFF071"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // The negative margin pushes the ring 3 pixels outside the control's bounds so it does
            // not cover the content.
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
            template.VisualTree = border;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Replaces the button's default chrome with one Border bound to the button's brushes and
        /// thickness, holding a centred ContentPresenter.
        /// </summary>
        private void ApplyRoundedButtonTemplate(Button button, double radius)
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // Snapping to device pixels keeps the thin border edges sharp.
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the presenter's margin, so BuildActionButton's padding
            // still spaces the label from the rounded edge.
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));

            border.AppendChild(content);
            template.VisualTree = border;
            button.Template = template;
        }

        /// <summary>
        /// Falls back to DefaultTurtleLogoFile when the named image cannot be loaded; the fallback
        /// itself can still return null if the logo file is missing.
        /// </summary>
        private ImageSource LoadProductImageOrPlaceholder(string fileName)
        {
            ImageSource image = LoadImage(fileName);
            if (image != null) return image;
            // Blank names fall back without a log entry; only a named file that failed is logged.
            if (!String.IsNullOrWhiteSpace(fileName)) LogLine("[BellaDex] LoadProductImageOrPlaceholder : image introuvable " + fileName);
            return LoadImage(DefaultTurtleLogoFile);
        }

        /// <summary>
        /// Resolves the name under imageDir and returns null for a blank name, a missing file or
        /// any load failure, logging the last two.
        /// </summary>
        private ImageSource LoadImage(string fileName)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(fileName)) return null;
                // GetFullPath normalises the combined path, so two spellings of the same file
                // share one cache key.
                string path = Path.GetFullPath(Path.Combine(imageDir, fileName));
                if (!File.Exists(path))
                {
                    LogLine("[BellaDex] LoadImage : fichier introuvable " + path);
                    return null;
                }

                // For example an image rewritten on disk has new ticks, so the next call misses
                // the cache and decodes the new content.
                string cacheKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture);
                lock (_imageCacheLock)
                {
                    ImageSource cachedImage;
                    if (_imageCache.TryGetValue(cacheKey, out cachedImage))
                    {
                        // A hit moves the key to the end of the order list, so the front always
                        // holds the least recently used image.
                        _imageCacheOrder.Remove(cacheKey);
                        _imageCacheOrder.AddLast(cacheKey);
                        return cachedImage;
                    }
                }

                // Decoding happens outside the lock so a slow load does not block other lookups;
                // if two loads of the same key race, the ContainsKey check below keeps only the
                // first.
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it, so the file can be
                // replaced later; IgnoreColorProfile skips embedded colour profiles while
                // decoding.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.UriSource = new Uri(path);
                image.EndInit();
                // Frozen so the cached image can be shared across elements and threads.
                image.Freeze();

                lock (_imageCacheLock)
                {
                    if (!_imageCache.ContainsKey(cacheKey))
                    {
                        _imageCache[cacheKey] = image;
                        _imageCacheOrder.AddLast(cacheKey);
                        // Adding a 25th key drops the front key, leaving 24 entries.
                        while (_imageCacheOrder.Count > 24)
                        {
                            string oldest = _imageCacheOrder.First.Value;
                            _imageCacheOrder.RemoveFirst();
                            _imageCache.Remove(oldest);
                        }
                    }
                }
                return image;
            }
            catch (Exception exU)
            {
                LogLine("[BellaDex] LoadImage : " + exU.Message);
                return null;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist; failures on the
        /// media, font and config folders reach the caller, while the logs folder failure is
        /// ignored.
        /// </summary>
        private void EnsureLocalDirectories()
        {
            Directory.CreateDirectory(imageDir);
            Directory.CreateDirectory(videoDir);
            Directory.CreateDirectory(audioDir);
            Directory.CreateDirectory(fontDir);
            Directory.CreateDirectory(Path.Combine(dataDir, "config"));
            try { Directory.CreateDirectory(Path.Combine(dataDir, "logs")); } catch { }
        }

        /// <summary>
        /// The TBKIOSK_DATADIR variable wins when set and is returned even if the folder cannot be
        /// created. Otherwise a fixed folder under the common application data folder is used only
        /// if it already holds an assets folder or one of two config files. In every other case,
        /// including any exception, the fallback is returned.
        /// </summary>
        private static string ResolveDataDir(string fallback)
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("TBKIOSK_DATADIR");
                if (!String.IsNullOrEmpty(env)) { try { Directory.CreateDirectory(env); } catch { } return env; }
                string canonical = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriMex", "KioskDemo");
                bool hasContent =
                    Directory.Exists(Path.Combine(canonical, "assets")) ||
                    File.Exists(Path.Combine(canonical, "config", "demo-admin.tsv")) ||
                    File.Exists(Path.Combine(canonical, "config", "bootstrap.json"));
                // Ne redirige vers ProgramData que s'il y a deja du contenu.
                if (hasContent) { try { Directory.CreateDirectory(canonical); } catch { } return canonical; }
            }
            catch (Exception exV) { LogLine("[BellaDex] ResolveDataDir : " + exV.Message); }
            return fallback;
        }

        private void Log(string message)
        {
            // Instance entry point that writes through the shared static logger.
            LogLine(message);
        }

        /// <summary>
        /// Appends one line prefixed with the local time as "yyyy-MM-dd HH:mm:ss "; any failure,
        /// including a missing folder that cannot be made, is swallowed so logging never throws to
        /// its caller.
        /// </summary>
        private static void LogLine(string message)
        {
            try
            {
                if (staticLogFile != null)
                {
                    lock (_logLock)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(staticLogFile));
                        // Checked before each append with a limit of 5,242,880 bytes and three
                        // backups kept.
                        RotateLogIfNeeded(staticLogFile, 5 * 1024 * 1024, 3);
                        File.AppendAllText(staticLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine, Encoding.UTF8);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Once the file reaches maxBytes, backups shift up by one and the live file becomes ".1".
        /// With keep 3: ".2" moves to ".3" (replacing it), ".1" to ".2", then the log to ".1", and
        /// the next append starts a new file. With keep 1 or less the loop is skipped and only ".1"
        /// is replaced.
        /// </summary>
        internal static void RotateLogIfNeeded(string path, long maxBytes, int keep)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < maxBytes) return;
                // Shifting from the highest number downward means no move overwrites a backup that
                // has not been moved yet.
                for (int i = keep - 1; i >= 1; i--)
                {
                    string src = path + "." + i.ToString(CultureInfo.InvariantCulture);
                    string dst = path + "." + (i + 1).ToString(CultureInfo.InvariantCulture);
                    if (File.Exists(src)) { if (File.Exists(dst)) File.Delete(dst); File.Move(src, dst); }
                }
                string first = path + ".1";
                if (File.Exists(first)) File.Delete(first);
                File.Move(path, first);
            }
            catch { }
        }

        private int ClampRotationSeconds(int value)
        {
            // For example 0 becomes 3 and 600 becomes 120.
            return Math.Max(3, Math.Min(120, value));
        }

        private static double ClampDouble(double value, double min, double max)
        {
            // NaN and infinities map to min instead of passing through Math.Max and Math.Min.
            if (Double.IsNaN(value) || Double.IsInfinity(value)) return min;
            return Math.Max(min, Math.Min(max, value));
        }

        private static bool TryParseFlexibleDouble(string text, out double value)
        {
            // Invariant culture first, so "2.5" parses anywhere; NumberStyles.Float allows no
            // group separators, so "2,5" fails here and is retried in the current culture, where a
            // comma-decimal culture reads it as 2.5.
            if (Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            if (Double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            return false;
        }

        private static string FormatAdminDouble(double value)
        {
            // At most four decimals, no trailing zeros and always a dot: 2.5 gives "2.5", 1.23456
            // gives "1.2346" and 3.0 gives "3".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts either the French label shown in the admin list or the stored id, ignoring case
        /// and surrounding spaces; any other text maps to DefaultProductMotionMode.
        /// </summary>
        private static string NormalizeMotionMode(string mode)
        {
            string clean = SafeTrim(mode);
            if (String.Equals(clean, "Flottement", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(clean, "float", StringComparison.OrdinalIgnoreCase)) return "float";
            if (String.Equals(clean, "Zoom doux", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(clean, "zoom", StringComparison.OrdinalIgnoreCase)) return "zoom";
            if (String.Equals(clean, "Balancier", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(clean, "sway", StringComparison.OrdinalIgnoreCase)) return "sway";
            return DefaultProductMotionMode;
        }

        private static string MotionModeLabel(string mode)
        {
            mode = NormalizeMotionMode(mode);
            if (mode == "float") return "Flottement";
            if (mode == "zoom") return "Zoom doux";
            if (mode == "sway") return "Balancier";
            // Any normalised value other than the three named ids gets the combined label.
            return "Flottement + zoom";
        }

        private bool IsAdminLoginLocked()
        {
            // Uses local time, so DateTime.MinValue always reads as unlocked.
            return DateTime.Now < adminLoginLockedUntil;
        }

        private int GetAdminLoginLockSecondsRemaining()
        {
            double seconds = (adminLoginLockedUntil - DateTime.Now).TotalSeconds;
            if (seconds <= 0) return 0;
            // Rounds up so the countdown never shows 0 while still locked; 9.1 seconds left shows
            // 10.
            return Math.Max(1, (int)Math.Ceiling(seconds));
        }

        private void SetAdminLoginControlsEnabled(bool enabled)
        {
            if (passwordBox != null) passwordBox.IsEnabled = enabled;
            // A revealed password is hidden before the inputs lock, so no plain text stays on
            // screen during the lockout.
            if (!enabled) CancelAdminPasswordReveal(false);
            // Runs after passwordBox.IsEnabled is set, because the toggle's enabled state is read
            // from it.
            if (adminPasswordToggleButton != null) UpdateAdminPasswordRevealButtonState();
            if (adminLoginSubmitButton != null) adminLoginSubmitButton.IsEnabled = enabled;
            if (adminLoginExitButton != null) adminLoginExitButton.IsEnabled = enabled;
        }

        private void UpdateAdminLoginAttemptsLabel()
        {
            if (adminLoginAttemptsLabel == null) return;
            // With no failures the label is cleared; otherwise it reads "Tentative n / 3".
            if (adminLoginAttempts <= 0)
            {
                adminLoginAttemptsLabel.Text = "";
                return;
            }
            adminLoginAttemptsLabel.Foreground = Solid("#FFB347");
            adminLoginAttemptsLabel.Text = "Tentative " + adminLoginAttempts.ToString(CultureInfo.InvariantCulture) + " / " + 3.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// While locked, disables the inputs and shows the remaining seconds in both labels. Once
        /// the time has passed it resets the lock, re-enables the inputs and, only if a lock had
        /// been set, clears the lock messages and refocuses the password.
        /// </summary>
        private void UpdateAdminLoginLockState()
        {
            if (passwordBox == null) return;
            if (IsAdminLoginLocked())
            {
                int remaining = GetAdminLoginLockSecondsRemaining();
                SetAdminLoginControlsEnabled(false);
                if (adminFeedback != null)
                {
                    adminFeedback.Foreground = Solid("#FF8C78");
                    // The countdown is computed when this runs, so the shown seconds change only
                    // when the method is called again.
                    adminFeedback.Text = "Trop de tentatives. R\u00e9essayez dans " + remaining.ToString(CultureInfo.InvariantCulture) + "s";
                }
                if (adminLoginAttemptsLabel != null)
                {
                    adminLoginAttemptsLabel.Foreground = Solid("#FF8C78");
                    adminLoginAttemptsLabel.Text = "Verrouill\u00e9. R\u00e9essayez dans " + remaining.ToString(CultureInfo.InvariantCulture) + "s";
                }
            }
            else
            {
                // Captured before the reset, so the clean-up below runs once after a lock ends and
                // not on every call.
                bool wasLocked = adminLoginLockedUntil != DateTime.MinValue;
                adminLoginLockedUntil = DateTime.MinValue;
                SetAdminLoginControlsEnabled(true);
                if (wasLocked)
                {
                    // Matched by prefix so other feedback, such as a wrong-password message, is
                    // left in place.
                    if (adminFeedback != null && adminFeedback.Text.StartsWith("Trop de tentatives.", StringComparison.Ordinal)) adminFeedback.Text = "";
                    if (adminLoginAttemptsLabel != null && adminLoginAttemptsLabel.Text.StartsWith("Verrouill", StringComparison.Ordinal)) adminLoginAttemptsLabel.Text = "";
                    FocusAdminPasswordInput();
                }
            }
        }

        private string GetAdminPasswordInput()
        {
            // The visible input holds what the user typed last.
            if (adminPasswordRevealed && adminPasswordRevealBox != null) return adminPasswordRevealBox.Text ?? "";
            return passwordBox == null ? "" : (passwordBox.Password ?? "");
        }

        private void ClearAdminPasswordInput()
        {
            // Both inputs are cleared so the hidden one keeps no copy of the password.
            if (passwordBox != null) passwordBox.Clear();
            if (adminPasswordRevealBox != null) adminPasswordRevealBox.Text = "";
        }

        private void FocusAdminPasswordInput()
        {
            // Picks whichever input is currently shown, matching GetAdminPasswordInput.
            Control input = adminPasswordRevealed && adminPasswordRevealBox != null ? (Control)adminPasswordRevealBox : passwordBox;
            // A locked input is disabled and cannot take focus.
            if (input == null || !input.IsEnabled) return;
            // Deferred to Input priority: when the admin layer has only just been made visible,
            // the box cannot take focus before layout has run.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                // Checked again because the lock or visibility may have changed between scheduling
                // and running.
                if (!input.IsEnabled || !input.IsVisible) return;
                input.Focus();
                Keyboard.Focus(input);
            }));
        }

        private void SelectAdminPasswordInput()
        {
            // The rejected password is selected so the next keystroke replaces it.
            if (adminPasswordRevealed && adminPasswordRevealBox != null) adminPasswordRevealBox.SelectAll();
            else if (passwordBox != null) passwordBox.SelectAll();
        }

        /// <summary>
        /// Swaps which input is shown; without both controls the reveal flag is just cleared.
        /// </summary>
        private void SetAdminPasswordVisibility(bool visible)
        {
            if (passwordBox == null || adminPasswordRevealBox == null)
            {
                adminPasswordRevealed = false;
                return;
            }
            // The text is copied across both ways, so switching never loses what was typed.
            if (visible)
            {
                adminPasswordRevealBox.Text = passwordBox.Password;
                adminPasswordRevealBox.Visibility = Visibility.Visible;
                passwordBox.Visibility = Visibility.Collapsed;
                // Caret at the end so typing continues after the existing text.
                adminPasswordRevealBox.CaretIndex = adminPasswordRevealBox.Text.Length;
            }
            else
            {
                // Copied back only when the reveal box was showing; otherwise its text is not
                // current and would wipe passwordBox.
                if (adminPasswordRevealed) passwordBox.Password = adminPasswordRevealBox.Text ?? "";
                // The plain-text box is emptied so no readable copy remains in the hidden control.
                adminPasswordRevealBox.Text = "";
                adminPasswordRevealBox.Visibility = Visibility.Collapsed;
                passwordBox.Visibility = Visibility.Visible;
            }
            adminPasswordRevealed = visible;
            UpdateAdminPasswordRevealButtonState();
        }

        private void CancelAdminPasswordReveal(bool refocus)
        {
            // Runs from the window's Deactivated handler, which is hooked before the login panel
            // exists, so every control may still be null here.
            if (adminPasswordRevealed) SetAdminPasswordVisibility(false);
            if (refocus) FocusAdminPasswordInput();
        }

        private void UpdateAdminPasswordRevealButtonState()
        {
            if (adminPasswordToggleButton == null) return;
            // The toggle follows the input: disabled and dimmed while the login is locked.
            bool enabled = passwordBox != null && passwordBox.IsEnabled;
            adminPasswordToggleButton.IsEnabled = enabled;
            adminPasswordToggleButton.Opacity = enabled ? 1.0 : 0.5;
            adminPasswordToggleButton.Content = adminPasswordRevealed ? "Masquer" : "👁 Afficher";
            adminPasswordToggleButton.ToolTip = adminPasswordRevealed ? "Masquer le mot de passe" : "Afficher le mot de passe";
        }

        /// <summary>
        /// Missing configuration shows its own message and clears the attempts label without
        /// counting a failed attempt.
        /// </summary>
        private void ShowAdminLoginConfigurationMissing()
        {
            if (adminFeedback != null)
            {
                adminFeedback.Foreground = Solid("#FF8C78");
                adminFeedback.Text = "Configuration administrateur introuvable. Contactez le support SelriMex.";
            }
            if (adminLoginAttemptsLabel != null) adminLoginAttemptsLabel.Text = "";
            SelectAdminPasswordInput();
            FocusAdminPasswordInput();
        }

        /// <summary>
        /// Attempts one and two show "Tentative 1/3" and "2/3"; the third locks the inputs for ten
        /// seconds and resets the count, so after the lock three more tries are allowed.
        /// </summary>
        private void ShowAdminLoginIncorrectPassword()
        {
            adminLoginAttempts++;
            if (adminLoginAttempts >= 3)
            {
                adminLoginLockedUntil = DateTime.Now.AddSeconds(10);
                adminLoginAttempts = 0;
                UpdateAdminLoginLockState();
            }
            else
            {
                if (adminFeedback != null)
                {
                    adminFeedback.Foreground = Solid("#FFB347");
                    adminFeedback.Text = "Mot de passe incorrect. Tentative " + adminLoginAttempts.ToString(CultureInfo.InvariantCulture) + "/" + 3.ToString(CultureInfo.InvariantCulture) + ".";
                }
                UpdateAdminLoginAttemptsLabel();
                SelectAdminPasswordInput();
                FocusAdminPasswordInput();
            }
        }

        /// <summary>
        /// Refreshes the lock first so an expired lock re-enables the inputs. The staff entry is
        /// checked before the admin entry, and a match opens staff mode. An unconfigured staff
        /// entry stops here before the admin entry is tried; only a password matching neither entry
        /// counts as a failed attempt.
        /// </summary>
        private void TryAdminUnlock()
        {
            UpdateAdminLoginLockState();
            if (IsAdminLoginLocked()) return;

            string password = GetAdminPasswordInput();
            PasswordEntry staffEntry = GetStaffPasswordEntry();
            if (!staffEntry.IsConfigured)
            {
                ShowAdminLoginConfigurationMissing();
                return;
            }
            if (VerifyPasswordEntry(password, staffEntry))
            {
                // Reached only after a match, so it receives the verified password.
                MigratePasswordEntryIfLegacy(password, staffEntry);
                CompleteAdminUnlock(true);
                return;
            }

            PasswordEntry adminEntry = GetAdminPasswordEntry();
            if (!adminEntry.IsConfigured)
            {
                ShowAdminLoginConfigurationMissing();
                return;
            }
            if (!VerifyPasswordEntry(password, adminEntry))
            {
                ShowAdminLoginIncorrectPassword();
                return;
            }

            MigratePasswordEntryIfLegacy(password, adminEntry);
            CompleteAdminUnlock(false);
        }

        /// <summary>
        /// Opens the editor for a staff or admin session: clears the lock and counter, empties and
        /// hides the password, swaps the login panel for the editor, fills the editor controls from
        /// the current settings and chooses the first section. Staff mode forces simple mode and
        /// disables its toggle.
        /// </summary>
        private void CompleteAdminUnlock(bool staffMode)
        {
            Metric(staffMode ? "staffUnlocks" : "adminUnlocks");
            adminLoginAttempts = 0;
            adminLoginLockedUntil = DateTime.MinValue;
            adminStaffSession = staffMode;
            UpdateExitButtonsLabel();
            adminFeedback.Text = "";
            UpdateAdminLoginAttemptsLabel();
            ClearAdminPasswordInput();
            // Runs after the clear, so hiding copies back an empty reveal text and both inputs end
            // empty.
            SetAdminPasswordVisibility(false);
            adminLoginPanel.Visibility = Visibility.Collapsed;
            adminEditorPanel.Visibility = Visibility.Visible;
            adminRotationBox.Text = rotationSeconds.ToString();
            SyncAdminMotionControls();
            SyncAdminLayoutControls();
            SyncAdminExperienceControls();
            RefreshAdminProductList();
            // The products.Count check comes first, so GetFirstActiveIndex is not used to index an
            // empty list.
            if (adminEditingProduct == null && products.Count > 0) LoadProductIntoAdminForm(products[GetFirstActiveIndex()]);
            if (adminStaffEditingProduct == null && products.Count > 0) LoadProductIntoStaffPriceForm(products[GetFirstActiveIndex()]);
            SetAdminSimpleMode(staffMode);
            // Taken after the forms and mode are set, so the snapshot holds the state the editor
            // opened with.
            TakeAdminLiveSnapshot();
            if (adminSimpleModeBox != null)
            {
                adminSimpleModeBox.IsEnabled = !staffMode;
                adminSimpleModeBox.Opacity = staffMode ? 0.62 : 1;
            }
            adminStatus.Text = staffMode ? "Mode staff deverrouille. Seuls la visibilite des fiches et les prix magasin sont modifiables." : "Mode admin deverrouille. Les modifications sont locales.";
            ShowAdminSection(staffMode ? "staff" : "products");
            if (staffMode && adminStaffProductPickerBox != null) adminStaffProductPickerBox.Focus();
            else if (adminNavProductsButton != null) adminNavProductsButton.Focus();
            else adminRotationBox.Focus();
            // Reset after the forms are filled, so the editor opens as unmodified.
            adminFormDirty = false;
            UpdateAdminDirtyIndicator();
            // L'ébauche n'est proposée qu'aux administrateurs.
            if (!staffMode) MaybeOfferDraftRestore();
        }

        private bool SaveAdminSettings()
        {
            return SaveAdminSettings(true);
        }

        /// <summary>
        /// Applies rotation, motion, layout, startup and experience settings, then the product form
        /// when wanted, returning false at the first failure with a status message. Groups applied
        /// before a failing one keep their new in-memory values, but SaveAdminConfig is only
        /// reached when all succeed.
        /// </summary>
        private bool SaveAdminSettings(bool includeProductForm)
        {
            int parsed;
            if (int.TryParse(adminRotationBox.Text, out parsed))
            {
                // The clamped value is written back, so typing "200" saves and shows 120.
                rotationSeconds = ClampRotationSeconds(parsed);
                adminRotationBox.Text = rotationSeconds.ToString();
            }
            else
            {
                adminStatus.Text = "Duree invalide. Saisissez un nombre de secondes.";
                ShowAdminToast("Enregistrement impossible", false);
                return false;
            }

            if (!ApplyAdminMotionSettings())
            {
                ShowAdminSaveError();
                return false;
            }

            if (!ApplyAdminLayoutSettings())
            {
                ShowAdminSaveError();
                return false;
            }

            if (!ApplyStartupSettingFromAdmin())
            {
                ShowAdminSaveError();
                return false;
            }

            if (!ApplyAdminExperienceSettings())
            {
                ShowAdminSaveError();
                return false;
            }

            bool productSaved = false;
            if (includeProductForm && ShouldSaveAdminProductForm())
            {
                if (!SaveAdminProductFromForm(false))
                {
                    ShowAdminSaveError();
                    return false;
                }
                productSaved = true;
            }

            bool hasActive = ApplyAdminProductListState();
            // If no product is left active, the first product is forced active so the rotation is
            // never empty; the empty-rotation message appears only when there are no products at
            // all.
            if (!hasActive && products.Count > 0)
            {
                products[0].IsActive = true;
                hasActive = true;
                RefreshAdminProductList();
            }
            SaveAdminConfig();
            SyncAdminExperienceControls();
            if (productSaved)
            {
                RefreshAdminProductList();
                RefreshAdminProductPicker();
            }
            // Restarts the rotation timer and clears the carousel signature so the new settings
            // apply from now on.
            secondsOnExploreProduct = 0;
            exploreRotationStartedAt = DateTime.Now;
            carouselSignature = null;
            // If the selected product is no longer active, the first active one is selected;
            // otherwise only the navigation and indicators are rebuilt.
            if (!IsActiveProductIndex(selectedIndex)) SelectProduct(GetFirstActiveIndex(), true);
            else
            {
                BuildProductNav();
                UpdateCarouselIndicators();
            }
            // For example, with no product form saved and 8 seconds: "Configuration sauvegardee.
            // Rotation: 8 s.".
            adminStatus.Text = hasActive ? (productSaved ? "Produit et configuration sauvegardes. Rotation: " : "Configuration sauvegardee. Rotation: ") + rotationSeconds + " s." : "Aucun produit disponible dans la rotation.";
            MarkAdminSaved();
            return true;
        }

        /// <summary>
        /// The form is saved when an existing product is being edited or when any field of a new
        /// product has text or audio tracks; a blank new-product form is skipped.
        /// </summary>
        private bool ShouldSaveAdminProductForm()
        {
            if (adminEditingProduct != null) return true;
            if (HasAdminText(adminNameBox) ||
                HasAdminText(adminCategoryBox) ||
                HasAdminText(adminDescriptionBox) ||
                HasAdminRichText(adminTaglineBox) ||
                HasAdminText(adminPlatformBox) ||
                HasAdminText(adminImageBox) ||
                HasAdminText(adminVideoBox) ||
                HasAdminText(adminBackgroundBox) ||
                (adminAudioTracks != null && adminAudioTracks.Count > 0) ||
                HasAdminText(adminHighlightsBox) ||
                HasAdminText(adminMetricsBox)) return true;
            return false;
        }

        private bool HasAdminText(TextBox box)
        {
            return box != null && !String.IsNullOrWhiteSpace(box.Text);
        }

        private bool HasAdminRichText(RichTextBox box)
        {
            if (box == null) return false;
            // The range covers the whole document; its text ends with a paragraph break, so
            // whitespace-only content still counts as empty.
            TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            return !String.IsNullOrWhiteSpace(range.Text);
        }

        /// <summary>
        /// Returns true without changes when the motion controls do not exist. Both numbers are
        /// parsed before any field is set, so a bad speed leaves every motion setting unchanged.
        /// </summary>
        private bool ApplyAdminMotionSettings()
        {
            if (adminMotionEnabledBox == null) return true;

            double intensity;
            if (!TryParseFlexibleDouble(adminMotionIntensityBox.Text, out intensity))
            {
                adminStatus.Text = "Intensite de mouvement invalide. Saisissez un nombre entre 1 et 24.";
                adminMotionIntensityBox.Focus();
                return false;
            }

            double seconds;
            if (!TryParseFlexibleDouble(adminMotionSpeedBox.Text, out seconds))
            {
                adminStatus.Text = "Vitesse de mouvement invalide. Saisissez un nombre de secondes entre 2 et 12.";
                adminMotionSpeedBox.Focus();
                return false;
            }

            productMotionEnabled = adminMotionEnabledBox.IsChecked == true;
            // With no selection the current mode is kept, after normalising it again.
            productMotionMode = NormalizeMotionMode(adminMotionModeBox.SelectedItem == null ? productMotionMode : adminMotionModeBox.SelectedItem.ToString());
            // Clamped, so for example an intensity of 0 becomes 1; NaN also maps to the lower
            // bound.
            productMotionIntensity = ClampDouble(intensity, 1.0, DefaultMainHeadlineFontSize);
            productMotionSeconds = ClampDouble(seconds, 2.0, GeoRefreshHours);
            SyncAdminMotionControls();
            // Each image gets the updated motion first, then again with the selected product when
            // the index is in range.
            ApplyProductImageMotion(detailImage);
            ApplyProductImageMotion(idleProductImage);
            if (selectedIndex >= 0 && selectedIndex < products.Count)
            {
                ApplyProductImageMotion(detailImage, products[selectedIndex]);
                ApplyProductImageMotion(idleProductImage, products[selectedIndex]);
            }
            return true;
        }
    }
}
