/*
 * Builds the admin product page as a two-column grid: a product list with a "new product" button
 * on the left, and a scrollable editor on the right. The editor stacks a draft banner, a live
 * preview, a step bar, identity, price, visitor content and media cards, a hidden preflight panel,
 * step navigation and save/cancel buttons. Most inputs are wired so that each edit calls
 * RefreshAdminPreview, and the motion inputs call ApplyPreviewProductMotionFromForm instead.
 * Hidden boxes hold a plain copy of the description and highlights text, refreshed on every edit.
 * After all controls exist, the method registers them for dirty tracking and opens step 1.
 */
using System.Windows;
using System.Windows.Controls;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed as the first argument of BuildAdminTextBox for every single-line box here, while
        /// the multiline description and metrics boxes pass 62 and 98.
        /// </summary>
        private const double DeliberateMoveDistancePx = 40;
        /// <summary>
        /// The content, media and price card borders are kept in fields so other code can reach
        /// each editor section after it has been built.
        /// </summary>
        private Border adminCardContent;
        private Border adminCardMedia;
        private Border adminCardPrice;
        /// <summary>
        /// Holds the save and cancel buttons; the field keeps a handle on this row.
        /// </summary>
        private Grid adminClassicActions;
        private TextBox adminDescriptionBox;
        private TextBlock adminFormTitle;
        /// <summary>
        /// Visible highlights editor. On each text change its text is pushed into the hidden
        /// adminHighlightsBox before the preview refresh.
        /// </summary>
        private RichTextBox adminHighlightsRichBox;
        private TextBox adminPlatformBox;
        private TextBox adminProductDurationBox;
        private Button adminProductSaveButton;
        private TextBox adminProductScaleBox;
        private TextBlock adminSelectedProductText;
        /// <summary>
        /// Hidden numeric box with a default of 0.32; it is still part of the dirty-tracking list.
        /// </summary>
        private TextBox adminVideoOpacityBox;

        /// <summary>
        /// Builds and wires the whole page in one pass and returns the root grid. Each card is
        /// filled through the StackPanel that BuildAdminCard puts in Border.Child, so that helper
        /// must keep returning that shape or the casts below throw InvalidCastException.
        /// </summary>
        private UIElement BuildAdminProductsSection()
        {
            Grid grid = new Grid();
            // The star weights 0.78 and 1.22 add up to 2, so the list takes 39 % and the editor 61
            // %; in a 1000 px wide grid that is 390 px and 610 px, and the list card then gives up
            // 16 px of that to its right margin.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.78, GridUnitType.Star) });
            // This column is kept in a field so that other code can reach the editor column's
            // definition.
            adminProductEditorColumn = new ColumnDefinition { Width = new GridLength(1.22, GridUnitType.Star) };
            grid.ColumnDefinitions.Add(adminProductEditorColumn);

            Border left = BuildAdminCard("Produits affiches", "Activez les produits et glissez-les pour changer l'ordre.");
            left.Margin = new Thickness(0, 0, 16, 0);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            // The card's body panel; the button and the list scroll area are added to it in that
            // order.
            StackPanel leftStack = (StackPanel)left.Child;

            Button newButton = BuildActionButton("+ Nouveau produit", "#FFFFFF", DefaultButtonGradientStartColor);
            newButton.FontSize = PriceFontSmall;
            newButton.Margin = new Thickness(0, 0, 0, 14);
            // The handler ignores its arguments and only starts a new product.
            newButton.Click += delegate(object sender, RoutedEventArgs e) { StartNewAdminProduct(); };
            leftStack.Children.Add(newButton);

            ScrollViewer listScroll = new ScrollViewer();
            listScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The list panel is kept in a field and starts empty; the entries are added by other
            // code.
            adminProductList = new StackPanel();
            listScroll.Content = adminProductList;
            leftStack.Children.Add(listScroll);

            ScrollViewer editorScroll = new ScrollViewer();

            editorScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, the editor content is laid out to the column's
            // width instead of growing sideways.
            editorScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Grid.SetColumn(editorScroll, 1);
            grid.Children.Add(editorScroll);

            StackPanel editor = new StackPanel();
            editorScroll.Content = editor;
            // The banner, preview and step bar are added before any card, so they stay at the top
            // of the editor.
            editor.Children.Add(BuildDraftBanner()); // bandeau "brouillon non enregistre" (cache)
            UIElement adminPreview = BuildAdminPreviewPanel();
            editor.Children.Add(adminPreview);
            // Barre de progression par etapes, sous l'apercu.
            editor.Children.Add(BuildProductStepBar());

            Border identityCard = BuildAdminCard("Identite du produit", "Les informations qui permettent au visiteur de reconnaitre le produit.");
            // The identity card is stored under the general editor-card field as well as being
            // added to the editor.
            adminProductEditorCard = identityCard;
            identityCard.Margin = new Thickness(0, 14, 0, 0);
            editor.Children.Add(identityCard);
            StackPanel identityStack = (StackPanel)identityCard.Child;

            adminSelectedProductText = new TextBlock();
            adminSelectedProductText.Text = "Aucun produit selectionne";
            adminSelectedProductText.Foreground = Solid(DefaultButtonGradientStartColor);
            adminSelectedProductText.FontSize = 13;
            adminSelectedProductText.FontWeight = FontWeights.Bold;
            adminSelectedProductText.Margin = new Thickness(0, 0, 0, 8);
            identityStack.Children.Add(adminSelectedProductText);

            adminFormTitle = new TextBlock();
            adminFormTitle.Text = "Ajouter un produit";
            adminFormTitle.Foreground = Solid("#21194D");
            adminFormTitle.FontSize = 20;
            adminFormTitle.FontWeight = FontWeights.Bold;
            adminFormTitle.Margin = new Thickness(0, 0, 0, 8);
            identityStack.Children.Add(adminFormTitle);

            // The name box is wrapped in a field whose second argument is true, and required-value
            // validation is attached to it once the box is in the tree.
            adminNameBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            identityStack.Children.Add(BuildAdminTextField("Nom du produit", true, adminNameBox));
            AttachRequiredValidation(adminNameBox, "Nom du produit");

            identityStack.Children.Add(BuildAdminCategoryField());
            identityStack.Children.Add(BuildAdminFamilyField());

            adminPlatformBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            identityStack.Children.Add(BuildAdminTextField("Plateformes compatibles", false, adminPlatformBox, "platform"));
            AttachPlaceholder(adminPlatformBox, "ex: PC Windows, PlayStation 5, Xbox");

            Border priceCard = BuildAdminCard("Prix magasin", "Ajoutez un prix propre a l'enseigne si besoin.");
            adminCardPrice = priceCard;
            priceCard.Margin = new Thickness(0, 14, 0, 0);
            editor.Children.Add(priceCard);
            StackPanel priceStack = (StackPanel)priceCard.Child;

            // The price checkbox handles Checked and Unchecked separately, so the preview is
            // refreshed on both ticking and clearing. The same pattern is used for the
            // strike-through and discount boxes below.
            adminPriceEnabledBox = new CheckBox();
            adminPriceEnabledBox.Content = "Afficher une zone prix";
            adminPriceEnabledBox.Foreground = Solid("#21194D");
            adminPriceEnabledBox.FontSize = PriceFontSmall;
            adminPriceEnabledBox.FontWeight = FontWeights.Bold;
            adminPriceEnabledBox.Margin = new Thickness(0, 0, 0, 10);
            adminPriceEnabledBox.Checked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            adminPriceEnabledBox.Unchecked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            priceStack.Children.Add(adminPriceEnabledBox);

            // Two equal star columns place the public and store prices side by side; the 8 px
            // inner margins on each side leave a 16 px gap between them.
            Grid priceGrid = new Grid();
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceStack.Children.Add(priceGrid);

            StackPanel publicCol = new StackPanel();
            publicCol.Margin = new Thickness(0, 0, 8, 0);
            adminPublicPriceBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            // Each keystroke in either price box refreshes the preview, so the price area follows
            // the typing.
            adminPublicPriceBox.TextChanged += delegate(object sender, TextChangedEventArgs e) { RefreshAdminPreview(); };
            publicCol.Children.Add(BuildAdminTextField("Prix public conseille", false, adminPublicPriceBox));
            AttachPlaceholder(adminPublicPriceBox, "ex: 199,99");
            priceGrid.Children.Add(publicCol);

            StackPanel storeCol = new StackPanel();
            storeCol.Margin = new Thickness(8, 0, 0, 0);
            adminStorePriceBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            adminStorePriceBox.TextChanged += delegate(object sender, TextChangedEventArgs e) { RefreshAdminPreview(); };
            storeCol.Children.Add(BuildAdminTextField("Prix actuel magasin", false, adminStorePriceBox));
            AttachPlaceholder(adminStorePriceBox, "ex: 149,99");
            // Without this call the store column would stay in column 0 and sit on top of the
            // public column.
            Grid.SetColumn(storeCol, 1);
            priceGrid.Children.Add(storeCol);

            adminPriceStrikeBox = new CheckBox();
            adminPriceStrikeBox.Content = "Afficher le prix public barre si different";
            adminPriceStrikeBox.Foreground = Solid("#21194D");
            adminPriceStrikeBox.FontSize = 14;
            adminPriceStrikeBox.FontWeight = FontWeights.Bold;
            adminPriceStrikeBox.Margin = new Thickness(0, 10, 0, 0);
            adminPriceStrikeBox.Checked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            adminPriceStrikeBox.Unchecked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            priceStack.Children.Add(adminPriceStrikeBox);

            adminDiscountBox = new CheckBox();
            adminDiscountBox.Content = "Calculer la remise automatiquement";
            adminDiscountBox.Foreground = Solid("#21194D");
            adminDiscountBox.FontSize = 14;
            adminDiscountBox.FontWeight = FontWeights.Bold;
            adminDiscountBox.Margin = new Thickness(0, 8, 0, 0);
            adminDiscountBox.Checked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            adminDiscountBox.Unchecked += delegate(object sender, RoutedEventArgs e) { RefreshAdminPreview(); };
            priceStack.Children.Add(adminDiscountBox);

            // Filled from PricePerFicheOptions(). A change of selection refreshes the preview the
            // same way the price boxes do.
            adminPriceStyleBox = BuildSimpleCombo(PricePerFicheOptions());
            adminPriceStyleBox.Margin = new Thickness(0, 12, 0, 0);
            adminPriceStyleBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { RefreshAdminPreview(); };
            priceStack.Children.Add(BuildLabeledElement("Style du prix pour cette fiche", adminPriceStyleBox));

            Border contentCard = BuildAdminCard("Contenu visiteur", "Les textes courts affiches dans la demo.");
            adminCardContent = contentCard;
            contentCard.Margin = new Thickness(0, 14, 0, 0);
            editor.Children.Add(contentCard);
            StackPanel contentStack = (StackPanel)contentCard.Child;

            // 62 here, against 40 for single-line boxes, together with the true flag, sets up the
            // description box. The counter element returned for a limit of 120 is added directly
            // under its field.
            adminDescriptionBox = BuildAdminTextBox(62, true);
            contentStack.Children.Add(BuildAdminTextField("Description produit", false, adminDescriptionBox, "tagline"));
            AttachPlaceholder(adminDescriptionBox, "ex: Son immersif, confort durable et controles simples pour jouer plus longtemps.");
            contentStack.Children.Add(AttachCharCounter(adminDescriptionBox, 120));
            // RichTextBox cache, alimente depuis la description.
            adminTaglineBox = new RichTextBox();
            adminTaglineBox.Visibility = Visibility.Collapsed;
            contentStack.Children.Add(adminTaglineBox);
            // The sync runs before the refresh, so any preview step that reads the hidden tagline
            // box already sees the new description.
            adminDescriptionBox.TextChanged += delegate(object sender, TextChangedEventArgs e)
            {
                SyncAdminTaglineBackingFromDescription();
                RefreshAdminPreview();
            };
            // Points forts : TextBox cache alimente depuis l'editeur riche.
            adminHighlightsBox = new TextBox();
            adminHighlightsBox.Visibility = Visibility.Collapsed;
            contentStack.Children.Add(adminHighlightsBox);
            adminHighlightsRichBox = BuildAdminRichTextInputBox();
            contentStack.Children.Add(BuildAdminRichTextField("Points forts (1 par ligne)", "Tapez 3 a 5 arguments, un par ligne", adminHighlightsRichBox, "highlights"));
            // Same order as for the description: first copy the rich text into the hidden box,
            // then refresh the preview.
            adminHighlightsRichBox.TextChanged += delegate(object sender, TextChangedEventArgs e)
            {
                SyncAdminHighlightsBackingFromRichBox();
                RefreshAdminPreview();
            };
            // The metrics box is multiline with a 98 argument; the placeholder and help line show
            // the expected "label | value" format, one pair per line.
            adminMetricsBox = BuildAdminTextBox(98, true);
            contentStack.Children.Add(BuildAdminTextField("Caracteristiques cles", false, adminMetricsBox, "metrics"));
            AttachPlaceholder(adminMetricsBox, "ex:\nPerformance | Excellente\nBatterie | 20h\nPoids | 290g");
            contentStack.Children.Add(BuildAdminFieldHelp("Format : libelle | valeur"));

            Border mediaCard = BuildAdminCard("Medias et animation", "Image, video, pistes audio et mouvement du produit.");
            adminCardMedia = mediaCard;
            mediaCard.Margin = new Thickness(0, 14, 0, 0);
            editor.Children.Add(mediaCard);
            StackPanel mediaStack = (StackPanel)mediaCard.Child;

            adminImageBox = new TextBox();
            // The image and video pickers take the same argument layout: box, file filter, a flag
            // that is true only for the image, a help text, a key and a final true.
            mediaStack.Children.Add(BuildFriendlyPickerCard("Image produit", adminImageBox, "Images|*.png;*.jpg;*.jpeg;*.webp", true, "PNG ou JPG, max 5 Mo, recommandé 800×600 px", "image", true));

            adminVideoBox = new TextBox();
            mediaStack.Children.Add(BuildFriendlyPickerCard("Video produit (optionnelle)", adminVideoBox, "Videos|*.mp4;*.mov;*.avi;*.mkv", false, "MP4 H.264 recommandé 1920×1080, aucune limite de taille", "video", true));

            mediaStack.Children.Add(BuildAudioTracksEditor());

            // The advanced options start collapsed, so scale, duration, background and motion
            // settings stay out of sight until the user opens the section.
            Expander advancedExpander = new Expander();
            advancedExpander.Header = "Avance";
            advancedExpander.IsExpanded = false;
            advancedExpander.Foreground = Solid("#21194D");
            advancedExpander.FontWeight = FontWeights.Bold;
            advancedExpander.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            StackPanel advancedStack = new StackPanel();
            advancedExpander.Content = advancedStack;
            mediaStack.Children.Add(advancedExpander);

            adminProductScaleBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            // Starts at "1", the value the field label describes as 100 %.
            adminProductScaleBox.Text = "1";
            // Called with the arguments 0.25, 2.8 and true, the same pattern as the other numeric
            // boxes, which pass their own pairs of values.
            RestrictToNumeric(adminProductScaleBox, 0.25, 2.8, true);
            // Saisie au clavier -> apercu recalcule (comme le geste a la souris).
            adminProductScaleBox.TextChanged += delegate(object sender, TextChangedEventArgs e)
            {
                // While suppressPreviewResizeRefresh is set, text changes in the scale box do not
                // refresh the preview; otherwise every change does, just as a resize gesture in
                // the preview would.
                if (!suppressPreviewResizeRefresh)
                {
                    RefreshAdminPreview();
                }
            };
            advancedStack.Children.Add(BuildAdminTextField("Taille du visuel (1 = 100 %, tirez aussi la poignée jaune dans l'aperçu)", false, adminProductScaleBox));
            adminProductDurationBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            // Starts at "0" and is limited with the arguments 0 and 120 and false; unlike the
            // scale box it has no preview handler.
            adminProductDurationBox.Text = "0";
            RestrictToNumeric(adminProductDurationBox, 0, 120, false);
            advancedStack.Children.Add(BuildAdminTextField("Duree d'affichage", false, adminProductDurationBox, "rotation"));

            // A picker for the background image with a null key, unlike the image and video
            // pickers.
            adminBackgroundBox = new TextBox();
            advancedStack.Children.Add(BuildFriendlyPickerCard("Image de fond si pas de video", adminBackgroundBox, "Images|*.png;*.jpg;*.jpeg;*.webp", false, "PNG ou JPG, max 5 Mo, recommandé 800×600 px", null, true));
            // Kept hidden, so the opacity can only be set by code; its default text comes from
            // FormatAdminDouble(0.32).
            adminVideoOpacityBox = new TextBox();
            adminVideoOpacityBox.Visibility = Visibility.Collapsed;
            adminVideoOpacityBox.Text = FormatAdminDouble(0.32);
            RestrictToNumeric(adminVideoOpacityBox, 0, 1, true);
            advancedStack.Children.Add(adminVideoOpacityBox);

            adminProductMotionEnabledBox = new CheckBox();

            adminProductMotionEnabledBox.Content = "Animer ce produit";
            adminProductMotionEnabledBox.Foreground = Solid("#21194D");
            adminProductMotionEnabledBox.FontSize = PriceFontSmall;
            adminProductMotionEnabledBox.FontWeight = FontWeights.Bold;
            adminProductMotionEnabledBox.Margin = new Thickness(0, 14, 0, 8);
            // Apercu de l'animation en direct : chaque changement (case / style / intensite / rythme)
            // relance le visuel du produit dans l'apercu, pour que l'utilisateur voie le rendu immediatement.
            adminProductMotionEnabledBox.Checked += delegate(object sender, RoutedEventArgs e) { ApplyPreviewProductMotionFromForm(); };
            adminProductMotionEnabledBox.Unchecked += delegate(object sender, RoutedEventArgs e) { ApplyPreviewProductMotionFromForm(); };
            advancedStack.Children.Add(adminProductMotionEnabledBox);

            // The four style names are passed in as a literal array, so the combo offers exactly
            // these choices in this order.
            adminProductMotionModeBox = BuildSimpleCombo(new string[] { "Flottement + zoom", "Flottement", "Zoom doux", "Balancier" });
            adminProductMotionModeBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { ApplyPreviewProductMotionFromForm(); };
            advancedStack.Children.Add(BuildAdminComboField("Style d'animation", adminProductMotionModeBox, "motion"));

            // Two equal columns for amplitude and rhythm, laid out like the price grid.
            Grid motionGrid = new Grid();
            motionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            motionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            motionGrid.Margin = new Thickness(0, 0, 0, 2);
            advancedStack.Children.Add(motionGrid);

            StackPanel intensityCol = new StackPanel();
            intensityCol.Margin = new Thickness(0, 0, 8, 0);
            adminProductMotionIntensityBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            // Amplitude is limited with the arguments 1 and 24 and true, and each change replays
            // the preview animation.
            RestrictToNumeric(adminProductMotionIntensityBox, 1, 24, true);
            adminProductMotionIntensityBox.TextChanged += delegate(object sender, TextChangedEventArgs e) { ApplyPreviewProductMotionFromForm(); };
            intensityCol.Children.Add(BuildAdminTextField("Amplitude du mouvement", false, adminProductMotionIntensityBox, "motion"));
            motionGrid.Children.Add(intensityCol);

            StackPanel speedCol = new StackPanel();
            speedCol.Margin = new Thickness(8, 0, 0, 0);
            adminProductMotionSpeedBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            RestrictToNumeric(adminProductMotionSpeedBox, 2, GeoRefreshHours, true);
            adminProductMotionSpeedBox.TextChanged += delegate(object sender, TextChangedEventArgs e) { ApplyPreviewProductMotionFromForm(); };
            speedCol.Children.Add(BuildAdminTextField("Rythme en secondes", false, adminProductMotionSpeedBox, "motion"));
            // Moves the rhythm field into the second column next to the amplitude field.
            Grid.SetColumn(speedCol, 1);
            motionGrid.Children.Add(speedCol);

            // Detection des oublis avant enregistrement (validation visuelle, pas de sauvegarde silencieuse).
            adminPreflightPanel = new Border();
            adminPreflightPanel.CornerRadius = new CornerRadius(12);
            adminPreflightPanel.Padding = new Thickness(14, 12, 14, 12);
            adminPreflightPanel.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            adminPreflightPanel.Visibility = Visibility.Collapsed;
            adminPreflightList = new StackPanel();
            adminPreflightPanel.Child = adminPreflightList;
            editor.Children.Add(adminPreflightPanel);

            // Navigation par etapes.
            editor.Children.Add(BuildStepNavRow());
            // The star column lets the save button stretch, and the Auto column gives the cancel
            // button only the width it needs.
            adminClassicActions = new Grid();
            Grid actions = adminClassicActions;
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            editor.Children.Add(actions);
            // The save button swaps the colours of the "new product" button, using the gradient
            // start colour as its first colour and white as the second.
            adminProductSaveButton = BuildActionButton("Enregistrer ce produit", DefaultButtonGradientStartColor, "#FFFFFF");
            // Hauteur confortable (44px) pour rester agreable a l'oeil.
            adminProductSaveButton.Height = 44;
            adminProductSaveButton.MinHeight = 44;
            adminProductSaveButton.Margin = new Thickness(0, 0, 10, 0);
            // Save goes through the preflight path rather than saving directly.
            adminProductSaveButton.Click += delegate(object sender, RoutedEventArgs e) { SaveAdminProductWithPreflight(); };
            actions.Children.Add(adminProductSaveButton);
            Button cancelButton = BuildActionButton("Annuler les modifications", "#FFFFFF", DefaultButtonGradientStartColor);
            cancelButton.Height = 44;
            cancelButton.MinHeight = 44;
            // Cancel calls CancelAdminProductChanges and does no other checks here.
            cancelButton.Click += delegate(object sender, RoutedEventArgs e) { CancelAdminProductChanges(); };
            Grid.SetColumn(cancelButton, 1);
            actions.Children.Add(cancelButton);

            // Brouillon : marque le formulaire modifie (nouveau produit ou changement en cours).
            HookDirtyTracking(new Control[] {
                adminNameBox, adminCategoryBox, adminCategoryComboBox, adminDescriptionBox, adminTaglineBox,
                adminPlatformBox, adminImageBox, adminProductScaleBox, adminVideoBox,
                adminVideoOpacityBox, adminProductDurationBox, adminProductMotionEnabledBox,
                adminProductMotionModeBox, adminProductMotionIntensityBox, adminProductMotionSpeedBox,
                adminHeadlineFontBox, adminPreviewTitleTypographyBox, adminHeadlineSizeBox,
                adminPriceEnabledBox, adminPublicPriceBox, adminStorePriceBox, adminPriceStrikeBox,
                adminDiscountBox, adminBackgroundBox, adminHighlightsBox, adminHighlightsRichBox, adminMetricsBox
            });

            // Runs only after every card and the step bar exist, so that opening step 1 can work
            // on sections that are already built.
            ShowProductStep(1);
            return grid;
        }
    }
}
