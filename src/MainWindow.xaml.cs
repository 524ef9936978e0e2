/*
 * Builds and places the runtime pieces of the in-store display: the brand mark and wordmark
 * images, read-only rich text, the floating logos, the headline, the price panel and the
 * product-detail fields, the looping motion on product images, the per-product QR image, and the
 * comparator and recommendation modal layers. Every on-canvas position is a fraction of a fixed
 * 2560×1440 scene that GetFittedSceneRect and GetSceneScale letterbox into the available space, so
 * the same settings land on the same relative spot at any window size. Motion needs
 * PrepareProductMotionImage to run before ApplyProductImageMotion, because the transforms are kept
 * in the image's Tag. The modal builders store their cards, titles and content panels in fields
 * that ShowReco, RenderRecoStep and ApplyModalFrame read later, so the builders must run first.
 */
#pragma warning disable CS0108, CS0114
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BellaDex
{
    /// <summary>
    /// Partie runtime de l'affichage magasin : habillage de marque, mouvement des médias produit,
    /// placement des logos, du titre, du panneau prix et de la fiche produit, couches modales
    /// (comparateur, recommandation).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Motion mode that runs both the float branch and the zoom branch of
        /// ApplyProductImageMotion at the same time.
        /// </summary>
        private const string DefaultProductMotionMode = "floatZoom";
        /// <summary>
        /// This value is cast to byte to form the red channel of the top wordmark's shadow colour.
        /// </summary>
        private const int ErrorNotSupported = 50;
        /// <summary>
        /// Card border of the comparator layer. ApplyModalFrame resizes it each time that layer
        /// changes size.
        /// </summary>
        private Border comparatorCard;
        private TextBlock comparatorTitle;
        private double detailBulletsW;
        /// <summary>
        /// Fractions of the scene, like the other detail settings. When detailAudioLinked is set,
        /// these values also anchor the audio panel.
        /// </summary>
        private double detailBulletsX;
        private double detailBulletsY;
        private TextBlock detailCategory;
        private TextBlock detailPlatform;
        private Image detailQrImage;
        private Border detailQrPanel;
        /// <summary>
        /// A RichTextBox rather than a TextBlock, so the tagline can hold a parsed FlowDocument as
        /// well as plain text.
        /// </summary>
        private RichTextBox detailTagline;
        private Canvas exploreDetailCanvas;
        private TextBlock exploreHeadline;
        private Canvas exploreLogoCanvas;
        private Image exploreSecondaryLogo;
        private Image exploreSeriouslyLogo;
        private Image exploreTurtleLogo;
        /// <summary>
        /// Key of the last product whose QR display was tracked. It stops a repeat qr_displayed
        /// event while the same product stays on screen. The comparison ignores case.
        /// </summary>
        private string lastQrProductKey;
        private StackPanel metricRail;
        private Border recoCard;
        private StackPanel recoContent;
        private Grid recoLayer;
        private TextBlock recoStep;
        private TextBlock recoTitle;

        /// <summary>
        /// Diagonal gradient from the top-left to the bottom-right corner, running through four
        /// colour stops from purple to pink.
        /// </summary>
        private Brush SeriouslyGradient()
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0x42, 0x2B, 0xC6), 0.0),
                    new GradientStop(Color.FromRgb(0x76, 0x41, 0xE8), 0.38),
                    new GradientStop(Color.FromRgb(0xA4, 0x3B, 0xBE), 0.72),
                    new GradientStop(Color.FromRgb(0xF0, 0x6E, 0x9E), 1.0),
                }
            };
        }

        /// <summary>Image d'en-tête Seriously Unserious d'un calque, opacité paramétrable.</summary>
        private void AddBrandBackground(Grid layer, double opacity)
        {
            // With zero or negative opacity nothing is added, so the layer never holds an
            // invisible image.
            if (opacity <= 0) return;
            Image image = new Image();
            image.Source = LoadImage("seriously-unserious-header.png");
            image.Stretch = Stretch.UniformToFill;
            image.Opacity = opacity;
            // The image does not take clicks, so controls on top still receive them. It is
            // appended to the children and so draws above whatever the layer already holds; call
            // this before adding content to keep the image behind it.
            image.IsHitTestVisible = false;
            layer.Children.Add(image);
        }

        /// <summary>Marque « DEMO MAGASIN » : logo + ligne éditoriale.</summary>
        private UIElement BuildBrandMark(double iconSize, double fontSize, bool withTagline)
        {
            // The 24 px bottom margin applies only to the variant with a tagline.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, withTagline ? 24 : 0) };

            Image logo = new Image();
            logo.Source = LoadImage(turtleLogoFile);
            // Each built logo is appended to turtleLogoImages, so the list grows by one entry on
            // every call.
            turtleLogoImages.Add(logo);
            // The logo box is 2.8 times wider than it is tall, and Uniform stretch keeps the
            // picture's aspect inside it. For example, an iconSize of 50 gives a 140×50 box.
            logo.Width = iconSize * 2.8; logo.Height = iconSize;
            logo.Stretch = Stretch.Uniform;
            logo.Margin = new Thickness(0, 0, withTagline ? 18 : 0, 0);
            row.Children.Add(logo);

            if (withTagline)
            {
                StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(text);

                TextBlock kicker = new TextBlock
                {
                    Text = "DEMO MAGASIN",
                    Foreground = Solid("#FFF071"),
                    FontSize = Math.Max(14, fontSize - 7),
                    FontWeight = FontWeights.Bold
                };
                text.Children.Add(kicker);

                TextBlock sub = new TextBlock
                {
                    Text = "Demo interactive magasin",
                    Foreground = Solid("#F4EDFF"),
                    FontSize = Math.Max(GeoRefreshHours, fontSize - 10),
                    Margin = new Thickness(0, 3, 0, 0)
                };
                text.Children.Add(sub);
            }
            else
            {
                // Without the tagline the row gets a fixed width of 2.9 × iconSize, a little wider
                // than the 2.8 × logo, so the mark takes a predictable slot.
                row.Width = iconSize * 2.9;
            }

            return row;
        }

        /// <summary>Wordmark uniquement texte : « SERIOUSLY » blanc gras +
        /// « UNSERIOUS » jaune en dessous.</summary>
        private UIElement BuildSeriouslyUnseriousWordmark(double fontSize, bool compact)
        {
            StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            TextBlock top = new TextBlock
            {
                Text = "SERIOUSLY",
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Arial Black"),
                FontSize = fontSize,
                FontWeight = FontWeights.Black,
                LineHeight = fontSize * 0.9
            };
            stack.Children.Add(top);

            TextBlock bottom = new TextBlock
            {
                Text = "UNSERIOUS",
                Foreground = Solid("#FFE66B"),
                FontFamily = new FontFamily("Arial Black"),
                FontSize = compact ? fontSize : fontSize * 1.08,
                FontWeight = FontWeights.Black,
                LineHeight = fontSize * 0.95,
                Margin = new Thickness(compact ? 0 : 7, -3, 0, 0)
            };
            stack.Children.Add(bottom);

            return stack;
        }

        /// <summary>Mot-logo « SERIOUSLY UNSERIOUS » gros en tout haut de l'écran Hors Jeu,
        /// taille via FontSize.</summary>
        private UIElement BuildTopWordmark(double fontSize)
        {
            // The box is at least 700×205, and otherwise grows with fontSize. For example, 30
            // gives 930×261. ClipToBounds trims any part of the image that overflows.
            Border box = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Width = Math.Max(700, 31.0 * fontSize),
                Height = Math.Max(205, 8.7 * fontSize),
                ClipToBounds = true,
                // Ombre portée chaude = « réflexion » du logo sur la scène sombre.
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb((byte)ErrorNotSupported, 22, 118),
                    BlurRadius = DefaultMainHeadlineFontSize,
                    ShadowDepth = 8,
                    Opacity = 0.32
                }
            };

            Image img = new Image();
            img.Source = LoadImage(seriouslyLogoFile);
            // Registered in seriouslyLogoImages in the same way the turtle logo is kept in its own
            // list.
            seriouslyLogoImages.Add(img);
            img.Stretch = Stretch.Uniform;
            img.Opacity = 1;
            box.Child = img;
            return box;
        }

        /// <summary>
        /// Builds a rich-text box that acts like a label: it is read-only, ignores input, has a
        /// transparent background and no padding on either the box or its document. Text placed at
        /// the same coordinates as a TextBlock therefore lines up with it.
        /// </summary>
        private RichTextBox BuildReadOnlyRichText(double fontSize, string color)
        {
            RichTextBox richText = new RichTextBox();
            richText.IsReadOnly = true;
            richText.IsHitTestVisible = false;
            richText.BorderThickness = new Thickness(0);
            richText.Background = Brushes.Transparent;
            richText.Foreground = Solid(color);
            richText.FontSize = fontSize;
            richText.Padding = new Thickness(0);
            richText.Margin = new Thickness(0);
            richText.Document = new FlowDocument();
            richText.Document.PagePadding = new Thickness(0);
            richText.Document.Background = Brushes.Transparent;
            return richText;
        }

        private void SetRichTextContent(RichTextBox box, string value, double fontSize, string color)
        {
            if (box == null) return;
            // Replaces the whole document on each call, so the size and colour must be given every
            // time. A null box is ignored.
            box.Document = CreateFlowDocumentFromValue(value, fontSize, Solid(color));
        }

        /// <summary>
        /// Treats the value as FlowDocument XAML only when, after leading whitespace, it starts
        /// with "&lt;FlowDocument" in any letter case. In every other case, including a failed
        /// parse or a parse that yields another type, the raw value becomes one plain paragraph. A
        /// null value becomes an empty paragraph.
        /// </summary>
        private FlowDocument CreateFlowDocumentFromValue(string value, double fontSize, Brush foreground)
        {
            if (!string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("<FlowDocument", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    object parsed = XamlReader.Parse(value);
                    FlowDocument doc = parsed as FlowDocument;
                    if (doc != null)
                    {
                        // These are set on the document, so they only reach runs that do not set
                        // their own size or colour in the XAML. Local formatting inside the markup
                        // still wins.
                        doc.PagePadding = new Thickness(0);
                        doc.Background = Brushes.Transparent;
                        doc.FontSize = fontSize;
                        doc.Foreground = foreground;
                        return doc;
                    }
                }
                catch (Exception ex) { LogLine("[BellaDex] CreateFlowDocumentFromValue : " + ex.Message); }
            }

            FlowDocument fallback = new FlowDocument();
            fallback.PagePadding = new Thickness(0);
            fallback.Background = Brushes.Transparent;
            fallback.FontSize = fontSize;
            fallback.Foreground = foreground;
            fallback.Blocks.Add(new Paragraph(new Run(value ?? "")));
            return fallback;
        }

        // ---------------- Logos runtime ----------------

        private Image BuildFloatingLogoImage()
        {
            // A stretched, non-clickable image whose source and position are set later by
            // PositionRuntimeLogo.
            Image image = new Image();
            image.Stretch = Stretch.Uniform;
            image.IsHitTestVisible = false;
            return image;
        }

        /// <summary>
        /// Turtle and Seriously logos whose visibility flag is off are given an empty file name,
        /// which makes PositionRuntimeLogo collapse them. The secondary logo has no flag and hides
        /// only when its file name is blank. The headline is repositioned on the same pass.
        /// </summary>
        private void UpdateExploreLogos()
        {
            if (exploreLogoCanvas == null) return;
            PositionRuntimeLogo(exploreTurtleLogo, turtleLogoVisible ? turtleLogoFile : "", turtleLogoX, turtleLogoY, turtleLogoWidth);
            PositionRuntimeLogo(exploreSeriouslyLogo, seriouslyLogoVisible ? seriouslyLogoFile : "", seriouslyLogoX, seriouslyLogoY, seriouslyLogoWidth);
            PositionRuntimeLogo(exploreSecondaryLogo, secondaryLogoFile, secondaryLogoX, secondaryLogoY, secondaryLogoWidth);
            PositionExploreHeadline();
        }

        /// <summary>Positionne le titre d'accroche sur l'écran Hors jeu (canvas d'éléments).</summary>
        private void PositionExploreHeadline()
        {
            if (exploreHeadline == null || exploreLogoCanvas == null) return;
            string text = mainHeadline ?? "";
            exploreHeadline.Text = text;
            // Hidden when its flag is off or the text is blank. It is still sized and placed, so
            // turning it back on needs no further layout call.
            exploreHeadline.Visibility = (!headlineVisible || string.IsNullOrWhiteSpace(text))
                ? Visibility.Collapsed : Visibility.Visible;

            // Before the canvas has been laid out its ActualWidth is 0, so the window size is used
            // instead.
            double availableWidth = exploreLogoCanvas.ActualWidth > 0 ? exploreLogoCanvas.ActualWidth : ActualWidth;
            double availableHeight = exploreLogoCanvas.ActualHeight > 0 ? exploreLogoCanvas.ActualHeight : ActualHeight;
            Rect sceneRect = GetFittedSceneRect(availableWidth, availableHeight);
            double scale = GetSceneScale(availableWidth, availableHeight);

            // The width is a fraction of the scene width, held between 12 % and 90 %.
            exploreHeadline.Width = sceneRect.Width * ClampDouble(mainHeadlineWidth, 0.12, 0.9);
            ApplyHeadlineTypography(exploreHeadline);
            // A non-positive setting falls back to DefaultMainHeadlineFontSize. The size is capped
            // at 72 and then scaled with the scene. For example, 48 on a 1280×720 canvas has scale
            // 0.5, giving 24 with a line height of 27.
            exploreHeadline.FontSize = ClampDouble(mainHeadlineFontSize <= 0 ? DefaultMainHeadlineFontSize : mainHeadlineFontSize, GeoRefreshHours, 72) * scale;
            exploreHeadline.LineHeight = exploreHeadline.FontSize + 6 * scale;
            // X is clamped to 0–0.95 and y to 0–0.9 of the scene, so the headline's top-left
            // corner stays inside the letterboxed area.
            Canvas.SetLeft(exploreHeadline, sceneRect.Left + sceneRect.Width * ClampDouble(mainHeadlineX, 0.0, 0.95));
            Canvas.SetTop(exploreHeadline, sceneRect.Top + sceneRect.Height * ClampDouble(mainHeadlineY, 0.0, 0.9));
        }

        /// <summary>Placement du panneau prix dans la scène de l'écran Hors Jeu.</summary>
        private void PositionExplorePricePanel()
        {
            if (explorePricePanel == null || exploreLogoCanvas == null) return;
            double platformAvailableWidth = exploreLogoCanvas.ActualWidth > 0 ? exploreLogoCanvas.ActualWidth : ActualWidth;
            double platformAvailableHeight = exploreLogoCanvas.ActualHeight > 0 ? exploreLogoCanvas.ActualHeight : ActualHeight;
            // The actual placement is done by PositionPricePanel, which receives the canvas size
            // (or the window size as a fallback) and the live price style.
            PositionPricePanel(explorePricePanel, platformAvailableWidth, platformAvailableHeight, livePriceStyle);
        }

        /// <summary>Placement de la fiche produit détail (couche exploreDetailCanvas).</summary>
        private void PositionExploreDetail()
        {
            if (exploreDetailCanvas == null) return;
            // Unlike the logo canvas, this falls back to 2560×1440, which gives a scale of 1
            // before the layer has been laid out.
            double availableWidth = exploreDetailCanvas.ActualWidth > 0 ? exploreDetailCanvas.ActualWidth : 2560;
            double availableHeight = exploreDetailCanvas.ActualHeight > 0 ? exploreDetailCanvas.ActualHeight : 1440;
            Rect scene = GetFittedSceneRect(availableWidth, availableHeight);
            PlaceDetailElement(detailCategory, detailCategoryX, detailCategoryY, detailCategoryW, scene);
            PlaceDetailElement(detailTitle, detailTitleX, detailTitleY, detailTitleW, scene);
            PlaceDetailElement(detailTagline, detailTaglineX, detailTaglineY, detailTaglineW, scene);
            PlaceDetailElement(detailPlatform, detailPlatformX, detailPlatformY, detailPlatformW, scene);
            PlaceDetailElement(metricRail, detailMetricsX, detailMetricsY, detailMetricsW, scene);
            PlaceDetailElement(detailBullets, detailBulletsX, detailBulletsY, detailBulletsW, scene);
            PlaceDetailElement(detailQrPanel, detailQrX, detailQrY, detailQrW, scene);
            // A linked audio panel takes the bullets' x and width and sits 0.16 of the scene
            // height lower, clamped to 0.95. For example, a bullets y of 0.6 gives 0.76, and 0.85
            // gives 0.95.
            if (detailAudioLinked) PlaceDetailElement(audioPanel, detailBulletsX, ClampDouble(detailBulletsY + 0.16, 0.0, 0.95), detailBulletsW, scene);
            else PlaceDetailElement(audioPanel, detailAudioX, detailAudioY, detailAudioW, scene);
        }

        /// <summary>
        /// Converts fractions into canvas coordinates. The width is clamped to 5–100 % of the scene
        /// and x and y to 0–0.95, and the scene offset skips the letterbox bars. For example, a
        /// 1920×1200 canvas has scale 0.75 and a 1920×1080 scene starting at top 60, so y 0.5
        /// becomes 600.
        /// </summary>
        private void PlaceDetailElement(FrameworkElement element, double x, double y, double width, Rect scene)
        {
            if (element == null) return;
            element.Width = scene.Width * ClampDouble(width, 0.05, 1.0);
            Canvas.SetLeft(element, scene.Left + scene.Width * ClampDouble(x, 0.0, 0.95));
            Canvas.SetTop(element, scene.Top + scene.Height * ClampDouble(y, 0.0, 0.95));
        }

        /// <summary>
        /// Unlike PlaceDetailElement, this adds no scene offset, because the canvas is itself
        /// scene-sized. It also adds the element to the canvas, so the element must not already
        /// have a parent; WPF throws if it has one.
        /// </summary>
        private void PlaceShellDetail(Canvas canvas, FrameworkElement element, double x, double y, double width, double sceneWidth, double sceneHeight)
        {
            if (element == null || canvas == null) return;
            element.Width = sceneWidth * ClampDouble(width, 0.05, 1.0);
            Canvas.SetLeft(element, sceneWidth * ClampDouble(x, 0.0, 0.95));
            Canvas.SetTop(element, sceneHeight * ClampDouble(y, 0.0, 0.95));
            canvas.Children.Add(element);
        }

        /// <summary>
        /// Canevas de la fiche produit à la taille de la scène. The blank placeholders get their
        /// detail look here, then PlaceShellDetail places each one from the detail fractions.
        /// The admin preview and the live product page both use it; their refresh code only
        /// sets the content.
        /// </summary>
        private Canvas BuildProductDetailLayoutShell(double sceneWidth, double sceneHeight, TextBlock category, TextBlock title, RichTextBox tagline, TextBlock platform, StackPanel metrics, StackPanel bullets, FrameworkElement audio)
        {
            // No background: the empty parts of the shell let clicks through to what lies below.
            Canvas canvas = new Canvas();
            canvas.Width = sceneWidth;
            canvas.Height = sceneHeight;

            // category, title, platform, metrics and bullets are styled before any null check, so
            // they must not be null. Only the audio element may be null, because PlaceShellDetail
            // skips it.
            category.Foreground = Solid("#FFF071");
            category.FontSize = 20;
            category.FontWeight = FontWeights.Bold;
            category.TextWrapping = TextWrapping.Wrap;
            title.Foreground = Brushes.White;
            title.FontSize = 58;
            title.FontWeight = FontWeights.Bold;
            title.LineHeight = 64;
            title.TextWrapping = TextWrapping.Wrap;
            // Runs after the fixed size and weight settings, so anything it sets overrides them.
            ApplyProductTitleTypography(title);
            // The tagline already carries its size and colour from BuildReadOnlyRichText.
            platform.Foreground = Solid("#F4D7FF");
            platform.FontSize = 20;
            platform.FontWeight = FontWeights.SemiBold;
            platform.TextWrapping = TextWrapping.Wrap;
            // BuildMetric gives each metric a right margin, so the metrics form a rail.
            metrics.Orientation = Orientation.Horizontal;
            bullets.Orientation = Orientation.Vertical;
            // The preview passes a text line for the audio; it takes the look of the audio heading.
            TextBlock audioText = audio as TextBlock;
            // An audio element that is not a TextBlock keeps its own look.
            if (audioText != null)
            {
                audioText.Foreground = Solid("#FFF071");
                audioText.FontSize = 16;
                audioText.FontWeight = FontWeights.Bold;
                audioText.TextWrapping = TextWrapping.Wrap;
            }

            // Each element is added to the canvas in this order, so later ones draw above earlier
            // ones where they overlap.
            PlaceShellDetail(canvas, category, detailCategoryX, detailCategoryY, detailCategoryW, sceneWidth, sceneHeight);
            PlaceShellDetail(canvas, title, detailTitleX, detailTitleY, detailTitleW, sceneWidth, sceneHeight);
            PlaceShellDetail(canvas, tagline, detailTaglineX, detailTaglineY, detailTaglineW, sceneWidth, sceneHeight);
            PlaceShellDetail(canvas, platform, detailPlatformX, detailPlatformY, detailPlatformW, sceneWidth, sceneHeight);
            PlaceShellDetail(canvas, metrics, detailMetricsX, detailMetricsY, detailMetricsW, sceneWidth, sceneHeight);
            PlaceShellDetail(canvas, bullets, detailBulletsX, detailBulletsY, detailBulletsW, sceneWidth, sceneHeight);
            // Same rule as PositionExploreDetail: a linked audio panel follows the bullets, 0.16 of
            // the scene height lower.
            if (detailAudioLinked) PlaceShellDetail(canvas, audio, detailBulletsX, ClampDouble(detailBulletsY + 0.16, 0.0, 0.95), detailBulletsW, sceneWidth, sceneHeight);
            else PlaceShellDetail(canvas, audio, detailAudioX, detailAudioY, detailAudioW, sceneWidth, sceneHeight);
            return canvas;
        }

        /// <summary>Ouvre la facette au survol du panneau prix.</summary>
        private void OnExplorePriceMouseEnter(object sender, MouseEventArgs e)
        {
            // The price panel's facet opens on hover and closes again in the MouseLeave handler
            // below.
            SetPricePopoutHover(explorePricePanel, true);
        }

        private void OnExplorePriceMouseLeave(object sender, MouseEventArgs e)
        {
            SetPricePopoutHover(explorePricePanel, false);
        }

        private void PositionRuntimeLogo(Image image, string fileName, double x, double y, double width)
        {
            if (image == null) return;
            // A blank file name collapses the logo and leaves its previous position unchanged.
            if (string.IsNullOrWhiteSpace(fileName)) { image.Visibility = Visibility.Collapsed; return; }
            image.Source = LoadImage(fileName);
            // When LoadImage returns null the logo is collapsed but still positioned, so a later
            // successful load appears in the right place.
            image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
            // exploreLogoCanvas is read without a null check. UpdateExploreLogos checks it before
            // calling this method.
            double availableWidth = exploreLogoCanvas.ActualWidth > 0 ? exploreLogoCanvas.ActualWidth : ActualWidth;
            double availableHeight = exploreLogoCanvas.ActualHeight > 0 ? exploreLogoCanvas.ActualHeight : ActualHeight;
            Rect sceneRect = GetFittedSceneRect(availableWidth, availableHeight);
            // The width is the clamped scene fraction, but never below 70 px at the current scale.
            // A NaN height means auto, so Uniform stretch derives the height from the picture's
            // aspect.
            image.Width = Math.Max(70 * GetSceneScale(availableWidth, availableHeight), sceneRect.Width * ClampDouble(width, 0.05, DefaultAttentionBulletsWidth));
            image.Height = double.NaN;
            Canvas.SetLeft(image, sceneRect.Left + sceneRect.Width * ClampDouble(x, 0.0, 0.95));
            Canvas.SetTop(image, sceneRect.Top + sceneRect.Height * ClampDouble(y, 0.0, 0.9));
        }

        /// <summary>
        /// Centres a 2560×1440 scene scaled to fit the available space. For example, a 3440×1440
        /// space has scale 1, so the scene is 2560×1440 at left 440 and top 0. Non-positive sizes
        /// fall back to the window size, then to 2560×1440.
        /// </summary>
        private Rect GetFittedSceneRect(double availableWidth, double availableHeight)
        {
            if (availableWidth <= 0) availableWidth = ActualWidth > 0 ? ActualWidth : 2560;
            if (availableHeight <= 0) availableHeight = ActualHeight > 0 ? ActualHeight : 1440;
            double scale = GetSceneScale(availableWidth, availableHeight);
            double contentWidth = 2560 * scale;
            double contentHeight = 1440 * scale;
            double left = (availableWidth - contentWidth) / 2.0;
            double top = (availableHeight - contentHeight) / 2.0;
            return new Rect(left, top, contentWidth, contentHeight);
        }

        /// <summary>
        /// The smaller of the two ratios keeps the whole scene visible. For example, 1920×1080
        /// gives 0.75 and 2560×1000 gives about 0.694.
        /// </summary>
        private double GetSceneScale(double availableWidth, double availableHeight)
        {
            if (availableWidth <= 0) availableWidth = 2560;
            if (availableHeight <= 0) availableHeight = 1440;
            return Math.Min(availableWidth / 2560.0, availableHeight / 1440.0);
        }

        /// <summary>Préconfigure le mouvement d'un média produit, sans l'animer tout de suite.</summary>
        private void PrepareProductMotionImage(Image image)
        {
            // The order is scale, then rotate, then translate. Because translation comes last, the
            // float offsets stay in screen pixels whatever the zoom or angle, and the centre
            // origin makes zoom and sway pivot on the middle of the image.
            ScaleTransform scale = new ScaleTransform(1, 1);
            RotateTransform rotate = new RotateTransform(0);
            TranslateTransform translate = new TranslateTransform(0, 0);
            TransformGroup group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(rotate);
            group.Children.Add(translate);
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            image.RenderTransform = group;
            // The motion state lives in Tag. Anything that later overwrites this image's Tag stops
            // ApplyProductImageMotion from finding it.
            image.Tag = new ProductImageMotionState(translate, scale, rotate);
        }

        private void ApplyProductImageMotion(Image image)
        {
            // Passing no product makes the motion use the global motion settings.
            ApplyProductImageMotion(image, null);
        }

        /// <summary>Démarre/arrête l'animation d'un média produit. Le mouvement vient
        /// du produit courant ou, à défaut, des réglages globaux. L'animation en cours
        /// est toujours arrêtée avant d'en lancer une nouvelle.</summary>
        private void ApplyProductImageMotion(Image image, DemoProduct product)
        {
            if (image == null) return;
            ProductImageMotionState state = image.Tag as ProductImageMotionState;
            if (state == null) return;

            // Stopping comes first, so reduced motion or disabled motion also halts an animation
            // that is already running.
            StopProductImageMotion(state);

            if (reduceMotion) return;
            bool enabled = product == null ? productMotionEnabled : product.MotionEnabled;
            if (!enabled) return;

            // Product values of zero or less fall back to the global settings. Intensity is
            // clamped from 1 up to DefaultMainHeadlineFontSize, and the period has a floor of 2
            // seconds.
            double intensity = ClampDouble(product == null || product.MotionIntensity <= 0 ? productMotionIntensity : product.MotionIntensity, 1.0, DefaultMainHeadlineFontSize);
            double seconds = ClampDouble(product == null || product.MotionSeconds <= 0 ? productMotionSeconds : product.MotionSeconds, 2.0, GeoRefreshHours);

            string mode = NormalizeMotionMode(product == null ? productMotionMode : product.MotionMode);
            if (mode == "float" || mode == DefaultProductMotionMode)
            {
                state.Translate.BeginAnimation(TranslateTransform.YProperty, BuildLoopAnimation(-intensity, intensity, seconds));
                // Sideways drift is 0.32 of the vertical amplitude on a 1.35× longer period, so
                // the two paths do not repeat together. For example, intensity 10 and 4 s give ±10
                // px vertically over 4 s and ±3.2 px sideways over 5.4 s.
                state.Translate.BeginAnimation(TranslateTransform.XProperty, BuildLoopAnimation(-intensity * 0.32, intensity * 0.32, seconds * 1.35));
            }
            if (mode == "zoom" || mode == DefaultProductMotionMode)
            {
                // A zoom peak of 1 + intensity/240. For example, intensity 12 gives 1.05, on a
                // period 1.1 times the base seconds.
                double zoom = 1.0 + intensity / 240.0;
                state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, BuildLoopAnimation(1.0, zoom, seconds * 1.1));
                state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, BuildLoopAnimation(1.0, zoom, seconds * 1.1));
            }
            if (mode == "sway")
            {
                // The angle in degrees is intensity/2.4 but never below MaxSlideTransitionSeconds;
                // intensity 12 gives 5 unless that floor is higher. A mode matching none of these
                // branches starts no animation.
                double angle = Math.Max(MaxSlideTransitionSeconds, intensity / 2.4);
                state.Rotate.BeginAnimation(RotateTransform.AngleProperty, BuildLoopAnimation(-angle, angle, seconds));
            }
        }

        // ---------------- QR code produit (lien fiche technique, couche Hors Jeu) ----------------

        /// <summary>Nom d'asset déterministe du QR correspondant à l'URL d'une fiche.</summary>
        private static string QrAssetName(string url)
        {
            // Hashes the UTF-8 bytes of the URL with SHA-1 and keeps the first 6 bytes as 12
            // lowercase hex digits, giving "qr-" + 12 hex + ".png". The same URL always maps to
            // the same asset, and null hashes as an empty string.
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(url ?? ""));
                StringBuilder sb = new StringBuilder("qr-");
                for (int i = 0; i < 6; i++) sb.Append(hash[i].ToString("x2"));
                return sb.Append(".png").ToString();
            }
        }

        /// <summary>Affiche le QR du produit courant s'il a une ProductUrl ; sinon le panneau
        /// disparaît. Pendant une session, chaque nouveau produit affiché est tracé.</summary>
        private void UpdateDetailQr(DemoProduct product)
        {
            if (detailQrPanel == null) return;
            // Trimmed here rather than in QrAssetName, so the asset name comes from the URL
            // without surrounding spaces.
            string url = product == null ? "" : (product.ProductUrl ?? "").Trim();
            ImageSource source = url.Length > 0 ? LoadImage(QrAssetName(url)) : null;
            // With no URL, or no asset found for it, the panel is collapsed and lastQrProductKey
            // stays as it was.
            if (source == null) { detailQrPanel.Visibility = Visibility.Collapsed; return; }
            detailQrImage.Source = source;
            detailQrPanel.Visibility = Visibility.Visible;
            // Only tracked while a session is active. The event fires when the product key
            // changes, ignoring case. A product shown again, with no other QR product in between,
            // is not tracked a second time.
            if (!string.IsNullOrEmpty(currentSessionId) && !string.Equals(lastQrProductKey, ProductKey(product), StringComparison.OrdinalIgnoreCase))
            {
                lastQrProductKey = ProductKey(product);
                TrackEvent("qr_displayed", "product", lastQrProductKey);
            }
        }

        // ---------------- Comparateur multi-produits (pile de briques) ----------------

        /// <summary>Couche modale « Comparer » : titre, bouton de fermeture et contenu défilant.</summary>
        private Grid BuildComparatorLayer()
        {
            // A nearly opaque dark overlay (alpha 238) that covers the scene behind the card.
            Grid layer = new Grid();
            layer.Background = new SolidColorBrush(Color.FromArgb(238, 12, 8, 30));
            Border abBox = new Border
            {
                Background = Solid("#1B1140"),
                CornerRadius = new CornerRadius(18),
                Margin = new Thickness(60),
                Padding = new Thickness(34, 26, 34, 26)
            };
            comparatorCard = abBox;
            // The frame is re-applied on every resize of the layer. Until the first size change,
            // the card keeps the 60 px margin set above.
            layer.SizeChanged += (s, e) => ApplyModalFrame(comparatorCard, layer.ActualWidth, layer.ActualHeight, cmpFrameManaged, cmpFrameX, cmpFrameY, cmpFrameW, cmpFrameH);
            layer.Children.Add(abBox);
            // A DockPanel, not a StackPanel: the last child, the scroll viewer, gets the card's
            // remaining height, so tall content scrolls instead of being clipped.
            DockPanel frame = new DockPanel();
            abBox.Child = frame;

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DockPanel.SetDock(head, Dock.Top);
            frame.Children.Add(head);
            comparatorTitle = new TextBlock { Foreground = Solid("#FFFFFF"), FontSize = 34, FontWeight = FontWeights.Bold };
            head.Children.Add(comparatorTitle);
            Button close = new Button
            {
                Content = "✕ Fermer", FontSize = DeviceMinPingSeconds, FontWeight = FontWeights.Bold,
                Foreground = Solid("#FFFFFF"),
                Background = new SolidColorBrush(Color.FromArgb(200, 113, 70, 255)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 8, 18, 8),
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(close, 1);
            // Closing only hides the layer. The title and content stay in place until the next
            // time the comparator is filled.
            close.Click += delegate { HideComparator(); };
            head.Children.Add(close);

            TextBlock intro = new TextBlock
            {
                Text = "Chaque produit empile ses fonctionnalités : les fonctions de base en bas, celles qui s'ajoutent en haut. Plus un produit est complet, plus sa pile est haute. Triés par prix conseillé (gauche → droite).",
                Foreground = Solid("#C9B8F0"), FontSize = PriceFontSmall,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 18)
            };
            DockPanel.SetDock(intro, Dock.Top);
            frame.Children.Add(intro);

            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The comparison rows go into comparatorContent. Its scroll viewer shows a scrollbar
            // in either direction only when the content overflows.
            comparatorContent = new StackPanel();
            scroll.Content = comparatorContent;
            // No dock is set on the scroll viewer, so as the last child it fills the space left
            // under the header and intro.
            frame.Children.Add(scroll);
            return layer;
        }

        /// <summary>
        /// Cadre d'une carte modale (comparateur, recommandation). When the hub serves the frame,
        /// its fractions of the layer place and size the card; otherwise the card keeps the
        /// built-in 60 px margin on every side.
        /// </summary>
        private void ApplyModalFrame(Border card, double layerWidth, double layerHeight, bool managed, double x, double y, double w, double h)
        {
            // Does nothing when there is no card, or while the layer has no size yet (zero before
            // layout).
            if (card == null || layerWidth <= 0 || layerHeight <= 0) return;
            if (!managed)
            {
                card.HorizontalAlignment = HorizontalAlignment.Stretch;
                card.VerticalAlignment = VerticalAlignment.Stretch;
                card.Width = double.NaN;
                card.Height = double.NaN;
                card.Margin = new Thickness(60);
                return;
            }
            // The layers sit directly on the window, so the fractions apply to the real layer
            // size. Width and height are cut so the card never runs past the right or bottom edge:
            // x 0.5 with w 0.8 gives half the layer width.
            card.HorizontalAlignment = HorizontalAlignment.Left;
            card.VerticalAlignment = VerticalAlignment.Top;
            card.Margin = new Thickness(layerWidth * x, layerHeight * y, 0, 0);
            // The same capping applies to the height: y 0.2 with h 0.9 gives 0.8 of the layer
            // height.
            card.Width = layerWidth * Math.Min(w, 1 - x);
            card.Height = layerHeight * Math.Min(h, 1 - y);
        }

        private Grid BuildRecoLayer()
        {
            Grid layer = new Grid();
            // Same overlay and card styling as the comparator, so both modals look alike.
            layer.Background = new SolidColorBrush(Color.FromArgb(238, 12, 8, 30));

            Border box = new Border
            {
                Background = Solid("#1B1140"),
                CornerRadius = new CornerRadius(18),
                Margin = new Thickness(60),
                Padding = new Thickness(34, 26, 34, 26)
            };
            recoCard = box;
            // Uses the reco frame settings, which are kept separate from the comparator's, so each
            // modal can be framed on its own.
            layer.SizeChanged += (s, e) => ApplyModalFrame(recoCard, layer.ActualWidth, layer.ActualHeight, recoFrameManaged, recoFrameX, recoFrameY, recoFrameW, recoFrameH);
            layer.Children.Add(box);

            // As in the comparator, the scroll viewer fills the rest of the card.
            DockPanel col = new DockPanel();
            box.Child = col;

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DockPanel.SetDock(head, Dock.Top);
            col.Children.Add(head);

            StackPanel titles = new StackPanel();
            recoTitle = new TextBlock { Foreground = Solid("#FFFFFF"), FontSize = 34, FontWeight = FontWeights.Bold };
            recoStep = new TextBlock { Foreground = Solid("#C9B8F0"), FontSize = PriceFontSmall, Margin = new Thickness(0, 4, 0, 0) };
            titles.Children.Add(recoTitle);
            titles.Children.Add(recoStep);
            head.Children.Add(titles);

            Button close = new Button
            {
                Content = "✕ Fermer", FontSize = DeviceMinPingSeconds, FontWeight = FontWeights.Bold,
                Foreground = Solid("#FFFFFF"),
                Background = new SolidColorBrush(Color.FromArgb(200, 113, 70, 255)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 8, 18, 8),
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(close, 1);
            close.Click += delegate { HideReco(); };
            head.Children.Add(close);

            // Only vertical scrolling here, because the choice buttons wrap inside a WrapPanel
            // instead of growing sideways.
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 18, 0, 0) };
            recoContent = new StackPanel();
            scroll.Content = recoContent;
            col.Children.Add(scroll);

            return layer;
        }

        private void ShowReco()
        {
            // Opens only when the layer exists and at least one question is defined. The previous
            // answers and index are reset, and the first step is rendered before the layer becomes
            // visible, so it never shows stale content.
            if (recoLayer == null || RecoQuestions().Count == 0) return;
            recoAnswerKeys.Clear();
            recoAnswerValues.Clear();
            recoIndex = 0;
            TrackEvent("reco_started");
            RenderRecoStep();
            recoLayer.Visibility = Visibility.Visible;
        }

        private void HideReco()
        {
            // Acts only if the layer is visible, so a redundant hide triggers no NoteUiEffect.
            if (recoLayer != null && recoLayer.Visibility == Visibility.Visible)
            {
                recoLayer.Visibility = Visibility.Collapsed;
                NoteUiEffect();
            }
        }

        /// <summary>
        /// Styles one tappable answer with a minimum height of 64 px. The right and bottom margins
        /// leave space between the buttons as they wrap.
        /// </summary>
        private Button RecoChoice(string text)
        {
            return new Button
            {
                Content = text,
                FontSize = 22, FontWeight = FontWeights.SemiBold,
                Foreground = Solid("#FFFFFF"),
                Background = new SolidColorBrush(Color.FromArgb((byte)RadiusPill, 60, 34, 150)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                BorderThickness = new Thickness(BorderMid),
                Padding = new Thickness(22, PriceFontSmall, 22, PriceFontSmall),
                MinHeight = 64,
                Margin = new Thickness(0, 0, GeoRefreshHours, GeoRefreshHours),
                Cursor = Cursors.Hand
            };
        }

        private void RenderRecoStep()
        {
            List<AttributeRef> questions = RecoQuestions();
            // Earlier choices and nav are removed before drawing, so each step starts from an
            // empty panel.
            recoContent.Children.Clear();
            // The redraw is the visible effect of the tap that asked for it (answer, back, restart).
            NoteUiEffect();
            // Once recoIndex reaches the number of questions, which happens after the last answer,
            // results are shown instead of another question.
            if (recoIndex >= questions.Count)
            {
                RenderRecoResults();
                return;
            }
            AttributeRef q = questions[recoIndex];
            // The question wording prefers AskLabel and falls back to the attribute's Label when
            // it is blank.
            recoTitle.Text = string.IsNullOrWhiteSpace(q.AskLabel) ? q.Label : q.AskLabel;
            // Steps are numbered from one. For example, index 0 of 3 questions shows "Étape 1 sur
            // 3".
            recoStep.Text = "Étape " + (recoIndex + 1) + " sur " + questions.Count;

            WrapPanel row = new WrapPanel();
            recoContent.Children.Add(row);

            foreach (string value in q.Values)
            {
                // The click handler captures this value, so each button answers with its raw value
                // rather than its shown label.
                string key = value;
                string shown;
                // A value with no label, or only a blank one, shows the raw value itself.
                if (!q.ValueLabels.TryGetValue(value, out shown) || string.IsNullOrWhiteSpace(shown)) shown = value;
                Button choice = RecoChoice(shown);
                choice.Click += delegate { AnswerReco(q.Key, key); };
                row.Children.Add(choice);
            }
            // The "Peu importe" button answers with an empty string and has a darker, more
            // see-through background than the real choices.
            Button pass = RecoChoice("Peu importe");
            pass.Background = new SolidColorBrush(Color.FromArgb(120, 40, 22, 104));
            pass.Click += delegate { AnswerReco(q.Key, ""); };
            row.Children.Add(pass);

            // The navigation row comes after the choices and receives the total number of
            // questions.
            recoContent.Children.Add(BuildRecoNav(questions.Count));
        }
    }
}
