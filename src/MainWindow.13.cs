/*
 * Builds the admin visuals settings (logo and background pickers, visibility toggles, button
 * colour editors) and keeps the admin previews in step with what is typed. Each colour editor
 * writes a normalized hex value through a setter delegate into a backing text box.
 * UpdateButtonColorPreview then recolours the sample buttons and reruns every registered field
 * refresher, so swatches and texts follow the stored values. suppressColorFieldChange stops those
 * programmatic writes from re-entering the editors' TextChanged handlers. The hook methods attach
 * handlers that redraw the product-page and attention-screen previews. The headline controls push
 * font and size into stored fields, the live headline and the dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stored button colours. The previews fall back to them when the matching admin box has
        /// not been built yet, and use them as the fallback colour when typed text fails
        /// ValidateHexColor.
        /// </summary>
        private string buttonBackgroundColor;
        private string buttonTextColor;
        private string buttonActiveTextColor;
        /// <summary>
        /// Stored headline size. GetAdminHeadlineFontSizeValue treats zero or a negative value as
        /// DefaultMainHeadlineFontSize, and ApplyHeadlineSettingsFromPreview writes the clamped box
        /// value back here.
        /// </summary>
        private double mainHeadlineFontSize;
        /// <summary>
        /// These six boxes back the button colours. BuildAdminButtonColorPanel creates them but
        /// adds none of them to its panel. The visible editors built by BuildColorField read and
        /// write them through delegates, while dirty tracking and HookAdminPreviewEvents listen to
        /// their TextChanged.
        /// </summary>
        private TextBox adminButtonBackgroundBox;
        private TextBox adminButtonTextBox;
        private TextBox adminButtonActiveBackgroundBox;
        private TextBox adminButtonActiveTextBox;
        private TextBox adminButtonGradientStartBox;
        private TextBox adminButtonGradientEndBox;
        /// <summary>
        /// Each sample button is kept as a Border plus its label, because UpdateButtonColorPreview
        /// sets the label's Foreground separately from the border visual.
        /// </summary>
        private Border adminButtonPreviewButton;
        private TextBlock adminButtonPreviewText;
        private Border adminButtonPreviewActiveButton;
        private TextBlock adminButtonPreviewActiveText;
        /// <summary>
        /// Holds one refresh action per colour editor. UpdateButtonColorPreview runs them all.
        /// </summary>
        private List<Action> adminColorFieldRefreshers;
        /// <summary>
        /// True only while a refresh action rewrites its own box. The editor's TextChanged handler
        /// then returns at once, so it does not call setValue and UpdateButtonColorPreview again
        /// from inside a refresh.
        /// </summary>
        private bool suppressColorFieldChange;
        private TextBox adminCategoryBox;
        private TextBox adminSeriouslyLogoBox;
        private TextBox adminSecondaryLogoBox;
        /// <summary>
        /// Headline and title typography controls, created in BuildAdminHeadlinePreviewControls.
        /// Until that runs they stay null and the getters below use the stored fields.
        /// </summary>
        private ComboBox adminHeadlineFontBox;
        private TextBox adminHeadlineSizeBox;
        private ComboBox adminPreviewTitleTypographyBox;
        private Image adminPreviewBackgroundImage;
        private TextBlock adminPreviewHeadline;
        /// <summary>
        /// RefreshAdminAttentionPreview does nothing while this is null.
        /// </summary>
        private Viewbox adminAttentionPreviewViewbox;

        /// <summary>
        /// Visuals section: logos, common background and what the product page shows on the left,
        /// button style and colours on the right. The boxes are read by ApplyAdminLayoutSettings
        /// when the settings are saved.
        /// </summary>
        private UIElement BuildAdminVisualsSection()
        {
            // The left column holds the logo and background card and the right column holds the
            // button card. Star widths of 1 and 1 give each column half of the width.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border brandCard = BuildAdminCard("Logos et fond", "Logos de la page produit, fond commun et elements affiches.");
            brandCard.Margin = new Thickness(0, 0, PriceFontSmall, 0);
            grid.Children.Add(brandCard);
            // BuildAdminCard must return a card whose Child is a StackPanel. Otherwise this cast
            // throws.
            StackPanel brandStack = (StackPanel)brandCard.Child;

            // Starts with the placeholder text. Other code updates it when a product is chosen.
            adminVisualSelectedProductText = new TextBlock();
            adminVisualSelectedProductText.Text = "Aucun produit selectionne";
            adminVisualSelectedProductText.Foreground = Solid(DefaultButtonGradientStartColor);
            adminVisualSelectedProductText.FontSize = 13;
            adminVisualSelectedProductText.FontWeight = FontWeights.Bold;
            adminVisualSelectedProductText.Margin = new Thickness(0, 0, 0, 4);
            brandStack.Children.Add(adminVisualSelectedProductText);

            // Each picker box starts with ResolveEditableAssetPath applied to the image folder and
            // the stored file name, so the admin edits the same path the kiosk loads.
            adminTurtleLogoBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, turtleLogoFile) };
            brandStack.Children.Add(BuildFriendlyPickerCard("Logo principal", adminTurtleLogoBox, "Images|*.png;*.jpg;*.jpeg;*.webp", true, "PNG transparent recommandé, max 5 Mo"));
            adminSeriouslyLogoBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, seriouslyLogoFile) };
            brandStack.Children.Add(BuildFriendlyPickerCard("Logo SelriMex", adminSeriouslyLogoBox, "Images|*.png;*.jpg;*.jpeg;*.webp", true, "PNG transparent recommandé, max 5 Mo"));
            adminSecondaryLogoBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, secondaryLogoFile) };
            brandStack.Children.Add(BuildFriendlyPickerCard("Logo de l'enseigne (optionnel)", adminSecondaryLogoBox, "Images|*.png;*.jpg;*.jpeg;*.webp", true, "Vide = pas de logo enseigne", null, true));
            adminGlobalBackgroundBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, globalBackgroundFile) };
            brandStack.Children.Add(BuildFriendlyPickerCard("Fond commun (optionnel)", adminGlobalBackgroundBox, "Images|*.png;*.jpg;*.jpeg;*.webp", true, "Pour les fiches sans video ni fond propre", null, true));

            adminGlobalVideoFadeBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            // Blank means "no common fade": each product keeps its own video opacity. No
            // RestrictToNumeric here: leaving the box would turn blank into 0 (every video hidden);
            // ApplyAdminLayoutSettings already clamps a typed value to 0..1.
            adminGlobalVideoFadeBox.Text = globalVideoFade >= 0 ? globalVideoFade.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
            brandStack.Children.Add(BuildAdminTextField("Fondu commun de la video de fond (0 a 1, vide = reglage de chaque fiche)", false, adminGlobalVideoFadeBox, "fade"));

            TextBlock visibleHeader = BuildFieldLabel("Elements affiches", false);
            visibleHeader.Margin = new Thickness(0, PriceFontSmall, 0, 5);
            brandStack.Children.Add(visibleHeader);
            adminTurtleLogoVisibleBox = BuildBrandVisibilityRow("Afficher le logo principal", turtleLogoVisible);
            brandStack.Children.Add(adminTurtleLogoVisibleBox);
            adminSeriouslyLogoVisibleBox = BuildBrandVisibilityRow("Afficher le logo SelriMex", seriouslyLogoVisible);
            brandStack.Children.Add(adminSeriouslyLogoVisibleBox);
            adminHeadlineVisibleBox = BuildBrandVisibilityRow("Afficher la phrase principale", headlineVisible);
            brandStack.Children.Add(adminHeadlineVisibleBox);

            // Button styling goes in the second grid column, beside the brand card.
            Border buttonCard = BuildAdminCard("Boutons", "Style et couleurs des boutons de la borne.");
            Grid.SetColumn(buttonCard, 1);
            grid.Children.Add(buttonCard);
            ((StackPanel)buttonCard.Child).Children.Add(BuildAdminButtonColorPanel());

            // Every control that ApplyAdminLayoutSettings reads counts as an unsaved change.
            HookDirtyTracking(
                adminTurtleLogoBox, adminSeriouslyLogoBox, adminSecondaryLogoBox, adminGlobalBackgroundBox,
                adminGlobalVideoFadeBox, adminTurtleLogoVisibleBox, adminSeriouslyLogoVisibleBox, adminHeadlineVisibleBox,
                adminButtonStyleBox, adminButtonBackgroundBox, adminButtonTextBox, adminButtonActiveBackgroundBox,
                adminButtonActiveTextBox, adminButtonGradientStartBox, adminButtonGradientEndBox);
            return WrapScrollableSection(grid);
        }

        /// <summary>
        /// Builds the style combo, two sample buttons and six colour editors. Ends by running
        /// UpdateButtonColorPreview once, so the samples and swatches match the stored colours
        /// before any edit.
        /// </summary>
        private UIElement BuildAdminButtonColorPanel()
        {
            StackPanel stack = new StackPanel();
            // Refresh actions from an earlier build would still point at the discarded editors.
            // Clearing first means the list holds only the editors built below.
            adminColorFieldRefreshers.Clear();
            TextBlock header = new TextBlock();
            header.Text = "Couleurs des boutons";
            header.Foreground = Solid("#21194D");
            header.FontSize = PriceFontSmall;
            header.FontWeight = FontWeights.Bold;
            header.Margin = new Thickness(0, PriceFontSmall, 0, 8);
            stack.Children.Add(header);

            // Fresh boxes are loaded from the stored colours. The editors' getters read these
            // boxes, so they must exist before the first BuildColorField call.
            adminButtonBackgroundBox = new TextBox();
            adminButtonTextBox = new TextBox();
            adminButtonActiveBackgroundBox = new TextBox();
            adminButtonActiveTextBox = new TextBox();
            adminButtonGradientStartBox = new TextBox();
            adminButtonGradientEndBox = new TextBox();
            adminButtonBackgroundBox.Text = buttonBackgroundColor;
            adminButtonTextBox.Text = buttonTextColor;
            adminButtonActiveBackgroundBox.Text = buttonActiveBackgroundColor;
            adminButtonActiveTextBox.Text = buttonActiveTextColor;
            adminButtonGradientStartBox.Text = buttonGradientStartColor;
            adminButtonGradientEndBox.Text = buttonGradientEndColor;
            adminButtonStyleBox = BuildSimpleCombo(ButtonStyleOptions());
            // SelectedItem is set before SelectionChanged is attached, so choosing the current
            // style on build does not run the handler.
            adminButtonStyleBox.SelectedItem = ButtonStyleLabel(buttonStyle);
            adminButtonStyleBox.SelectionChanged += delegate
            {
                // A null selection keeps the current style. Any chosen label goes through
                // NormalizeButtonStyle before being stored, and the samples update at once.
                buttonStyle = NormalizeButtonStyle(adminButtonStyleBox.SelectedItem == null ? buttonStyle : adminButtonStyleBox.SelectedItem.ToString());
                UpdateButtonColorPreview();
            };
            stack.Children.Add(BuildLabeledElement("Style de bouton", adminButtonStyleBox, "buttonstyle"));
            adminButtonPreviewButton = BuildButtonColorPreview("Bouton produit", out adminButtonPreviewText);
            stack.Children.Add(adminButtonPreviewButton);
            adminButtonPreviewActiveButton = BuildButtonColorPreview("Bouton actif", out adminButtonPreviewActiveText);
            adminButtonPreviewActiveButton.Margin = new Thickness(0, 8, 0, 10);
            stack.Children.Add(adminButtonPreviewActiveButton);
            // These four editors only write their backing box. The stored colour fields are left
            // unchanged here.
            stack.Children.Add(BuildColorField(
                "Fond bouton",
                delegate { return adminButtonBackgroundBox.Text; },
                delegate(string value) { adminButtonBackgroundBox.Text = value; },
                "buttoncolor"));
            stack.Children.Add(BuildColorField(
                "Texte bouton",
                delegate { return adminButtonTextBox.Text; },
                delegate(string value) { adminButtonTextBox.Text = value; },
                "buttoncolor"));
            stack.Children.Add(BuildColorField(
                "Fond bouton actif",
                delegate { return adminButtonActiveBackgroundBox.Text; },
                delegate(string value) { adminButtonActiveBackgroundBox.Text = value; },
                "buttoncolor"));
            stack.Children.Add(BuildColorField(
                "Texte bouton actif",
                delegate { return adminButtonActiveTextBox.Text; },
                delegate(string value) { adminButtonActiveTextBox.Text = value; },
                "buttoncolor"));
            // The gradient editors also write buttonGradientStartColor or buttonGradientEndColor
            // as soon as a valid value is typed, unlike the four editors above.
            stack.Children.Add(BuildColorField(
                "Degrade gauche",
                delegate { return adminButtonGradientStartBox.Text; },
                delegate(string value)
                {
                    adminButtonGradientStartBox.Text = value;
                    buttonGradientStartColor = value;
                },
                "buttongradient"));
            stack.Children.Add(BuildColorField(
                "Degrade droite",
                delegate { return adminButtonGradientEndBox.Text; },
                delegate(string value)
                {
                    adminButtonGradientEndBox.Text = value;
                    buttonGradientEndColor = value;
                },
                "buttongradient"));
            UpdateButtonColorPreview();
            return stack;
        }

        /// <summary>
        /// Builds a bordered, centred, bold sample label. The label is handed back through the out
        /// parameter so the caller can recolour its text directly.
        /// </summary>
        private Border BuildButtonColorPreview(string text, out TextBlock label)
        {
            Border border = new Border();
            border.CornerRadius = new CornerRadius(GetButtonCornerRadius());
            border.BorderBrush = AccentOutlineBrush();
            border.BorderThickness = new Thickness(BorderMid);
            border.MinHeight = DeliberateMoveDistancePx;
            border.Padding = new Thickness(18, 10, 18, 10);
            border.HorizontalAlignment = HorizontalAlignment.Stretch;
            label = new TextBlock();
            label.Text = text;
            label.TextAlignment = TextAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.FontWeight = FontWeights.Bold;
            label.FontSize = 14;
            border.Child = label;
            return border;
        }

        /// <summary>
        /// Same as the four-argument overload, with no tooltip key for the label.
        /// </summary>
        private UIElement BuildColorField(string label, Func<string> getValue, Action<string> setValue)
        {
            return BuildColorField(label, getValue, setValue, null);
        }

        /// <summary>
        /// Builds one colour row: a 32×32 swatch, an editable hex box and a "Choisir..." picker
        /// button. Typed text reaches the store through setValue only when it is a valid hex
        /// colour. A refresh action then pulls the stored value back into the box and swatch.
        /// </summary>
        private UIElement BuildColorField(string label, Func<string> getValue, Action<string> setValue, string tooltipKey)
        {
            StackPanel stack = new StackPanel();
            stack.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(BuildAdminLabel(label, false, tooltipKey));
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            stack.Children.Add(row);

            Border swatch = new Border();
            swatch.Width = 32;
            swatch.Height = 32;
            swatch.CornerRadius = new CornerRadius(6);
            swatch.BorderBrush = Solid("#E5D9F4");
            swatch.BorderThickness = new Thickness(1);
            swatch.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(swatch);
            TextBox box = BuildAdminTextBox(PriceFontLarge, false);
            // The text is set before TextChanged is attached, so loading the initial value does
            // not call setValue or mark anything changed.
            box.Text = SafeTrim(getValue());
            box.TextChanged += delegate
            {
                // The refresh action below sets this flag around its own write to the box, so that
                // write stops here.
                if (suppressColorFieldChange)
                {
                    return;
                }

                string colorValue;
                // For example, typing "#1f8a4c" passes: the swatch turns that colour with green
                // borders, setValue receives "#1F8A4C", and the previews plus all refreshers run.
                if (TryNormalizeHexColor(box.Text, out colorValue))
                {
                    RefreshColorFieldVisual(swatch, box, colorValue, true);
                    setValue(colorValue);
                    UpdateButtonColorPreview();
                }
                else
                {
                    // On invalid text setValue is not called, so the backing store keeps the last
                    // valid colour while the swatch shows the hatched invalid pattern.
                    RefreshColorFieldVisual(swatch, box, null, false);
                }
            };
            Grid.SetColumn(box, 1);
            row.Children.Add(box);
            Button pick = BuildActionButton("Choisir...", "#FFFFFF", DefaultButtonGradientStartColor);
            pick.Margin = new Thickness(8, 0, 0, 0);
            pick.Click += delegate { ChooseColor(box); };
            Grid.SetColumn(pick, 2);
            row.Children.Add(pick);
            // Syncs this editor with its stored value whenever UpdateButtonColorPreview runs.
            // Example: after "#abc123" is typed and stored as "#ABC123", the text is strict hex,
            // so userEditing is false. The box is then rewritten to "#ABC123" even while focused.
            Action refresh = delegate
            {
                string storedValue = SafeTrim(getValue());
                string normalizedStored;
                bool storedValid = TryNormalizeHexColor(storedValue, out normalizedStored);
                // The admin counts as still typing only while the box has focus and its text is
                // not yet a complete #RRGGBB value, as with "#AB". Such partial input is never
                // overwritten.
                bool userEditing = box.IsKeyboardFocusWithin && !IsStrictHexColor(box.Text);
                if (!userEditing && !string.Equals(box.Text, storedValue, StringComparison.Ordinal))
                {
                    suppressColorFieldChange = true;
                    box.Text = storedValue;
                    suppressColorFieldChange = false;
                }

                string boxValue;
                // The swatch follows the box when it holds a valid colour. It falls back to the
                // stored colour only when the box is unfocused, and otherwise shows the invalid
                // pattern.
                if (!userEditing && TryNormalizeHexColor(box.Text, out boxValue))
                {
                    RefreshColorFieldVisual(swatch, box, boxValue, true);
                }
                else if (storedValid && !box.IsKeyboardFocusWithin)
                {
                    RefreshColorFieldVisual(swatch, box, normalizedStored, true);
                }
                else
                {
                    RefreshColorFieldVisual(swatch, box, null, false);
                }
            };
            // The action is registered for later UpdateButtonColorPreview calls and run once now,
            // so the swatch is coloured from the start.
            adminColorFieldRefreshers.Add(refresh);
            refresh();
            return stack;
        }

        /// <summary>
        /// Checks the same pattern as TryNormalizeHexColor without producing a value. Case is not
        /// checked, so "#abc123" counts as strict.
        /// </summary>
        private bool IsStrictHexColor(string value)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(SafeTrim(value), "^#[0-9A-Fa-f]{6}$");
        }

        /// <summary>
        /// Accepts only "#" followed by exactly six hex digits after trimming, and returns them
        /// upper-cased. For example, " #1f8a4c " becomes "#1F8A4C", while "#FFF", "1F8A4C" and
        /// "#FF1F8A4C" return false with normalized left null.
        /// </summary>
        private bool TryNormalizeHexColor(string value, out string normalized)
        {
            normalized = null;
            string trimmed = SafeTrim(value);
            if (!System.Text.RegularExpressions.Regex.IsMatch(trimmed, "^#[0-9A-Fa-f]{6}$"))
            {
                return false;
            }

            normalized = trimmed.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Valid colours fill the swatch and give the swatch and box green borders. Invalid ones
        /// get red borders and the hatched brush, and value is ignored in that case.
        /// </summary>
        private void RefreshColorFieldVisual(Border swatch, TextBox box, string value, bool valid)
        {
            if (valid)
            {
                swatch.Background = Solid(value);
                swatch.BorderBrush = Solid("#1F8A4C");
                box.BorderBrush = Solid("#1F8A4C");
                return;
            }

            swatch.Background = InvalidColorSwatchBrush();
            swatch.BorderBrush = Solid("#E25555");
            box.BorderBrush = Solid("#E25555");
        }

        /// <summary>
        /// The brush is built once and then served from _brushCache under a fixed key. It is an 8×8
        /// grey tile with one diagonal stroke from bottom-left to top-right, repeated in absolute
        /// device units. Freezing it makes it immutable, so every invalid swatch can share the one
        /// instance.
        /// </summary>
        private Brush InvalidColorSwatchBrush()
        {
            Brush cached;
            if (_brushCache.TryGetValue("invalid-color-swatch", out cached))
            {
                return cached;
            }

            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Solid("#D9D9D9"), null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
            group.Children.Add(new GeometryDrawing(null, new Pen(Solid("#A9A3B8"), 1), new LineGeometry(new System.Windows.Point(0, 8), new System.Windows.Point(8, 0))));
            DrawingBrush checker = new DrawingBrush(group);
            checker.TileMode = TileMode.Tile;
            checker.Viewport = new Rect(0, 0, 8, 8);
            checker.ViewportUnits = BrushMappingMode.Absolute;
            checker.Freeze();
            _brushCache["invalid-color-swatch"] = checker;
            return checker;
        }

        /// <summary>
        /// Each sample button takes its colours from the admin box when it exists, else from the
        /// stored field. Label text colours go through ValidateHexColor, so half-typed text shows
        /// the stored colour instead. Every colour editor is then refreshed.
        /// </summary>
        private void UpdateButtonColorPreview()
        {
            if (adminButtonPreviewButton != null)
            {
                ApplyConfiguredButtonVisual(
                    adminButtonPreviewButton,
                    adminButtonBackgroundBox == null ? buttonBackgroundColor : adminButtonBackgroundBox.Text,
                    adminButtonTextBox == null ? buttonTextColor : adminButtonTextBox.Text,
                    false);
            }

            if (adminButtonPreviewText != null)
            {
                adminButtonPreviewText.Foreground = Solid(ValidateHexColor(adminButtonTextBox == null ? buttonTextColor : adminButtonTextBox.Text, buttonTextColor));
            }

            if (adminButtonPreviewActiveButton != null)
            {
                ApplyConfiguredButtonVisual(
                    adminButtonPreviewActiveButton,
                    adminButtonActiveBackgroundBox == null ? buttonActiveBackgroundColor : adminButtonActiveBackgroundBox.Text,
                    adminButtonActiveTextBox == null ? buttonActiveTextColor : adminButtonActiveTextBox.Text,
                    true);
            }

            if (adminButtonPreviewActiveText != null)
            {
                adminButtonPreviewActiveText.Foreground = Solid(ValidateHexColor(adminButtonActiveTextBox == null ? buttonActiveTextColor : adminButtonActiveTextBox.Text, buttonActiveTextColor));
            }

            // Writes the refreshers make to their own boxes are suppressed, so this loop does not
            // recurse back into UpdateButtonColorPreview.
            for (int i = 0; i < adminColorFieldRefreshers.Count; i++)
            {
                adminColorFieldRefreshers[i].Invoke();
            }
        }

        /// <summary>
        /// Any edit in these product, price, logo, button-colour and text boxes, or any toggle of
        /// the price checkboxes, redraws the product-page preview. Controls not built yet are null
        /// and skipped. Calling this again attaches a second handler to each control, so every
        /// change would then refresh twice.
        /// </summary>
        private void HookAdminPreviewEvents()
        {
            TextBox[] textBoxes = new TextBox[]
            {
                adminNameBox, adminCategoryBox, adminDescriptionBox, adminPlatformBox, adminImageBox,
                adminVideoBox, adminBackgroundBox, adminProductScaleBox, adminVideoOpacityBox, adminProductDurationBox,
                adminProductMotionIntensityBox, adminProductMotionSpeedBox,
                adminPublicPriceBox, adminStorePriceBox, adminTurtleLogoBox, adminSeriouslyLogoBox, adminSecondaryLogoBox,
                adminButtonBackgroundBox, adminButtonTextBox, adminButtonActiveBackgroundBox, adminButtonActiveTextBox,
                adminHeadlineBox, adminHighlightsBox, adminMetricsBox
            };
            for (int i = 0; i < textBoxes.Length; i++)
            {
                if (textBoxes[i] != null)
                {
                    TextBox box = textBoxes[i];
                    box.TextChanged += delegate { RefreshAdminPreview(); };
                }
            }

            CheckBox[] checkBoxes = new CheckBox[] { adminPriceEnabledBox, adminPriceStrikeBox, adminDiscountBox };
            for (int i = 0; i < checkBoxes.Length; i++)
            {
                if (checkBoxes[i] != null)
                {
                    CheckBox box = checkBoxes[i];
                    box.Checked += delegate { RefreshAdminPreview(); };
                    box.Unchecked += delegate { RefreshAdminPreview(); };
                }
            }
        }

        /// <summary>
        /// Same wiring for the attention screen: content boxes, per-element X, Y and width boxes,
        /// the slide toggle and the per-element visibility toggles all trigger
        /// RefreshAdminAttentionPreview. Null controls are skipped.
        /// </summary>
        private void HookAdminAttentionPreviewEvents()
        {
            TextBox[] textBoxes = new TextBox[]
            {
                adminAttentionTitleBox, adminAttentionTaglineBox, adminAttentionBulletsBox, adminAttentionCtaBox,
                adminAttentionLogoBox, adminAttentionBackgroundBox, adminAttentionVideoBox,
                adminAttentionTitleXBox, adminAttentionTitleYBox, adminAttentionTitleWidthBox,
                adminAttentionTaglineXBox, adminAttentionTaglineYBox, adminAttentionTaglineWidthBox,
                adminAttentionBulletsXBox, adminAttentionBulletsYBox, adminAttentionBulletsWidthBox,
                adminAttentionLogoXBox, adminAttentionLogoYBox, adminAttentionLogoWidthBox,
                adminAttentionCtaXBox, adminAttentionCtaYBox, adminAttentionCtaWidthBox
            };
            for (int i = 0; i < textBoxes.Length; i++)
            {
                if (textBoxes[i] != null)
                {
                    TextBox box = textBoxes[i];
                    box.TextChanged += delegate { RefreshAdminAttentionPreview(); };
                }
            }

            if (adminAttentionSlideBox != null)
            {
                adminAttentionSlideBox.Checked += delegate { RefreshAdminAttentionPreview(); };
                adminAttentionSlideBox.Unchecked += delegate { RefreshAdminAttentionPreview(); };
            }

            CheckBox[] checkBoxes = new CheckBox[]
            {
                adminAttentionTitleVisibleBox, adminAttentionTaglineVisibleBox, adminAttentionBulletsVisibleBox,
                adminAttentionLogoVisibleBox, adminAttentionCtaVisibleBox
            };
            for (int i = 0; i < checkBoxes.Length; i++)
            {
                if (checkBoxes[i] != null)
                {
                    CheckBox box = checkBoxes[i];
                    box.Checked += delegate { RefreshAdminAttentionPreview(); };
                    box.Unchecked += delegate { RefreshAdminAttentionPreview(); };
                }
            }
        }

        /// <summary>
        /// Replaces the whole Viewbox child with a freshly built scene on each change, instead of
        /// updating the existing elements.
        /// </summary>
        private void RefreshAdminAttentionPreview()
        {
            if (adminAttentionPreviewViewbox == null)
            {
                return;
            }
            adminAttentionPreviewViewbox.Child = BuildAdminAttentionPreviewScene();
        }

        /// <summary>
        /// Redraws the product-page preview from the form. Each text uses the box value when
        /// non-blank, else the product being edited, else a placeholder. It then places the image,
        /// button and logos inside the fitted scene rectangle of the preview canvas.
        /// </summary>
        private void RefreshAdminPreview()
        {
            if (adminPreviewCanvas == null)
            {
                return;
            }

            DemoProduct editingProduct = adminEditingProduct;
            if (adminPreviewHeadline != null)
            {
                ApplyHeadlineToAdminPreview();
            }
            adminPreviewTitle.Text = DefaultIfBlank(adminNameBox == null ? null : adminNameBox.Text, editingProduct == null ? "Nom produit" : editingProduct.Name);
            ApplyProductTitleTypography(adminPreviewTitle);
            // The category is always shown upper-cased, whichever source it comes from.
            adminPreviewCategory.Text = DefaultIfBlank(adminCategoryBox == null ? null : adminCategoryBox.Text, editingProduct == null ? "Categorie" : editingProduct.Category).ToUpperInvariant();
            SetRichTextContent(adminPreviewTagline, GetAdminTaglineValue(), 22, "#FFF1FC");
            if (adminPreviewPlatform != null)
            {
                adminPreviewPlatform.Text = DefaultIfBlank(adminPlatformBox == null ? null : adminPlatformBox.Text, editingProduct == null ? "Compatible PC" : editingProduct.Platform);
            }
            RefreshAdminPreviewMetrics(editingProduct);
            RefreshAdminPreviewBullets(editingProduct);
            RefreshAdminPreviewAudio(editingProduct);
            RefreshAdminPreviewPrice(editingProduct);
            PositionAdminPreviewQr();

            string previewVideo = SafeTrim(adminVideoBox == null ? null : adminVideoBox.Text);
            // A video path in the box, or a video on the edited product, hides the background
            // image. LoadEditableImage is then not called, and the image is collapsed.
            bool previewUsesVideo = previewVideo.Length > 0 || (editingProduct != null && !String.IsNullOrWhiteSpace(editingProduct.VideoFile));
            ImageSource background = previewUsesVideo
                ? null
                : LoadEditableImage(adminBackgroundBox == null ? null : adminBackgroundBox.Text, editingProduct == null ? null : editingProduct.BackgroundFile);
            adminPreviewBackgroundImage.Source = background;
            adminPreviewBackgroundImage.Visibility = background == null ? Visibility.Collapsed : Visibility.Visible;
            double previewOpacity;
            // An opacity that does not parse falls back to the product's VideoOpacity, or to 0.32
            // when no product is being edited. The result is clamped to 0..1.
            if (!TryParseFlexibleDouble(adminVideoOpacityBox == null ? "" : adminVideoOpacityBox.Text, out previewOpacity))
            {
                previewOpacity = editingProduct == null ? 0.32 : editingProduct.VideoOpacity;
            }
            adminPreviewBackgroundImage.Opacity = ClampDouble(previewOpacity, 0, 1);

            ImageSource productImage = LoadEditableImage(adminImageBox == null ? null : adminImageBox.Text, editingProduct == null ? null : editingProduct.ImageFile);
            adminPreviewProductImage.Source = productImage;

            double previewProductScale = 1;
            if (adminProductScaleBox != null)
            {
                TryParseFlexibleDouble(adminProductScaleBox.Text, out previewProductScale);
            }
            // A non-positive scale becomes 1, then the scale is clamped to 0.25..2.8. For example,
            // "3" gives 2.8, "0.1" gives 0.25, and "-1" gives 1.
            previewProductScale = ClampDouble(previewProductScale <= 0 ? 1 : previewProductScale, 0.25, 2.8);
            Rect previewScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            adminPreviewProductImage.Width = AdminPreviewProductBaseWidth * GetSceneScale(adminPreviewCanvas.Width, adminPreviewCanvas.Height) * previewProductScale;
            adminPreviewProductImage.Height = AdminPreviewProductBaseHeight * GetSceneScale(adminPreviewCanvas.Width, adminPreviewCanvas.Height) * previewProductScale;
            // The product position is a fraction of the fitted scene. For example, with a scene
            // Left of 40, Width of 800 and adminDraftProductX of 0.5, the image's left edge sits
            // at 40 + 400 = 440.
            Canvas.SetLeft(adminPreviewProductImage, previewScene.Left + previewScene.Width * adminDraftProductX);
            Canvas.SetTop(adminPreviewProductImage, previewScene.Top + previewScene.Height * adminDraftProductY);
            PositionPreviewResizeHandle(adminPreviewProductResizeHandle, adminPreviewProductImage);
            PositionPreviewGuides();

            // The preview button is styled with the current colours, like the samples, but is then
            // collapsed, so it does not appear in this preview.
            TextBlock previewButtonLabel = adminPreviewButton.Child as TextBlock;
            if (previewButtonLabel != null)
            {
                previewButtonLabel.Foreground = Solid(ValidateHexColor(adminButtonTextBox == null ? buttonTextColor : adminButtonTextBox.Text, buttonTextColor));
            }
            ApplyConfiguredButtonVisual(
                adminPreviewButton,
                adminButtonBackgroundBox == null ? buttonBackgroundColor : adminButtonBackgroundBox.Text,
                adminButtonTextBox == null ? buttonTextColor : adminButtonTextBox.Text,
                false);
            adminPreviewButton.BorderThickness = new Thickness(MaxSlideTransitionSeconds);
            adminPreviewButton.Visibility = Visibility.Collapsed;
            // Each logo is placed from its own box and its stored file, X, Y and width, under its
            // own key.
            PositionAdminPreviewLogo(adminPreviewTurtleLogo, "turtle", adminTurtleLogoBox, turtleLogoFile, turtleLogoX, turtleLogoY, turtleLogoWidth);
            PositionAdminPreviewLogo(adminPreviewSeriouslyLogo, "seriously", adminSeriouslyLogoBox, seriouslyLogoFile, seriouslyLogoX, seriouslyLogoY, seriouslyLogoWidth);
            PositionAdminPreviewLogo(adminPreviewSecondaryLogo, "secondary", adminSecondaryLogoBox, secondaryLogoFile, secondaryLogoX, secondaryLogoY, secondaryLogoWidth);
        }

        /// <summary>
        /// Applies the headline's text, typography, size and position to the preview. An empty or
        /// whitespace headline collapses the element.
        /// </summary>
        private void ApplyHeadlineToAdminPreview()
        {
            if (adminPreviewHeadline == null || adminPreviewCanvas == null)
            {
                return;
            }

            string headline = GetAdminHeadlineText();
            adminPreviewHeadline.Text = headline;
            adminPreviewHeadline.Visibility = String.IsNullOrWhiteSpace(headline) ? Visibility.Collapsed : Visibility.Visible;
            ApplyTypographyToText(adminPreviewHeadline, GetAdminHeadlineFontFamilyValue());
            adminPreviewHeadline.FontSize = GetAdminHeadlineFontSizeValue();
            // The line height is always 6 above the font size, so wrapped lines keep the same gap
            // at any size.
            adminPreviewHeadline.LineHeight = GetAdminHeadlineFontSizeValue() + 6;
            Rect headlineScene = GetFittedSceneRect(adminPreviewCanvas.Width, adminPreviewCanvas.Height);
            // Width and position are fractions of the fitted scene, clamped so the headline stays
            // inside it. For example, in a 1000-wide scene a stored width of 1.2 gives 900, and an
            // X of 1 is treated as 0.95.
            adminPreviewHeadline.Width = headlineScene.Width * ClampDouble(mainHeadlineWidth, 0.12, 0.9);
            Canvas.SetLeft(adminPreviewHeadline, headlineScene.Left + headlineScene.Width * ClampDouble(mainHeadlineX, 0, 0.95));
            Canvas.SetTop(adminPreviewHeadline, headlineScene.Top + headlineScene.Height * ClampDouble(mainHeadlineY, 0, 0.9));
            PositionPreviewResizeHandle(adminPreviewHeadlineResizeHandle, adminPreviewHeadline);
        }

        private string GetAdminHeadlineText()
        {
            // The box wins once built, and a null value gives "" instead of null.
            return adminHeadlineBox == null ? (mainHeadline ?? "") : (adminHeadlineBox.Text ?? "");
        }

        /// <summary>
        /// A parseable box value is clamped to GeoRefreshHours..72. Otherwise the stored size is
        /// used, with zero or a negative value replaced by DefaultMainHeadlineFontSize, and clamped
        /// the same way.
        /// </summary>
        private double GetAdminHeadlineFontSizeValue()
        {
            double parsed;
            if (adminHeadlineSizeBox != null && TryParseFlexibleDouble(adminHeadlineSizeBox.Text, out parsed))
            {
                return ClampDouble(parsed, GeoRefreshHours, 72);
            }

            return ClampDouble(mainHeadlineFontSize <= 0 ? DefaultMainHeadlineFontSize : mainHeadlineFontSize, GeoRefreshHours, 72);
        }

        /// <summary>
        /// Uses the combo selection when there is one, else the stored family. Both pass through
        /// NormalizeHeadlineTypographyStyle.
        /// </summary>
        private string GetAdminHeadlineFontFamilyValue()
        {
            return NormalizeHeadlineTypographyStyle(adminHeadlineFontBox == null || adminHeadlineFontBox.SelectedItem == null
                ? mainHeadlineFontFamily
                : adminHeadlineFontBox.SelectedItem.ToString());
        }

        /// <summary>
        /// The new values are stored first, because the preview, UpdateExploreHeadline and saving
        /// all read the stored or box values. The form is then marked as having unsaved changes.
        /// </summary>
        private void ApplyHeadlineSettingsFromPreview()
        {
            mainHeadlineFontFamily = GetAdminHeadlineFontFamilyValue();
            mainHeadlineFontSize = GetAdminHeadlineFontSizeValue();
            ApplyHeadlineToAdminPreview();
            UpdateExploreHeadline();
            MarkAdminFormDirty();
        }

        /// <summary>
        /// Builds a three-column strip: headline typography, product-title typography, and a fixed
        /// 108-wide headline size box. Each control applies its change immediately.
        /// </summary>
        private UIElement BuildAdminHeadlinePreviewControls()
        {
            Border holder = new Border();
            holder.Background = Solid("#FCFAFF");
            holder.BorderBrush = Solid("#E5D9F4");
            holder.BorderThickness = new Thickness(1);
            holder.CornerRadius = new CornerRadius(GeoRefreshHours);
            holder.Padding = new Thickness(10);
            holder.Margin = new Thickness(0, 0, 0, 10);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(108) });
            holder.Child = grid;

            StackPanel fontStack = new StackPanel();
            fontStack.Margin = new Thickness(0, 0, 8, 0);
            fontStack.Children.Add(BuildAdminLabel("Typo phrase principale", false, null));
            adminHeadlineFontBox = BuildSimpleCombo(TypographyOptions());
            // The stored family is normalized before being looked up as a label, so a non-standard
            // stored value still selects an entry.
            adminHeadlineFontBox.SelectedItem = TypographyLabel(NormalizeHeadlineTypographyStyle(mainHeadlineFontFamily));
            adminHeadlineFontBox.SelectionChanged += delegate
            {
                mainHeadlineFontFamily = NormalizeHeadlineTypographyStyle(adminHeadlineFontBox.SelectedItem == null ? mainHeadlineFontFamily : adminHeadlineFontBox.SelectedItem.ToString());
                ApplyHeadlineSettingsFromPreview();
            };
            fontStack.Children.Add(adminHeadlineFontBox);
            grid.Children.Add(fontStack);

            StackPanel titleStack = new StackPanel();
            titleStack.Margin = new Thickness(8, 0, 8, 0);
            titleStack.Children.Add(BuildAdminLabel("Typo titres produit", false, null));
            adminPreviewTitleTypographyBox = BuildSimpleCombo(TypographyOptions());
            adminPreviewTitleTypographyBox.SelectedItem = TypographyLabel(titleTypographyStyle);
            // Title typography is handled by ApplyTitleTypographySelectionFromCombo and not by the
            // headline settings path.
            adminPreviewTitleTypographyBox.SelectionChanged += delegate { ApplyTitleTypographySelectionFromCombo(adminPreviewTitleTypographyBox); };
            titleStack.Children.Add(adminPreviewTitleTypographyBox);
            Grid.SetColumn(titleStack, 1);
            grid.Children.Add(titleStack);

            StackPanel sizeStack = new StackPanel();
            sizeStack.Margin = new Thickness(8, 0, 0, 0);
            sizeStack.Children.Add(BuildAdminLabel("Taille du texte", false, null));
            adminHeadlineSizeBox = BuildAdminTextBox(38, false);
            // The text is filled before TextChanged is hooked, so building the strip neither
            // applies settings nor marks the form dirty.
            adminHeadlineSizeBox.Text = FormatAdminDouble(mainHeadlineFontSize);
            // The size box is limited to numbers between GeoRefreshHours and 72, the same range
            // GetAdminHeadlineFontSizeValue clamps to.
            RestrictToNumeric(adminHeadlineSizeBox, GeoRefreshHours, 72, true);
            adminHeadlineSizeBox.TextChanged += delegate { ApplyHeadlineSettingsFromPreview(); };
            Grid.SetColumn(sizeStack, 2);
            sizeStack.Children.Add(adminHeadlineSizeBox);
            grid.Children.Add(sizeStack);

            return holder;
        }
    }
}
