/*
 * Builds the admin editor's form widgets and wires behaviour to them: category and family combos,
 * rich-text inputs, numeric filtering with clamping, required-field and placeholder feedback,
 * character counters, and file picker cards with previews. Most helpers create or take a control,
 * hook closures to its events and run the update once right away, so the first display matches the
 * current text. The family combo stores display labels, which FamilyLabelToKey and
 * FamilyKeyToLabel turn into keys and back, with the automatic label standing for an empty key.
 * Picker cards hide their bound TextBox and treat its Text as the single value, resolving it
 * through ResolveEditableAssetPath under the image or video directory. Error visuals share a red
 * tooltip tagged "admin-error", so the clear step removes only tooltips made here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MediaBrushes = System.Windows.Media.Brushes;
using Enumerable = System.Linq.Enumerable;
using FontFamily = System.Windows.Media.FontFamily;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using RichTextBox = System.Windows.Controls.RichTextBox;
using FlowDocument = System.Windows.Documents.FlowDocument;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using Span = System.Windows.Documents.Span;
using Setter = System.Windows.Setter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using SearchOption = System.IO.SearchOption;
using FileMode = System.IO.FileMode;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Color = System.Windows.Media.Color;
using BindingOperations = System.Windows.Data.BindingOperations;
using VirtualizingPanel = System.Windows.Controls.VirtualizingPanel;
using VirtualizationMode = System.Windows.Controls.VirtualizationMode;
using ScrollUnit = System.Windows.Controls.ScrollUnit;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Label of the first family entry. FamilyLabelToKey turns it, or any blank label, into the
        /// empty key, and FamilyKeyToLabel turns a blank key back into it, so the empty key means
        /// automatic family choice.
        /// </summary>
        private const string FamilyAutoLabel = "Automatique";
        /// <summary>
        /// Assigned by BuildAdminCategoryField. Each call replaces it with a new combo.
        /// </summary>
        private ComboBox adminCategoryComboBox;
        /// <summary>
        /// Assigned by BuildAdminFamilyField. Index 0 is the automatic entry, and the rest follow
        /// CategoryFamilyOrder without the "autres" key.
        /// </summary>
        private ComboBox adminFamilyComboBox;

        /// <summary>
        /// Overload with no tooltip key, which passes null to BuildAdminLabel.
        /// </summary>
        private UIElement BuildAdminComboField(string label, ComboBox combo)
        {
            return BuildAdminComboField(label, combo, null);
        }

        /// <summary>
        /// Stacks the label above the caller's combo with a 10-unit top gap. The combo is added as
        /// is, so it must not already have a parent, or WPF throws.
        /// </summary>
        private UIElement BuildAdminComboField(string label, ComboBox combo, string tooltipKey)
        {
            var panel = new StackPanel(){ Margin = new Thickness(0,10,0,0) };
            panel.Children.Add(BuildAdminLabel(label, false, tooltipKey));
            panel.Children.Add(combo);
            return panel;
        }

        // Champ Catégorie des produits DEMO : liste déroulante pré-remplie pour
        // guider l'admin vers les catégories de l'accueil (l'étiquette est
        // libre en texte, donc le mode editable permet aussi une saisie manuelle).
        private UIElement BuildAdminCategoryField()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(BuildFieldLabel("Categorie", false));
            adminCategoryComboBox = BuildSimpleCombo(new[] { "Casque", "Clavier", "Souris", "Manette", "Volant", "Autre" });
            // Editable so a category outside the list can be typed. Text search is off so typing
            // is not auto-completed into a listed entry.
            adminCategoryComboBox.IsEditable = true;
            adminCategoryComboBox.IsTextSearchEnabled = false;
            adminCategoryComboBox.MinHeight = 40;
            // Three triggers cover the ways the value changes: picking an item, typing a key, and
            // leaving the field. Each one syncs the backing value before it refreshes the preview.
            adminCategoryComboBox.SelectionChanged += (s, e) => { SyncAdminCategoryBackingFromCombo(); RefreshAdminPreview(); };
            adminCategoryComboBox.KeyUp += (s, e) => { SyncAdminCategoryBackingFromCombo(); RefreshAdminPreview(); };
            adminCategoryComboBox.LostKeyboardFocus += (s, e) => { SyncAdminCategoryBackingFromCombo(); RefreshAdminPreview(); };
            panel.Children.Add(adminCategoryComboBox);
            // Saisie libre (champ legacy) masquée.
            adminCategoryBox = new TextBox();
            adminCategoryBox.Visibility = Visibility.Collapsed;
            panel.Children.Add(adminCategoryBox);
            return panel;
        }

        // Sélecteur de famille : automatique ou une famille précise (hors « autres »).
        private UIElement BuildAdminFamilyField()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(BuildFieldLabel("Famille (accueil par catégories)", false));
            // Automatic goes first, so SelectedIndex 0 below selects it. The other families follow
            // CategoryFamilyOrder.
            var items = new List<string> { FamilyAutoLabel };
            foreach (var key in CategoryFamilyOrder)
            {
                // The catch-all "autres" family is left out, so it cannot be picked explicitly.
                if (key != "autres")
                    items.Add(DefaultFamilyDisplay(key));
            }
            adminFamilyComboBox = BuildSimpleCombo(items.ToArray());
            adminFamilyComboBox.IsEditable = false;
            adminFamilyComboBox.MinHeight = 40;
            adminFamilyComboBox.SelectedIndex = 0;
            // Unlike the category combo, there is no backing sync here: a change only refreshes
            // the preview.
            adminFamilyComboBox.SelectionChanged += (s, e) => RefreshAdminPreview();
            panel.Children.Add(adminFamilyComboBox);
            return panel;
        }

        /// <summary>
        /// Counterpart of FamilyLabelToKey for stored keys. A null, empty or whitespace key shows
        /// the automatic label, and any other key gets its display name.
        /// </summary>
        private static string FamilyKeyToLabel(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return FamilyAutoLabel;
            return DefaultFamilyDisplay(key);
        }

        /// <summary>
        /// Matches on a trimmed, lowercase prefix, so a label only has to start with the family
        /// stem. "Claviers" gives "claviers" and " Souris pro " gives "souris". Anything unmatched,
        /// as well as blanks and the automatic label, gives the empty key, the same as automatic.
        /// </summary>
        private static string FamilyLabelToKey(string label)
        {
            if (string.IsNullOrWhiteSpace(label) || label == FamilyAutoLabel)
                return "";
            var normalized = label.Trim().ToLowerInvariant();
            if (normalized.StartsWith("casque")) return "casques";
            if (normalized.StartsWith("clavier")) return "claviers";
            if (normalized.StartsWith("souris")) return "souris";
            if (normalized.StartsWith("manette")) return "manettes";
            if (normalized.StartsWith("simulation")) return "simulation";
            return "";
        }

        /// <summary>
        /// The fixed 98-unit height with an auto vertical scrollbar makes long text scroll inside
        /// the box instead of growing the form. Zero page padding lets text sit against the box's
        /// own padding, and the transparent document background lets the white box show through.
        /// </summary>
        private RichTextBox BuildAdminRichTextInputBox()
        {
            var box = new RichTextBox();
            box.Height = 98;
            box.Padding = new Thickness(11, 8, 11, 8);
            box.FontSize = 14;
            box.Background = Solid("#FFFFFF");
            box.Foreground = Solid("#21194D");
            box.BorderBrush = Solid("#E5D9F4");
            box.BorderThickness = new Thickness(1);
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.Document = new FlowDocument();
            box.Document.PagePadding = new Thickness(0);
            box.Document.Background = Brushes.Transparent;
            return box;
        }

        private UIElement BuildAdminRichTextField(string label, string help, RichTextBox box)
        {
            return BuildAdminRichTextField(label, help, box, null);
        }

        /// <summary>
        /// Adds the label, then a help line only when help has non-whitespace text, then the box. A
        /// null tooltipKey is passed on unchanged.
        /// </summary>
        private UIElement BuildAdminRichTextField(string label, string help, RichTextBox box, string tooltipKey)
        {
            var panel = new StackPanel(){ Margin = new Thickness(0,10,0,0) };
            panel.Children.Add(BuildAdminLabel(label, false, tooltipKey));
            if (!string.IsNullOrWhiteSpace(help))
                panel.Children.Add(BuildAdminFieldHelp(help));
            panel.Children.Add(box);
            return panel;
        }

        /// <summary>
        /// Muted, wrapping hint text with a 5-unit bottom gap before the input below it.
        /// </summary>
        private TextBlock BuildAdminFieldHelp(string text)
        {
            return new TextBlock()
            {
                Text = text,
                Foreground = Solid("#6D668C"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,0,0,5)
            };
        }

        // Attache un compteur discret "N / max" sous un champ texte à limite stricte.
        // Passe en rouge dès que la limite est dépassée.
        private TextBlock AttachCharCounter(TextBox box, int max)
        {
            var counter = new TextBlock();
            counter.FontSize = 12;
            counter.Foreground = Solid("#6D668C");
            counter.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            counter.Margin = new Thickness(0,4,0,0);
            Action update = () =>
            {
                int len = box.Text == null ? 0 : box.Text.Length;
                counter.Text = len + " / " + max;
                counter.Foreground = len > max ? Solid("#E25555") : Solid("#6D668C");
            };
            box.TextChanged += (s, e) => update();
            update();
            return counter;
        }

        // Impose un nombre : PreviewTextInput bloque tout caractère qui n'est pas un
        // chiffre (un point/virgule est aussi bloqué pour les champs entiers), et le
        // collage passe par le même filtre. A la perte de focus, une valeur hors
        // plage est ramenée dans les bornes.
        private void RestrictToNumeric(TextBox box, double min, double max, bool allowDecimal)
        {
            if (box == null)
                return;
            // The border read here is what gets restored later, so any border styling must be set
            // on the box before this call.
            var defaultBrush = box.BorderBrush;
            var defaultThickness = box.BorderThickness;
            // Setting Handled drops the typed characters. Only the inserted chunk is checked, not
            // the whole resulting text.
            box.PreviewTextInput += (sender, e) => e.Handled = !IsAdminNumericInput(e.Text, allowDecimal);
            DataObject.AddPastingHandler(box, (sender, e) =>
            {
                // A paste without a text format is cancelled outright. A text paste must consist
                // entirely of allowed characters, so pasting " 42" with a leading space is refused
                // as a whole.
                if (!e.DataObject.GetDataPresent(DataFormats.Text))
                {
                    e.CancelCommand();
                    return;
                }
                var pasted = e.DataObject.GetData(DataFormats.Text) as string;
                if (!IsAdminNumericInput(pasted, allowDecimal))
                    e.CancelCommand();
            });
            // La bordure rouge ne suit que l'erreur reellement visible : des que
            // l'admin saisit une valeur valide, le feedback d'un clamp precedent
            // est efface sans attendre de quitter le champ.
            box.TextChanged += (sender, e) =>
            {
                // Edits made while the box has keyboard focus clear the feedback. Programmatic
                // changes made while it is unfocused leave the current border and tooltip as they
                // are.
                if (box.IsKeyboardFocusWithin)
                    ClearNumericClampFeedback(box, defaultBrush, defaultThickness);
            };
            box.LostFocus += (sender, e) =>
            {
                double value;
                // Blank or unparsable text counts as invalid.
                var wasInvalid = !TryParseAdminNumericText(box.Text, out value);
                if (!wasInvalid)
                {
                    // With min 0 and max 100, 150 becomes 100, and the 50-unit difference flags
                    // feedback. 100.00005 is also clamped to 100, but the difference is under
                    // 0.0001, so no feedback is shown.
                    var clamped = ClampDouble(value, min, max);
                    // wasInvalid passe aussi à true si la valeur a été clampée : ça déclenche bien le feedback visuel (bordure rouge + tooltip).
                    wasInvalid = Math.Abs(clamped - value) > 0.0001;
                    value = clamped;
                }
                else
                {
                    // Unparsable text is replaced by min. For example, a field emptied with range
                    // 1 to 10 becomes "1" and gets the red border.
                    value = min;
                }
                // The text is rewritten in canonical form even when valid, so integer fields
                // always end up holding a rounded whole number.
                box.Text = FormatAdminNumericValue(value, allowDecimal);
                if (wasInvalid)
                    SetNumericClampFeedback(box, min, max);
                else
                    ClearNumericClampFeedback(box, defaultBrush, defaultThickness);
            };
        }

        /// <summary>
        /// Every character must be a digit, or also '.' or ',' when decimals are allowed. Null or
        /// empty text never matches, which also cancels empty pastes. Signs, spaces and exponents
        /// are never accepted.
        /// </summary>
        private static bool IsAdminNumericInput(string text, bool allowDecimal)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            var pattern = allowDecimal ? @"^[0-9.,]+$" : @"^[0-9]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, pattern);
        }

        /// <summary>
        /// After trimming, tries TryParseFlexibleDouble first. If that fails, it parses with the
        /// invariant culture after replacing every ',' with '.', so "3,5" reads as 3.5.
        /// </summary>
        private static bool TryParseAdminNumericText(string text, out double value)
        {
            var trimmed = SafeTrim(text);
            if (TryParseFlexibleDouble(trimmed, out value))
                return true;
            return double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Integer fields round with Math.Round's default round-half-to-even before the int cast,
        /// so 2.5 becomes "2" and 3.5 becomes "4". Decimal fields go through FormatAdminDouble.
        /// </summary>
        private static string FormatAdminNumericValue(double value, bool allowDecimal)
        {
            if (!allowDecimal)
                return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            return FormatAdminDouble(value);
        }

        /// <summary>
        /// Limits within 0.0001 of a whole number print without decimals, so 10.00005 prints "10"
        /// and the clamp tooltip shows plain bounds. Other limits use FormatAdminDouble.
        /// </summary>
        private static string FormatNumericLimit(double value)
        {
            if (Math.Abs(value - Math.Round(value)) < 0.0001)
                return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            return FormatAdminDouble(value);
        }

        private ToolTip BuildAdminErrorToolTip(string message)
        {
            // The "admin-error" Tag marks tooltips built here, so ClearNumericClampFeedback
            // removes only these and leaves any other tooltip in place.
            return new ToolTip()
            {
                Tag = "admin-error",
                Content = message,
                Foreground = Solid("#E25555"),
                Background = Solid("#FFFFFF"),
                BorderBrush = Solid("#E25555"),
                BorderThickness = new Thickness(1),
                FontSize = 14,
                Padding = new Thickness(10, 6, 10, 6)
            };
        }

        private void SetNumericClampFeedback(TextBox box, double min, double max)
        {
            if (box == null)
                return;
            // Sets a 2-unit red border and a tooltip giving the range, such as "Valeur clampée
            // entre 1 et 10". This replaces any tooltip the box already had.
            box.BorderBrush = Solid("#E25555");
            box.BorderThickness = new Thickness(2);
            box.ToolTip = BuildAdminErrorToolTip("Valeur clampée entre " + FormatNumericLimit(min) + " et " + FormatNumericLimit(max));
        }

        private void ClearNumericClampFeedback(TextBox box, Brush defaultBrush, Thickness defaultThickness)
        {
            if (box == null)
                return;
            // Restores the border captured when the behaviour was attached. A tooltip is removed
            // only if it carries the admin-error tag.
            ToolTip existingTip = box.ToolTip as ToolTip;
            if (existingTip != null && object.Equals(existingTip.Tag, "admin-error"))
                box.ToolTip = null;
            box.BorderBrush = defaultBrush;
            box.BorderThickness = defaultThickness;
        }

        // Champ obligatoire : rouge tant qu'il est vide, normal sinon. Le warning « requis » sous le champ
        // (adminRequiredWarnings) suit la même condition.
        private void AttachRequiredValidation(TextBox box, string fieldName)
        {
            // Whitespace-only text counts as empty.
            if (box == null)
                return;
            Brush defaultBrush = box.BorderBrush;
            Thickness defaultThickness = box.BorderThickness;
            TextBlock warning;
            // The warning is looked up once, at attach time, so it must already be registered in
            // adminRequiredWarnings. If there is no entry, no warning line is shown.
            adminRequiredWarnings.TryGetValue(box, out warning);
            Action update = () =>
            {
                bool isEmpty = string.IsNullOrWhiteSpace(box.Text);
                box.BorderBrush = isEmpty ? Solid("#E25555") : defaultBrush;
                box.BorderThickness = isEmpty ? new Thickness(2) : defaultThickness;
                // A filled field gets a null tooltip, which drops any tooltip it had before.
                box.ToolTip = isEmpty ? BuildAdminErrorToolTip(fieldName + " requis") : null;
                if (warning != null)
                    warning.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            };
            box.TextChanged += (s, e) => update();
            box.LostKeyboardFocus += (s, e) => update();
            // Loaded reruns the check each time the box is loaded, and the direct call sets the
            // initial state.
            box.Loaded += (s, e) => update();
            update();
        }

        private void AttachPlaceholder(TextBox box, string placeholder)
        {
            if (box == null)
                return;
            TextBlock placeholderLabel;
            // Only works if a label is already registered for this box. Otherwise it returns
            // without hooking any events.
            if (!adminPlaceholderLabels.TryGetValue(box, out placeholderLabel))
                return;

            placeholderLabel.Text = placeholder;
            Action update = () =>
            {
                // Masqué dès que le champ a le focus, même vide.
                placeholderLabel.Visibility = string.IsNullOrEmpty(box.Text) && !box.IsKeyboardFocusWithin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            };
            box.TextChanged += (s, e) => update();
            box.GotKeyboardFocus += (s, e) => update();
            box.LostKeyboardFocus += (s, e) => update();
            box.Loaded += (s, e) => update();
            update();
        }

        /// <summary>
        /// Turns a TextBox holding a file reference into a card with a thumbnail, a title, the file
        /// status and buttons. target.Text stays the only value, and the card refreshes on every
        /// TextChanged, so whatever writes that text drives the display. filter must not be null. A
        /// filter that starts with neither "Images" nor "Videos" gets no preview button and
        /// resolves files under imageDir.
        /// </summary>
        private UIElement BuildFriendlyPickerCard(string label, TextBox target, string filter, bool showImagePreview, string formatHint = null, string tooltipKey = null, bool allowClear = false)
        {
            // Le filtre détermine le type de sélecteur (images ou vidéos) et le dossier
            // dans lequel les fichiers sont cherchés pour l'affichage.
            target.Visibility = Visibility.Collapsed;
            bool isImagePicker = filter.StartsWith("Images", StringComparison.OrdinalIgnoreCase);
            bool isVideoPicker = filter.StartsWith("Videos", StringComparison.OrdinalIgnoreCase);
            string directory = isVideoPicker ? videoDir : imageDir;

            Border card = new Border();
            card.Background = Solid("#FCFAFF");
            card.BorderBrush = Solid("#E5D9F4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(14);
            card.Padding = new Thickness(12);
            card.Margin = new Thickness(0,10,0,0);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(){ Width = GridLength.Auto });   // miniature
            grid.ColumnDefinitions.Add(new ColumnDefinition(){ Width = new GridLength(1, GridUnitType.Star) }); // nom
            grid.ColumnDefinitions.Add(new ColumnDefinition(){ Width = GridLength.Auto });   // boutons
            card.Child = grid;

            // Miniature : toujours présente pour que les colonnes des cartes s'alignent entre elles.
            // Vide pour les fichiers sans aperçu visuel.
            Border thumbBorder = new Border();
            // A fixed 62 by 46 size keeps the name column at the same offset on every card.
            thumbBorder.Width = 62;
            thumbBorder.Height = 46;
            thumbBorder.Background = Solid("#F5EEFF");
            thumbBorder.BorderBrush = Solid("#E5D9F4");
            thumbBorder.BorderThickness = new Thickness(1);
            thumbBorder.CornerRadius = new CornerRadius(10);
            thumbBorder.Margin = new Thickness(0,0,12,0);
            grid.Children.Add(thumbBorder);

            Image image = new Image();
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            image.Margin = new Thickness(6);
            thumbBorder.Child = image;

            StackPanel texts = new StackPanel();
            texts.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            if (HasAdminTooltip(tooltipKey))
            {
                texts.Children.Add(BuildLabelWithHelp(label, tooltipKey));
            }
            else
            {
                TextBlock title = new TextBlock();
                title.Text = label;
                title.Foreground = Solid("#21194D");
                title.FontSize = 14;
                title.FontWeight = FontWeights.Bold;
                texts.Children.Add(title);
            }

            if (!string.IsNullOrWhiteSpace(formatHint))
            {
                TextBlock formatLabel = new TextBlock();
                formatLabel.Text = formatHint;
                formatLabel.Foreground = Solid("#6D668C");
                formatLabel.FontSize = 12;
                formatLabel.Opacity = 0.6;
                formatLabel.TextWrapping = TextWrapping.Wrap;
                formatLabel.Margin = new Thickness(0,2,0,2);
                texts.Children.Add(formatLabel);
            }

            TextBlock fileName = new TextBlock();
            fileName.Text = "Aucun fichier sélectionné";
            fileName.Foreground = Solid("#6D668C");
            fileName.FontSize = 12;
            fileName.TextTrimming = TextTrimming.CharacterEllipsis;
            texts.Children.Add(fileName);

            // Pile de boutons : « Remplacer » au-dessus, puis « Retirer » et l'aperçu le cas échéant.
            StackPanel pickerButtons = new StackPanel();
            pickerButtons.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(pickerButtons, 2);
            grid.Children.Add(pickerButtons);

            Button btn = BuildActionButton("Remplacer", "#FFFFFF", DefaultButtonGradientStartColor);
            btn.Padding = new Thickness(14,8,14,8);
            // Remplacer passes the hidden target and the filter to ChooseFile. The card itself
            // reacts only through target's TextChanged.
            btn.Click += (s, e) => ChooseFile(target, filter);
            pickerButtons.Children.Add(btn);

            if (allowClear)
            {
                // Retirer : vide simplement le champ.
                Button removeBtn = BuildActionButton("Retirer", "#FFFFFF", "#E25555");
                removeBtn.FontSize = 14;
                removeBtn.Padding = new Thickness(12,7,12,7);
                removeBtn.Margin = new Thickness(0,8,0,0);
                // Emptying the text triggers refreshPicker, which resets the status, the thumbnail
                // and the preview button.
                removeBtn.Click += (s, e) => target.Text = "";
                pickerButtons.Children.Add(removeBtn);
            }

            // Declared before refreshPicker so the closure can enable or disable it. It stays null
            // for pickers that are neither image nor video.
            Button previewButton = null;

            // Image : un bouton « Voir en grand » ouvre l'image dans une fenêtre modale.
            // Vidéo : « Prévisualiser » ouvre le lecteur.
            if (isImagePicker)
            {
                previewButton = BuildActionButton(char.ConvertFromUtf32(128065) + " Voir en grand", "#FFFFFF", DefaultButtonGradientStartColor);
                previewButton.FontSize = 14;
                previewButton.Padding = new Thickness(12,7,12,7);
                previewButton.Margin = new Thickness(0,8,0,0);
                // The path is read from target.Text at click time, not when the card is built.
                previewButton.Click += (s, e) => OpenImageAssetPreview(target.Text, directory, label);
                pickerButtons.Children.Add(previewButton);
            }
            else if (isVideoPicker)
            {
                previewButton = BuildActionButton("▶ Prévisualiser", "#FFFFFF", DefaultButtonGradientStartColor);
                previewButton.FontSize = 14;
                previewButton.Padding = new Thickness(12,7,12,7);
                previewButton.Margin = new Thickness(0,8,0,0);
                previewButton.Click += (s, e) => OpenVideoAssetPreview(target.Text, directory, label);
                pickerButtons.Children.Add(previewButton);
            }

            Action refreshPicker = () =>
            {
                // Mise à jour : nom de fichier + vérification d'existence + miniature.
                string value = SafeTrim(target.Text);
                // A blank or whitespace-only value resets the card to its empty state and disables
                // preview.
                if (value.Length == 0)
                {
                    fileName.Text = "Aucun fichier sélectionné";
                    fileName.Foreground = Solid("#6D668C");
                    fileName.Opacity = 1;
                    fileName.ToolTip = null;
                    image.Source = null;
                    if (previewButton != null) previewButton.IsEnabled = false;
                    return;
                }

                string resolved = value;
                bool exists = false;
                // A resolution failure is logged and treated as a missing file. The tooltip then
                // shows the raw value, because resolved still holds it.
                try
                {
                    resolved = ResolveEditableAssetPath(directory, value);
                    exists = File.Exists(resolved);
                }
                catch (Exception ex)
                {
                    LogLine("[BellaDex] BuildFriendlyPickerCard : " + ex.Message);
                }

                if (exists)
                {
                    fileName.Text = "✓ " + Path.GetFileName(resolved);
                    fileName.Foreground = Solid("#1F8A4C");
                    fileName.Opacity = 0.85;
                    fileName.ToolTip = resolved;
                    // A thumbnail is shown for image pickers, or when showImagePreview asks for
                    // one. A video picker without that flag keeps an empty thumbnail box.
                    image.Source = (showImagePreview || isImagePicker) ? LoadBitmapFromPath(resolved) : null;
                    if (previewButton != null) previewButton.IsEnabled = true;
                }
                else
                {
                    fileName.Text = "⚠ Fichier introuvable";
                    fileName.Foreground = Solid("#E25555");
                    fileName.Opacity = 1;
                    fileName.ToolTip = resolved;
                    image.Source = null;
                    if (previewButton != null) previewButton.IsEnabled = false;
                }
            };
            target.TextChanged += (s, e) => refreshPicker();
            // Loaded checks File.Exists again whenever the card is shown, so the status reflects
            // the disk at that moment.
            target.Loaded += (s, e) => refreshPicker();
            refreshPicker();

            // On retourne la carte avec la textbox invisible attachée derrière (pour le binding de l'admin).
            StackPanel wrapper = new StackPanel();
            wrapper.Children.Add(card);
            wrapper.Children.Add(target);
            return wrapper;
        }

        /// <summary>
        /// Returns the resolved path only when the file exists. Blank input, a missing file or an
        /// exception during resolution all give null.
        /// </summary>
        private string GetExistingEditableAssetPath(string directory, string input)
        {
            string value = SafeTrim(input);
            if (value.Length == 0)
                return null;
            try
            {
                string path = ResolveEditableAssetPath(directory, value);
                return File.Exists(path) ? path : null;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] GetExistingEditableAssetPath : " + ex.Message);
                return null;
            }
        }

        private ImageSource LoadBitmapFromPath(string path)
        {
            // Charge en mémoire (OnLoad) pour ne pas garder le fichier verrouillé sur le disque.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // new Uri needs an absolute path. A relative one throws, which is caught and
                // returns null.
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so it can be shared across threads and
                // controls.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] LoadBitmapFromPath : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gives two different toasts: one when no file is found on disk, another when the file
        /// does not load as an image. The dialog is modal, owned by this window and centred on it,
        /// and ShowDialog blocks until Fermer or Escape closes it.
        /// </summary>
        private void OpenImageAssetPreview(string input, string directory, string title)
        {
            string path = GetExistingEditableAssetPath(directory, input);
            if (string.IsNullOrWhiteSpace(path))
            {
                ShowAdminToast("Fichier introuvable", false);
                return;
            }
            ImageSource source = LoadBitmapFromPath(path);
            if (source == null)
            {
                ShowAdminToast("Image illisible", false);
                return;
            }

            Window dialog = new Window();
            dialog.Owner = this;
            dialog.Title = title;
            dialog.Width = 800;
            dialog.Height = 600;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Background = Solid("#11121F");

            Grid grid = new Grid();
            // The image row takes the remaining height, and the footer row sizes to its button.
            grid.RowDefinitions.Add(new RowDefinition(){ Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition(){ Height = GridLength.Auto });
            dialog.Content = grid;

            Image img = new Image();
            img.Source = source;
            img.Stretch = System.Windows.Media.Stretch.Uniform;
            img.Margin = new Thickness(18);
            grid.Children.Add(img);

            StackPanel footer = new StackPanel();
            footer.Orientation = Orientation.Horizontal;
            footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            footer.Margin = new Thickness(18,0,18,18);
            Grid.SetRow(footer, 1);
            grid.Children.Add(footer);

            Button closeButton = BuildActionButton("Fermer", "#FFFFFF", DefaultButtonGradientStartColor);
            closeButton.Click += (s, e) => dialog.Close();
            footer.Children.Add(closeButton);

            dialog.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    // Escape is marked handled before the dialog closes, so the key press goes no
                    // further.
                    e.Handled = true;
                    dialog.Close();
                }
            };

            dialog.ShowDialog();
        }
    }
}
