/*
 * Builds the admin panel's section buttons and the product editor's step controls, and switches
 * the product form between a classic view and a four-step guided mode. The wizard checkbox, the
 * step chips and the Previous/Next buttons all go through ShowProductStep. That method clamps the
 * step, stores it in adminProductStep, shows or collapses the form cards, recolours the chips and
 * relabels the Next button. On the last guided step it runs the product preflight and shows either
 * its issues or an all-clear message, and OnStepNext then saves instead of advancing.
 * BuildProductStepBar clears adminStepChips and adminStepChipTexts, so both lists must already
 * exist when it runs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        // ================================================================
        //  Onglets Admin + étapes du mode assistant
        // ================================================================

        private static readonly string[] AdminStepTitles = new string[] { "Identité et contenu", "Médias", "Prix", "Vérification" };
        /// <summary>
        /// True while guided mode is on; ShowProductStep reads it to decide which cards to show,
        /// and chip clicks are ignored while it is false.
        /// </summary>
        private bool adminWizardMode;
        /// <summary>
        /// Current step, kept in 1..4 by ShowProductStep; unchecking guided mode re-shows this same
        /// step rather than resetting it.
        /// </summary>
        private int adminProductStep;
        private CheckBox adminWizardToggle;
        private Button adminUndoButton;
        private StackPanel adminStepBar;
        /// <summary>
        /// Parallel to adminStepChipTexts: entry i belongs to step i + 1, which ShowProductStep
        /// relies on when it highlights the current chip.
        /// </summary>
        private List<Border> adminStepChips;
        private List<TextBlock> adminStepChipTexts;
        private Grid adminStepNavRow;
        private Button adminStepPrevButton;
        private Button adminStepNextButton;

        /// <summary>Bouton standard admin avec click section.</summary>
        private Button BuildAdminNavButton(string title, string subtitle, string section)
        {
            Button b = new Button();
            // The section key is kept on the button itself and read back from Tag in the Click
            // handler, so changing Tag later changes which section opens.
            b.Tag = section;
            b.Margin = new Thickness(0, 0, 0, 10);
            b.Padding = new Thickness(GeoRefreshHours);
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
            b.BorderThickness = new Thickness(1);
            ApplyRoundedButtonTemplate(b, GeoRefreshHours);
            ApplyHoverPressFeedback(b);
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border icon = new Border();
            icon.Width = 32;
            icon.Height = 32;
            icon.CornerRadius = new CornerRadius(9);
            icon.BorderBrush = SolidWithAlpha("#FFFFFF", 180);
            icon.BorderThickness = new Thickness(BorderMid);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.Child = new TextBlock
            {
                Text = section == "products" ? "P" : section == "staff" ? "$" : section == "visuals" ? "V" : section == "settings" ? "S" : "A",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            g.Children.Add(icon);

            StackPanel sp = new StackPanel();
            Grid.SetColumn(sp, 1);
            g.Children.Add(sp);
            sp.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold
            });
            sp.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = Solid("#E8DFFF"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            b.Content = g;
            b.Click += delegate(object sender, RoutedEventArgs e)
            {
                Button btn = (Button)sender;
                ShowAdminSection((string)btn.Tag);
            };
            return b;
        }

        /// <summary>Activer/désactiver le mode assistant. Coche → afficher seulement l’étape courante.</summary>
        private System.Windows.UIElement BuildProductStepBar()
        {
            StackPanel root = new StackPanel();
            root.Margin = new Thickness(0, 14, 0, 0);

            adminWizardToggle = new CheckBox();
            adminWizardToggle.Content = "Mode assistant (guidé, étape par étape)";
            adminWizardToggle.Foreground = Solid("#21194D");
            adminWizardToggle.FontSize = 14;
            adminWizardToggle.FontWeight = FontWeights.Bold;
            adminWizardToggle.IsChecked = adminWizardMode;
            adminWizardToggle.Margin = new Thickness(0, 0, 0, 10);
            // Checking always restarts the guide at step 1, while unchecking keeps the current
            // step and, with guided mode off, every form card becomes visible again.
            adminWizardToggle.Checked += delegate {
                adminWizardMode = true; ShowProductStep(1);
            };
            adminWizardToggle.Unchecked += delegate {
                adminWizardMode = false; ShowProductStep(adminProductStep);
            };

            StackPanel toggleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            toggleRow.Children.Add(adminWizardToggle);
            toggleRow.Children.Add(new Border { Width = 18 });

            // Undo / Redo — toujours visibles (mode classique ET assistant).
            adminUndoButton = BuildActionButton("↶ Annuler", "#FFFFFF", DefaultButtonGradientStartColor);
            adminUndoButton.Margin = new Thickness(0, 0, 8, 0);
            adminUndoButton.Click += delegate { UndoProductEdit(); };
            toggleRow.Children.Add(adminUndoButton);

            adminRedoButton = BuildActionButton("↷ Rétablir", "#FFFFFF", DefaultButtonGradientStartColor);
            adminRedoButton.Click += delegate { RedoProductEdit(); };
            toggleRow.Children.Add(adminRedoButton);

            root.Children.Add(toggleRow);

            adminStepBar = new StackPanel();
            adminStepBar.Orientation = System.Windows.Controls.Orientation.Horizontal;
            // Emptied before refilling so that a second build does not leave stale chips ahead of
            // the new ones and shift the index-to-step mapping.
            adminStepChips.Clear();
            adminStepChipTexts.Clear();
            for (int i = 0; i < AdminStepTitles.Length; i++)
            {
                // Copied on each pass so every handler keeps its own step number; capturing the
                // shared loop variable would give 4 in every handler, so 5 after the +1, which
                // ShowProductStep clamps to 4.
                int idx = i + 1;
                Border chip = new Border();
                chip.CornerRadius = new CornerRadius(14);
                chip.Padding = new Thickness(16, 8, 16, 8);
                chip.Margin = new Thickness(0, 0, 8, 0);
                chip.Cursor = System.Windows.Input.Cursors.Hand;
                TextBlock label = new TextBlock();
                label.Text = idx + ". " + AdminStepTitles[i];
                label.FontSize = 14;
                label.FontWeight = FontWeights.SemiBold;
                chip.Child = label;
                chip.MouseLeftButtonUp += delegate {
                    // Chips only navigate in guided mode; in classic mode the bar is collapsed
                    // anyway.
                    if (adminWizardMode) ShowProductStep(idx);
                };
                adminStepChips.Add(chip);
                adminStepChipTexts.Add(label);
                adminStepBar.Children.Add(chip);
            }
            root.Children.Add(adminStepBar);
            return root;
        }

        /// <summary>Barre Précédent / Suivant du mode assistant. Le bouton Suivant porte aussi l'Enregistrement final.</summary>
        private System.Windows.UIElement BuildStepNavRow()
        {
            adminStepNavRow = new Grid();
            adminStepNavRow.Margin = new Thickness(0, 16, 0, 0);
            adminStepNavRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            adminStepNavRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            adminStepNavRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            adminStepPrevButton = BuildActionButton("← Précédent", "#FFFFFF", DefaultButtonGradientStartColor);
            adminStepPrevButton.Height = 44;
            // At step 1 this asks for step 0, which ShowProductStep clamps back to 1; the button
            // is also disabled there.
            adminStepPrevButton.Click += delegate { ShowProductStep(adminProductStep - 1); };
            Grid.SetColumn(adminStepPrevButton, 0);
            adminStepNavRow.Children.Add(adminStepPrevButton);

            adminStepNextButton = BuildActionButton("Suivant →", DefaultButtonGradientStartColor, "#FFFFFF");
            adminStepNextButton.Height = 44;
            adminStepNextButton.Click += delegate { OnStepNext(); };
            Grid.SetColumn(adminStepNextButton, 2);
            adminStepNavRow.Children.Add(adminStepNextButton);
            return adminStepNavRow;
        }

        private void OnStepNext()
        {
            // Once the last step (4) is reached, the same button saves through the preflight path
            // instead of advancing, matching the label ShowProductStep sets.
            if (adminProductStep >= AdminStepTitles.Length)
            {
                SaveAdminProductWithPreflight();
            }
            else
            {
                ShowProductStep(adminProductStep + 1);
            }
        }

        /// <summary>
        /// Accepts null so ShowProductStep can run before every card has been built; Collapsed
        /// rather than Hidden so hidden cards take no layout space.
        /// </summary>
        private static void SetVis(UIElement el, bool visible)
        {
            if (el != null)
            {
                el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Affiche l’étape donnée (1..4). En mode assistant, masque les autres sections du formulaire.</summary>
        private void ShowProductStep(int step)
        {
            // Out-of-range requests are pulled into 1..4, for example 0 becomes 1 and 5 becomes 4.
            if (step < 1) step = 1;
            if (step > AdminStepTitles.Length) step = AdminStepTitles.Length;
            adminProductStep = step;
            bool wiz = adminWizardMode;
            // In classic mode !wiz shows every card; in guided mode the editor and content cards
            // show on step 1, media on 2 and price on 3, and step 4 shows none of them, only the
            // preflight panel.
            SetVis(adminProductEditorCard, !wiz || step == 1);
            SetVis(adminCardContent, !wiz || step == 1);
            SetVis(adminCardMedia, !wiz || step == 2);
            SetVis(adminCardPrice, !wiz || step == 3);
            SetVis(adminStepBar, wiz);
            SetVis(adminStepNavRow, wiz);
            // The classic action bar is hidden in guided mode because the Next button carries the
            // final save there.
            SetVis(adminClassicActions, !wiz);
            if (wiz && step == AdminStepTitles.Length)
            {
                // The preflight runs again each time step 4 is shown, so it reflects edits made on
                // earlier steps; blocking becomes true as soon as one issue is blocking.
                List<PreflightIssue> issues = RunProductPreflight();
                bool blocking = false;
                foreach (PreflightIssue iss in issues) { if (iss.Blocking) { blocking = true; break; } }
                if (issues.Count == 0) RenderPreflightAllClear();
                else RenderPreflight(issues, blocking);
            }
            else if (adminPreflightPanel != null)
            {
                // Leaving step 4, or turning guided mode off, hides any preflight result from an
                // earlier visit.
                adminPreflightPanel.Visibility = Visibility.Collapsed;
            }
            for (int i = 0; i < adminStepChips.Count; i++)
            {
                // Chip i is the current one when i + 1 equals the step, for example step 3
                // highlights index 2.
                bool cur = i + 1 == step;
                adminStepChips[i].Background = Solid(cur ? DefaultButtonGradientStartColor : "#EFEAFB");
                adminStepChipTexts[i].Foreground = Solid(cur ? "#FFFFFF" : "#6D668C");
            }
            if (adminStepPrevButton != null)
            {
                // Previous is disabled and dimmed only on step 1.
                adminStepPrevButton.IsEnabled = step > 1;
                adminStepPrevButton.Opacity = step > 1 ? 1.0 : 0.5;
            }
            if (adminStepNextButton != null)
            {
                // The label is updated even in classic mode, where the navigation row is
                // collapsed, so it is already correct when guided mode is turned on.
                bool final = step >= AdminStepTitles.Length;
                adminStepNextButton.Content = final ? "✓ Enregistrer ce produit" : "Suivant →";
            }
        }

        private void RenderPreflightAllClear()
        {
            // Does nothing if the preflight panel or its list has not been built yet.
            if (adminPreflightPanel == null || adminPreflightList == null) return;
            // Earlier issue lines are removed so only the all-clear message remains on the green
            // background.
            adminPreflightList.Children.Clear();
            adminPreflightPanel.Background = Solid("#E7F7EC");
            TextBlock ok = new TextBlock();
            ok.Text = "✓ Tout est prêt : vous pouvez enregistrer ce produit.";
            ok.FontWeight = FontWeights.Bold;
            ok.FontSize = 14;
            ok.Foreground = Solid("#1B6B37");
            ok.TextWrapping = TextWrapping.Wrap;
            adminPreflightList.Children.Add(ok);
            adminPreflightPanel.Visibility = Visibility.Visible;
        }
    }
}
