/*
 * Builds the settings and preview pages of the kiosk's administration screen in code, and provides
 * diagnostic helpers for the same window. On the settings page, each numeric setting lives in a
 * collapsed TextBox, and a visible slider writes into that box, so the box stays the value the
 * existing handlers watch. The speed preset combo rewrites several of those boxes and sliders at
 * once. The preview page moves the product selection and reloads the admin form from the product
 * that ends up selected. The diagnostics methods turn timestamps, marker files, warning text and
 * process or drive data into bounded numbers or status lines, and return 0 or -1 when a read
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used as the start color of filled action buttons, and as the text color of white
        /// buttons, so both button styles share one accent.
        /// </summary>
        private const string DefaultButtonGradientStartColor = "#7146FF";
        /// <summary>
        /// Upper bound used twice: by the numeric restriction on the hidden duration box and by the
        /// duration slider. The two ranges agree only while both read this constant.
        /// </summary>
        private const double MaxSlideTransitionSeconds = 2;
        /// <summary>
        /// Cap returned by ComputeStartupMs for any startup longer than 600000 ms.
        /// </summary>
        private const int MaxStartupMs = 600000;
        /// <summary>
        /// The same string creates the rotation slider and later looks it up with
        /// GetAdminSliderBinding. The lookup matches on this label, so the two uses must stay
        /// identical.
        /// </summary>
        private const string SliderRotationLabel = "Rotation des produits";
        /// <summary>
        /// Collapsed box holding the rotation time in whole seconds. The rotation slider and the
        /// speed preset both write into it.
        /// </summary>
        private TextBox adminRotationBox;
        private CheckBox adminIdleReturnBox;
        private ComboBox adminPriceTypographyBox;
        private ComboBox adminTitleTypographyBox;
        private CheckBox adminPricePopoutPassiveAnimationBox;
        private CheckBox adminPricePopoutHoverZoomBox;
        /// <summary>
        /// Collapsed box that holds the slide transition duration. The visible duration slider
        /// writes into it.
        /// </summary>
        private TextBox adminSlideTransitionDurationBox;
        /// <summary>
        /// Hint line under the speed preset. The preset handler sets its text, so it may still be
        /// null if that handler runs before the line is built.
        /// </summary>
        private TextBlock adminSpeedPresetCycleText;
        private ComboBox adminMotionModeBox;
        private CheckBox adminMotionEnabledBox;
        private TextBox adminMotionIntensityBox;
        /// <summary>
        /// Collapsed box that holds the motion cycle length in seconds. The motion cycle slider and
        /// the speed preset both write into it.
        /// </summary>
        private TextBox adminMotionSpeedBox;
        /// <summary>
        /// Startup checkbox. It is enabled only when a scheduled task was found while the section
        /// was built.
        /// </summary>
        private CheckBox adminStartupBox;
        private CheckBox adminStoreHoursBox;
        /// <summary>
        /// Opening and closing times, shown as HH:MM text produced by FormatStoreMinutes from the
        /// stored minute values.
        /// </summary>
        private TextBox adminStoreOpenBox;
        private TextBox adminStoreCloseBox;
        private CheckBox adminRemoteUpdateBox;
        /// <summary>
        /// Token text for hub publishing. It is loaded from publishToken when the section is built
        /// and is not in the dirty-tracking list.
        /// </summary>
        private TextBox adminPublishTokenBox;
        /// <summary>
        /// Status line of the remote update card. Before any check it shows the kiosk identifier.
        /// </summary>
        private TextBlock adminRemoteUpdateStatus;

        #region Administration

        /// <summary>
        /// Builds the settings page as a two-column grid. Row 0 holds the display card (left) and
        /// the startup card (right). Rows 1 to 3 span both columns and hold the backup card, the
        /// remote update card and the reset button. Every control created here is stored in a field
        /// so that save and reset code can read it back. The controls listed for HookDirtyTracking
        /// are the ones whose changes feed the unsaved-changes detection; a new control left out of
        /// that array is not passed to it. The grid is wrapped in a scrollable section before being
        /// returned.
        /// </summary>
        private UIElement BuildAdminSettingsSection()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only two rows are declared here. The rows for the backup and update cards are added
            // later, just before each card, which gives four rows in total for rows 0 to 3.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border displayCard = BuildAdminCard("Affichage", "Reglez le rythme de la demo.");
            displayCard.Margin = new Thickness(0, 0, PriceFontSmall, 0);
            Grid.SetColumn(displayCard, 0);
            Grid.SetRow(displayCard, 0);
            grid.Children.Add(displayCard);
            // BuildAdminCard is expected to return a Border whose Child is a StackPanel. This cast
            // throws if that ever changes.
            StackPanel displayPanel = (StackPanel)displayCard.Child;
            // adminRotationBox reste hors de l'UI sous forme de TextBox cachee ; le curseur
            // ajoute ci-dessous en est la face visible.
            adminRotationBox = new TextBox();
            adminRotationBox.Visibility = Visibility.Collapsed;
            adminRotationBox.Text = rotationSeconds.ToString();
            // The bounds 3 and 120 match the rotation slider's range below, so a value typed or
            // restored here fits the slider.
            RestrictToNumeric(adminRotationBox, 3, 120, false);
            displayPanel.Children.Add(adminRotationBox);
            adminHeadlineBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            displayPanel.Children.Add(BuildAdminTextField("Phrase principale", false, adminHeadlineBox));

            adminIdleReturnBox = new CheckBox();
            adminIdleReturnBox.Content = "Retour automatique en veille";
            // Starts from the current setting. Saving reads the state back from this checkbox, not
            // from idleReturnEnabled.
            adminIdleReturnBox.IsChecked = idleReturnEnabled;
            adminIdleReturnBox.Foreground = Solid("#21194D");
            adminIdleReturnBox.FontSize = PriceFontSmall;
            adminIdleReturnBox.FontWeight = FontWeights.Bold;
            adminIdleReturnBox.Margin = new Thickness(0, GeoRefreshHours, 0, 0);
            displayPanel.Children.Add(BuildLabelWithHelp("Mode veille", "idlemode"));
            displayPanel.Children.Add(adminIdleReturnBox);

            // Transition entre slides
            adminSlideTransitionBox = BuildSimpleCombo(SlideTransitionOptions());
            // The combo holds display labels, not style values, so the current style is converted
            // to its label before selection. Saving must map the label back.
            adminSlideTransitionBox.SelectedItem = SlideTransitionLabel(slideTransitionStyle);
            displayPanel.Children.Add(BuildLabeledElement("Transition entre slides", adminSlideTransitionBox, "transition"));

            // Mode d'affichage du prix
            adminPriceDisplayStyleBox = BuildSimpleCombo(PriceDisplayOptions());
            adminPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
            // The three combos and the two pop-out checkboxes all call RefreshAdminPricePreview,
            // so the preview follows each change before anything is saved.
            adminPriceDisplayStyleBox.SelectionChanged += delegate { RefreshAdminPricePreview(); };
            displayPanel.Children.Add(BuildLabeledElement("Mode d'affichage du prix", adminPriceDisplayStyleBox));
            adminPriceTypographyBox = BuildSimpleCombo(TypographyOptions());
            adminPriceTypographyBox.SelectedItem = TypographyLabel(priceTypographyStyle);
            adminPriceTypographyBox.SelectionChanged += delegate { RefreshAdminPricePreview(); };
            displayPanel.Children.Add(BuildLabeledElement("Typo des prix", adminPriceTypographyBox, "price"));
            adminTitleTypographyBox = BuildSimpleCombo(TypographyOptions());
            adminTitleTypographyBox.SelectedItem = TypographyLabel(titleTypographyStyle);
            adminTitleTypographyBox.SelectionChanged += delegate { RefreshAdminPricePreview(); };
            displayPanel.Children.Add(BuildLabeledElement("Typo des titres produit", adminTitleTypographyBox, "preview"));
            adminPricePopoutPassiveAnimationBox = new CheckBox();
            adminPricePopoutPassiveAnimationBox.Content = "Animation passive du prix pop-out";
            adminPricePopoutPassiveAnimationBox.IsChecked = pricePopoutPassiveAnimationEnabled;
            adminPricePopoutPassiveAnimationBox.Foreground = Solid("#21194D");
            adminPricePopoutPassiveAnimationBox.FontSize = 14;
            adminPricePopoutPassiveAnimationBox.FontWeight = FontWeights.Bold;
            adminPricePopoutPassiveAnimationBox.Margin = new Thickness(0, 10, 0, 0);
            // Both Checked and Unchecked are handled, because checking and unchecking each change
            // the preview.
            adminPricePopoutPassiveAnimationBox.Checked += delegate { RefreshAdminPricePreview(); };
            adminPricePopoutPassiveAnimationBox.Unchecked += delegate { RefreshAdminPricePreview(); };
            displayPanel.Children.Add(adminPricePopoutPassiveAnimationBox);
            adminPricePopoutHoverZoomBox = new CheckBox();
            adminPricePopoutHoverZoomBox.Content = "Zoom au survol du prix pop-out";
            adminPricePopoutHoverZoomBox.IsChecked = pricePopoutHoverZoomEnabled;
            adminPricePopoutHoverZoomBox.Foreground = Solid("#21194D");
            adminPricePopoutHoverZoomBox.FontSize = 14;
            adminPricePopoutHoverZoomBox.FontWeight = FontWeights.Bold;
            adminPricePopoutHoverZoomBox.Margin = new Thickness(0, 8, 0, 0);
            adminPricePopoutHoverZoomBox.Checked += delegate { RefreshAdminPricePreview(); };
            adminPricePopoutHoverZoomBox.Unchecked += delegate { RefreshAdminPricePreview(); };
            displayPanel.Children.Add(adminPricePopoutHoverZoomBox);

            // Curseurs : expose les parametres numeriques (duree de transition, rythme du carrousel,
            // intensite de flottement, vitesse d'animation, video de fond). Les TextBox cachees
            // conservees pour la compatibilite des handlers existants deviennent la source de
            // verite interne, et les curseurs emettent TextChanged dessus.
            adminSlideTransitionDurationBox = new TextBox();
            adminSlideTransitionDurationBox.Visibility = Visibility.Collapsed;
            // FormatAdminDouble is used here and in the slider callback, so the text format is the
            // same whether it comes from the stored value or from a slider move.
            adminSlideTransitionDurationBox.Text = FormatAdminDouble(slideTransitionSeconds);
            RestrictToNumeric(adminSlideTransitionDurationBox, MinSlideTransitionSeconds, MaxSlideTransitionSeconds, true);
            displayPanel.Children.Add(adminSlideTransitionDurationBox);
            // Arguments: range MinSlideTransitionSeconds to MaxSlideTransitionSeconds, step 0.05,
            // unit "sec", a getter for the current value, and a setter that writes the moved value
            // into the hidden box.
            displayPanel.Children.Add(BuildLabeledSlider(SliderTransitionDurationLabel,
                MinSlideTransitionSeconds, MaxSlideTransitionSeconds, 0.05, "sec",
                () => slideTransitionSeconds,
                v => adminSlideTransitionDurationBox.Text = FormatAdminDouble(v),
                "Recommande: Fondu entre 0,4 et 0,7 s pour une borne en magasin.",
                "transition"));

            // Uses the same 3 to 120 range as the hidden box. The setter rounds to a whole number
            // before writing, for example 7.6 becomes "8" and 7.4 becomes "7".
            displayPanel.Children.Add(BuildLabeledSlider(SliderRotationLabel,
                3, 120, 1.0, "sec",
                () => rotationSeconds,
                v => adminRotationBox.Text = ((int)Math.Round(v)).ToString(),
                "Temps qu'un produit reste a l'ecran avant de passer au suivant en mode veille.",
                "rotation"));

            // Acces direct au curseur de rotation et a son libelle de valeur.
            AdminSliderBinding rotationBinding = GetAdminSliderBinding(SliderRotationLabel);
            // The lookup can return null, in which case adminRotationSlider and
            // adminRotationValueText are left as they were. The preset handler checks
            // adminRotationSlider for null before using it.
            if (rotationBinding != null)
            {
                adminRotationSlider = rotationBinding.Slider;
                adminRotationValueText = rotationBinding.ValueText;
            }

            // Preset vitesse global (Lent / Normal / Rapide).
            adminSpeedPresetBox = BuildSimpleCombo(new[] { "Lent", "Normal", "Rapide" });
            // The tooltip figures are the rotation values the handler below applies for each
            // preset.
            adminSpeedPresetBox.ToolTip = "Lent = 12 sec / Normal = 6 sec / Rapide = 3 sec";
            // Normal is selected before the SelectionChanged handler is attached, so this first
            // selection does not overwrite the loaded rotation and motion values with the Normal
            // preset.
            adminSpeedPresetBox.SelectedIndex = 1;
            adminSpeedPresetBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
            {
                // Lets other code change the combo's selection without rewriting the rotation and
                // motion settings.
                if (suppressSpeedPresetChange)
                {
                    return;
                }

                // A cleared selection gives index -1. The handler returns early so no preset
                // values are applied.
                if (adminSpeedPresetBox.SelectedIndex < 0)
                {
                    return;
                }

                double rotSeed;
                double cycSeed;
                string tip;
                // Each preset sets a rotation time and a motion cycle. For example, index 2
                // (Rapide) gives a rotation of 3 s and a cycle of 2.5 s. Any index other than 0 or
                // 2 falls back to Normal: 6 s and 6 s.
                switch (adminSpeedPresetBox.SelectedIndex)
                {
                    case 0: rotSeed = 12.0; cycSeed = 12.0; tip = "Lent : cadence tranquille pour une grande vitrine."; break;
                    case 2: rotSeed = 3.0; cycSeed = 2.5; tip = "Rapide : ideal pour des salons a fort passage ou des promos flash."; break;
                    default: rotSeed = 6.0; cycSeed = 6.0; tip = "Normal : compromis standard sur la plupart des bornes magasin."; break;
                }
                if (adminRotationBox != null)
                {
                    adminRotationBox.Text = ((int)Math.Round(rotSeed)).ToString();
                }
                // The slider is moved only when its value differs. The new value is first clamped
                // to the slider's range and then rounded, so 3 stays 3 within the 3 to 120 range.
                if (adminRotationSlider != null && adminRotationSlider.Value != rotSeed)
                {
                    double safe = Math.Max(adminRotationSlider.Minimum,
                        Math.Min(adminRotationSlider.Maximum, rotSeed));
                    adminRotationSlider.Value = Math.Round(safe);
                }
                if (adminMotionSpeedBox != null)
                {
                    // The cycle is written as text through FormatAdminDouble, so 2.5 is stored in
                    // the same format as a value written by the motion cycle slider.
                    adminMotionSpeedBox.Text = FormatAdminDouble(cycSeed);
                }
                UpdateSpeedPresetCycleText(cycSeed);

                // Checked for null because the hint TextBlock is only created after this handler
                // is attached. The tip is written after UpdateSpeedPresetCycleText has run.
                if (adminSpeedPresetCycleText != null)
                {
                    adminSpeedPresetCycleText.Text = tip;
                }

                // The motion cycle slider follows the preset.
                UpdateLabeledSliderValue(SliderMotionCycleLabel, cycSeed);
            };
            displayPanel.Children.Add(BuildLabeledElement("Vitesse", adminSpeedPresetBox, "motion"));

            // Hint line that the preset handler and the final UpdateSpeedPresetCycleText call fill
            // in.
            adminSpeedPresetCycleText = new TextBlock();
            adminSpeedPresetCycleText.Foreground = Solid("#6D668C");
            adminSpeedPresetCycleText.FontSize = GeoRefreshHours;
            adminSpeedPresetCycleText.Opacity = 0.6;
            adminSpeedPresetCycleText.Margin = new Thickness(0, 4, 0, 8);
            displayPanel.Children.Add(adminSpeedPresetCycleText);
            adminMotionModeBox = BuildSimpleCombo(new[] { "Flottement + zoom", "Flottement", "Zoom doux", "Balancier" });
            // As with the other combos, the stored mode is shown through its label. The four
            // labels listed above are the only items in this combo.
            adminMotionModeBox.SelectedItem = MotionModeLabel(productMotionMode);
            displayPanel.Children.Add(BuildLabeledElement("Animation", adminMotionModeBox, "motion"));
            adminMotionEnabledBox = new CheckBox();
            adminMotionEnabledBox.Content = "Animer les produits";
            adminMotionEnabledBox.IsChecked = productMotionEnabled;
            adminMotionEnabledBox.Foreground = Solid("#21194D");
            adminMotionEnabledBox.Margin = new Thickness(0, GeoRefreshHours, 0, 0);
            displayPanel.Children.Add(adminMotionEnabledBox);
            adminMotionIntensityBox = new TextBox();
            adminMotionIntensityBox.Visibility = Visibility.Collapsed;
            adminMotionIntensityBox.Text = FormatAdminDouble(productMotionIntensity);
            // The bounds 1 to DefaultMainHeadlineFontSize here, and 2 to GeoRefreshHours on the
            // speed box below, match the ranges of the intensity and cycle sliders, so the two
            // ranges must change together.
            RestrictToNumeric(adminMotionIntensityBox, 1, DefaultMainHeadlineFontSize, true);
            displayPanel.Children.Add(adminMotionIntensityBox);
            adminMotionSpeedBox = new TextBox();
            adminMotionSpeedBox.Visibility = Visibility.Collapsed;
            adminMotionSpeedBox.Text = FormatAdminDouble(productMotionSeconds);
            RestrictToNumeric(adminMotionSpeedBox, 2, GeoRefreshHours, true);
            displayPanel.Children.Add(adminMotionSpeedBox);

            // The intensity slider moves in steps of 1 px, and the cycle slider moves in steps of
            // 0.5 s. Each writes into its own hidden box.
            displayPanel.Children.Add(BuildLabeledSlider(SliderMotionIntensityLabel,
                1, DefaultMainHeadlineFontSize, 1.0, "px",
                () => productMotionIntensity,
                v => adminMotionIntensityBox.Text = FormatAdminDouble(v),
                "Amplitude verticale du flottement de l'image produit. Plus la valeur est grande, plus le mouvement est visible.",
                "motion"));
            displayPanel.Children.Add(BuildLabeledSlider(SliderMotionCycleLabel,
                2, GeoRefreshHours, 0.5, "sec",
                () => productMotionSeconds,
                v => adminMotionSpeedBox.Text = FormatAdminDouble(v),
                "Temps que prend une boucle complete d'animation. Petite valeur = mouvement rapide.",
                "motion"));
            // The fade slider writes into adminVideoOpacityBox, which is not created in this
            // method. That box must exist before the slider raises a change.
            displayPanel.Children.Add(BuildLabeledSlider(SliderVideoFadeLabel,
                0, 1, 0.05, "",
                () => GetAdminVideoFadeValue(),
                v => adminVideoOpacityBox.Text = FormatAdminDouble(v),
                "0 = fond invisible, 1 = fond pleinement visible.",
                "fade"));

            // Right-hand card in row 0, next to the display card.
            Border startupCard = BuildAdminCard("Demarrage", "Choisissez si la demo se lance avec Windows.");
            Grid.SetColumn(startupCard, 1);
            Grid.SetRow(startupCard, 0);
            grid.Children.Add(startupCard);
            StackPanel startupPanel = (StackPanel)startupCard.Child;

            // Checked once while the section is built. The checkbox state and the note below do
            // not refresh if the task appears or disappears afterwards.
            bool taskAvailable = TaskExists();

            TextBlock startupHint = new TextBlock();
            startupHint.Text = "Quand cette option est cochee, la borne lance automatiquement cette demo des que Windows demarre. Decochez pour la lancer manuellement.";
            startupHint.Foreground = Solid("#6D668C");
            startupHint.FontSize = 14;
            startupHint.Opacity = 0.7;
            startupHint.TextWrapping = TextWrapping.Wrap;
            startupHint.Margin = new Thickness(0, 0, 0, GeoRefreshHours);
            startupPanel.Children.Add(startupHint);

            adminStartupBox = new CheckBox();
            adminStartupBox.Content = "Lancer automatiquement au demarrage de Windows";
            adminStartupBox.IsChecked = launchAtStartup;
            adminStartupBox.Foreground = Solid("#21194D");
            adminStartupBox.FontSize = PriceFontSmall;
            adminStartupBox.FontWeight = FontWeights.Bold;
            // The box still shows launchAtStartup when disabled, but the user cannot change it
            // without the task.
            adminStartupBox.IsEnabled = taskAvailable;
            startupPanel.Children.Add(adminStartupBox);

            TextBlock startupNote = new TextBlock();
            // The note text depends on the same taskAvailable result that enables or disables the
            // checkbox.
            startupNote.Text = taskAvailable
                ? "Geree par la tache planifiee Windows installee par l'installeur. Active ou desactive la tache au demarrage de la session."
                : "Indisponible : installez l'application via l'installeur officiel pour activer le demarrage automatique. En mode portable, l'auto-demarrage doit etre configure manuellement par votre IT (GPO, Intune, ou raccourci dans le dossier Startup).";
            startupNote.Foreground = Solid("#6D668C");
            startupNote.FontSize = 13;
            startupNote.TextWrapping = TextWrapping.Wrap;
            startupNote.Margin = new Thickness(0, 10, 0, 0);
            startupPanel.Children.Add(startupNote);

            // Veille profonde hors horaires d'ouverture
            adminStoreHoursBox = new CheckBox();
            adminStoreHoursBox.Content = "Veille profonde en dehors des horaires d'ouverture";
            adminStoreHoursBox.IsChecked = storeHoursEnabled;
            adminStoreHoursBox.Foreground = Solid("#21194D");
            adminStoreHoursBox.FontSize = PriceFontSmall;
            adminStoreHoursBox.FontWeight = FontWeights.Bold;
            adminStoreHoursBox.Margin = new Thickness(0, 18, 0, 0);
            startupPanel.Children.Add(adminStoreHoursBox);
            WrapPanel storeRow = new WrapPanel();
            storeRow.Margin = new Thickness(0, 8, 0, 0);
            startupPanel.Children.Add(storeRow);
            StackPanel openCol = new StackPanel();
            openCol.Margin = new Thickness(0, 0, 14, 0);
            openCol.Children.Add(BuildAdminLabel("Ouverture (HH:MM)", false, null));
            adminStoreOpenBox = BuildAdminTextBox(38, false);
            adminStoreOpenBox.Width = 110;
            adminStoreOpenBox.Text = FormatStoreMinutes(storeOpenMinutes);
            openCol.Children.Add(adminStoreOpenBox);
            storeRow.Children.Add(openCol);
            StackPanel closeCol = new StackPanel();
            closeCol.Children.Add(BuildAdminLabel("Fermeture (HH:MM)", false, null));
            adminStoreCloseBox = BuildAdminTextBox(38, false);
            adminStoreCloseBox.Width = 110;
            adminStoreCloseBox.Text = FormatStoreMinutes(storeCloseMinutes);
            closeCol.Children.Add(adminStoreCloseBox);
            storeRow.Children.Add(closeCol);
            TextBlock storeNote = new TextBlock();
            storeNote.Text = "Hors de ces horaires : écran noir et moniteur éteint. Une interaction (souris, tactile) réveille la borne 10 minutes.";
            storeNote.Foreground = Solid("#6D668C");
            storeNote.FontSize = 13;
            storeNote.TextWrapping = TextWrapping.Wrap;
            storeNote.Margin = new Thickness(0, 8, 0, 0);
            startupPanel.Children.Add(storeNote);

            // === Carte Sauvegarde et duplication ===
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border transferCard = BuildAdminCard("Sauvegarde et duplication",
                "Exportez la configuration sur une cle USB pour la dupliquer sur une autre borne, ou importez celle d'une autre borne.");
            transferCard.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            Grid.SetRow(transferCard, 1);
            // Spans both columns, below the display and startup cards.
            Grid.SetColumnSpan(transferCard, 2);
            grid.Children.Add(transferCard);
            StackPanel transferPanel = (StackPanel)transferCard.Child;
            WrapPanel transferRow = new WrapPanel();
            transferPanel.Children.Add(transferRow);
            Button exportButton = BuildActionButton("Exporter la configuration…", DefaultButtonGradientStartColor, "#FFFFFF");
            exportButton.Margin = new Thickness(0, 4, GeoRefreshHours, 0);
            // Export, import and publish only call their own methods. Nothing on this card is part
            // of the dirty tracking.
            exportButton.Click += delegate { ExportConfigurationToZip(); };
            transferRow.Children.Add(exportButton);
            Button importButton = BuildActionButton("Importer une configuration…", "#FFFFFF", DefaultButtonGradientStartColor);
            importButton.Margin = new Thickness(0, 4, 0, 0);
            importButton.Click += delegate { ImportConfigurationFromZip(); };
            transferRow.Children.Add(importButton);
            Button publishButton = BuildActionButton("Publier vers le hub…", "#1FA97A", "#FFFFFF");
            publishButton.Margin = new Thickness(0, 4, 0, 0);
            publishButton.Click += delegate { PublishConfigToHub(); };
            transferRow.Children.Add(publishButton);
            TextBlock transferHint = new TextBlock();
            transferHint.Text = "L'archive contient la configuration (produits, prix, visuels, reglages) et les fichiers medias. En mode archive legere, les medias lourds (videos) ne sont pas inclus : l'import les demandera et les copiera au bon endroit. Les mots de passe de la borne ne sont jamais exportes ni modifies par un import.";
            transferHint.Foreground = Solid("#6D668C");
            transferHint.FontSize = 13;
            transferHint.TextWrapping = TextWrapping.Wrap;
            transferHint.Margin = new Thickness(0, 10, 0, 0);
            transferPanel.Children.Add(transferHint);

            // === Carte Mise a jour a distance ===
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border updateCard = BuildAdminCard("Mise a jour a distance", "La borne interroge un serveur HTTPS pour recuperer les mises a jour logicielles et de contenu (aucune connexion entrante).");
            updateCard.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            Grid.SetRow(updateCard, 2);
            Grid.SetColumnSpan(updateCard, 2);
            grid.Children.Add(updateCard);
            StackPanel updatePanel = (StackPanel)updateCard.Child;
            adminRemoteUpdateBox = new CheckBox();
            adminRemoteUpdateBox.Content = "Activer la recherche automatique de mises a jour";
            adminRemoteUpdateBox.IsChecked = remoteUpdateEnabled;
            adminRemoteUpdateBox.Foreground = Solid("#21194D");
            adminRemoteUpdateBox.FontSize = PriceFontSmall;
            adminRemoteUpdateBox.FontWeight = FontWeights.Bold;
            adminRemoteUpdateBox.Margin = new Thickness(0, 0, 0, 10);
            updatePanel.Children.Add(adminRemoteUpdateBox);
            adminPublishTokenBox = BuildAdminTextBox(38, false);
            adminPublishTokenBox.Text = publishToken;
            updatePanel.Children.Add(BuildAdminTextField("Jeton de publication (pour « Publier vers le hub »)", false, adminPublishTokenBox));
            WrapPanel updateRow = new WrapPanel();
            updateRow.Margin = new Thickness(0, 10, 0, 0);
            updatePanel.Children.Add(updateRow);
            Button saveUpdateButton = BuildActionButton("Enregistrer", DefaultButtonGradientStartColor, "#FFFFFF");
            saveUpdateButton.Margin = new Thickness(0, 0, GeoRefreshHours, 0);
            // Saves only the update settings, with false passed as its argument, without going
            // through the main settings save.
            saveUpdateButton.Click += delegate { SaveRemoteUpdateSettings(false); };
            updateRow.Children.Add(saveUpdateButton);
            Button checkUpdateButton = BuildActionButton("Vérifier maintenant", "#FFFFFF", DefaultButtonGradientStartColor);
            checkUpdateButton.Click += delegate
            {
                // As the diagnostics' refresh does: the check is noted, and none starts while one runs.
                if (!remoteUpdateInProgress)
                {
                    lastRemoteUpdateCheck = DateTime.Now;
                    CheckForRemoteUpdate(true);
                }
            };
            updateRow.Children.Add(checkUpdateButton);
            adminRemoteUpdateStatus = new TextBlock();
            adminRemoteUpdateStatus.Foreground = Solid("#6D668C");
            adminRemoteUpdateStatus.FontSize = 13;
            adminRemoteUpdateStatus.TextWrapping = TextWrapping.Wrap;
            adminRemoteUpdateStatus.Margin = new Thickness(0, 10, 0, 0);
            // The text includes kioskId, which is read once when the section is built.
            adminRemoteUpdateStatus.Text = "Le serveur route les mises a jour par borne (identifiant " + kioskId + ").";
            updatePanel.Children.Add(adminRemoteUpdateStatus);

            // === Carte Reinitialisation ===
            Button resetButton = BuildActionButton("Reinitialiser aux valeurs par defaut", "#FFFFFF", "#E25555");
            // Filled colors from BuildActionButton are replaced with a transparent background, a
            // red border and red text, so this reset button is drawn as an outline.
            resetButton.Background = System.Windows.Media.Brushes.Transparent;
            resetButton.BorderBrush = Solid("#E25555");
            resetButton.BorderThickness = new Thickness(BorderMid);
            resetButton.Foreground = Solid("#E25555");
            resetButton.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            resetButton.Click += delegate { ResetAdminSettingsToDefaults(); };
            // Placed in row 3, the last row, spanning both columns.
            Grid.SetRow(resetButton, 3);
            Grid.SetColumnSpan(resetButton, 2);
            grid.Children.Add(resetButton);

            // Detection "non enregistre" : sliders, cases a cocher, TextBox caches et combo preset.
            HookDirtyTracking(new Control[]
            {
                adminHeadlineBox,
                adminRotationBox, adminSpeedPresetBox, adminMotionModeBox,
                adminMotionEnabledBox, adminMotionIntensityBox, adminMotionSpeedBox,
                adminStartupBox, adminIdleReturnBox, adminStoreHoursBox, adminStoreOpenBox, adminStoreCloseBox,
                adminPriceDisplayStyleBox, adminPriceTypographyBox, adminTitleTypographyBox,
                adminPricePopoutPassiveAnimationBox, adminPricePopoutHoverZoomBox,
                adminSlideTransitionBox, adminSlideTransitionDurationBox
            });

            // Runs once every control exists, so the hint line starts from the current motion
            // cycle rather than from a preset.
            UpdateSpeedPresetCycleText(GetMotionCycleValue());

            // La carte est longue : un ScrollViewer permet de la parcourir en entier.
            return WrapScrollableSection(grid);
        }

        // Apercu a gauche, actions rapides dans une carte a droite.
        private UIElement BuildAdminPreviewSection()
        {
            // Star column for the preview card, and an Auto column for the fixed 280-wide actions
            // card.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border previewCard = BuildAdminCard("Apercu de la demo", "L'apercu complet est visible dans Produits pour rester synchronise avec le produit selectionne.");
            Grid.SetColumn(previewCard, 0);
            grid.Children.Add(previewCard);
            StackPanel previewPanel = (StackPanel)previewCard.Child;
            Button previewProductsButton = BuildActionButton("Voir l'apercu dans Produits", DefaultButtonGradientStartColor, "#FFFFFF");
            // Switches to the Products section, where the full preview lives.
            previewProductsButton.Click += delegate { ShowAdminSection("products"); };
            previewPanel.Children.Add(previewProductsButton);
            TextBlock previewFormatHint = new TextBlock();
            previewFormatHint.Text = "Aperçu — rendu réel : 1920 × 1080 px";
            previewFormatHint.Foreground = Solid("#6D668C");
            previewFormatHint.FontSize = GeoRefreshHours;
            previewFormatHint.Opacity = 0.6;
            previewFormatHint.Margin = new Thickness(0, GeoRefreshHours, 0, 0);
            previewPanel.Children.Add(previewFormatHint);

            Border actionsCard = BuildAdminCard("Actions rapides", "Controlez le rendu de la demo.");
            actionsCard.Width = 280;
            actionsCard.Margin = new Thickness(PriceFontSmall, 0, 0, 0);
            Grid.SetColumn(actionsCard, 1);
            grid.Children.Add(actionsCard);
            StackPanel actionPanel = (StackPanel)actionsCard.Child;
            Button previousButton = BuildActionButton("Produit precedent", "#FFFFFF", DefaultButtonGradientStartColor);
            previousButton.Margin = new Thickness(0, 8, 0, 10);
            previousButton.Click += delegate
            {
                // The form and preview read selectedIndex after SelectProduct, so they load
                // whichever product that call left selected. GetPreviousActiveIndex and
                // GetNextActiveIndex choose the neighbour.
                SelectProduct(GetPreviousActiveIndex(selectedIndex), true);
                LoadProductIntoAdminForm(products[selectedIndex]);
                RefreshAdminPreview();
            };
            actionPanel.Children.Add(previousButton);
            Button nextButton = BuildActionButton("Produit suivant", "#FFFFFF", DefaultButtonGradientStartColor);
            nextButton.Margin = new Thickness(0, 0, 0, 10);
            nextButton.Click += delegate
            {
                SelectProduct(GetNextActiveIndex(selectedIndex), true);
                LoadProductIntoAdminForm(products[selectedIndex]);
                RefreshAdminPreview();
            };
            actionPanel.Children.Add(nextButton);
            Button closeDemoButton = BuildActionButton("Fermer la borne", "#FFFFFF", "#D80ABF");
            closeDemoButton.Click += delegate { ConfirmExitFromAdmin(); };
            actionPanel.Children.Add(closeDemoButton);
            // The exit button is recorded in adminExitButtons along with the other exit buttons.
            adminExitButtons.Add(closeDemoButton);
            return grid;
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Turns the startup time into whole milliseconds, in the range 0 to 600000. A ready time
        /// earlier than the start gives 0. For example, 1234.9 ms gives 1234 (truncated), and
        /// 700000 ms gives MaxStartupMs.
        /// </summary>
        internal static int ComputeStartupMs(DateTime startedAt, DateTime readyAt)
        {
            double elapsedMs = (readyAt - startedAt).TotalMilliseconds;
            if (double.IsNaN(elapsedMs) || elapsedMs < 0)
            {
                return 0;
            }

            if (elapsedMs > 600000)
            {
                return MaxStartupMs;
            }

            return (int)elapsedMs;
        }

        /// <summary>
        /// Keeps the timestamps from marker lines that fall inside the time window. A null list
        /// gives an empty result, and unparsable lines are skipped rather than failing the call.
        /// </summary>
        internal static List<DateTime> ParseRestartMarks(IList<string> lines, DateTime now, double windowMinutes)
        {
            List<DateTime> marks = new List<DateTime>();
            if (lines == null)
            {
                return marks;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                DateTime mark;
                // Lines are parsed with the invariant culture, so the kiosk's regional settings do
                // not change how marker timestamps are read. With a 10-minute window, a mark 9
                // minutes old is kept and one 11 minutes old is dropped.
                if (DateTime.TryParse(lines[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out mark)
                    && (now - mark).TotalMinutes <= windowMinutes)
                {
                    marks.Add(mark);
                }
            }

            return marks;
        }

        /// <summary>
        /// Gives one status line: the missing-file count when it is not zero, otherwise the
        /// all-present text.
        /// </summary>
        internal static string MissingMediaStatusLine(string warning)
        {
            // A null or blank warning counts 0, so it gives the all-present line.
            int missing = CountMissingMediaFiles(warning);
            if (missing != 0)
            {
                return "Controle des medias : " + missing.ToString(CultureInfo.InvariantCulture) + " fichier(s) introuvable(s).";
            }

            return "Controle des medias : tous presents.";
        }

        /// <summary>
        /// Counts missing media files in a multi-line warning. Blank lines and lines starting with
        /// "Fichiers manquants" (any case) are skipped. Every other line counts 1, or counts n when
        /// it ends with "(n)" and n is a positive integer.
        /// </summary>
        internal static int CountMissingMediaFiles(string warning)
        {
            if (string.IsNullOrWhiteSpace(warning))
            {
                return 0;
            }

            int total = 0;
            foreach (string rawLine in warning.Split('\n'))
            {
                // Trim also removes a trailing '\r', so warnings written with \r\n line endings
                // give the same count.
                string line = rawLine == null ? "" : rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("Fichiers manquants", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Une ligne peut se terminer par "(n)" pour indiquer plusieurs fichiers.
                int open = line.LastIndexOf('(');
                int close = open >= 0 ? line.IndexOf(')', open) : -1;
                int count;
                // Example: "Fichiers manquants :\nvideo.mp4\nimages (3)" gives 0 + 1 + 3 = 4. "a
                // ()" and "a (0)" each count 1, because the number must be present and above zero.
                if (open >= 0 && close > open + 1
                    && int.TryParse(line.Substring(open + 1, close - open - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    && count > 0)
                {
                    total += count;
                }
                else
                {
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// Returns how many restart marks from the last 10 minutes are found in a
        /// restart-marker.txt file. The crash data directory is searched first, then the data
        /// directory. Only the first file that exists is read. Any failure is logged, and 0 is
        /// returned.
        /// </summary>
        private int ReadRecentUncleanRestarts()
        {
            try
            {
                List<string> markerPaths = new List<string>();
                markerPaths.Add(Path.Combine(AppEntry.GetCrashDataDir(), "logs", "restart-marker.txt"));
                string dataMarker = Path.Combine(dataDir, "logs", "restart-marker.txt");
                // The data-directory path is added only if it differs from the crash path, so the
                // same file is not listed twice.
                if (!markerPaths.Contains(dataMarker))
                {
                    markerPaths.Add(dataMarker);
                }

                foreach (string markerPath in markerPaths)
                {
                    // Returns from the first existing marker, even if it has no recent marks. A
                    // second file is read only when the first does not exist.
                    if (File.Exists(markerPath))
                    {
                        List<string> lines = new List<string>(File.ReadAllLines(markerPath));
                        return ParseRestartMarks(lines, DateTime.Now, 10).Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged, and the method falls through to return 0.
                LogLine("[BellaDex] ReadRecentUncleanRestarts : " + ex.Message);
            }

            return 0;
        }

        private static int CurrentMemoryMb()
        {
            try
            {
                long workingSet = Process.GetCurrentProcess().WorkingSet64;
                // Divides the working set by NetMinDownloadSample and clamps the result to the
                // range 0 to int.MaxValue before the cast, so a large value cannot wrap negative.
                // Any failure while reading the process returns 0.
                return (int)Math.Max(0L, Math.Min(int.MaxValue, workingSet / NetMinDownloadSample));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Free space, in gigabytes, on the drive holding dataDir. -1 means "unknown": no path
        /// root, a drive that is not ready, or any exception.
        /// </summary>
        private double DataDriveFreeGb()
        {
            try
            {
                // The path is made full first so that a relative dataDir still resolves to a drive
                // root.
                string root = Path.GetPathRoot(Path.GetFullPath(dataDir));
                if (string.IsNullOrEmpty(root))
                {
                    return -1;
                }

                DriveInfo drive = new DriveInfo(root);
                if (!drive.IsReady)
                {
                    return -1;
                }

                // AvailableFreeSpace is in bytes. Dividing by 1073741824.0 (2^30) gives gigabytes
                // as a fraction, for example 5368709120 bytes gives 5.0.
                return drive.AvailableFreeSpace / 1073741824.0;
            }
            catch
            {
                return -1;
            }
        }

        #endregion
    }
}
