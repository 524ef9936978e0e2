/*
 * Builds the price badge shown on product pages and in the admin preview, keeps the admin preview
 * (motion, metrics, bullets, audio count, price, QR position) in step with the form fields, and
 * applies the configured typography to text blocks. SetPriceInfoContent is the entry point for
 * prices: it hides the panel, shows a placeholder, or hands a shared StackPanel to the banner or
 * popout builder. The popout builder stores a PricePopoutMotionState in the panel's Tag, and the
 * passive float, hover zoom and stop routines read it back from there. Each builder reuses one
 * StackPanel per panel, moving it between parent Borders, so DetachPriceStack must run before that
 * stack is given a new parent.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Base price font sizes. The popout style adds 18 and 2 to these, giving 54 and 18.
        /// </summary>
        private const double PriceFontLarge = 36;
        private const double PriceFontSmall = 16;
        private const double DefaultAttentionLogoWidth = 0.34;
        private const double MinSlideTransitionSeconds = 0.2;
        private const string PriceDisplayPopout = "popout";
        private const string PriceStyleInherit = "inherit";
        private const double DefaultMainHeadlineFontSize = 24;
        private const double GeoRefreshHours = 12;
        private const double DeviceMinPingSeconds = 20;
        private const double DeviceMissingRepeatMinutes = 90;
        private const int NetworkLossConfirmSeconds = 20;
        private readonly List<DemoProduct> products;
        private string mainHeadlineFontFamily;
        /// <summary>
        /// Horizontal and vertical QR position as fractions of the fitted scene rectangle, not
        /// pixels.
        /// </summary>
        private double detailQrX;
        private double detailQrY;
        private string priceDisplayStyle;
        /// <summary>
        /// Resolved price style of the product currently on the explore panel. RefreshDetailPrice
        /// sets it and LivePanelPriceStyle reads it.
        /// </summary>
        private string livePriceStyle;
        private bool pricePopoutPassiveAnimationEnabled;
        private bool pricePopoutHoverZoomEnabled;
        private string priceTypographyStyle;
        private string titleTypographyStyle;
        private Image detailImage;
        private Border detailPricePanel;
        private Border explorePricePanel;
        private StackPanel explorePriceStack;
        private CheckBox adminProductMotionEnabledBox;
        private ComboBox adminProductMotionModeBox;
        private TextBox adminProductMotionIntensityBox;
        private TextBox adminProductMotionSpeedBox;
        private CheckBox adminPriceEnabledBox;
        private TextBox adminPublicPriceBox;
        private TextBox adminStorePriceBox;
        private CheckBox adminPriceStrikeBox;
        private CheckBox adminDiscountBox;
        private ComboBox adminPriceStyleBox;
        private ItemsControl adminAudioTracksList;
        private readonly List<AudioDemo> adminAudioTracks;
        private TextBox adminHighlightsBox;
        private TextBox adminMetricsBox;
        private Canvas adminPreviewCanvas;
        private Border adminPreviewPricePanel;
        private StackPanel adminPreviewPriceStack;
        private Border adminPreviewQrPanel;
        private StackPanel adminPreviewMetrics;
        private StackPanel adminPreviewBullets;
        private TextBlock adminPreviewAudio;
        /// <summary>
        /// Product being edited in the admin form. ApplyPreviewProductMotionFromForm changes its
        /// motion fields directly while the form is edited.
        /// </summary>
        private DemoProduct adminEditingProduct;
        private int selectedIndex;

        /// <summary>
        /// Copies the motion fields from the admin form onto the edited product. It changes nothing
        /// unless both the intensity and the speed text parse. A half-typed number therefore leaves
        /// the enabled flag and mode untouched as well.
        /// </summary>
        private void ApplyPreviewProductMotionFromForm()
        {
            if (adminEditingProduct == null) return;
            double intensity;
            double seconds;
            if (adminProductMotionIntensityBox == null ||
                adminProductMotionSpeedBox == null ||
                !TryParseFlexibleDouble(adminProductMotionIntensityBox.Text, out intensity) ||
                !TryParseFlexibleDouble(adminProductMotionSpeedBox.Text, out seconds))
            {
                return;
            }
            // When a control is missing, the product keeps its current value instead of being
            // reset.
            adminEditingProduct.MotionEnabled = adminProductMotionEnabledBox != null ? adminProductMotionEnabledBox.IsChecked == true : adminEditingProduct.MotionEnabled;
            adminEditingProduct.MotionMode = NormalizeMotionMode(adminProductMotionModeBox != null && adminProductMotionModeBox.SelectedItem != null ? adminProductMotionModeBox.SelectedItem.ToString() : adminEditingProduct.MotionMode);
            // Intensity goes through ClampDouble with bounds 1 and 24, and duration with bounds 2
            // and 12 seconds. An entry of 30 is passed as 30 with those bounds.
            adminEditingProduct.MotionIntensity = ClampDouble(intensity, 1, 24);
            adminEditingProduct.MotionSeconds = ClampDouble(seconds, 2, 12);
            // The motion is re-applied to the live detail image only when the edited product is
            // the same object as the one currently selected. The index bounds check prevents an
            // out-of-range lookup when nothing is selected.
            if (selectedIndex >= 0 && selectedIndex < products.Count && ReferenceEquals(products[selectedIndex], adminEditingProduct))
            {
                ApplyProductImageMotion(detailImage, adminEditingProduct);
            }
        }

        private void RefreshAdminPreviewMetrics(DemoProduct product)
        {
            if (adminPreviewMetrics == null) return;
            // The children are cleared first so that repeated refreshes replace the preview list
            // rather than append to it.
            adminPreviewMetrics.Children.Clear();
            string[] metrics = SplitTextLines(adminMetricsBox == null ? "" : adminMetricsBox.Text);
            // Text in the form wins. Only when the box yields no lines does the preview fall back
            // to the product's saved metrics, so emptying the box shows the stored values.
            if (metrics.Length == 0 && product != null) metrics = product.Metrics;
            for (int i = 0; i < metrics.Length; i++)
            {
                adminPreviewMetrics.Children.Add(BuildMetric(metrics[i]));
            }
        }

        private void RefreshAdminPreviewBullets(DemoProduct product)
        {
            if (adminPreviewBullets == null) return;
            adminPreviewBullets.Children.Clear();
            string[] bullets = SplitTextLines(adminHighlightsBox == null ? "" : adminHighlightsBox.Text);
            // Same fallback as the metrics: the saved highlights appear only when the highlights
            // box yields no lines. Bullets are built at size 17.
            if (bullets.Length == 0 && product != null) bullets = product.Highlights;
            for (int i = 0; i < bullets.Length; i++)
            {
                adminPreviewBullets.Children.Add(BuildBullet(bullets[i], 17));
            }
        }

        private void RefreshAdminPreviewAudio(DemoProduct product)
        {
            if (adminPreviewAudio == null) return;
            // Counts the tracks in the admin list snapshot. The product's own AudioDemos count is
            // used only when the list control does not exist. Once the control exists, an empty
            // list shows the "Aucun audio" text even if the product has tracks.
            int count = adminAudioTracks == null ? 0 : GetAdminAudioTracksSnapshot().Length;
            if (count == 0 && adminAudioTracksList == null && product != null && product.AudioDemos != null) count = product.AudioDemos.Length;
            adminPreviewAudio.Text = count > 0 ? count + " piste(s) audio disponible(s)" : "Aucun audio pour ce produit";
        }

        private void RefreshAdminPreviewPrice(DemoProduct product)
        {
            if (adminPreviewPricePanel == null || adminPreviewPriceStack == null) return;
            // Each value comes from its form control when that control exists, otherwise from the
            // product. With no product and no checkboxes, enabled is false while strike and
            // discount default to true.
            bool enabled = adminPriceEnabledBox != null ? adminPriceEnabledBox.IsChecked == true : product != null && product.PriceEnabled;
            string publicPrice = adminPublicPriceBox == null ? (product == null ? "" : product.PublicPrice) : adminPublicPriceBox.Text;
            string storePrice = adminStorePriceBox == null ? (product == null ? "" : product.StorePrice) : adminStorePriceBox.Text;
            bool strike = adminPriceStrikeBox != null ? adminPriceStrikeBox.IsChecked == true : product == null || product.ShowPublicPriceStrike;
            bool discount = adminDiscountBox != null ? adminDiscountBox.IsChecked == true : product == null || product.DiscountEnabled;
            string priceStyle = adminPriceStyleBox == null ? (product == null ? PriceStyleInherit : product.PriceStyle) : PricePerFicheOptionToValue(adminPriceStyleBox.SelectedItem == null ? PriceStyleInherit : adminPriceStyleBox.SelectedItem.ToString());
            // A per-product "inherit" resolves to the global priceDisplayStyle. For example, a
            // per-product "inherit" with a global "popout" previews as popout.
            string previewStyle = NormalizePricePerFicheStyle(priceStyle) == PriceStyleInherit ? NormalizePriceDisplayStyle(priceDisplayStyle) : NormalizePricePerFicheStyle(priceStyle);

            // This is the only call shown that passes true for placeholderWhenEmpty, so the yellow
            // "Zone prix activée" hint appears in the preview and never on the live explore panel.
            SetPriceInfoContent(adminPreviewPricePanel, adminPreviewPriceStack, enabled, publicPrice, storePrice, strike, discount, PriceFontLarge, PriceFontSmall, true, previewStyle);
            // When the preview canvas is missing, positioning falls back to a 2560 by 1440 scene.
            PositionPricePanel(adminPreviewPricePanel, adminPreviewCanvas == null ? 2560 : adminPreviewCanvas.Width, adminPreviewCanvas == null ? 1440 : adminPreviewCanvas.Height, previewStyle);
        }

        private void PositionAdminPreviewQr()
        {
            if (adminPreviewQrPanel == null || adminPreviewCanvas == null) return;
            Rect sceneRect = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            // Fractions are scaled into the fitted scene rectangle. For a rectangle with Left 0
            // and Width 1000, a detailQrX of 0.8 puts the panel at x = 800.
            Canvas.SetLeft(adminPreviewQrPanel, sceneRect.Left + detailQrX * sceneRect.Width);
            Canvas.SetTop(adminPreviewQrPanel, sceneRect.Top + detailQrY * sceneRect.Height);
        }

        private void RefreshDetailPrice(DemoProduct product)
        {
            if (product == null) return;
            // The separate detail price panel is always collapsed here. The live price is drawn
            // only on the explore panel.
            if (detailPricePanel != null) detailPricePanel.Visibility = Visibility.Collapsed;
            // livePriceStyle must be set before SetPriceInfoContent runs. The popout path starts
            // passive motion, and that check reads livePriceStyle through LivePanelPriceStyle.
            livePriceStyle = EffectivePriceStyle(product);
            SetPriceInfoContent(explorePricePanel, explorePriceStack, product.PriceEnabled, product.PublicPrice, product.StorePrice, product.ShowPublicPriceStrike, product.DiscountEnabled, PriceFontLarge, PriceFontSmall, false, livePriceStyle);
            PositionExplorePricePanel();
        }

        private void ApplyProductTitleTypography(TextBlock text)
        {
            ApplyTypographyToText(text, titleTypographyStyle);
        }

        private void ApplyHeadlineTypography(TextBlock text)
        {
            // Headlines pass the stored headline font family string as the typography style key.
            ApplyTypographyToText(text, mainHeadlineFontFamily);
        }

        private void ApplyPriceTypography(TextBlock text)
        {
            ApplyTypographyToText(text, priceTypographyStyle);
        }

        /// <summary>
        /// A resolved TypographyFontOption supplies all four font properties at once. Otherwise
        /// each property is resolved separately from the normalized style string.
        /// </summary>
        private void ApplyTypographyToText(TextBlock text, string style)
        {
            if (text == null) return;
            style = NormalizeTypographyStyle(style);
            TypographyFontOption option = ResolveTypographyFontOption(style);
            if (option != null)
            {
                text.FontFamily = option.Family;
                text.FontWeight = option.Weight;
                text.FontStyle = option.Style;
                text.FontStretch = option.Stretch;
                return;
            }
            text.FontFamily = new FontFamily(ResolveTypographyFallbackFontFamily(style));
            text.FontWeight = ResolveTypographyFontWeight(style);
            text.FontStyle = ResolveTypographyFontStyle(style);
            text.FontStretch = ResolveTypographyFontStretch(style);
        }

        /// <summary>
        /// Rebuilds a price panel from raw price strings. The panel collapses when prices are
        /// disabled or both are blank. When the panel is enabled but empty, it shows a placeholder
        /// if placeholderWhenEmpty is set. Otherwise the content is delegated to the popout or
        /// banner builder, depending on styleOverride or the global style.
        /// </summary>
        private void SetPriceInfoContent(Border panel, StackPanel stack, bool enabled, string publicPrice, string storePrice, bool strikePublicPrice, bool discountEnabled, double currentFontSize, double smallFontSize, bool placeholderWhenEmpty = false, string styleOverride = null)
        {
            if (panel == null || stack == null) return;
            stack.Children.Clear();
            // Both prices are trimmed, so a price made only of spaces counts as empty.
            string current = SafeTrim(storePrice);
            string msrp = SafeTrim(publicPrice);

            if (!enabled || (current.Length == 0 && msrp.Length == 0))
            {
                if (enabled && placeholderWhenEmpty)
                {
                    // The placeholder undoes any previous popout state: it stops the animations,
                    // drops the motion Tag, and puts the stack back as the panel's direct child.
                    StopPricePopoutMotion(panel);
                    panel.Tag = null;
                    DetachPriceStack(stack);
                    panel.Child = stack;
                    panel.Visibility = Visibility.Visible;
                    panel.RenderTransform = Transform.Identity;
                    panel.Effect = null;
                    panel.MinWidth = 0;
                    panel.MinHeight = 0;
                    panel.ClipToBounds = false;
                    panel.Background = SolidWithAlpha("#FFF071", 70);
                    panel.BorderBrush = Solid("#FFF071");
                    panel.BorderThickness = new Thickness(2);
                    // The corner radius and padding reuse the constants GeoRefreshHours (12) and
                    // DefaultMainHeadlineFontSize (24), and the font size below reuses
                    // DeviceMinPingSeconds (20). Changing those constants also changes this
                    // layout.
                    panel.CornerRadius = new CornerRadius(GeoRefreshHours);
                    panel.Padding = new Thickness(DefaultMainHeadlineFontSize, 14, DefaultMainHeadlineFontSize, 14);
                    TextBlock placeholder = new TextBlock();
                    placeholder.Text = "Zone prix activée\nSaisissez un prix public ou magasin pour l'afficher";
                    placeholder.Foreground = Brushes.White;
                    placeholder.FontSize = DeviceMinPingSeconds;
                    placeholder.FontWeight = FontWeights.Bold;
                    placeholder.TextWrapping = TextWrapping.Wrap;
                    placeholder.TextAlignment = TextAlignment.Center;
                    stack.Children.Add(placeholder);
                    return;
                }
                panel.Visibility = Visibility.Collapsed;
                return;
            }

            // When only the public price is filled in, it is shown as the current price. The
            // discount pill then gets equal prices and returns null.
            if (current.Length == 0) current = msrp;
            panel.Visibility = Visibility.Visible;
            panel.RenderTransform = Transform.Identity;
            panel.Effect = null;
            panel.MinWidth = 0;
            panel.MinHeight = 0;
            panel.HorizontalAlignment = HorizontalAlignment.Left;
            panel.VerticalAlignment = VerticalAlignment.Top;
            panel.ClipToBounds = false;
            stack.Children.Clear();
            // A non-null styleOverride, such as the per-product style, takes precedence over the
            // global display style.
            string displayStyle = styleOverride != null ? NormalizePriceDisplayStyle(styleOverride) : NormalizePriceDisplayStyle(priceDisplayStyle);
            if (displayStyle == PriceDisplayPopout)
            {
                // The popout is drawn larger. With the defaults of 36 and 16, it uses 54 and 18.
                BuildPopoutPriceContent(panel, stack, msrp, current, strikePublicPrice, discountEnabled, currentFontSize + 18, smallFontSize + 2);
                return;
            }

            BuildBannerPriceContent(panel, stack, msrp, current, strikePublicPrice, discountEnabled, currentFontSize, smallFontSize);
        }

        /// <summary>
        /// Lays out the flat banner: a yellow slanted strip holding the current price, an optional
        /// discount pill, and an optional struck-through public price side by side.
        /// </summary>
        private void BuildBannerPriceContent(Border panel, StackPanel stack, string msrp, string current, bool strikePublicPrice, bool discountEnabled, double currentFontSize, double smallFontSize)
        {
            // A panel may have been a popout before. Stopping its motion and clearing the Tag
            // prevents the passive float and hover zoom from acting on the banner.
            StopPricePopoutMotion(panel);
            panel.Tag = null;
            DetachPriceStack(stack);
            panel.Child = stack;
            panel.Background = Solid("#FFF071");
            panel.BorderBrush = Brushes.Transparent;
            panel.BorderThickness = new Thickness(0);
            panel.CornerRadius = new CornerRadius(GeoRefreshHours);
            panel.Padding = new Thickness(30, GeoRefreshHours, 30, GeoRefreshHours);
            panel.RenderTransformOrigin = new Point(0.5, 0.5);
            // The panel is skewed by -8 degrees and the stack by +8 degrees. The two cancel, so
            // the text stays upright while the yellow background leans.
            panel.RenderTransform = new SkewTransform(-8, 0);
            panel.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(38, 20, 64),
                BlurRadius = 18,
                ShadowDepth = 5,
                Opacity = 0.2
            };

            stack.RenderTransformOrigin = new Point(0.5, 0.5);
            stack.RenderTransform = new SkewTransform(8, 0);
            stack.Orientation = Orientation.Horizontal;
            stack.HorizontalAlignment = HorizontalAlignment.Left;
            stack.VerticalAlignment = VerticalAlignment.Center;

            TextBlock currentText = new TextBlock();
            currentText.Text = FormatPriceForDisplay(current);
            currentText.Foreground = Solid("#1A1320");
            currentText.FontSize = currentFontSize;
            currentText.FontWeight = FontWeights.Bold;
            ApplyPriceTypography(currentText);
            currentText.TextAlignment = TextAlignment.Left;
            currentText.HorizontalAlignment = HorizontalAlignment.Left;
            currentText.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(currentText);

            // The pill is built even when discounts are off, then added only if it is enabled and
            // non-null. A null pill means no valid reduction exists.
            Border discount = BuildDiscountPill(msrp, current, SolidWithAlpha("#FFFFFF", 190), Solid("#1A1320"));
            if (discountEnabled && discount != null)
            {
                discount.Margin = new Thickness(18, 0, 18, 0);
                discount.VerticalAlignment = VerticalAlignment.Center;
                stack.Children.Add(discount);
            }

            // The banner adds a separate "Prix public" label, so the price text is built without
            // its own prefix (includeLabel is false).
            if (strikePublicPrice && ShouldShowPublicPrice(msrp, current))
            {
                StackPanel publicStack = new StackPanel();
                publicStack.HorizontalAlignment = HorizontalAlignment.Left;
                publicStack.VerticalAlignment = VerticalAlignment.Center;
                stack.Children.Add(publicStack);
                TextBlock publicLabel = new TextBlock();
                publicLabel.Text = "Prix public";
                publicLabel.Foreground = SolidWithAlpha("#1A1320", 180);
                publicLabel.FontSize = smallFontSize - 2;
                publicLabel.FontWeight = FontWeights.Bold;
                publicLabel.TextAlignment = TextAlignment.Left;
                publicStack.Children.Add(publicLabel);
                TextBlock publicPrice = BuildPublicPriceText(msrp, smallFontSize, "#1A1320", false);
                ApplyPriceTypography(publicPrice);
                publicPrice.TextAlignment = TextAlignment.Left;
                publicPrice.Margin = new Thickness(0, 2, 0, 0);
                publicStack.Children.Add(publicPrice);
            }
        }

        /// <summary>
        /// Lays out the popout: a transparent panel sized from the price length, holding a Grid.
        /// The Grid stacks a yellow label containing the price stack (z 3), two translucent glass
        /// layers offset toward opposite corners (z 5), and an optional square discount pill (z 6).
        /// </summary>
        private void BuildPopoutPriceContent(Border panel, StackPanel stack, string msrp, string current, bool strikePublicPrice, bool discountEnabled, double currentFontSize, double smallFontSize)
        {
            // The stack may still be the panel's own child from a banner or placeholder. It is
            // detached and the panel is emptied before the stack is placed inside the label
            // Border.
            DetachPriceStack(stack);
            panel.Child = null;
            panel.Width = CalculatePopoutPriceWidth(current, currentFontSize);
            panel.MinHeight = 148;
            panel.Background = Brushes.Transparent;
            panel.BorderBrush = Brushes.Transparent;
            panel.BorderThickness = new Thickness(0);
            panel.CornerRadius = new CornerRadius(0);
            panel.Padding = new Thickness(0);
            // This replaces the Identity transform set by SetPriceInfoContent with the rotate,
            // scale and translate group. It also stores the motion state in the Tag and starts the
            // passive float.
            PreparePricePopoutMotion(panel);
            panel.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(36, 18, 74),
                BlurRadius = 28,
                ShadowDepth = 12,
                Opacity = 0.34
            };

            Grid popoutCanvas = new Grid();
            popoutCanvas.Margin = new Thickness(0);
            panel.Child = popoutCanvas;

            Border label = new Border();
            label.Background = Solid("#FFF071");
            label.BorderBrush = Brushes.Transparent;
            label.BorderThickness = new Thickness(0);
            label.CornerRadius = new CornerRadius(GeoRefreshHours);
            label.Padding = new Thickness(DefaultMainHeadlineFontSize, 13, DefaultMainHeadlineFontSize, 14);
            label.Margin = new Thickness(PriceFontSmall);
            label.Child = stack;
            Panel.SetZIndex(label, 3);
            popoutCanvas.Children.Add(label);

            // Margins of 16, 16, 3, 3 and 3, 3, 16, 16 shift the two glass sheets toward opposite
            // corners. They sit above the label but ignore hit testing.
            popoutCanvas.Children.Add(BuildPopoutGlassLayer(new Thickness(PriceFontSmall, PriceFontSmall, 3, 3), 34));
            popoutCanvas.Children.Add(BuildPopoutGlassLayer(new Thickness(3, 3, PriceFontSmall, PriceFontSmall), 26));

            // This clears the counter-skew that the banner layout may have left on the shared
            // stack.
            stack.RenderTransform = Transform.Identity;
            stack.Orientation = Orientation.Vertical;
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Center;

            Border discount = BuildDiscountPill(msrp, current, Solid("#1A1320"), Solid("#FFF071"), PriceFontSmall, true);
            if (discountEnabled && discount != null)
            {
                discount.HorizontalAlignment = HorizontalAlignment.Right;
                discount.VerticalAlignment = VerticalAlignment.Top;
                // The negative top margin lifts the pill 5 pixels past the top edge of its cell.
                discount.Margin = new Thickness(0, -5, 34, 0);
                Panel.SetZIndex(discount, 6);
                popoutCanvas.Children.Add(discount);
            }

            TextBlock currentText = new TextBlock();
            currentText.Text = FormatPriceForDisplay(current);
            currentText.Foreground = Solid("#1A1320");
            currentText.FontSize = currentFontSize;
            ApplyPriceTypography(currentText);
            currentText.TextAlignment = TextAlignment.Center;
            currentText.HorizontalAlignment = HorizontalAlignment.Center;
            currentText.LineHeight = currentFontSize + 4;
            stack.Children.Add(currentText);

            if (strikePublicPrice && ShouldShowPublicPrice(msrp, current))
            {
                TextBlock publicText = BuildPublicPriceText(msrp, smallFontSize, "#1A1320");
                ApplyPriceTypography(publicText);
                publicText.HorizontalAlignment = HorizontalAlignment.Center;
                publicText.Margin = new Thickness(0, 7, 0, 0);
                stack.Children.Add(publicText);
            }
        }

        private Border BuildDiscountPill(string publicPrice, string storePrice, Brush background, Brush foreground)
        {
            return BuildDiscountPill(publicPrice, storePrice, background, foreground, 14, false);
        }

        /// <summary>
        /// Returns null when either price fails to parse, either is not positive, or the store
        /// price is not below the public price. It also returns null when rounding leaves no
        /// reduction. For example, 199 against 149 gives round((1 - 149/199) * 100) = round(25.13)
        /// = 25, shown as "-25%".
        /// </summary>
        private Border BuildDiscountPill(string publicPrice, string storePrice, Brush background, Brush foreground, double fontSize, bool compactSquare)
        {
            double msrp;
            double current;
            if (!TryParsePriceValue(publicPrice, out msrp) || !TryParsePriceValue(storePrice, out current) || msrp <= 0 || current <= 0 || current >= msrp)
            {
                return null;
            }
            int discountPercent = (int)Math.Round((1.0 - current / msrp) * 100.0);
            // Tiny reductions round to zero. For example, 1000 against 999 gives 0.1, which rounds
            // to 0, so no pill is shown.
            if (discountPercent <= 0)
            {
                return null;
            }

            Border pill = new Border();
            pill.Background = background;
            pill.CornerRadius = new CornerRadius(compactSquare ? 8 : 6);
            pill.Padding = compactSquare ? new Thickness(0) : new Thickness(9, 4, 9, 4);
            if (compactSquare)
            {
                pill.Width = 58;
                pill.Height = 42;
            }

            TextBlock text = new TextBlock();
            // Invariant culture keeps the percentage digits the same whatever the machine locale.
            text.Text = "-" + discountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            text.Foreground = foreground;
            text.FontSize = fontSize;
            text.FontWeight = FontWeights.Black;
            ApplyPriceTypography(text);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
            pill.Child = text;
            return pill;
        }

        private TextBlock BuildPublicPriceText(string publicPrice, double fontSize, string foreground)
        {
            return BuildPublicPriceText(publicPrice, fontSize, foreground, true);
        }

        /// <summary>
        /// The public price is always struck through and drawn at alpha 190. The "Prix public "
        /// prefix is included only when includeLabel is true.
        /// </summary>
        private TextBlock BuildPublicPriceText(string publicPrice, double fontSize, string foreground, bool includeLabel)
        {
            return new TextBlock
            {
                Text = (includeLabel ? "Prix public " : "") + FormatPriceForDisplay(publicPrice),
                Foreground = SolidWithAlpha(foreground, 190),
                FontSize = fontSize,
                TextDecorations = TextDecorations.Strikethrough,
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Builds one translucent rounded sheet of the popout. Its fill fades from fillAlpha to
        /// alpha 8 at an angle of 35 degrees. A horizontal glint and a vertical edge glint are
        /// layered on top, and none of the parts take mouse input.
        /// </summary>
        private Border BuildPopoutGlassLayer(Thickness margin, byte fillAlpha)
        {
            Border layer = new Border();
            layer.Margin = margin;
            layer.CornerRadius = new CornerRadius(16);
            layer.BorderBrush = SolidWithAlpha("#FFFFFF", 190);
            layer.BorderThickness = new Thickness(2);
            layer.Background = new LinearGradientBrush(
                Color.FromArgb(fillAlpha, 255, 255, 255),
                Color.FromArgb(8, 255, 255, 255),
                35);
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.RenderTransform = Transform.Identity;
            layer.IsHitTestVisible = false;
            layer.ClipToBounds = false;
            Panel.SetZIndex(layer, 5);

            Grid glassWrap = new Grid();
            glassWrap.IsHitTestVisible = false;
            layer.Child = glassWrap;

            Border glint = new Border();
            glint.Height = 10;
            glint.Margin = new Thickness(22, 10, 22, 0);
            glint.VerticalAlignment = VerticalAlignment.Top;
            glint.Background = new LinearGradientBrush(
                Color.FromArgb(92, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                0);
            glint.RenderTransformOrigin = new Point(0.5, 0.5);
            glint.RenderTransform = new RotateTransform(-6);
            glassWrap.Children.Add(glint);

            Border edgeGlint = new Border();
            edgeGlint.Width = 14;
            edgeGlint.Margin = new Thickness(18, 16, 0, 16);
            edgeGlint.HorizontalAlignment = HorizontalAlignment.Left;
            edgeGlint.Background = new LinearGradientBrush(
                Color.FromArgb(54, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90);
            glassWrap.Children.Add(edgeGlint);

            return layer;
        }

        /// <summary>
        /// Estimates the popout width from the formatted price length without spaces, using a
        /// minimum of 6 characters, then clamps the result to the range 310–470. At size 54, seven
        /// characters give 126 + 7 × 54 × 0.58 = 345.24. Eleven characters give 470.52, which is
        /// clamped to 470.
        /// </summary>
        private double CalculatePopoutPriceWidth(string current, double currentFontSize)
        {
            string display = FormatPriceForDisplay(current);
            int visualLength = Math.Max(6, SafeTrim(display).Replace(" ", "").Length);
            double estimatedWidth = 126 + (visualLength * currentFontSize * 0.58);
            return ClampDouble(estimatedWidth, 310, 470);
        }

        private void PreparePricePopoutMotion(Border panel)
        {
            if (panel == null) return;
            // A fresh state object is created on every call. Transform order is tilt by -3.5
            // degrees, then scale, then translate, all around the panel centre.
            PricePopoutMotionState motion = new PricePopoutMotionState();
            motion.Rotate = new RotateTransform(-3.5);
            motion.Scale = new ScaleTransform(1, 1);
            motion.Translate = new TranslateTransform(0, 0);
            TransformGroup group = new TransformGroup();
            group.Children.Add(motion.Rotate);
            group.Children.Add(motion.Scale);
            group.Children.Add(motion.Translate);
            panel.RenderTransformOrigin = new Point(0.5, 0.5);
            panel.RenderTransform = group;
            panel.Tag = motion;
            ApplyPricePopoutPassiveMotion(panel);
        }

        private void ApplyPricePopoutPassiveMotion(Border panel)
        {
            // The motion state is read from the panel's Tag, so panels built by the banner or
            // placeholder path, whose Tag is null, are skipped.
            PricePopoutMotionState motion = panel == null ? null : panel.Tag as PricePopoutMotionState;
            if (motion == null) return;
            // Any running float is removed before deciding, so repeated calls never start
            // overlapping animations.
            motion.Translate.BeginAnimation(TranslateTransform.YProperty, null);
            // The panel is kept still when passive animation is turned off or the panel no longer
            // resolves to popout.
            if (!pricePopoutPassiveAnimationEnabled || LivePanelPriceStyle(panel) != PriceDisplayPopout)
            {
                motion.Translate.Y = 0;
                return;
            }
            // Floats between -5 and +5 pixels over 2.2 seconds and then reverses, giving a
            // 4.4-second eased cycle that repeats indefinitely.
            DoubleAnimation glow = new DoubleAnimation(-5, 5, new Duration(TimeSpan.FromSeconds(2.2)));
            glow.AutoReverse = true;
            glow.RepeatBehavior = RepeatBehavior.Forever;
            glow.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            motion.Translate.BeginAnimation(TranslateTransform.YProperty, glow);
        }

        /// <summary>
        /// Removes the float and hover animations and resets scale to 1 and offset to 0. The Tag is
        /// left in place, and callers clear it themselves.
        /// </summary>
        private void StopPricePopoutMotion(Border panel)
        {
            PricePopoutMotionState motion = panel == null ? null : panel.Tag as PricePopoutMotionState;
            if (motion == null) return;
            motion.Translate.BeginAnimation(TranslateTransform.YProperty, null);
            motion.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            motion.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            motion.Scale.ScaleX = 1;
            motion.Scale.ScaleY = 1;
            motion.Translate.Y = 0;
        }

        /// <summary>
        /// Only the explore panel uses the per-product live style. Every other panel, including the
        /// admin preview, is checked against the global priceDisplayStyle.
        /// </summary>
        private string LivePanelPriceStyle(Border panel)
        {
            if (panel != null && ReferenceEquals(panel, explorePricePanel) && livePriceStyle != null)
            {
                return NormalizePriceDisplayStyle(livePriceStyle);
            }
            return NormalizePriceDisplayStyle(priceDisplayStyle);
        }

        /// <summary>
        /// Hover zoom runs only on popout panels that carry motion state and only when the option
        /// is on. It eases both axes to 1.045 when the pointer enters and back to 1.0 when it
        /// leaves, over 160 ms. Each animation starts from the current value.
        /// </summary>
        private void SetPricePopoutHover(Border panel, bool hovering)
        {
            if (!pricePopoutHoverZoomEnabled || LivePanelPriceStyle(panel) != PriceDisplayPopout) return;
            PricePopoutMotionState motion = panel == null ? null : panel.Tag as PricePopoutMotionState;
            if (motion == null) return;
            double target = hovering ? 1.045 : 1.0;
            Duration duration = new Duration(TimeSpan.FromMilliseconds(160));
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation x = new DoubleAnimation(target, duration) { EasingFunction = ease };
            DoubleAnimation y = new DoubleAnimation(target, duration) { EasingFunction = ease };
            motion.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, x);
            motion.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, y);
        }

        /// <summary>
        /// A WPF element can have only one logical parent, so the stack must be removed from its
        /// current Border before it is assigned to another one. Only a Border parent is handled
        /// here.
        /// </summary>
        private void DetachPriceStack(StackPanel stack)
        {
            if (stack == null) return;
            Border parentBorder = stack.Parent as Border;
            if (parentBorder != null) parentBorder.Child = null;
        }
    }
}
