/*
 * Lays out the admin preview scene and handles dragging and resizing its elements. The draggable
 * elements are the product visual, the headline, the price panel, the QR panel and three logos.
 * Positions and sizes are stored as fractions of the fitted scene rectangle, so the same values
 * can place elements on canvases of any size. A mouse-down handler records which element is being
 * dragged (a key string) and the grab offset, then captures the mouse. OnAdminPreviewMouseMove
 * uses the key to move that element, writes the new fractions into shared fields and refreshes the
 * matching explore view. OnAdminPreviewMouseUp releases the capture, clears the key and marks the
 * form dirty.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Unscaled product visual width in the preview, multiplied by GetSceneScale before use so
        /// it follows the canvas size.
        /// </summary>
        private const double AdminPreviewProductBaseWidth = 614.4;
        /// <summary>
        /// Vertical centre of the product guide cross, as a fraction of scene height (0.5 is
        /// mid-height).
        /// </summary>
        private const double ExpectedProductCenterY = 0.5;
        /// <summary>
        /// Left edge of an uncustomised popout price panel, as a fraction of scene width.
        /// </summary>
        private const double DefaultPricePopoutX = 0.3;
        // The default banner (y 1212-1296 of 1440) ends above the carousel dots (productNavDots, from y 1317).
        private const double DefaultPriceBannerBottomMargin = 0.1;
        /// <summary>
        /// Preview elements held as fields; each method that uses one checks it for null first,
        /// except the drag and resize paths, which dereference it directly.
        /// </summary>
        private Image adminPreviewProductImage;
        private Canvas adminPreviewGridCanvas;
        private Border adminPreviewProductCenterVerticalGuide;
        private Border adminPreviewProductCenterHorizontalGuide;
        /// <summary>
        /// Key of the element being dragged: "product", "headline", "price", "qr" or a logo key
        /// ("turtle", "seriously", "secondary"). Null or empty means no drag is in progress.
        /// </summary>
        private string adminDraggedPreviewElement;
        /// <summary>
        /// Set only when a logo drag starts; every other mouse-down clears it.
        /// </summary>
        private string adminDraggedPreviewLogo;
        /// <summary>
        /// Pointer position minus the element's top-left corner at mouse-down. Every drag kind uses
        /// it, so the element keeps the same offset under the cursor instead of jumping its corner
        /// to it.
        /// </summary>
        private Point adminPreviewLogoGrabOffset;
        /// <summary>
        /// Pointer position and element width when a resize starts; ResizeAdminPreviewFromPoint
        /// adds the pointer delta to this width.
        /// </summary>
        private Point adminPreviewResizeStart;
        private double adminPreviewResizeStartWidth;
        /// <summary>
        /// True only while ResizeAdminPreviewFromPoint writes the scale text box, so code reading
        /// the flag can recognise that write.
        /// </summary>
        private bool suppressPreviewResizeRefresh;
        /// <summary>
        /// Product position from the last drag, as fractions of the preview scene (0 = left or top
        /// edge, 1 = right or bottom edge).
        /// </summary>
        private double adminDraftProductX;
        private double adminDraftProductY;
        /// <summary>
        /// Headline box width as a fraction of scene width, set by the headline resize.
        /// </summary>
        private double mainHeadlineWidth;

        /// <summary>
        /// Places a visible price panel on a canvas in one of two layouts. An empty canvas size
        /// falls back to 2560×1440. Stored fractional positions are used when the user customised
        /// them, otherwise defaults apply. The result is clamped so the panel's width and minimum
        /// height stay inside the scene.
        /// </summary>
        private void PositionPricePanel(Border panel, double canvasWidth, double canvasHeight, string styleOverride = null)
        {
            if (panel == null || panel.Visibility != Visibility.Visible) return;
            double width = canvasWidth > 0 ? canvasWidth : 2560;
            double height = canvasHeight > 0 ? canvasHeight : 1440;
            Rect scene = GetFittedSceneRect(width, height);
            double scale = GetSceneScale(width, height);
            // An explicit style override wins over the saved priceDisplayStyle; both are
            // normalised before comparison.
            string style = styleOverride != null
                ? NormalizePriceDisplayStyle(styleOverride)
                : NormalizePriceDisplayStyle(priceDisplayStyle);

            // Popout: a compact movable card. Its width is kept between 310 and 470 scaled pixels.
            // With a 2560-wide scene at scale 1, an unset width becomes max(310, 435.2) = 435.2.
            if (style == PriceDisplayPopout)
            {
                double panelWidth = panel.Width > 0 ? panel.Width : Math.Max(310 * scale, scene.Width * 0.17);
                panel.Width = ClampDouble(panelWidth, 310 * scale, 470 * scale);
                panel.MinHeight = Math.Max(148 * scale, 140);
                double storedX = pricePopoutPositionCustomized ? pricePopoutX : DefaultPricePopoutX;
                double storedY = pricePopoutPositionCustomized ? pricePopoutY : DefaultPricePopoutY;
                // Largest left fraction that keeps the card inside the scene. For the 435.2
                // example this is 1 − 435.2/2560 = 0.83. Math.Max keeps it at 0 when the card is
                // wider than the scene.
                double maxX = Math.Max(0, 1 - panel.Width / scene.Width);
                double maxY = Math.Max(0, 1 - panel.MinHeight / scene.Height);
                Canvas.SetLeft(panel, scene.Left + scene.Width * ClampDouble(storedX, 0, maxX));
                Canvas.SetTop(panel, scene.Top + scene.Height * ClampDouble(storedY, 0, maxY));
                return;
            }

            // Banner: at least 38 % of the scene width. With a 2560×1440 scene at scale 1 it is
            // 972.8 wide and 84 high.
            panel.Width = Math.Max(560 * scale, scene.Width * 0.38);
            panel.MinHeight = 84 * scale;
            // By default the banner is right-aligned: 1 − 972.8/2560 = 0.62. Its top sits at 1 −
            // 84/1440 − 0.1 ≈ 0.84, which lifts it by DefaultPriceBannerBottomMargin above the
            // bottom edge.
            double bannerX = priceBannerPositionCustomized ? priceBannerX : Math.Max(0, 1 - panel.Width / scene.Width);
            double bannerY = priceBannerPositionCustomized
                ? priceBannerY
                : Math.Max(0, 1 - panel.MinHeight / scene.Height - DefaultPriceBannerBottomMargin);
            double maxBannerX = Math.Max(0, 1 - panel.Width / scene.Width);
            double maxBannerY = Math.Max(0, 1 - panel.MinHeight / scene.Height);
            Canvas.SetLeft(panel, scene.Left + scene.Width * ClampDouble(bannerX, 0, maxBannerX));
            Canvas.SetTop(panel, scene.Top + scene.Height * ClampDouble(bannerY, 0, maxBannerY));
        }

        /// <summary>
        /// Decides whether the public price is worth showing beside the store price. Both must be
        /// non-blank. When both parse, they must differ by more than half a cent. Otherwise the
        /// trimmed texts are compared case-insensitively, so "Prix libre" and "prix libre" count as
        /// equal.
        /// </summary>
        private bool ShouldShowPublicPrice(string publicPrice, string storePrice)
        {
            if (string.IsNullOrWhiteSpace(publicPrice) || string.IsNullOrWhiteSpace(storePrice)) return false;
            double pub, store;
            if (TryParsePriceValue(publicPrice, out pub) && TryParsePriceValue(storePrice, out store))
                return Math.Abs(pub - store) > 0.005;
            return !string.Equals(SafeTrim(publicPrice), SafeTrim(storePrice), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a price entry into display text. Blank gives "". Text already containing € or EUR
        /// is returned untouched. A parsable number gets French formatting plus " €", so "1234,5"
        /// becomes "1 234,50 €". Anything else is shown as typed.
        /// </summary>
        private string FormatPriceForDisplay(string value)
        {
            string raw = SafeTrim(value);
            if (raw.Length == 0) return "";
            if (raw.IndexOf("€", StringComparison.Ordinal) >= 0 || raw.IndexOf("EUR", StringComparison.OrdinalIgnoreCase) >= 0)
                return raw;
            double parsed;
            if (TryParsePriceValue(raw, out parsed)) return FormatPriceAmount(parsed) + " €";
            return raw;
        }

        /// <summary>
        /// Formats with the fr-FR culture: a space-type group separator and a comma decimal. The
        /// value is rounded to cents first, and decimals appear only when non-zero: 12 gives "12",
        /// 12.5 gives "12,50", 1200 gives "1 200".
        /// </summary>
        internal static string FormatPriceAmount(double amount)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            double rounded = Math.Round(amount, 2);
            bool hasDecimals = Math.Abs(rounded - Math.Round(rounded)) > 0.0001;
            return rounded.ToString(hasDecimals ? "#,##0.00" : "#,##0", culture);
        }

        /// <summary>
        /// Parses a price written in French or English notation into a double; returns false and 0
        /// for blank or unparsable text.
        /// </summary>
        internal static bool TryParsePriceValue(string value, out double parsed)
        {
            parsed = 0;
            string raw = SafeTrim(value);
            if (raw.Length == 0) return false;
            // Removes "€", "EUR", "eur", normal spaces and non-breaking spaces, so "1 234,50 €"
            // becomes "1234,50".
            raw = raw.Replace("€", "").Replace("EUR", "").Replace("eur", "").Replace(" ", "").Replace("\u00A0", "");
            // If a comma is present it is the decimal mark, and every dot is a thousands
            // separator: "1.234,50" becomes "1234,50". Without a comma, dots are removed only in
            // strict groups of three, so "1.234" becomes 1234 while "12.50" stays a decimal.
            if (raw.IndexOf(',') >= 0)
                raw = raw.Replace(".", "");
            else if (System.Text.RegularExpressions.Regex.IsMatch(raw, @"^\d{1,3}(\.\d{3})+$"))
                raw = raw.Replace(".", "");
            // The remaining comma (if any) becomes a dot, so the invariant-culture parse reads
            // "1234,50" as 1234.5.
            raw = raw.Replace(",", ".");
            return double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed);
        }

        /// <summary>
        /// Loads and places one preview logo from its text box, or from the fallback file when the
        /// box is empty or unusable. The logo is collapsed when no image loads. Position and width
        /// come from scene fractions, clamped like SetLogoPosition and SetLogoWidth, and the
        /// rendered width is never below 70 scaled pixels. The logo's resize handle then follows
        /// it.
        /// </summary>
        private void PositionAdminPreviewLogo(Image logo, string key, TextBox sourceBox, string fallbackFile, double x, double y, double width)
        {
            if (logo == null || adminPreviewCanvas == null) return;
            ImageSource source = LoadEditableImage(sourceBox == null ? null : sourceBox.Text, fallbackFile);
            logo.Source = source;
            logo.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
            Rect scene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            logo.Width = Math.Max(70 * GetSceneScale(adminPreviewCanvas.Width, adminPreviewCanvas.Height),
                scene.Width * ClampDouble(width, 0.05, DefaultAttentionBulletsWidth));
            Canvas.SetLeft(logo, scene.Left + scene.Width * ClampDouble(x, 0, 0.95));
            Canvas.SetTop(logo, scene.Top + scene.Height * ClampDouble(y, 0, 0.90));
            PositionPreviewResizeHandle(GetPreviewResizeHandle(key), logo);
        }

        /// <summary>
        /// Centres the resize handle on the element's bottom-right corner. The handle is hidden
        /// when the element is missing or not visible.
        /// </summary>
        private void PositionPreviewResizeHandle(FrameworkElement handle, FrameworkElement element)
        {
            if (handle == null || element == null || element.Visibility != Visibility.Visible)
            {
                if (handle != null) handle.Visibility = Visibility.Collapsed;
                return;
            }
            double left = Canvas.GetLeft(element);
            double top = Canvas.GetTop(element);
            // The height falls back from the rendered ActualHeight, to the set Height, to Width ×
            // DefaultAttentionLogoOpacity when Height is unset (NaN), as it is for images sized
            // only by width.
            double height = element.ActualHeight > 0 ? element.ActualHeight : (double.IsNaN(element.Height) ? element.Width * DefaultAttentionLogoOpacity : element.Height);
            handle.Visibility = Visibility.Visible;
            Canvas.SetLeft(handle, left + Math.Max(DeviceMinPingSeconds, element.Width) - handle.Width / 2);
            Canvas.SetTop(handle, top + Math.Max(DeviceMinPingSeconds, height) - handle.Height / 2);
        }

        /// <summary>
        /// Refreshes the optional grid, then the two guide types. One is a 3-pixel line down the
        /// middle of the scene. The other is a cross whose centre is at 24.5 % of scene width and
        /// ExpectedProductCenterY of its height, so a dragged product can be lined up against it.
        /// </summary>
        private void PositionPreviewGuides()
        {
            if (adminPreviewCanvas == null) return;
            Rect scene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            UpdateAdminPreviewGrid();
            if (adminPreviewSceneCenterGuide != null)
            {
                adminPreviewSceneCenterGuide.Width = 3;
                adminPreviewSceneCenterGuide.Height = scene.Height;
                Canvas.SetLeft(adminPreviewSceneCenterGuide, scene.Left + scene.Width / 2 - adminPreviewSceneCenterGuide.Width / 2);
                Canvas.SetTop(adminPreviewSceneCenterGuide, scene.Top);
            }
            double centerX = scene.Left + scene.Width * 0.245;
            double centerY = scene.Top + scene.Height * ExpectedProductCenterY;
            if (adminPreviewProductCenterVerticalGuide != null)
            {
                adminPreviewProductCenterVerticalGuide.Visibility = Visibility.Visible;
                Canvas.SetLeft(adminPreviewProductCenterVerticalGuide, centerX - adminPreviewProductCenterVerticalGuide.Width / 2);
                Canvas.SetTop(adminPreviewProductCenterVerticalGuide, centerY - adminPreviewProductCenterVerticalGuide.Height / 2);
            }
            if (adminPreviewProductCenterHorizontalGuide != null)
            {
                adminPreviewProductCenterHorizontalGuide.Visibility = Visibility.Visible;
                Canvas.SetLeft(adminPreviewProductCenterHorizontalGuide, centerX - adminPreviewProductCenterHorizontalGuide.Width / 2);
                Canvas.SetTop(adminPreviewProductCenterHorizontalGuide, centerY - adminPreviewProductCenterHorizontalGuide.Height / 2);
            }
        }

        /// <summary>
        /// Rebuilds the grid overlay from scratch on every call; clearing the children first stops
        /// repeated calls from stacking lines. The grid shows only while the grid check box is
        /// checked.
        /// </summary>
        private void UpdateAdminPreviewGrid()
        {
            if (adminPreviewGridCanvas == null || adminPreviewCanvas == null) return;
            adminPreviewGridCanvas.Children.Clear();
            if (adminPreviewGridBox == null || adminPreviewGridBox.IsChecked != true)
            {
                adminPreviewGridCanvas.Visibility = Visibility.Collapsed;
                return;
            }
            adminPreviewGridCanvas.Visibility = Visibility.Visible;
            Rect scene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            // Draws 13 vertical lines, giving 12 equal columns. The outer two are 2 pixels wide
            // and the inner ones 1. They are not hit-test visible, so clicks still reach the
            // elements beneath.
            for (int i = 0; i <= 12; i++)
            {
                Border line = new Border();
                line.Width = i == 0 || i == 12 ? 2 : 1;
                line.Height = scene.Height;
                line.Background = SolidWithAlpha("#FFFFFF", 46);
                line.IsHitTestVisible = false;
                Canvas.SetLeft(line, scene.Left + scene.Width * i / 12d);
                Canvas.SetTop(line, scene.Top);
                adminPreviewGridCanvas.Children.Add(line);
            }
            // Draws 9 horizontal lines, giving 8 equal rows, with the same edge widths and the
            // same hit-test setting.
            for (int i = 0; i <= 8; i++)
            {
                Border line = new Border();
                line.Width = scene.Width;
                line.Height = i == 0 || i == 8 ? 2 : 1;
                line.Background = SolidWithAlpha("#FFFFFF", 46);
                line.IsHitTestVisible = false;
                Canvas.SetLeft(line, scene.Left);
                Canvas.SetTop(line, scene.Top + scene.Height * i / 8d);
                adminPreviewGridCanvas.Children.Add(line);
            }
        }

        /// <summary>
        /// Resolves an image typed in an admin field. An existing file path is loaded directly.
        /// Otherwise the text is looked up as a file name under imageDir. The fallback file is used
        /// when neither exists, or when the direct load throws; a blank fallback gives null.
        /// </summary>
        private System.Windows.Media.ImageSource LoadEditableImage(string input, string fallbackFile)
        {
            string raw = SafeTrim(input);
            if (raw.Length > 0)
            {
                if (File.Exists(raw))
                {
                    try
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads the whole image during EndInit and releases the file.
                        // Freeze then makes the bitmap read-only and usable from other threads.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(Path.GetFullPath(raw));
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                    }
                    catch (Exception ex)
                    {
                        LogLine("[BellaDex] Image illisible ignoree (" + raw + ") : " + ex.Message);
                        return string.IsNullOrWhiteSpace(fallbackFile) ? null : LoadImage(fallbackFile);
                    }
                }
                // Only the file name is passed to LoadImage, so a relative entry such as
                // "sub/x.png" that exists under imageDir is loaded as "x.png".
                string assetPath = Path.Combine(imageDir, raw);
                if (File.Exists(assetPath)) return LoadImage(Path.GetFileName(assetPath));
            }
            return string.IsNullOrWhiteSpace(fallbackFile) ? null : LoadImage(fallbackFile);
        }

        /// <summary>
        /// Logo fallback chain: the attention logo file, else the turtle logo file, else
        /// DefaultTurtleLogoFile.
        /// </summary>
        private string GetAttentionLogoFallbackFile()
        {
            return DefaultIfBlank(attentionLogoFile, DefaultIfBlank(turtleLogoFile, DefaultTurtleLogoFile));
        }

        /// <summary>
        /// Video counterpart of LoadEditableImage. It returns an existing path as typed, else the
        /// same name under videoDir, else whatever ResolveVideoPath gives for the fallback.
        /// </summary>
        private string ResolveEditableVideoPath(string input, string fallbackFile)
        {
            string raw = SafeTrim(input);
            if (raw.Length > 0)
            {
                if (File.Exists(raw)) return raw;
                string videoPath = Path.Combine(videoDir, raw);
                if (File.Exists(videoPath)) return videoPath;
            }
            return ResolveVideoPath(fallbackFile);
        }

        /// <summary>
        /// Starts a logo drag. The logo's Tag must hold its key ("turtle", "seriously" or
        /// "secondary"). Capturing the mouse keeps move and up events coming even when the pointer
        /// leaves the logo.
        /// </summary>
        private void OnAdminPreviewLogoMouseDown(object sender, MouseButtonEventArgs e)
        {
            Image logo = sender as Image;
            if (logo == null || adminPreviewCanvas == null) return;
            adminDraggedPreviewLogo = logo.Tag as string;
            adminDraggedPreviewElement = adminDraggedPreviewLogo;
            Point point = e.GetPosition(adminPreviewCanvas);
            adminPreviewLogoGrabOffset = new Point(point.X - Canvas.GetLeft(logo), point.Y - Canvas.GetTop(logo));
            logo.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a product drag. Both drag keys are set here so a stale logo key from an earlier
        /// drag cannot remain.
        /// </summary>
        private void OnAdminPreviewElementMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null || adminPreviewCanvas == null) return;
            adminDraggedPreviewElement = "product";
            adminDraggedPreviewLogo = null;
            Point point = e.GetPosition(adminPreviewCanvas);
            adminPreviewLogoGrabOffset = new Point(point.X - Canvas.GetLeft(element), point.Y - Canvas.GetTop(element));
            element.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a headline drag; a hidden headline is ignored.
        /// </summary>
        private void OnAdminPreviewHeadlineMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null || adminPreviewCanvas == null || element.Visibility != Visibility.Visible) return;
            adminDraggedPreviewElement = "headline";
            adminDraggedPreviewLogo = null;
            Point point = e.GetPosition(adminPreviewCanvas);
            adminPreviewLogoGrabOffset = new Point(point.X - Canvas.GetLeft(element), point.Y - Canvas.GetTop(element));
            element.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a price panel drag. Canvas.GetLeft and GetTop return NaN when no position was
        /// set, so NaN is treated as 0 to keep the offset finite.
        /// </summary>
        private void OnAdminPreviewPriceMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null || adminPreviewCanvas == null || element.Visibility != Visibility.Visible) return;
            adminDraggedPreviewElement = "price";
            adminDraggedPreviewLogo = null;
            Point point = e.GetPosition(adminPreviewCanvas);
            double elementLeft = Canvas.GetLeft(element);
            double elementTop = Canvas.GetTop(element);
            adminPreviewLogoGrabOffset = new Point(
                point.X - (double.IsNaN(elementLeft) ? 0 : elementLeft),
                point.Y - (double.IsNaN(elementTop) ? 0 : elementTop));
            element.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a QR panel drag, with the same NaN handling as the price panel.
        /// </summary>
        private void OnAdminPreviewQrMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null || adminPreviewCanvas == null || element.Visibility != Visibility.Visible) return;
            adminDraggedPreviewElement = "qr";
            adminDraggedPreviewLogo = null;
            Point point = e.GetPosition(adminPreviewCanvas);
            double elementLeft = Canvas.GetLeft(element);
            double elementTop = Canvas.GetTop(element);
            adminPreviewLogoGrabOffset = new Point(
                point.X - (double.IsNaN(elementLeft) ? 0 : elementLeft),
                point.Y - (double.IsNaN(elementTop) ? 0 : elementTop));
            element.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dragged element while the left button is held. Each branch turns the pointer
        /// into a top-left corner using the grab offset, stores the position as scene fractions,
        /// and refreshes the matching explore view.
        /// </summary>
        private void OnAdminPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (string.IsNullOrEmpty(adminDraggedPreviewElement) || e.LeftButton != MouseButtonState.Pressed) return;
            if (adminDraggedPreviewElement == "headline")
            {
                Rect headlineScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                Point headlinePoint = e.GetPosition(adminPreviewCanvas);
                // The headline is kept within the scene. At least max(width, 80) pixels of it stay
                // inside horizontally and DeliberateMoveDistancePx vertically.
                double headlineX = Math.Max(headlineScene.Left, Math.Min(headlineScene.Right - Math.Max(adminPreviewHeadline.Width, 80), headlinePoint.X - adminPreviewLogoGrabOffset.X));
                double headlineY = Math.Max(headlineScene.Top, Math.Min(headlineScene.Bottom - DeliberateMoveDistancePx, headlinePoint.Y - adminPreviewLogoGrabOffset.Y));
                Canvas.SetLeft(adminPreviewHeadline, headlineX);
                Canvas.SetTop(adminPreviewHeadline, headlineY);
                // Stored as fractions of the scene. With a scene left at 0 and width 1280, a
                // headline at x 320 gives mainHeadlineX = 0.25.
                mainHeadlineX = (headlineX - headlineScene.Left) / headlineScene.Width;
                mainHeadlineY = (headlineY - headlineScene.Top) / headlineScene.Height;
                PositionPreviewResizeHandle(adminPreviewHeadlineResizeHandle, adminPreviewHeadline);
                PositionExploreHeadline();
                return;
            }
            if (adminDraggedPreviewElement == "product")
            {
                Rect productScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                Point productPoint = e.GetPosition(adminPreviewCanvas);
                // The product is not clamped, so it can be dragged partly out of the scene. The
                // draft fractions can fall below 0 or above 1.
                double productX = productPoint.X - adminPreviewLogoGrabOffset.X;
                double productY = productPoint.Y - adminPreviewLogoGrabOffset.Y;
                Canvas.SetLeft(adminPreviewProductImage, productX);
                Canvas.SetTop(adminPreviewProductImage, productY);
                adminDraftProductX = (productX - productScene.Left) / productScene.Width;
                adminDraftProductY = (productY - productScene.Top) / productScene.Height;
                PositionPreviewResizeHandle(adminPreviewProductResizeHandle, adminPreviewProductImage);
                // While a product is being edited, its position is written through immediately and
                // the detail image is resized, so the detail view follows the drag live.
                if (adminEditingProduct != null)
                {
                    adminEditingProduct.ProductX = adminDraftProductX;
                    adminEditingProduct.ProductY = adminDraftProductY;
                    ApplyProductVisualSize(detailImage, adminEditingProduct,
                        AdminPreviewProductBaseWidth, AdminPreviewProductBaseHeight);
                }
                PositionPreviewGuides();
                return;
            }
            if (adminDraggedPreviewElement == "price")
            {
                Rect priceScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                Point pricePoint = e.GetPosition(adminPreviewCanvas);
                // ActualWidth and ActualHeight are 0 before the first layout pass. The set Width,
                // or max(MinHeight, 80), is used instead.
                double priceWidth = adminPreviewPricePanel.ActualWidth > 0 ? adminPreviewPricePanel.ActualWidth : adminPreviewPricePanel.Width;
                double priceHeight = adminPreviewPricePanel.ActualHeight > 0 ? adminPreviewPricePanel.ActualHeight : Math.Max(adminPreviewPricePanel.MinHeight, 80);
                double priceX = Math.Max(priceScene.Left, Math.Min(priceScene.Right - Math.Max(priceWidth, 80), pricePoint.X - adminPreviewLogoGrabOffset.X));
                double priceY = Math.Max(priceScene.Top, Math.Min(priceScene.Bottom - Math.Max(priceHeight, 60), pricePoint.Y - adminPreviewLogoGrabOffset.Y));
                Canvas.SetLeft(adminPreviewPricePanel, priceX);
                Canvas.SetTop(adminPreviewPricePanel, priceY);
                // Converting the clamped pixels into stored fractions is left to
                // ApplyDraggedPricePosition, which receives the scene rectangle.
                ApplyDraggedPricePosition(priceX, priceY, priceScene);
                PositionExplorePricePanel();
                return;
            }
            if (adminDraggedPreviewElement == "qr")
            {
                Rect qrScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                Point qrPoint = e.GetPosition(adminPreviewCanvas);
                // Before layout, the QR panel is assumed to be 118×150.
                double qrWidth = adminPreviewQrPanel.ActualWidth > 0 ? adminPreviewQrPanel.ActualWidth : 118;
                double qrHeight = adminPreviewQrPanel.ActualHeight > 0 ? adminPreviewQrPanel.ActualHeight : 150;
                double qrX = Math.Max(qrScene.Left, Math.Min(qrScene.Right - Math.Max(qrWidth, DeliberateMoveDistancePx), qrPoint.X - adminPreviewLogoGrabOffset.X));
                double qrY = Math.Max(qrScene.Top, Math.Min(qrScene.Bottom - Math.Max(qrHeight, DeliberateMoveDistancePx), qrPoint.Y - adminPreviewLogoGrabOffset.Y));
                Canvas.SetLeft(adminPreviewQrPanel, qrX);
                Canvas.SetTop(adminPreviewQrPanel, qrY);
                detailQrX = (qrX - qrScene.Left) / qrScene.Width;
                detailQrY = (qrY - qrScene.Top) / qrScene.Height;
                PositionExploreDetail();
                return;
            }
            // Any other key is treated as a logo. An unknown key gives null, and the move is
            // ignored.
            Image logo = GetAdminPreviewLogo(adminDraggedPreviewElement);
            if (logo == null) return;
            Point point = e.GetPosition(adminPreviewCanvas);
            Rect scene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            double x = Math.Max(scene.Left, Math.Min(scene.Right - Math.Max(logo.Width, DeviceMinPingSeconds), point.X - adminPreviewLogoGrabOffset.X));
            double y = Math.Max(scene.Top, Math.Min(scene.Bottom - DefaultMainHeadlineFontSize, point.Y - adminPreviewLogoGrabOffset.Y));
            Canvas.SetLeft(logo, x);
            Canvas.SetTop(logo, y);
            // SetLogoPosition clamps the fractions again, to 0–0.95 horizontally and 0–0.90
            // vertically, which can be tighter than the pixel clamp above.
            SetLogoPosition(adminDraggedPreviewElement, (x - scene.Left) / scene.Width, (y - scene.Top) / scene.Height);
            PositionPreviewResizeHandle(GetPreviewResizeHandle(adminDraggedPreviewElement), logo);
            UpdateExploreLogos();
        }

        /// <summary>
        /// Applies a resize drag. Product and logos use whichever axis moved further: dragging 40
        /// right and 100 down gives +100. The headline uses only horizontal movement, because it
        /// changes box width, not text size.
        /// </summary>
        private void ResizeAdminPreviewFromPoint(Point point)
        {
            double deltaX = point.X - adminPreviewResizeStart.X;
            double deltaY = point.Y - adminPreviewResizeStart.Y;
            double delta = Math.Abs(deltaX) >= Math.Abs(deltaY) ? deltaX : deltaY;
            if (adminResizedPreviewElement == "product")
            {
                // Both base sizes follow the scene scale. At scale 0.5 the product base width is
                // 307.2.
                double baseWidth = AdminPreviewProductBaseWidth * GetSceneScale(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                double baseHeight = AdminPreviewProductBaseHeight * GetSceneScale(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                // Width is limited to 25 %–280 % of the base. Both dimensions are then multiplied
                // by the same factor, keeping the aspect ratio. Example: a start width of 307.2
                // plus a delta of 100 gives 407.2, factor ≈ 1.33, shown as "133 %".
                double width = ClampDouble(adminPreviewResizeStartWidth + delta, baseWidth * 0.25, baseWidth * 2.8);
                double factor = width / baseWidth;
                adminPreviewProductImage.Width = baseWidth * factor;
                adminPreviewProductImage.Height = baseHeight * factor;
                if (adminProductScaleBox != null)
                {
                    suppressPreviewResizeRefresh = true;
                    adminProductScaleBox.Text = FormatAdminDouble(factor);
                    suppressPreviewResizeRefresh = false;
                }
                ShowResizeFeedback("Visuel produit : " + Math.Round(factor * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %");
                PositionPreviewResizeHandle(adminPreviewProductResizeHandle, adminPreviewProductImage);
                PositionPreviewGuides();
                return;
            }
            if (adminResizedPreviewElement == "headline")
            {
                Rect headlineScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
                // The headline box stays between 12 % and 90 % of the scene width.
                double width = ClampDouble(adminPreviewResizeStartWidth + deltaX, headlineScene.Width * 0.12, headlineScene.Width * 0.9);
                adminPreviewHeadline.Width = width;
                mainHeadlineWidth = width / headlineScene.Width;
                ShowResizeFeedback("Largeur de la zone de texte : " + Math.Round(mainHeadlineWidth * 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " % de l'écran (la taille des lettres se règle dans « Taille du texte »)");
                PositionPreviewResizeHandle(adminPreviewHeadlineResizeHandle, adminPreviewHeadline);
                PositionExploreHeadline();
                return;
            }
            Image logo = GetAdminPreviewLogo(adminResizedPreviewElement);
            if (logo == null) return;
            Rect scene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            // Logo width stays between 5 % of the scene and DefaultAttentionBulletsWidth times the
            // scene width, the same bounds SetLogoWidth applies to the stored fraction.
            double width2 = ClampDouble(adminPreviewResizeStartWidth + delta, scene.Width * 0.05, scene.Width * DefaultAttentionBulletsWidth);
            logo.Width = width2;
            SetLogoWidth(adminResizedPreviewElement, width2 / scene.Width);
            ShowResizeFeedback("Largeur du logo : " + Math.Round(width2 / scene.Width * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + " % de l'écran");
            PositionPreviewResizeHandle(GetPreviewResizeHandle(adminResizedPreviewElement), logo);
            UpdateExploreLogos();
        }

        /// <summary>
        /// Resize messages go to the admin status line, if it exists.
        /// </summary>
        private void ShowResizeFeedback(string message)
        {
            if (adminStatus != null) adminStatus.Text = message;
        }

        /// <summary>
        /// Ends a drag. Capture is released on the element that took it, the drag keys are cleared,
        /// and the form is marked dirty only when a drag was actually in progress.
        /// </summary>
        private void OnAdminPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bool wasDragging = !string.IsNullOrEmpty(adminDraggedPreviewElement);
            if (adminDraggedPreviewElement == "product")
                adminPreviewProductImage.ReleaseMouseCapture();
            else if (adminDraggedPreviewElement == "headline")
                adminPreviewHeadline.ReleaseMouseCapture();
            else if (adminDraggedPreviewElement == "price")
                adminPreviewPricePanel.ReleaseMouseCapture();
            else if (adminDraggedPreviewElement == "qr")
                adminPreviewQrPanel.ReleaseMouseCapture();
            else
            {
                Image logo = GetAdminPreviewLogo(adminDraggedPreviewElement);
                if (logo != null) logo.ReleaseMouseCapture();
            }
            adminDraggedPreviewLogo = null;
            adminDraggedPreviewElement = null;
            if (wasDragging) MarkAdminFormDirty();
        }

        /// <summary>
        /// Maps a logo key to its preview image; any other key, including null, gives null.
        /// </summary>
        private Image GetAdminPreviewLogo(string key)
        {
            if (key == "turtle") return adminPreviewTurtleLogo;
            if (key == "seriously") return adminPreviewSeriouslyLogo;
            if (key == "secondary") return adminPreviewSecondaryLogo;
            return null;
        }

        /// <summary>
        /// Maps an element key to its resize handle. Price and QR have none, so they get null, and
        /// PositionPreviewResizeHandle then does nothing.
        /// </summary>
        private Thumb GetPreviewResizeHandle(string key)
        {
            if (key == "product") return adminPreviewProductResizeHandle;
            if (key == "headline") return adminPreviewHeadlineResizeHandle;
            if (key == "turtle") return adminPreviewTurtleResizeHandle;
            if (key == "seriously") return adminPreviewSeriouslyResizeHandle;
            if (key == "secondary") return adminPreviewSecondaryResizeHandle;
            return null;
        }

        /// <summary>
        /// Product and headline are handled directly; every other key goes through the logo lookup.
        /// </summary>
        private FrameworkElement GetAdminPreviewResizableElement(string key)
        {
            if (key == "product") return adminPreviewProductImage;
            if (key == "headline") return adminPreviewHeadline;
            return GetAdminPreviewLogo(key);
        }

        /// <summary>
        /// Stores a logo position as scene fractions. The clamp keeps at least 5 % of the scene to
        /// the logo's right and 10 % below its top. An unknown key stores nothing.
        /// </summary>
        private void SetLogoPosition(string key, double x, double y)
        {
            x = ClampDouble(x, 0, 0.95);
            y = ClampDouble(y, 0, 0.90);
            if (key == "turtle") { turtleLogoX = x; turtleLogoY = y; return; }
            if (key == "seriously") { seriouslyLogoX = x; seriouslyLogoY = y; return; }
            if (key == "secondary") { secondaryLogoX = x; secondaryLogoY = y; }
        }

        /// <summary>
        /// Stores a logo width fraction clamped to 0.05–DefaultAttentionBulletsWidth; an unknown
        /// key stores nothing.
        /// </summary>
        private void SetLogoWidth(string key, double width)
        {
            width = ClampDouble(width, 0.05, DefaultAttentionBulletsWidth);
            if (key == "turtle") { turtleLogoWidth = width; return; }
            if (key == "seriously") { seriouslyLogoWidth = width; return; }
            if (key == "secondary") { secondaryLogoWidth = width; }
        }
    }
}
