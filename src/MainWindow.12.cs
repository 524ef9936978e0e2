/*
 * Builds the admin editor's live page preview: a fixed-width scene canvas scaled into a framed box
 * by a Viewbox. The canvas is layered with a background image, a tint, a grid, draggable product,
 * headline, price, QR and logo elements, decorative navigation chrome, yellow resize handles and
 * alignment guides. Every draggable element, and the canvas itself, sends MouseMove and
 * MouseLeftButtonUp to the same two handlers, while mouse-down handlers differ by element kind.
 * Resizing goes through Thumb handles whose Tag names the target: drag start records the key,
 * pointer and width, each delta resizes from the current pointer, and completion clears the key,
 * refreshes the preview and marks the form dirty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same number serves two coordinate spaces: the on-screen height of the preview frame
        /// and the product image's base height in scene units inside the scaled canvas.
        /// </summary>
        private const double AdminPreviewProductBaseHeight = 460;
        private Border adminPreviewButton;
        private TextBlock adminPreviewCategory;
        private CheckBox adminPreviewGridBox;
        private Thumb adminPreviewHeadlineResizeHandle;
        private TextBlock adminPreviewPlatform;
        private Thumb adminPreviewProductResizeHandle;
        private Border adminPreviewSceneCenterGuide;
        private Image adminPreviewSecondaryLogo;
        private Thumb adminPreviewSecondaryResizeHandle;
        private Image adminPreviewSeriouslyLogo;
        private Thumb adminPreviewSeriouslyResizeHandle;
        private RichTextBox adminPreviewTagline;
        private TextBlock adminPreviewTitle;
        private Image adminPreviewTurtleLogo;
        private Thumb adminPreviewTurtleResizeHandle;
        /// <summary>
        /// Key of the element whose handle is being dragged ("product", "headline", "turtle",
        /// "seriously" or "secondary"), or null when no resize is active. It is set on drag start
        /// and cleared on drag completion, and drag deltas are ignored while it is null or empty.
        /// </summary>
        private string adminResizedPreviewElement;

        /// <summary>
        /// Creates the whole preview card and assigns the preview fields the mouse and resize
        /// handlers read. Children are added in stacking order, and z-indexes lift the price and QR
        /// panels, grid, guides and handles above the rest. The canvas is filled with current
        /// values by RefreshAdminPreview once it loads.
        /// </summary>
        private UIElement BuildAdminPreviewPanel()
        {
            var panel = new Border
            {
                Background = Solid("#FFFFFF"),
                BorderBrush = Solid("#E9DDF8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 8, 0, 0)
            };
            var stack = new StackPanel();
            panel.Child = stack;
            stack.Children.Add(new TextBlock
            {
                Text = "Apercu de la page",
                Foreground = Solid("#21194D"),
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Apercu 16:9 complet. Glissez les logos, le produit et le prix, puis tirez les poignees jaunes pour redimensionner.",
                Foreground = Solid("#6D668C"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 10)
            });
            adminPreviewGridBox = new CheckBox
            {
                Content = "Afficher la grille",
                Foreground = Solid("#21194D"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Both transitions call the same update, so the grid follows the checkbox whether it
            // is ticked or cleared.
            adminPreviewGridBox.Checked += (_, _) => UpdateAdminPreviewGrid();
            adminPreviewGridBox.Unchecked += (_, _) => UpdateAdminPreviewGrid();
            stack.Children.Add(adminPreviewGridBox);
            stack.Children.Add(BuildAdminHeadlinePreviewControls());
            // The frame's width is set to the scene's aspect ratio at a fixed height of 460. For
            // example, a scene height of 1440 gives 460 × (2560 / 1440) ≈ 817.8 wide, so the
            // Viewbox fills it without letterboxing.
            var canvasFrame = new Border
            {
                BorderBrush = AccentOutlineBrush(),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                ClipToBounds = false,
                Height = AdminPreviewProductBaseHeight,
                Width = AdminPreviewProductBaseHeight * (2560 / ComputePreviewSceneHeight()),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(canvasFrame);
            stack.Children.Add(new TextBlock
            {
                Text = "Aperçu — rendu réel : 1920 × 1080 px",
                Foreground = Solid("#6D668C"),
                FontSize = 12,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            });
            // Shows the page at full size, built from the current form values, saved or not.
            var fullscreenButton = BuildActionButton("Plein écran", DefaultButtonGradientStartColor, "#FFFFFF");
            fullscreenButton.HorizontalAlignment = HorizontalAlignment.Center;
            fullscreenButton.Margin = new Thickness(0, 10, 0, 0);
            fullscreenButton.Click += (_, _) => OpenAdminFullscreenPreview();
            stack.Children.Add(fullscreenButton);
            // Uniform stretch scales the large scene canvas down into the frame while keeping its
            // proportions. StretchDirection.Both also allows it to grow if the frame were larger
            // than the scene.
            var viewBox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both
            };
            canvasFrame.Child = viewBox;
            // Must match the 2560 used for the frame width above, or the frame and scene aspect
            // ratios drift apart and the Viewbox letterboxes.
            const double previewSceneWidth = 2560;
            adminPreviewCanvas = new Canvas
            {
                Background = SeriouslyGradient(),
                Width = previewSceneWidth,
                Height = ComputePreviewSceneHeight(),
                ClipToBounds = false
            };
            viewBox.Child = adminPreviewCanvas;
            // Deferring the first refresh to Loaded lets it run once the canvas is in the live
            // visual tree rather than during construction.
            adminPreviewCanvas.Loaded += (_, _) => RefreshAdminPreview();
            // The canvas also receives move and release events, so a drag keeps tracking and still
            // ends when the pointer slips off the element being dragged.
            adminPreviewCanvas.MouseMove += OnAdminPreviewMouseMove;
            adminPreviewCanvas.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            // Sized to the full scene, with UniformToFill cropping rather than distorting. It
            // starts collapsed and faded to 0.38, so it sits as a dim backdrop under the tint.
            adminPreviewBackgroundImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                Width = adminPreviewCanvas.Width,
                Height = adminPreviewCanvas.Height,
                Opacity = 0.38,
                Visibility = Visibility.Collapsed
            };
            adminPreviewCanvas.Children.Add(adminPreviewBackgroundImage);
            // Semi-transparent two-colour tint (alpha 172 to 116) at a 28-degree angle, added
            // after the background image so it paints over it.
            var previewOverlay = new Border
            {
                Width = adminPreviewCanvas.Width,
                Height = adminPreviewCanvas.Height,
                Background = new LinearGradientBrush(Color.FromArgb(172, 0x4E, 0x2B, 0xCD), Color.FromArgb(116, 0xFA, 0x5C, 0xA5), 28)
            };
            adminPreviewCanvas.Children.Add(previewOverlay);
            // Grid layer drawn over the content at z 38 but under the guides (40–41) and handles
            // (60). It ignores hit tests, so clicks pass through to the elements beneath.
            adminPreviewGridCanvas = new Canvas
            {
                Width = adminPreviewCanvas.Width,
                Height = adminPreviewCanvas.Height,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            Panel.SetZIndex(adminPreviewGridCanvas, 38);
            adminPreviewCanvas.Children.Add(adminPreviewGridCanvas);
            // The shadow blur reuses the default headline font size as its radius, and the base
            // size comes from the shared constants.
            adminPreviewProductImage = new Image
            {
                Stretch = Stretch.Uniform,
                Cursor = Cursors.SizeAll,
                ToolTip = "Glissez pour déplacer",
                Width = AdminPreviewProductBaseWidth,
                Height = AdminPreviewProductBaseHeight,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0x23, 0x10, 0x5B),
                    BlurRadius = DefaultMainHeadlineFontSize,
                    ShadowDepth = 12,
                    Opacity = 0.52
                }
            };
            // Starting position in scene units, not screen pixels, because the Viewbox scales the
            // whole canvas.
            Canvas.SetLeft(adminPreviewProductImage, 152);
            Canvas.SetTop(adminPreviewProductImage, 350);
            // Down, move and up are wired on the element itself, and move and up also reach the
            // shared canvas handlers.
            adminPreviewProductImage.MouseLeftButtonDown += OnAdminPreviewElementMouseDown;
            adminPreviewProductImage.MouseMove += OnAdminPreviewMouseMove;
            adminPreviewProductImage.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            adminPreviewCanvas.Children.Add(adminPreviewProductImage);
            // A fixed 1200-unit width gives the centred, wrapping text a defined box. The headline
            // resize handle changes this width rather than the font size.
            adminPreviewHeadline = new TextBlock
            {
                Text = mainHeadline,
                Foreground = Brushes.White,
                FontSize = DefaultMainHeadlineFontSize,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 30,
                Width = 1200,
                Cursor = Cursors.SizeAll,
                ToolTip = "Glissez pour deplacer la phrase principale"
            };
            // The headline has its own mouse-down handler, separate from the product and logo
            // handlers.
            adminPreviewHeadline.MouseLeftButtonDown += OnAdminPreviewHeadlineMouseDown;
            adminPreviewHeadline.MouseMove += OnAdminPreviewMouseMove;
            adminPreviewHeadline.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            Canvas.SetLeft(adminPreviewHeadline, 360);
            Canvas.SetTop(adminPreviewHeadline, 8);
            adminPreviewCanvas.Children.Add(adminPreviewHeadline);
            // Category and title are created empty here and handed to the product layout shell
            // below. The fields keep references to them.
            adminPreviewCategory = new TextBlock();
            adminPreviewTitle = new TextBlock();
            adminPreviewPricePanel = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                CornerRadius = new CornerRadius(12),
                Background = SolidWithAlpha("#FFFFFF", 42),
                BorderBrush = SolidWithAlpha("#FFFFFF", 105),
                BorderThickness = new Thickness(1)
            };
            adminPreviewPriceStack = new StackPanel();
            adminPreviewPricePanel.Child = adminPreviewPriceStack;
            adminPreviewPricePanel.Cursor = Cursors.SizeAll;
            adminPreviewPricePanel.ToolTip = "Glissez pour placer la zone prix";
            // z 20 keeps the price zone above the product layout shell (z 2) so it stays clickable
            // for dragging.
            Panel.SetZIndex(adminPreviewPricePanel, 20);
            Canvas.SetLeft(adminPreviewPricePanel, 912);
            Canvas.SetTop(adminPreviewPricePanel, 600);
            adminPreviewPricePanel.MouseLeftButtonDown += OnAdminPreviewPriceMouseDown;
            adminPreviewPricePanel.MouseMove += OnAdminPreviewMouseMove;
            adminPreviewPricePanel.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            adminPreviewCanvas.Children.Add(adminPreviewPricePanel);
            // The QR panel is a placeholder frame with a caption, not a generated code. Like the
            // price panel, it sits at z 20 and can be dragged.
            adminPreviewQrPanel = new Border
            {
                Cursor = Cursors.SizeAll,
                ToolTip = "Glissez pour placer le QR code"
            };
            Panel.SetZIndex(adminPreviewQrPanel, 20);
            var qrPreviewStack = new StackPanel { Orientation = Orientation.Vertical };
            var qrFrame = new Border
            {
                Width = 118,
                Height = 118,
                Background = SolidWithAlpha("#FFFFFF", 30),
                BorderBrush = SolidWithAlpha("#FFFFFF", 150),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6)
            };
            qrFrame.Child = new TextBlock
            {
                Text = "QR",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            qrPreviewStack.Children.Add(qrFrame);
            qrPreviewStack.Children.Add(new TextBlock
            {
                Text = "Scannez pour en savoir plus",
                Foreground = Solid("#F4D7FF"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(2, 8, 0, 0)
            });
            adminPreviewQrPanel.Child = qrPreviewStack;
            Canvas.SetLeft(adminPreviewQrPanel, 96);
            Canvas.SetTop(adminPreviewQrPanel, 760);
            adminPreviewQrPanel.MouseLeftButtonDown += OnAdminPreviewQrMouseDown;
            adminPreviewQrPanel.MouseMove += OnAdminPreviewMouseMove;
            adminPreviewQrPanel.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            adminPreviewCanvas.Children.Add(adminPreviewQrPanel);
            // Read-only rich text at size 22 for the tagline, passed into the layout shell
            // together with the other detail controls.
            adminPreviewTagline = BuildReadOnlyRichText(22, "#FFF1FC");
            adminPreviewPlatform = new TextBlock();
            adminPreviewMetrics = new StackPanel();
            adminPreviewBullets = new StackPanel();
            adminPreviewAudio = new TextBlock();
            // The shell is given the scene dimensions and the bare controls to arrange. Its z 2
            // places it above the unindexed background, tint and product image.
            var previewProductLayout = BuildProductDetailLayoutShell(
                adminPreviewCanvas.Width, adminPreviewCanvas.Height,
                adminPreviewCategory, adminPreviewTitle, adminPreviewTagline,
                adminPreviewPlatform, adminPreviewMetrics, adminPreviewBullets, adminPreviewAudio);
            Panel.SetZIndex(previewProductLayout, 2);
            adminPreviewCanvas.Children.Add(previewProductLayout);
            // Demo call-to-action, collapsed at build time, sharing the price panel's left
            // position of 912.
            adminPreviewButton = new Border
            {
                CornerRadius = new CornerRadius(29),
                Padding = new Thickness(26, 12, 26, 12),
                Visibility = Visibility.Collapsed
            };
            adminPreviewButton.Child = new TextBlock { Text = "Bouton demo", FontSize = 16, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(adminPreviewButton, 912);
            Canvas.SetTop(adminPreviewButton, 760);
            adminPreviewCanvas.Children.Add(adminPreviewButton);
            // Decorative round arrows at the vertical middle band (top 506), 44 units from the
            // left edge and at 1808 on the right. They have no click handling.
            var previewArrowLeft = BuildPreviewArrowButton("<");
            Canvas.SetLeft(previewArrowLeft, 44);
            Canvas.SetTop(previewArrowLeft, 506);
            adminPreviewCanvas.Children.Add(previewArrowLeft);
            var previewArrowRight = BuildPreviewArrowButton(">");
            Canvas.SetLeft(previewArrowRight, 1808);
            Canvas.SetTop(previewArrowRight, 506);
            adminPreviewCanvas.Children.Add(previewArrowRight);
            // Static progress track from x 36 to 1812 near the bottom. The yellow fill over it is
            // a fixed 216 units wide.
            var previewNavBg = new Border
            {
                Width = 1776,
                Height = 5,
                Background = SolidWithAlpha("#FFFFFF", 72),
                CornerRadius = new CornerRadius(3)
            };
            Canvas.SetLeft(previewNavBg, 36);
            Canvas.SetTop(previewNavBg, 1024);
            adminPreviewCanvas.Children.Add(previewNavBg);
            var previewNavFill = new Border
            {
                Width = 216,
                Height = 5,
                Background = Solid("#FFF071"),
                CornerRadius = new CornerRadius(3)
            };
            Canvas.SetLeft(previewNavFill, 36);
            Canvas.SetTop(previewNavFill, 1024);
            adminPreviewCanvas.Children.Add(previewNavFill);
            const int previewPageCount = 5;
            // Five static page dots at 18-unit steps from x 1810. Dot 0 is the wide yellow active
            // pill (26 wide), and the others are small faded squares, e.g. dot 3 at x 1864.
            for (int previewDot = 0; previewDot < previewPageCount; previewDot++)
            {
                var previewDotBorder = new Border
                {
                    Width = previewDot == 0 ? 26 : 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Background = previewDot == 0 ? Solid("#FFF071") : SolidWithAlpha("#FFFFFF", 120)
                };
                Canvas.SetLeft(previewDotBorder, 1810 + previewDot * 18);
                Canvas.SetTop(previewDotBorder, 1000);
                adminPreviewCanvas.Children.Add(previewDotBorder);
            }
            // Each logo carries its key in Tag so the shared logo mouse-down handler can tell them
            // apart. They are added after the chrome, so they stack above it among unindexed
            // children.
            adminPreviewSeriouslyLogo = BuildAdminPreviewLogo("seriously");
            adminPreviewTurtleLogo = BuildAdminPreviewLogo("turtle");
            adminPreviewSecondaryLogo = BuildAdminPreviewLogo("secondary");
            adminPreviewCanvas.Children.Add(adminPreviewSeriouslyLogo);
            adminPreviewCanvas.Children.Add(adminPreviewTurtleLogo);
            adminPreviewCanvas.Children.Add(adminPreviewSecondaryLogo);
            // One handle per resizable element, each tagged with the same key that the resize
            // handlers use to find its target. z 60 keeps them above every other layer.
            adminPreviewProductResizeHandle = BuildPreviewResizeHandle("product");
            adminPreviewHeadlineResizeHandle = BuildPreviewResizeHandle("headline");
            adminPreviewTurtleResizeHandle = BuildPreviewResizeHandle("turtle");
            adminPreviewSeriouslyResizeHandle = BuildPreviewResizeHandle("seriously");
            adminPreviewSecondaryResizeHandle = BuildPreviewResizeHandle("secondary");
            adminPreviewCanvas.Children.Add(adminPreviewProductResizeHandle);
            adminPreviewCanvas.Children.Add(adminPreviewHeadlineResizeHandle);
            adminPreviewCanvas.Children.Add(adminPreviewTurtleResizeHandle);
            adminPreviewCanvas.Children.Add(adminPreviewSeriouslyResizeHandle);
            adminPreviewCanvas.Children.Add(adminPreviewSecondaryResizeHandle);
            Panel.SetZIndex(adminPreviewProductResizeHandle, 60);
            Panel.SetZIndex(adminPreviewHeadlineResizeHandle, 60);
            Panel.SetZIndex(adminPreviewTurtleResizeHandle, 60);
            Panel.SetZIndex(adminPreviewSeriouslyResizeHandle, 60);
            Panel.SetZIndex(adminPreviewSecondaryResizeHandle, 60);
            // Red full-height line (3 wide) for the scene centre. Only its top is set here.
            adminPreviewSceneCenterGuide = BuildPreviewGuide("#E25555", 217);
            adminPreviewSceneCenterGuide.Width = 3;
            adminPreviewSceneCenterGuide.Height = adminPreviewCanvas.Height;
            Canvas.SetTop(adminPreviewSceneCenterGuide, 0);
            adminPreviewCanvas.Children.Add(adminPreviewSceneCenterGuide);
            // Yellow cross for the product centre, made of a 2 × 56 vertical bar and a 56 × 2
            // horizontal bar.
            adminPreviewProductCenterVerticalGuide = BuildPreviewGuide("#FFF071", 210);
            adminPreviewProductCenterVerticalGuide.Width = 2;
            adminPreviewProductCenterVerticalGuide.Height = 56;
            adminPreviewCanvas.Children.Add(adminPreviewProductCenterVerticalGuide);
            adminPreviewProductCenterHorizontalGuide = BuildPreviewGuide("#FFF071", 210);
            adminPreviewProductCenterHorizontalGuide.Width = 56;
            adminPreviewProductCenterHorizontalGuide.Height = 2;
            adminPreviewCanvas.Children.Add(adminPreviewProductCenterHorizontalGuide);
            Panel.SetZIndex(adminPreviewSceneCenterGuide, 40);
            Panel.SetZIndex(adminPreviewProductCenterVerticalGuide, 41);
            Panel.SetZIndex(adminPreviewProductCenterHorizontalGuide, 41);
            return panel;
        }

        /// <summary>
        /// Guides ignore hit testing, so they never intercept a drag on the elements under them.
        /// </summary>
        private Border BuildPreviewGuide(string color, byte alpha)
        {
            return new Border
            {
                Background = SolidWithAlpha(color, alpha),
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// The Thumb's Tag carries the target key, which drag start copies into the active resize
        /// key. The key also chooses the glyph, tooltip and cursor: "headline" gets a horizontal
        /// arrow and west-east cursor because only its width changes, and every other key gets the
        /// diagonal resize look.
        /// </summary>
        private Thumb BuildPreviewResizeHandle(string key)
        {
            var handle = new Thumb
            {
                Tag = key,
                Width = 30,
                Height = 30
            };
            // A code-built template replaces the Thumb's default look with a yellow rounded Border
            // holding a centred glyph. The Thumb still raises its drag events through this
            // template.
            var handleTemplate = new ControlTemplate(typeof(Thumb))
            {
                VisualTree = new FrameworkElementFactory(typeof(Border))
            };
            handleTemplate.VisualTree.SetValue(Border.BackgroundProperty, Solid("#FFF071"));
            handleTemplate.VisualTree.SetValue(Border.BorderBrushProperty, Solid("#1A1320"));
            handleTemplate.VisualTree.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            handleTemplate.VisualTree.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var handleGlyph = new FrameworkElementFactory(typeof(TextBlock));
            handleGlyph.SetValue(TextBlock.TextProperty, key == "headline" ? "↔" : "⤡");
            handleGlyph.SetValue(TextBlock.FontSizeProperty, 15.0);
            handleGlyph.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            handleGlyph.SetValue(TextBlock.ForegroundProperty, Solid("#1A1320"));
            handleGlyph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            handleGlyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            handleTemplate.VisualTree.AppendChild(handleGlyph);
            handle.Template = handleTemplate;
            handle.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(26, 19, 32),
                BlurRadius = 8,
                ShadowDepth = 2,
                Opacity = 0.55
            };
            // The product keeps its proportions when resized. The headline changes only its text
            // box width, and each logo changes its width.
            if (key == "product")
            {
                handle.ToolTip = "Tirez pour agrandir ou réduire le visuel produit (proportions conservées)";
            }
            else if (key == "headline")
            {
                handle.ToolTip = "Tirez pour élargir ou rétrécir la zone du texte. La taille des lettres se règle dans le champ « Taille du texte »";
            }
            else
            {
                handle.ToolTip = "Tirez pour ajuster la largeur du logo";
            }
            handle.Cursor = key == "headline" ? Cursors.SizeWE : Cursors.SizeNWSE;
            handle.DragStarted += OnPreviewResizeDragStarted;
            handle.DragDelta += OnPreviewResizeDragDelta;
            handle.DragCompleted += OnPreviewResizeDragCompleted;
            return handle;
        }

        /// <summary>
        /// Ignores senders that are not Thumbs and does nothing before the canvas exists. The
        /// pointer is captured in canvas coordinates, so it is measured in scene units after
        /// Viewbox scaling.
        /// </summary>
        private void OnPreviewResizeDragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is not Thumb handle || adminPreviewCanvas == null) return;
            adminResizedPreviewElement = handle.Tag as string;
            adminPreviewResizeStart = Mouse.GetPosition(adminPreviewCanvas);
            // If the key has no matching element, the start width falls back to 0.
            var element = GetAdminPreviewResizableElement(adminResizedPreviewElement);
            // An unset Width is NaN, as for auto-sized elements, so the laid-out ActualWidth is
            // used instead. Otherwise the explicit Width is the baseline.
            adminPreviewResizeStartWidth = element == null
                ? 0
                : (double.IsNaN(element.Width) ? element.ActualWidth : element.Width);
            ShowResizeFeedback("Redimensionnement en cours — relâchez pour valider");
        }

        /// <summary>
        /// The event's own horizontal and vertical change values are not used. The current pointer
        /// position in canvas coordinates is passed on, and the resize works against the start
        /// point and width recorded on drag start.
        /// </summary>
        private void OnPreviewResizeDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (string.IsNullOrEmpty(adminResizedPreviewElement) || adminPreviewCanvas == null) return;
            ResizeAdminPreviewFromPoint(Mouse.GetPosition(adminPreviewCanvas));
        }

        /// <summary>
        /// Returns early when no resize is active, so a drag whose start was rejected neither
        /// refreshes the preview nor marks the form dirty.
        /// </summary>
        private void OnPreviewResizeDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (string.IsNullOrEmpty(adminResizedPreviewElement)) return;
            // The key is cleared before refreshing, so a late delta event can no longer resize the
            // element.
            adminResizedPreviewElement = null;
            RefreshAdminPreview();
            MarkAdminFormDirty();
        }

        /// <summary>
        /// Purely visual circle: a radius of 17 on a 34 × 34 box gives a full round. It uses a
        /// Border instead of a Button, so it takes no clicks.
        /// </summary>
        private Border BuildPreviewArrowButton(string text)
        {
            return new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = SolidWithAlpha("#FFFFFF", 130),
                BorderBrush = SolidWithAlpha("#FFFFFF", 180),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Solid(DefaultButtonGradientStartColor),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// No Source is set here. The image starts empty and auto-sized until something assigns it,
        /// and the Tag key names which logo it is for the shared handlers.
        /// </summary>
        private Image BuildAdminPreviewLogo(string key)
        {
            var image = new Image
            {
                Tag = key,
                Stretch = Stretch.Uniform,
                Cursor = Cursors.SizeAll,
                ToolTip = "Glissez pour déplacer"
            };
            image.MouseLeftButtonDown += OnAdminPreviewLogoMouseDown;
            image.MouseMove += OnAdminPreviewMouseMove;
            image.MouseLeftButtonUp += OnAdminPreviewMouseUp;
            return image;
        }
    }
}
