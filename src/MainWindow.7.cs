/*
 * Builds the admin overlay of the kiosk window and its fullscreen preview. A dimmed holder grid
 * stacks the password login card, the sectioned editor, a green toast and a fullscreen preview
 * overlay. The preview draws either the product page or the attention slide into a fixed 2560×1440
 * design scene, which is scaled to fit the overlay. The product page is drawn from a snapshot
 * product that merges the stored product with unsaved form values. Navigation cycles through
 * active products, "Tester l'animation" toggles motion on the prepared product image, and closing
 * stops motion and clears the scene. RenderAttentionCanvas serves both the static admin preview
 * (with background) and the live slide (without background, animated and clickable).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used both as the alpha of the admin backdrop and as the corner radius of the attention
        /// logo glow, so changing it changes both.
        /// </summary>
        private const int RadiusPill = 200;
        /// <summary>
        /// The login card and the editor share the holder's single cell; the editor starts
        /// collapsed, so the login card is what shows first.
        /// </summary>
        private FrameworkElement adminLoginPanel;
        private FrameworkElement adminEditorPanel;
        /// <summary>
        /// Shown by ShowAdminToast through adminToastStoryboard. It is collapsed between toasts and
        /// starts at opacity 0, so the first frame of the storyboard does not flash.
        /// </summary>
        private Border adminToastContainer;
        private TextBlock adminToastText;
        /// <summary>
        /// One storyboard is built once and reused for every toast, so a new toast restarts the
        /// same fade instead of stacking animations.
        /// </summary>
        private Storyboard adminToastStoryboard;
        /// <summary>
        /// Sits in the holder just under the toast (z-index 998 against 999), so toasts stay
        /// readable while the fullscreen preview is open.
        /// </summary>
        private Grid adminFullscreenPreview;
        /// <summary>
        /// Holds exactly one scene at a time: each refresh clears its children before adding the
        /// new scene, and closing the preview empties it.
        /// </summary>
        private Grid adminFullscreenPreviewSceneHost;
        /// <summary>
        /// Shown only when adminFormDirty was true at the last open or navigation, to warn that the
        /// scene reflects unsaved form values.
        /// </summary>
        private Border adminFullscreenPreviewDirtyMessageShell;
        private TextBlock adminFullscreenPreviewDirtyMessage;
        private Button adminFullscreenPreviewPreviousButton;
        private Button adminFullscreenPreviewNextButton;
        private Button adminFullscreenPreviewAnimationButton;
        /// <summary>
        /// When true, the host shows the attention slide instead of a product page, and the
        /// previous, next and animation buttons are hidden.
        /// </summary>
        private bool adminFullscreenPreviewAttentionMode;
        /// <summary>
        /// Index into products of the product being previewed. It is -1 when the preview shows a
        /// new product that exists only in the form.
        /// </summary>
        private int adminFullscreenPreviewProductIndex;
        /// <summary>
        /// The snapshot product behind the current scene, whose motion settings the animation
        /// toggle uses. It is null in attention mode.
        /// </summary>
        private DemoProduct adminFullscreenPreviewMotionProduct;
        /// <summary>
        /// Product image of the current fullscreen scene. Its Tag is read back as a
        /// ProductImageMotionState so running motion can be stopped.
        /// </summary>
        private Image adminFullscreenPreviewProductImage;
        // True while "Tester l'animation" is playing the product motion in the fullscreen preview.
        private bool adminFullscreenPreviewAnimationRunning;

        /// <summary>
        /// Creates the admin layer once. It builds both panels, the toast and its storyboard, and
        /// the preview overlay, and stores them in the fields above. Later methods rely on this:
        /// the preview methods return early while their fields are null.
        /// </summary>
        private Grid BuildAdminLayer()
        {
            Grid holder = new Grid();
            // Partly transparent black backdrop behind the panels, so the kiosk below stays
            // faintly visible.
            holder.Background = SolidWithAlpha("#000000", RadiusPill);

            adminLoginPanel = BuildAdminLoginPanel();
            // The editor builder also builds every section, hooks the preview events and shows the
            // products section, so the editor is fully wired before it is first shown.
            adminEditorPanel = BuildAdminEditorPanelV2();
            adminEditorPanel.Visibility = Visibility.Collapsed;
            holder.Children.Add(adminLoginPanel);
            holder.Children.Add(adminEditorPanel);

            adminToastContainer = new Border();
            adminToastContainer.CornerRadius = new CornerRadius(18);
            adminToastContainer.Background = Solid("#1F8A4C");
            adminToastContainer.Padding = new Thickness(16, 10, 16, 10);
            adminToastContainer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            adminToastContainer.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            adminToastContainer.Margin = new Thickness(0, 24, 24, 0);
            adminToastContainer.Visibility = Visibility.Collapsed;
            adminToastContainer.Opacity = 0;
            // z-index 999 puts the toast above the fullscreen preview (998) and both panels.
            Panel.SetZIndex(adminToastContainer, 999);

            adminToastText = new TextBlock();
            adminToastText.Foreground = System.Windows.Media.Brushes.White;
            adminToastText.FontSize = 16;
            adminToastText.FontWeight = FontWeights.Bold;
            adminToastContainer.Child = adminToastText;
            holder.Children.Add(adminToastContainer);

            adminToastStoryboard = new Storyboard();
            DoubleAnimationUsingKeyFrames toastAnim = new DoubleAnimationUsingKeyFrames();
            // Keyframes: opacity 0 at 0 ms, linear fade-in to 1 by 200 ms, held at 1 until 1700
            // ms, then a linear fade-out to 0 by 2100 ms. That gives about 1.5 s fully visible.
            toastAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            toastAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            toastAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
            toastAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2100))));
            // The animation targets the container itself, so the whole pill fades together with
            // its text.
            Storyboard.SetTarget(toastAnim, adminToastContainer);
            Storyboard.SetTargetProperty(toastAnim, new PropertyPath(UIElement.OpacityProperty));
            adminToastStoryboard.Children.Add(toastAnim);
            // Collapsing at the end matters because an element at opacity 0 still takes hits in
            // WPF and would block clicks under the top-right corner.
            adminToastStoryboard.Completed += delegate { if (adminToastContainer != null) adminToastContainer.Visibility = Visibility.Collapsed; };

            adminFullscreenPreview = BuildAdminFullscreenPreviewOverlay();
            // Added after the panels so that, when visible, the preview covers the login card and
            // the editor.
            Panel.SetZIndex(adminFullscreenPreview, 998);
            holder.Children.Add(adminFullscreenPreview);
            return holder;
        }

        /// <summary>
        /// Builds the centred login card: the password input with a reveal toggle, feedback and
        /// attempt labels, and the unlock, exit and back actions. The input, the reveal box, the
        /// toggle, the feedback and the submit and exit buttons are stored in fields for the unlock
        /// logic.
        /// </summary>
        private FrameworkElement BuildAdminLoginPanel()
        {
            Border card = new Border();
            card.Width = 540;
            card.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            card.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Dark card: the login messages use light warning colours (#FFB347, #FF8C78, #FFF071).
            card.Background = SeriouslyGradient();
            card.BorderBrush = SolidWithAlpha("#FFFFFF", 120);
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(22);
            card.Padding = new Thickness(34, 30, 34, 30);

            StackPanel stack = new StackPanel();
            card.Child = stack;
            stack.Children.Add(new TextBlock
            {
                Text = "Accès administration",
                Foreground = Brushes.White,
                FontSize = 26,
                FontWeight = FontWeights.Bold
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Mot de passe magasin : visibilité des fiches et prix. Mot de passe administrateur : configuration complète.",
                Foreground = Solid("#E8DFFF"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 18)
            });

            Grid inputRow = new Grid();
            // The star column holds the password input, and the auto column holds the reveal
            // toggle, which keeps its natural width.
            inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stack.Children.Add(inputRow);

            // The hidden PasswordBox and the plain reveal box share one cell, so showing the
            // password swaps one for the other without moving anything.
            Grid inputHost = new Grid();
            inputRow.Children.Add(inputHost);
            // Stored in the shared passwordBox field, so the unlock code reads the typed password
            // from here when the reveal box is hidden.
            passwordBox = new PasswordBox();
            passwordBox.Height = 44;
            passwordBox.FontSize = 18;
            passwordBox.Padding = new Thickness(11, 8, 11, 8);
            passwordBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            passwordBox.Background = Solid("#FFFFFF");
            passwordBox.Foreground = Solid("#21194D");
            passwordBox.BorderBrush = Solid("#E5D9F4");
            passwordBox.BorderThickness = new Thickness(1);
            inputHost.Children.Add(passwordBox);

            adminPasswordRevealBox = BuildAdminTextBox(44, false);
            adminPasswordRevealBox.FontSize = 18;
            adminPasswordRevealBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            // Starts hidden; SetAdminPasswordVisibility swaps which of the two inputs is visible.
            adminPasswordRevealBox.Visibility = Visibility.Collapsed;
            inputHost.Children.Add(adminPasswordRevealBox);

            // Enter in either input submits, as the "Déverrouiller" button does.
            KeyEventHandler submitOnEnter = delegate(object sender, KeyEventArgs e)
            {
                // Other keys pass through untouched. Setting Handled on Enter keeps it from also
                // reaching other key handlers up the tree.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                TryAdminUnlock();
            };
            passwordBox.KeyDown += submitOnEnter;
            adminPasswordRevealBox.KeyDown += submitOnEnter;

            adminPasswordToggleButton = BuildActionButton("👁 Afficher", "#FFFFFF", DefaultButtonGradientStartColor);
            adminPasswordToggleButton.Margin = new Thickness(10, 0, 0, 0);
            // Clicking the toggle takes focus away from the input, so focus is put back on
            // whichever input is now visible and typing can go on.
            adminPasswordToggleButton.Click += delegate
            {
                SetAdminPasswordVisibility(!adminPasswordRevealed);
                FocusAdminPasswordInput();
            };
            Grid.SetColumn(adminPasswordToggleButton, 1);
            inputRow.Children.Add(adminPasswordToggleButton);

            // Shows the outcome of unlock and exit attempts; the amber colour keeps it readable on
            // the dark card.
            adminFeedback = new TextBlock();
            adminFeedback.Foreground = Solid("#FFB347");
            adminFeedback.FontSize = 14;
            adminFeedback.FontWeight = FontWeights.SemiBold;
            adminFeedback.TextWrapping = TextWrapping.Wrap;
            adminFeedback.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(adminFeedback);

            // Separate line for the remaining-attempts text, so it can change without rewriting
            // the feedback message.
            adminLoginAttemptsLabel = new TextBlock();
            adminLoginAttemptsLabel.Foreground = Solid("#FFB347");
            adminLoginAttemptsLabel.FontSize = 13;
            adminLoginAttemptsLabel.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(adminLoginAttemptsLabel);

            WrapPanel actions = new WrapPanel();
            actions.Margin = new Thickness(0, 18, 0, 0);
            stack.Children.Add(actions);

            adminLoginSubmitButton = BuildActionButton("Déverrouiller", DefaultButtonGradientStartColor, "#FFFFFF");
            adminLoginSubmitButton.Margin = new Thickness(0, 0, 10, 10);
            // Same path as Enter in either input, so both ways of submitting behave alike.
            adminLoginSubmitButton.Click += delegate { TryAdminUnlock(); };
            actions.Children.Add(adminLoginSubmitButton);

            // Not registered in adminExitButtons: its effect depends on the password typed, so the
            // "Réduire/Fermer la borne" relabelling would not fit it.
            adminLoginExitButton = BuildActionButton("Quitter / réduire", "#FFFFFF", "#D80ABF");
            adminLoginExitButton.Margin = new Thickness(0, 0, 10, 10);
            adminLoginExitButton.ToolTip = "Mot de passe magasin : réduire la borne. Mot de passe administrateur : fermer la borne.";
            adminLoginExitButton.Click += delegate { TryAdminExit(); };
            actions.Children.Add(adminLoginExitButton);

            Button backButton = BuildActionButton("Retour à la borne", "#FFFFFF", "#6D668C");
            backButton.Margin = new Thickness(0, 0, 0, 10);
            // Leaves the admin layer without checking any password.
            backButton.Click += delegate { CloseAdmin(); };
            actions.Children.Add(backButton);

            // Run after the toggle exists, so its first label matches the current reveal flag.
            UpdateAdminPasswordRevealButtonState();
            return card;
        }

        /// <summary>
        /// Builds the editor: a white header with status, dirty mark, simple-mode switch and
        /// session actions; a navigation column; and a host grid holding one collapsed child per
        /// section. Each navigation key matches a section tag, so ShowAdminSection can switch
        /// sections by key.
        /// </summary>
        private FrameworkElement BuildAdminEditorPanelV2()
        {
            Border frame = new Border();
            frame.Margin = new Thickness(DefaultMainHeadlineFontSize);
            frame.Background = Solid("#F6F1FF");
            frame.CornerRadius = new CornerRadius(22);
            frame.ClipToBounds = true;

            Grid layout = new Grid();
            // The auto row holds the header; the star row holds the navigation column (fixed 270
            // px) and the section host, which takes the remaining width.
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            frame.Child = layout;

            // Header: status line, unsaved-changes mark and the session actions.
            Border header = new Border();
            header.Background = Solid("#FFFFFF");
            header.BorderBrush = Solid("#E9DDF8");
            header.BorderThickness = new Thickness(0, 0, 0, 1);
            header.Padding = new Thickness(22, 14, 22, 14);
            // The header spans both columns, so it runs above the navigation and the section host.
            Grid.SetColumnSpan(header, 2);
            layout.Children.Add(header);
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Child = headerGrid;

            StackPanel titleStack = new StackPanel();
            titleStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            headerGrid.Children.Add(titleStack);
            titleStack.Children.Add(new TextBlock
            {
                Text = "Administration de la borne",
                Foreground = Solid("#21194D"),
                FontSize = 22,
                FontWeight = FontWeights.Bold
            });
            // Stored in a field so the session code can write status lines under the title.
            adminStatus = new TextBlock();
            adminStatus.Foreground = Solid("#6D668C");
            adminStatus.FontSize = 13;
            adminStatus.TextWrapping = TextWrapping.Wrap;
            adminStatus.Margin = new Thickness(0, 3, 0, 0);
            titleStack.Children.Add(adminStatus);

            WrapPanel headerActions = new WrapPanel();
            headerActions.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            headerActions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(headerActions, 1);
            headerGrid.Children.Add(headerActions);

            // Text and colour are left empty here; UpdateAdminDirtyIndicator fills them in at the
            // end of this method and on later edits.
            adminDirtyIndicator = new TextBlock();
            adminDirtyIndicator.FontSize = 14;
            adminDirtyIndicator.FontWeight = FontWeights.Bold;
            adminDirtyIndicator.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            adminDirtyIndicator.Margin = new Thickness(0, 0, 16, 0);
            headerActions.Children.Add(adminDirtyIndicator);

            adminSimpleModeBox = new CheckBox();
            adminSimpleModeBox.Content = "Mode simple (prix et visibilité)";
            adminSimpleModeBox.Foreground = Solid("#21194D");
            adminSimpleModeBox.FontSize = 14;
            adminSimpleModeBox.FontWeight = FontWeights.Bold;
            adminSimpleModeBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            adminSimpleModeBox.Margin = new Thickness(0, 0, 16, 0);
            // The simple mode switch is wired through both events, so either state of the box
            // reaches SetAdminSimpleMode.
            adminSimpleModeBox.Checked += delegate { SetAdminSimpleMode(true); };
            adminSimpleModeBox.Unchecked += delegate { SetAdminSimpleMode(false); };
            headerActions.Children.Add(adminSimpleModeBox);

            Button saveButton = BuildActionButton("Enregistrer", DefaultButtonGradientStartColor, "#FFFFFF");
            saveButton.Margin = new Thickness(0, 0, 10, 0);
            // The save target depends on the session: a staff session saves only the price form,
            // and any other session saves the full settings.
            saveButton.Click += delegate { if (adminStaffSession) SaveStaffPriceForm(true); else SaveAdminSettings(); };
            headerActions.Children.Add(saveButton);

            Button backButton = BuildActionButton("Retour à la borne", "#FFFFFF", DefaultButtonGradientStartColor);
            backButton.Margin = new Thickness(0, 0, 10, 0);
            backButton.Click += delegate { CloseAdmin(); };
            headerActions.Children.Add(backButton);

            Button exitButton = BuildActionButton("Fermer la borne", "#FFFFFF", "#D80ABF");
            exitButton.Click += delegate { ConfirmExitFromAdmin(); };
            headerActions.Children.Add(exitButton);
            // Registered in adminExitButtons so UpdateExitButtonsLabel can relabel it with the
            // others, unlike the login card's exit button.
            adminExitButtons.Add(exitButton);

            // Navigation: one button per section key known to ShowAdminSection.
            Border navShell = new Border();
            navShell.Background = SeriouslyGradient();
            navShell.Padding = new Thickness(14);
            // Row 1, column 0 by default: the navigation sits under the header, in the fixed 270
            // px column.
            Grid.SetRow(navShell, 1);
            layout.Children.Add(navShell);
            ScrollViewer navScroll = new ScrollViewer();
            navScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            navShell.Child = navScroll;
            StackPanel nav = new StackPanel();
            navScroll.Content = nav;
            // The third argument is the section key; it must match one of the addSection tags
            // below, or the button shows no section.
            adminNavProductsButton = BuildAdminNavButton("Produits", "Fiches, médias et ordre du carrousel", "products");
            adminNavStaffButton = BuildAdminNavButton("Prix magasin", "Visibilité des fiches et prix", "staff");
            adminNavVisualsButton = BuildAdminNavButton("Visuels", "Logos, fond et boutons", "visuals");
            adminNavAttentionButton = BuildAdminNavButton("Slide d'appel", "Écran d'attente de la veille", "attention");
            adminNavCategoriesButton = BuildAdminNavButton("Gammes", "Accueil par catégories", "categories");
            adminNavSettingsButton = BuildAdminNavButton("Paramètres", "Rythme, affichage, transfert", "settings");
            adminNavPreviewButton = BuildAdminNavButton("Aperçu", "Actions rapides sur la démo", "preview");
            adminNavDiagButton = BuildAdminNavButton("Diagnostic", "Santé, journal et support", "diag");
            nav.Children.Add(adminNavProductsButton);
            nav.Children.Add(adminNavStaffButton);
            nav.Children.Add(adminNavVisualsButton);
            nav.Children.Add(adminNavAttentionButton);
            nav.Children.Add(adminNavCategoriesButton);
            nav.Children.Add(adminNavSettingsButton);
            nav.Children.Add(adminNavPreviewButton);
            nav.Children.Add(adminNavDiagButton);

            // Each section is one child of the host, tagged with its key; ShowAdminSection shows
            // the child whose Tag matches and collapses the others.
            adminSectionHost = new Grid();
            adminSectionHost.Margin = new Thickness(20);
            Grid.SetRow(adminSectionHost, 1);
            Grid.SetColumn(adminSectionHost, 1);
            layout.Children.Add(adminSectionHost);
            Action<string, UIElement> addSection = delegate(string key, UIElement content)
            {
                // Tag and Visibility need a FrameworkElement, so content that is only a UIElement
                // is wrapped in a Border that carries them.
                FrameworkElement section = content as FrameworkElement ?? new Border { Child = content };
                section.Tag = key;
                // Every section starts collapsed; only ShowAdminSection makes one visible.
                section.Visibility = Visibility.Collapsed;
                adminSectionHost.Children.Add(section);
            };
            addSection("products", BuildAdminProductsSection());
            addSection("staff", BuildAdminStaffPriceSection());
            addSection("visuals", BuildAdminVisualsSection());
            addSection("attention", BuildAdminAttentionSection());
            addSection("categories", BuildAdminCategoriesSection());
            addSection("settings", BuildAdminSettingsSection());
            addSection("preview", BuildAdminPreviewSection());
            addSection("diag", BuildAdminDiagnosticsSection());

            // The preview hooks reach boxes of several sections, so they are attached once, after
            // every section exists.
            HookAdminPreviewEvents();
            // Run once the exit button is registered, so it gets the right label from the start.
            UpdateExitButtonsLabel();
            UpdateAdminDirtyIndicator();
            // The editor always opens on the products section.
            ShowAdminSection("products");
            return frame;
        }

        /// <summary>
        /// Builds the black fullscreen overlay: a fixed-size scene host centred and scaled to fit,
        /// and a control row above it with the unsaved-changes notice on the left and the
        /// navigation, animation and close buttons on the right.
        /// </summary>
        private Grid BuildAdminFullscreenPreviewOverlay()
        {
            Grid overlay = new Grid();
            overlay.Background = Solid("#000000");
            overlay.Visibility = Visibility.Collapsed;
            // Focusable so OpenAdminFullscreenPreview can give it keyboard focus, which the
            // "Échap" close label relies on.
            overlay.Focusable = true;
            // Rescales the scene whenever the overlay is resized, including the first layout after
            // it becomes visible.
            overlay.SizeChanged += delegate { ScaleAdminFullscreenPreviewScene(); };

            adminFullscreenPreviewSceneHost = new Grid();
            // The host keeps the full design size, 2560 wide and 1440 high, and only its
            // LayoutTransform shrinks it, so scenes are always built in design units.
            adminFullscreenPreviewSceneHost.Width = 2560;
            adminFullscreenPreviewSceneHost.Height = ComputePreviewSceneHeight();
            adminFullscreenPreviewSceneHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            adminFullscreenPreviewSceneHost.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            overlay.Children.Add(adminFullscreenPreviewSceneHost);

            Grid controls = new Grid();
            controls.Margin = new Thickness(DefaultMainHeadlineFontSize);
            controls.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // z-index 5 keeps the controls above the scene host, which was added first.
            Panel.SetZIndex(controls, 5);
            overlay.Children.Add(controls);

            adminFullscreenPreviewDirtyMessageShell = new Border();
            adminFullscreenPreviewDirtyMessageShell.Background = Solid("#FFF071");
            adminFullscreenPreviewDirtyMessageShell.CornerRadius = new CornerRadius(GeoRefreshHours);
            adminFullscreenPreviewDirtyMessageShell.Padding = new Thickness(14, 9, 14, 9);
            adminFullscreenPreviewDirtyMessageShell.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            adminFullscreenPreviewDirtyMessageShell.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            adminFullscreenPreviewDirtyMessageShell.Visibility = Visibility.Collapsed;
            controls.Children.Add(adminFullscreenPreviewDirtyMessageShell);

            adminFullscreenPreviewDirtyMessage = new TextBlock();
            adminFullscreenPreviewDirtyMessage.Text = "Aperçu basé sur les modifications NON ENREGISTRÉES";
            adminFullscreenPreviewDirtyMessage.Foreground = Solid("#21194D");
            adminFullscreenPreviewDirtyMessage.FontSize = 16;
            adminFullscreenPreviewDirtyMessage.FontWeight = FontWeights.Bold;
            adminFullscreenPreviewDirtyMessageShell.Child = adminFullscreenPreviewDirtyMessage;

            WrapPanel buttonPanel = new WrapPanel();
            buttonPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(buttonPanel, 1);
            controls.Children.Add(buttonPanel);

            adminFullscreenPreviewPreviousButton = BuildActionButton("‹ Précédent", "#FFFFFF", DefaultButtonGradientStartColor);
            adminFullscreenPreviewPreviousButton.Margin = new Thickness(0, 0, 10, 0);
            // -1 steps back through the active products; the Next button passes +1. Both wrap
            // around at the ends.
            adminFullscreenPreviewPreviousButton.Click += delegate { NavigateAdminFullscreenPreview(-1); };
            buttonPanel.Children.Add(adminFullscreenPreviewPreviousButton);

            adminFullscreenPreviewNextButton = BuildActionButton("Suivant ›", "#FFFFFF", DefaultButtonGradientStartColor);
            adminFullscreenPreviewNextButton.Margin = new Thickness(0, 0, 10, 0);
            adminFullscreenPreviewNextButton.Click += delegate { NavigateAdminFullscreenPreview(1); };
            buttonPanel.Children.Add(adminFullscreenPreviewNextButton);

            adminFullscreenPreviewAnimationButton = BuildActionButton("▶ Tester l'animation", "#FFF071", "#21194D");
            adminFullscreenPreviewAnimationButton.Margin = new Thickness(0, 0, 10, 0);
            // One button both starts and stops the motion; its label is switched by the toggle and
            // stop methods.
            adminFullscreenPreviewAnimationButton.Click += delegate { ToggleAdminFullscreenPreviewAnimation(); };
            buttonPanel.Children.Add(adminFullscreenPreviewAnimationButton);

            Button closeButton = BuildActionButton("✕ Fermer (Échap)", "#FFFFFF", "#D80ABF");
            closeButton.Click += delegate { CloseAdminFullscreenPreview(); };
            buttonPanel.Children.Add(closeButton);
            return overlay;
        }

        /// <summary>
        /// Scales the design scene uniformly so it fits inside the overlay. For a 1920×1080 overlay
        /// the scale is min(0.75, 0.75) = 0.75; for 1920×1200 it is min(0.75, 0.833) = 0.75, and
        /// the centred scene leaves bands top and bottom.
        /// </summary>
        private void ScaleAdminFullscreenPreviewScene()
        {
            if (adminFullscreenPreview == null || adminFullscreenPreviewSceneHost == null) return;
            double sceneWidth = 2560;
            double sceneHeight = ComputePreviewSceneHeight();
            double scale = 1;
            // Before the first layout, ActualWidth and ActualHeight are 0. The scale then stays 1,
            // and SizeChanged fixes it once the overlay has a real size.
            if (adminFullscreenPreview.ActualWidth > 0 && adminFullscreenPreview.ActualHeight > 0 && sceneHeight > 0)
            {
                scale = Math.Min(adminFullscreenPreview.ActualWidth / sceneWidth, adminFullscreenPreview.ActualHeight / sceneHeight);
            }
            if (scale <= 0) scale = 1;
            // A LayoutTransform rather than a RenderTransform, so the centring alignments work on
            // the scaled size rather than on the 2560-wide original.
            adminFullscreenPreviewSceneHost.LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// Height of the 2560-wide design scene the previews draw in. The kiosk layers, the
        /// attention scene and GetFittedSceneRect all use the 16:9 design size 2560×1440, so the
        /// preview scenes do too. It is needed while the UI is built, before the window has a
        /// size, so it does not depend on the screen.
        /// </summary>
        private double ComputePreviewSceneHeight()
        {
            // 2560 × 9 / 16 = 1440, the height of the 16:9 design scene.
            return 2560d * 9d / 16d;
        }

        /// <summary>
        /// Opens the product preview on the product chosen by
        /// GetAdminFullscreenOpeningProductIndex. It stops any leftover motion, shows the product
        /// controls, builds the scene and the dirty notice, and then shows, scales and focuses the
        /// overlay.
        /// </summary>
        private void OpenAdminFullscreenPreview()
        {
            if (adminFullscreenPreview == null || adminFullscreenPreviewSceneHost == null) return;
            // May be -1, which previews the unsaved new product from the form.
            adminFullscreenPreviewProductIndex = GetAdminFullscreenOpeningProductIndex();
            adminFullscreenPreviewAttentionMode = false;
            // Stops the motion of any image from a previous opening before the scene is replaced.
            StopAdminFullscreenPreviewAnimation();
            SetAdminFullscreenPreviewControlVisibility();
            RefreshAdminFullscreenPreviewScene();
            SetAdminFullscreenPreviewDirtyMessage();
            // Made visible before scaling. If the overlay has never been laid out, the scale falls
            // back to 1 and SizeChanged corrects it.
            adminFullscreenPreview.Visibility = Visibility.Visible;
            ScaleAdminFullscreenPreviewScene();
            adminFullscreenPreview.Focus();
        }

        /// <summary>
        /// Opens the preview on the attention slide. Unlike the product preview, it leaves
        /// adminFullscreenPreviewProductIndex as it was.
        /// </summary>
        private void OpenAdminAttentionFullscreenPreview()
        {
            if (adminFullscreenPreview == null || adminFullscreenPreviewSceneHost == null) return;
            adminFullscreenPreviewAttentionMode = true;
            StopAdminFullscreenPreviewAnimation();
            SetAdminFullscreenPreviewControlVisibility();
            RefreshAdminFullscreenPreviewScene();
            SetAdminFullscreenPreviewDirtyMessage();
            adminFullscreenPreview.Visibility = Visibility.Visible;
            ScaleAdminFullscreenPreviewScene();
            adminFullscreenPreview.Focus();
        }

        /// <summary>
        /// Closing stops the motion, leaves attention mode and hides the overlay.
        /// </summary>
        private void CloseAdminFullscreenPreview()
        {
            StopAdminFullscreenPreviewAnimation();
            adminFullscreenPreviewAttentionMode = false;
            if (adminFullscreenPreview != null) adminFullscreenPreview.Visibility = Visibility.Collapsed;
            // Clearing the host unloads the scene, and the Unloaded handlers of any MediaElement
            // in it stop their looping video.
            if (adminFullscreenPreviewSceneHost != null) adminFullscreenPreviewSceneHost.Children.Clear();
        }

        /// <summary>
        /// Stops the motion on the current preview image and resets the running flag and the button
        /// label.
        /// </summary>
        private void StopAdminFullscreenPreviewAnimation()
        {
            // Also called before the preview was ever opened, so the image and button may be null.
            ProductImageMotionState state = adminFullscreenPreviewProductImage == null ? null : adminFullscreenPreviewProductImage.Tag as ProductImageMotionState;
            if (state != null) StopProductImageMotion(state);
            // The flag and the label are reset even when no image or motion state exists, so the
            // button never stays on "Arrêter".
            adminFullscreenPreviewAnimationRunning = false;
            if (adminFullscreenPreviewAnimationButton != null) adminFullscreenPreviewAnimationButton.Content = "▶ Tester l'animation";
        }

        /// <summary>
        /// Starts or stops product image motion in the fullscreen preview. A running motion is
        /// stopped; otherwise motion starts only when the image exists, reduced motion is off and
        /// motion is enabled for the snapshot product, and in any other case a toast says why
        /// nothing moves.
        /// </summary>
        private void ToggleAdminFullscreenPreviewAnimation()
        {
            // The attention scene has no product image to move; its button is hidden there.
            if (adminFullscreenPreviewAttentionMode) return;
            if (adminFullscreenPreviewAnimationRunning)
            {
                StopAdminFullscreenPreviewAnimation();
                return;
            }
            // The image is null until a product scene with fullscreenPreview true has been built,
            // and after attention mode clears it.
            if (adminFullscreenPreviewProductImage == null) return;
            DemoProduct motionProduct = adminFullscreenPreviewMotionProduct;
            // ApplyProductImageMotion leaves the image still when motion is reduced or turned off
            // for the product, so the admin is told why instead of seeing a button that does
            // nothing.
            bool motionEnabled = motionProduct == null ? productMotionEnabled : motionProduct.MotionEnabled;
            if (reduceMotion || !motionEnabled)
            {
                ShowAdminToast(reduceMotion ? "Animation désactivée : mouvements réduits sur cette borne" : "Animation désactivée pour ce produit", false);
                return;
            }
            // The motion is applied with the snapshot's mode, intensity and duration, so unsaved
            // motion settings can be tried before saving.
            ApplyProductImageMotion(adminFullscreenPreviewProductImage, motionProduct);
            adminFullscreenPreviewAnimationRunning = true;
            if (adminFullscreenPreviewAnimationButton != null) adminFullscreenPreviewAnimationButton.Content = "■ Arrêter l'animation";
        }

        /// <summary>
        /// In attention mode only the close button stays, since there is no product to step through
        /// or animate.
        /// </summary>
        private void SetAdminFullscreenPreviewControlVisibility()
        {
            Visibility visibility = adminFullscreenPreviewAttentionMode ? Visibility.Collapsed : Visibility.Visible;
            if (adminFullscreenPreviewPreviousButton != null) adminFullscreenPreviewPreviousButton.Visibility = visibility;
            if (adminFullscreenPreviewNextButton != null) adminFullscreenPreviewNextButton.Visibility = visibility;
            if (adminFullscreenPreviewAnimationButton != null) adminFullscreenPreviewAnimationButton.Visibility = visibility;
        }

        /// <summary>
        /// Picks the product shown when the preview opens. If the product open in the form is in
        /// the list, its index wins (for example 3). If a new product exists only in the form and
        /// ShouldSaveAdminProductForm says it has content, -1 is returned. Otherwise the kiosk's
        /// selectedIndex is used when it is active, else the first active index.
        /// </summary>
        private int GetAdminFullscreenOpeningProductIndex()
        {
            int selectedProductIndex = adminEditingProduct == null ? -1 : products.IndexOf(adminEditingProduct);
            if (selectedProductIndex >= 0) return selectedProductIndex;
            // -1 makes the snapshot builder start from the placeholder product and lay the form
            // values over it.
            if (adminEditingProduct == null && ShouldSaveAdminProductForm()) return -1;
            if (!IsActiveProductIndex(selectedIndex)) return GetFirstActiveIndex();
            return selectedIndex;
        }

        /// <summary>
        /// Moves to the next or previous active product with wrap-around. Example with active
        /// indices [0, 2, 5] and current index 5: position 2, direction +1 gives (2 + 1 + 3) % 3 =
        /// 0, so index 0 is shown next.
        /// </summary>
        private void NavigateAdminFullscreenPreview(int direction)
        {
            if (adminFullscreenPreviewAttentionMode) return;
            List<int> activeIndices = GetActiveProductIndices();
            // With no active products the preview stays where it is.
            if (activeIndices.Count == 0) return;

            int currentPosition = activeIndices.IndexOf(adminFullscreenPreviewProductIndex);
            // When the current index is not active (such as -1 for a new product), Next lands on
            // the first active product, since -1 + 1 = 0. Previous starts from position 0 and
            // wraps, (0 - 1 + 3) % 3 = 2, to the last one.
            if (currentPosition < 0) currentPosition = direction >= 0 ? -1 : 0;
            // Adding Count keeps the sum non-negative, because C# % keeps the sign of a negative
            // left operand.
            int nextPosition = (currentPosition + direction + activeIndices.Count) % activeIndices.Count;
            adminFullscreenPreviewProductIndex = activeIndices[nextPosition];
            StopAdminFullscreenPreviewAnimation();
            RefreshAdminFullscreenPreviewScene();
            SetAdminFullscreenPreviewDirtyMessage();
        }

        /// <summary>
        /// Mirrors adminFormDirty at the time of the call. It runs on opening and after each
        /// navigation, not while the preview stays open.
        /// </summary>
        private void SetAdminFullscreenPreviewDirtyMessage()
        {
            if (adminFullscreenPreviewDirtyMessageShell == null) return;
            adminFullscreenPreviewDirtyMessageShell.Visibility = adminFormDirty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the host's content with a new scene for the current mode.
        /// </summary>
        private void RefreshAdminFullscreenPreviewScene()
        {
            if (adminFullscreenPreviewSceneHost == null) return;
            if (adminFullscreenPreviewAttentionMode)
            {
                // The attention scene has no product image, so the motion product and image are
                // cleared and the animation toggle has nothing to act on.
                adminFullscreenPreviewMotionProduct = null;
                adminFullscreenPreviewProductImage = null;
                adminFullscreenPreviewSceneHost.Children.Clear();
                adminFullscreenPreviewSceneHost.Children.Add(BuildAdminAttentionPreviewScene());
                return;
            }

            // A new snapshot is built on each refresh, so each navigation picks up the current
            // form values for the product being edited.
            DemoProduct previewProduct = CreateAdminFullscreenPreviewProductSnapshot();
            adminFullscreenPreviewMotionProduct = previewProduct;
            adminFullscreenPreviewSceneHost.Children.Clear();
            // true selects the fullscreen variant: background video, price panel and an image
            // prepared for motion.
            adminFullscreenPreviewSceneHost.Children.Add(BuildAdminFullscreenPreviewScene(previewProduct, true));
        }

        /// <summary>
        /// Builds the product shown by the fullscreen preview. It is always a new object, so the
        /// preview never changes a real product. The product open in the form, or a new one not
        /// yet saved (index -1), gets the form values laid over it, with the same mapping as
        /// SaveAdminProductFromForm but without its checks or file copies: text that does not
        /// parse keeps the stored or default value. Any other product is copied as stored.
        /// </summary>
        private DemoProduct CreateAdminFullscreenPreviewProductSnapshot()
        {
            int index = adminFullscreenPreviewProductIndex;
            // Index -1, or any index out of range, gives no stored product.
            DemoProduct stored = index >= 0 && index < products.Count ? products[index] : null;
            // Placeholder product, kept as is only when there is nothing to show and the form is
            // empty; otherwise its fields are overwritten below.
            DemoProduct snapshot = new DemoProduct("Nom produit", "Produit SelriMex", "", "Compatible PC", null, new string[0], new string[0]);
            if (stored != null)
            {
                snapshot.Name = stored.Name;
                snapshot.Category = stored.Category;
                snapshot.CategoryKey = stored.CategoryKey;
                snapshot.ProductUrl = stored.ProductUrl;
                snapshot.UsageTags = stored.UsageTags;
                snapshot.DemoKind = stored.DemoKind;
                snapshot.UsbId = stored.UsbId;
                snapshot.SwarmBenefits = stored.SwarmBenefits;
                snapshot.SwarmTour = stored.SwarmTour;
                snapshot.SwarmDevice = stored.SwarmDevice;
                snapshot.Tagline = stored.Tagline;
                snapshot.Platform = stored.Platform;
                snapshot.ImageFile = stored.ImageFile;
                snapshot.VideoFile = stored.VideoFile;
                snapshot.VideoGammeFile = stored.VideoGammeFile;
                if (stored.Attributes != null)
                {
                    // Each attribute list is copied into a new list, so changing the snapshot's
                    // attributes leaves the stored lists untouched. A null list becomes an empty
                    // one.
                    foreach (KeyValuePair<string, List<string>> attribute in stored.Attributes) snapshot.Attributes[attribute.Key] = new List<string>(attribute.Value ?? new List<string>());
                }
                snapshot.BackgroundFile = stored.BackgroundFile;
                // Null audio becomes an empty array, while null highlights and metrics stay null.
                // The scene treats a null array as empty in all three cases.
                snapshot.AudioDemos = stored.AudioDemos == null ? new AudioDemo[0] : (AudioDemo[])stored.AudioDemos.Clone();
                snapshot.Highlights = stored.Highlights == null ? null : (string[])stored.Highlights.Clone();
                snapshot.Metrics = stored.Metrics == null ? null : (string[])stored.Metrics.Clone();
                snapshot.IsActive = stored.IsActive;
                snapshot.Placement = stored.Placement;
                snapshot.CategorySortOrder = stored.CategorySortOrder;
                snapshot.IsCustom = stored.IsCustom;
                snapshot.AdminKey = stored.AdminKey;
                snapshot.ProductScale = stored.ProductScale;
                snapshot.ProductX = stored.ProductX;
                snapshot.ProductY = stored.ProductY;
                snapshot.VideoOpacity = stored.VideoOpacity;
                snapshot.MotionEnabled = stored.MotionEnabled;
                snapshot.MotionMode = stored.MotionMode;
                snapshot.MotionIntensity = stored.MotionIntensity;
                snapshot.MotionSeconds = stored.MotionSeconds;
                snapshot.DisplaySeconds = stored.DisplaySeconds;
                snapshot.PriceEnabled = stored.PriceEnabled;
                snapshot.PublicPrice = stored.PublicPrice;
                snapshot.StorePrice = stored.StorePrice;
                snapshot.ShowPublicPriceStrike = stored.ShowPublicPriceStrike;
                snapshot.DiscountEnabled = stored.DiscountEnabled;
                snapshot.PriceStyle = stored.PriceStyle;
                // A product other than the one in the form is shown exactly as stored.
                if (!ReferenceEquals(stored, adminEditingProduct)) return snapshot;
            }
            else if (index >= 0 || !ShouldSaveAdminProductForm())
            {
                // No product to show and nothing typed in the form: the placeholder stays.
                return snapshot;
            }

            // From here on, form values are laid over the stored copy or the placeholder. A blank
            // name box keeps the current name.
            snapshot.Name = DefaultIfBlank(adminNameBox == null ? null : adminNameBox.Text, snapshot.Name);
            // Fallback chain: the category box, then the stored category, then the fixed default
            // text. This way an empty stored category is never shown.
            snapshot.Category = DefaultIfBlank(adminCategoryBox == null ? null : adminCategoryBox.Text, DefaultIfBlank(snapshot.Category, "Produit SelriMex"));
            // The family combo box always sets the key when it exists, through FamilyLabelToKey,
            // even when no item is selected.
            if (adminFamilyComboBox != null) snapshot.CategoryKey = FamilyLabelToKey(adminFamilyComboBox.SelectedItem as string);
            snapshot.Tagline = DefaultIfBlank(GetAdminTaglineValue(), DefaultIfBlank(snapshot.Tagline, "Demo interactive locale."));
            snapshot.Platform = DefaultIfBlank(adminPlatformBox == null ? null : adminPlatformBox.Text, DefaultIfBlank(snapshot.Platform, "Compatible PC"));
            // Asset boxes hold either a name inside the asset folders or an absolute path; the
            // scene resolves both. A blank box means no file, as on save.
            if (adminImageBox != null) snapshot.ImageFile = SafeTrim(adminImageBox.Text).Length == 0 ? null : SafeTrim(adminImageBox.Text);
            if (adminVideoBox != null) snapshot.VideoFile = SafeTrim(adminVideoBox.Text).Length == 0 ? null : SafeTrim(adminVideoBox.Text);
            if (adminBackgroundBox != null) snapshot.BackgroundFile = SafeTrim(adminBackgroundBox.Text).Length == 0 ? null : SafeTrim(adminBackgroundBox.Text);
            if (adminAudioTracks != null) snapshot.AudioDemos = GetAdminAudioTracksSnapshot();
            // Empty lists get the same single placeholder line as on save.
            string[] highlights = SplitTextLines(adminHighlightsBox == null ? "" : adminHighlightsBox.Text);
            snapshot.Highlights = highlights.Length == 0 ? new string[] { "Demo locale|Produit ajoute depuis l'administration." } : highlights;
            string[] metrics = SplitTextLines(adminMetricsBox == null ? "" : adminMetricsBox.Text);
            snapshot.Metrics = metrics.Length == 0 ? new string[] { "Demo|Active" } : metrics;
            double parsed;
            // Text that parses is clamped to 0.25..2.8, so "3" gives 2.8. Text that does not parse
            // keeps the stored scale.
            if (adminProductScaleBox != null && TryParseFlexibleDouble(adminProductScaleBox.Text, out parsed)) snapshot.ProductScale = ClampDouble(parsed, 0.25, 2.8);
            // The position comes from the draft values, not from text boxes, so a position dragged
            // but not yet saved is shown.
            snapshot.ProductX = adminDraftProductX;
            snapshot.ProductY = adminDraftProductY;
            if (adminVideoOpacityBox != null && TryParseFlexibleDouble(adminVideoOpacityBox.Text, out parsed)) snapshot.VideoOpacity = ClampDouble(parsed, 0d, 1d);
            // IsChecked == true turns an unset (null) checkbox into false. Without the checkbox,
            // the global productMotionEnabled is used.
            snapshot.MotionEnabled = adminProductMotionEnabledBox != null ? adminProductMotionEnabledBox.IsChecked == true : productMotionEnabled;
            snapshot.MotionMode = NormalizeMotionMode(adminProductMotionModeBox != null && adminProductMotionModeBox.SelectedItem != null ? adminProductMotionModeBox.SelectedItem.ToString() : productMotionMode);
            // Intensity: parsed text is clamped to at least 1, and otherwise the stored value is
            // kept when positive. If both fail, the global productMotionIntensity is used.
            snapshot.MotionIntensity = adminProductMotionIntensityBox != null && TryParseFlexibleDouble(adminProductMotionIntensityBox.Text, out parsed)
                ? ClampDouble(parsed, 1d, DefaultMainHeadlineFontSize)
                : (snapshot.MotionIntensity > 0 ? snapshot.MotionIntensity : productMotionIntensity);
            // Duration: parsed text is clamped to at least 2 seconds, with the same fallback to
            // the stored value and then the global productMotionSeconds.
            snapshot.MotionSeconds = adminProductMotionSpeedBox != null && TryParseFlexibleDouble(adminProductMotionSpeedBox.Text, out parsed)
                ? ClampDouble(parsed, 2d, GeoRefreshHours)
                : (snapshot.MotionSeconds > 0 ? snapshot.MotionSeconds : productMotionSeconds);
            snapshot.PriceEnabled = adminPriceEnabledBox != null ? adminPriceEnabledBox.IsChecked == true : snapshot.PriceEnabled;
            if (adminPublicPriceBox != null) snapshot.PublicPrice = SafeTrim(adminPublicPriceBox.Text);
            if (adminStorePriceBox != null) snapshot.StorePrice = SafeTrim(adminStorePriceBox.Text);
            if (adminPriceStrikeBox != null) snapshot.ShowPublicPriceStrike = adminPriceStrikeBox.IsChecked == true;
            if (adminDiscountBox != null) snapshot.DiscountEnabled = adminDiscountBox.IsChecked == true;
            // With no selected price style, PriceStyleInherit is used, so the product follows the
            // global style.
            if (adminPriceStyleBox != null) snapshot.PriceStyle = PricePerFicheOptionToValue(adminPriceStyleBox.SelectedItem == null ? PriceStyleInherit : adminPriceStyleBox.SelectedItem.ToString());
            return snapshot;
        }

        /// <summary>
        /// Rebuilds the kiosk product page for one product in a self-contained 2560-wide scene:
        /// background, logos, headline, product image, detail sheet and QR code. With
        /// fullscreenPreview true it is the fullscreen preview: the background video plays, the
        /// price panel is shown and the product image is prepared for "Tester l'animation". With
        /// false it is the still backdrop of the staff price editor, which draws its own draggable
        /// price panel on top, so neither video nor price panel is added.
        /// </summary>
        private UIElement BuildAdminFullscreenPreviewScene(DemoProduct product, bool fullscreenPreview)
        {
            double sceneWidth = 2560;
            double sceneHeight = ComputePreviewSceneHeight();
            Grid scene = new Grid();
            scene.Width = sceneWidth;
            scene.Height = sceneHeight;
            scene.ClipToBounds = true;
            scene.Background = SeriouslyGradient();
            Canvas canvas = new Canvas();
            canvas.Width = sceneWidth;
            canvas.Height = sceneHeight;
            canvas.ClipToBounds = true;
            scene.Children.Add(canvas);
            // A null product yields just the gradient background with an empty canvas.
            if (product == null) return scene;

            // Positions below are fractions of sceneRect and sizes are multiplied by fit, so
            // elements sit where the live page puts them.
            Rect sceneRect = GetFittedSceneRect(sceneWidth, sceneHeight);
            double fit = GetSceneScale(sceneWidth, sceneHeight);

            // Same fade rule as the live page: a global fade overrides the product's own opacity.
            double fade = globalVideoFade >= 0
                ? ClampDouble(globalVideoFade, 0.0, 1.0)
                : ClampDouble(product.VideoOpacity < 0 ? 0.32 : product.VideoOpacity, 0.0, 1.0);
            // The staff editor's backdrop never gets a video, only the background image branch
            // below.
            string video = fullscreenPreview ? ResolveEditableVideoPath(product.VideoFile, null) : null;
            if (video != null)
            {
                MediaElement media = new MediaElement();
                // Manual behaviour lets Loaded start the muted loop and Unloaded stop it when the
                // preview is closed and its scene cleared.
                media.LoadedBehavior = MediaState.Manual;
                media.UnloadedBehavior = MediaState.Manual;
                media.Stretch = Stretch.UniformToFill;
                media.Volume = 0;
                media.Width = sceneWidth;
                media.Height = sceneHeight;
                media.Opacity = fade;
                media.Source = new Uri(video);
                // Restarting from zero on MediaEnded makes the background loop.
                media.MediaEnded += delegate { media.Position = TimeSpan.Zero; media.Play(); };
                // A failing video is logged and stopped. The element stays on the canvas, so the
                // gradient below shows through it.
                media.MediaFailed += delegate(object sender, ExceptionRoutedEventArgs e) { LogLine("[BellaDex] adminFullscreenPreview.MediaFailed : " + (e.ErrorException == null ? "(unknown)" : e.ErrorException.Message)); StopVideo(media); };
                media.Loaded += delegate { media.Play(); };
                media.Unloaded += delegate { StopVideo(media); };
                canvas.Children.Add(media);
            }
            else
            {
                // The product background wins, otherwise the common background, as on the live
                // page when there is no video.
                Image background = new Image();
                background.Stretch = Stretch.UniformToFill;
                background.Width = sceneWidth;
                background.Height = sceneHeight;
                background.Opacity = fade;
                background.Source = LoadEditableImage(product.BackgroundFile, globalBackgroundFile);
                // With neither a product nor a common background, no image is added and the
                // gradient shows.
                if (background.Source != null) canvas.Children.Add(background);
            }

            // Logos: the files typed in the admin boxes, otherwise the stored ones, at their stored
            // places and widths.
            Action<bool, TextBox, string, double, double, double> addLogo = delegate(bool visible, TextBox sourceBox, string fallbackFile, double x, double y, double width)
            {
                if (!visible) return;
                // Text in the admin box is used only while AdminEditing is true; otherwise, or if
                // it loads nothing, the stored file is used.
                ImageSource source = LoadEditableImage(AdminEditing() && sourceBox != null ? sourceBox.Text : null, fallbackFile);
                if (source == null) return;
                Image logo = new Image();
                logo.Stretch = Stretch.Uniform;
                logo.Source = source;
                // The width is a clamped fraction of the scene width, but never below 70 × fit, so
                // a tiny stored width still leaves the logo visible.
                logo.Width = Math.Max(70 * fit, sceneRect.Width * ClampDouble(width, 0.05, DefaultAttentionBulletsWidth));
                Canvas.SetLeft(logo, sceneRect.Left + sceneRect.Width * ClampDouble(x, 0.0, 0.95));
                Canvas.SetTop(logo, sceneRect.Top + sceneRect.Height * ClampDouble(y, 0.0, 0.9));
                Panel.SetZIndex(logo, 3);
                canvas.Children.Add(logo);
            };
            addLogo(turtleLogoVisible, adminTurtleLogoBox, turtleLogoFile, turtleLogoX, turtleLogoY, turtleLogoWidth);
            addLogo(seriouslyLogoVisible, adminSeriouslyLogoBox, seriouslyLogoFile, seriouslyLogoX, seriouslyLogoY, seriouslyLogoWidth);
            // Unlike the first two logos, the secondary logo has no visibility flag here, so it is
            // drawn whenever a file loads.
            addLogo(true, adminSecondaryLogoBox, secondaryLogoFile, secondaryLogoX, secondaryLogoY, secondaryLogoWidth);

            string headlineText = GetAdminHeadlineText();
            if (headlineVisible && !String.IsNullOrWhiteSpace(headlineText))
            {
                TextBlock headline = new TextBlock();
                headline.Text = headlineText;
                headline.Foreground = Brushes.White;
                headline.FontWeight = FontWeights.Bold;
                headline.TextAlignment = TextAlignment.Center;
                headline.TextWrapping = TextWrapping.Wrap;
                ApplyTypographyToText(headline, GetAdminHeadlineFontFamilyValue());
                // The font size is in design units times fit, and the line height adds 6 × fit,
                // which keeps the wrapping the same as on the live page.
                headline.FontSize = GetAdminHeadlineFontSizeValue() * fit;
                headline.LineHeight = headline.FontSize + 6 * fit;
                headline.Width = sceneRect.Width * ClampDouble(mainHeadlineWidth, 0.12, 0.9);
                Canvas.SetLeft(headline, sceneRect.Left + sceneRect.Width * ClampDouble(mainHeadlineX, 0.0, 0.95));
                Canvas.SetTop(headline, sceneRect.Top + sceneRect.Height * ClampDouble(mainHeadlineY, 0.0, 0.9));
                Panel.SetZIndex(headline, 3);
                canvas.Children.Add(headline);
            }

            Image productImage = new Image();
            productImage.Stretch = Stretch.Uniform;
            // Falls back to the placeholder image when the product image is missing or cannot be
            // loaded, so the preview always has something to animate.
            productImage.Source = LoadEditableImage(product.ImageFile, null) ?? LoadProductImageOrPlaceholder(null);
            // A scale of 0 or less means unset and becomes 1; the result is clamped to 0.25..2.8.
            double productScale = ClampDouble(product.ProductScale <= 0 ? 1.0 : product.ProductScale, 0.25, 2.8);
            double productX = product.ProductX;
            double productY = product.ProductY;
            // A placement imposed by the hub overrides the product's own, as on the live page.
            if (hubVisualX >= 0)
            {
                productX = hubVisualX;
                productY = hubVisualY;
                // The hub width is turned into a scale relative to 0.24: a hub width of 0.24 gives
                // 1.0 and 0.48 gives 2.0, still clamped to 0.25..2.8.
                productScale = ClampDouble(hubVisualW / 0.24, 0.25, 2.8);
            }
            productImage.Width = AdminPreviewProductBaseWidth * fit * productScale;
            productImage.Height = AdminPreviewProductBaseHeight * fit * productScale;
            Canvas.SetLeft(productImage, sceneRect.Left + sceneRect.Width * productX);
            Canvas.SetTop(productImage, sceneRect.Top + sceneRect.Height * productY);
            productImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x23, 0x10, 0x5B),
                BlurRadius = DefaultMainHeadlineFontSize,
                ShadowDepth = 12,
                Opacity = 0.52
            };
            // z-index 1 keeps the product image above the background and below the detail sheet
            // (2) and the logos and headline (3).
            Panel.SetZIndex(productImage, 1);
            canvas.Children.Add(productImage);
            if (fullscreenPreview)
            {
                // Prepared but still: "Tester l'animation" starts the motion on demand.
                PrepareProductMotionImage(productImage);
                // Keeping the image in a field lets the animation toggle start or stop motion on
                // it without rebuilding the scene.
                adminFullscreenPreviewProductImage = productImage;
            }

            TextBlock category = new TextBlock();
            category.Text = SafeTrim(product.Category).ToUpperInvariant();
            TextBlock title = new TextBlock();
            title.Text = product.Name ?? "";
            RichTextBox tagline = BuildReadOnlyRichText(22, "#FFF1FC");
            TextBlock platform = new TextBlock();
            platform.Text = product.Platform ?? "";
            StackPanel metrics = new StackPanel();
            StackPanel bullets = new StackPanel();
            TextBlock audio = new TextBlock();
            // The layout shell is given the empty elements first, and they are filled below, so it
            // only positions them and their contents can change freely.
            FrameworkElement detail = BuildProductDetailLayoutShell(sceneWidth, sceneHeight, category, title, tagline, platform, metrics, bullets, audio);
            SetRichTextContent(tagline, product.Tagline, 22, "#FFF1FC");
            ApplyProductTitleTypography(title);
            string[] metricLines = product.Metrics ?? new string[0];
            for (int i = 0; i < metricLines.Length; i++) metrics.Children.Add(BuildMetric(metricLines[i]));
            string[] bulletLines = product.Highlights ?? new string[0];
            // Each highlight line becomes one bullet at font size 17, in stored order.
            for (int i = 0; i < bulletLines.Length; i++) bullets.Children.Add(BuildBullet(bulletLines[i], 17));
            int audioCount = product.AudioDemos == null ? 0 : product.AudioDemos.Length;
            audio.Text = audioCount > 0 ? audioCount + " piste(s) audio disponible(s)" : "Aucun audio pour ce produit";
            Panel.SetZIndex(detail, 2);
            canvas.Children.Add(detail);

            string url = SafeTrim(product.ProductUrl);
            // The QR code needs both a non-empty URL and a loadable image named by QrAssetName;
            // otherwise no QR panel is drawn.
            ImageSource qrSource = url.Length > 0 ? LoadImage(QrAssetName(url)) : null;
            if (qrSource != null)
            {
                StackPanel qrPanel = new StackPanel();
                qrPanel.Children.Add(new Image { Source = qrSource, Stretch = Stretch.Uniform });
                qrPanel.Children.Add(new TextBlock
                {
                    Text = "Scannez pour en savoir plus",
                    Foreground = Solid("#F4D7FF"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(2, 8, 0, 0)
                });
                // Placed with the shared detail QR settings inside sceneRect, at z-index 20, above
                // the detail sheet.
                PlaceDetailElement(qrPanel, detailQrX, detailQrY, detailQrW, sceneRect);
                Panel.SetZIndex(qrPanel, 20);
                canvas.Children.Add(qrPanel);
            }

            if (fullscreenPreview)
            {
                Border pricePanel = new Border();
                pricePanel.Padding = new Thickness(16, 10, 16, 10);
                pricePanel.CornerRadius = new CornerRadius(12);
                pricePanel.Background = SolidWithAlpha("#FFFFFF", 42);
                pricePanel.BorderBrush = SolidWithAlpha("#FFFFFF", 105);
                pricePanel.BorderThickness = new Thickness(1);
                StackPanel priceStack = new StackPanel();
                pricePanel.Child = priceStack;
                Panel.SetZIndex(pricePanel, 20);
                canvas.Children.Add(pricePanel);
                // The product's own price style, or the global one when it inherits.
                string priceStyle = EffectivePriceStyle(product);
                // Uses the snapshot's price fields, so unsaved price edits appear in the preview.
                SetPriceInfoContent(pricePanel, priceStack, product.PriceEnabled, product.PublicPrice, product.StorePrice, product.ShowPublicPriceStrike, product.DiscountEnabled, PriceFontLarge, PriceFontSmall, false, priceStyle);
                // The panel's position depends on the price style, so the same style value is
                // passed to both calls.
                PositionPricePanel(pricePanel, sceneWidth, sceneHeight, priceStyle);
            }
            return scene;
        }

        private Grid BuildAdminAttentionPreviewScene()
        {
            // 1440 matches ComputePreviewSceneHeight, so the attention scene fills the same host
            // as the product scenes.
            Grid scene = new Grid();
            scene.Width = 2560;
            scene.Height = 1440;
            scene.ClipToBounds = true;
            scene.Background = SeriouslyGradient();

            Canvas canvas = new Canvas();
            canvas.Width = 2560;
            canvas.Height = 1440;
            canvas.ClipToBounds = true;
            scene.Children.Add(canvas);
            // true draws the background and keeps the slide static: no title animation, no
            // particles and no kiosk events.
            RenderAttentionCanvas(canvas, true);
            return scene;
        }

        /// <summary>
        /// Draws the attention slide onto a canvas: the background when asked, then the logo with
        /// its glow, the title, tagline, up to three bullets and the call-to-action button. Each
        /// block appears only when its visibility value is on and is placed in fractions of the
        /// canvas size. Without a background it is the live slide: the title is animated, particles
        /// are added and the button drives the kiosk.
        /// </summary>
        private void RenderAttentionCanvas(Canvas canvas, bool includeBackground)
        {
            if (canvas == null) return;
            // Clearing first makes each call a full redraw, so calling it again after a settings
            // change does not stack elements.
            canvas.Children.Clear();

            double sceneWidth = GetCanvasSceneWidth(canvas);
            double sceneHeight = GetCanvasSceneHeight(canvas);
            if (includeBackground) AddAttentionPreviewBackground(canvas, sceneWidth, sceneHeight);

            if (GetAttentionLogoVisibleValue())
            {
                ImageSource logo = LoadEditableImage(AdminEditing() && adminAttentionLogoBox != null ? adminAttentionLogoBox.Text : null, GetAttentionLogoFallbackFile());
                double logoRatio = 1;
                System.Windows.Media.Imaging.BitmapSource logoBitmap = logo as System.Windows.Media.Imaging.BitmapSource;
                // Keeps the logo's aspect ratio. Example: an 800×200 px logo gives a ratio of
                // 0.25; a width value of 0.2 on 2560 gives 512 wide, so 128 high, with a glow
                // 172.8 high.
                if (logoBitmap != null && logoBitmap.PixelWidth > 0) logoRatio = (double)logoBitmap.PixelHeight / (double)logoBitmap.PixelWidth;
                double logoWidth = sceneWidth * ClampDouble(GetAttentionLogoWidthValue(), 0.04, 0.9);
                double logoHeight = logoWidth * logoRatio;

                Border glow = new Border();
                glow.Height = logoHeight * 1.35;
                glow.CornerRadius = new CornerRadius(RadiusPill);
                glow.Background = new RadialGradientBrush(System.Windows.Media.Color.FromArgb(112, 255, 240, 113), System.Windows.Media.Color.FromArgb(0, 255, 240, 113));
                // The glow gets the same place and width as the logo, so its radial gradient sits
                // behind the logo image added next.
                PlaceAttentionElement(glow, GetAttentionLogoXValue(), GetAttentionLogoYValue(), GetAttentionLogoWidthValue(), sceneWidth, sceneHeight);
                canvas.Children.Add(glow);

                Image image = new Image();
                image.Stretch = Stretch.Uniform;
                image.Opacity = ClampDouble(GetAttentionLogoOpacityValue(), 0.05, 1.0);
                image.Source = logo;
                image.Height = logoHeight;
                PlaceAttentionElement(image, GetAttentionLogoXValue(), GetAttentionLogoYValue(), GetAttentionLogoWidthValue(), sceneWidth, sceneHeight);
                canvas.Children.Add(image);
            }

            if (GetAttentionTitleVisibleValue())
            {
                TextBlock title = new TextBlock();
                title.Text = GetAdminAttentionTitleValue();
                title.Foreground = System.Windows.Media.Brushes.White;
                title.FontSize = 58;
                title.FontWeight = FontWeights.Bold;
                title.TextWrapping = TextWrapping.Wrap;
                title.LineHeight = 66;

                string settingsFont = SafeTrim(attentionTitleFont);
                // A title font from the settings wins; otherwise the product title typography is
                // used, so the slide matches the product pages.
                if (settingsFont.Length > 0) ApplyTypographyToText(title, settingsFont); else ApplyProductTitleTypography(title);
                title.TextAlignment = AttentionTextAlignment(attentionTitleAlign);
                PlaceAttentionElement(title, GetAttentionTitleXValue(), GetAttentionTitleYValue(), GetAttentionTitleWidthValue(), sceneWidth, sceneHeight);
                canvas.Children.Add(title);

                // Animations and particles are added only to the live slide, never to the admin
                // preview.
                if (!includeBackground)
                {
                    string titleAnim;
                    string titleFxUnused;
                    // Only the animation part is used here; the effect output of the split is
                    // ignored.
                    SplitLegacyAttentionAnim(attentionTitleAnim, attentionTitleFx, out titleAnim, out titleFxUnused);
                    if (titleAnim == AttentionAnimTextBurst && !reduceMotion)
                    {
                        // With the burst animation and motion not reduced, a burst element is
                        // built from the title and, when it exists, replaces the title at the same
                        // place.
                        UIElement burst = BuildAttentionTitleBurst(title, title.Width);
                        if (burst != null)
                        {
                            // The plain title is removed before the burst is added, so the text is
                            // not drawn twice.
                            canvas.Children.Remove(title);
                            PlaceAttentionElement(burst as FrameworkElement, GetAttentionTitleXValue(), GetAttentionTitleYValue(), GetAttentionTitleWidthValue(), sceneWidth, sceneHeight);
                            canvas.Children.Add(burst);
                            AddAttentionTitleParticles(canvas, burst as FrameworkElement, sceneWidth, sceneHeight);
                        }
                        else
                        {
                            ApplyAttentionTitleAnimation(title);
                            AddAttentionTitleParticles(canvas, title, sceneWidth, sceneHeight);
                        }
                    }
                    else
                    {
                        ApplyAttentionTitleAnimation(title);
                        AddAttentionTitleParticles(canvas, title, sceneWidth, sceneHeight);
                    }
                }
            }

            if (GetAttentionTaglineVisibleValue())
            {
                // The tagline is rich text at the headline font size, with a fixed height of 178
                // design units.
                RichTextBox tagline = BuildReadOnlyRichText(DefaultMainHeadlineFontSize, "#DADCF0");
                tagline.Height = 178;
                SetRichTextContent(tagline, GetAdminAttentionTaglineValue(), DefaultMainHeadlineFontSize, "#DADCF0");
                PlaceAttentionElement(tagline, GetAttentionTaglineXValue(), GetAttentionTaglineYValue(), GetAttentionTaglineWidthValue(), sceneWidth, sceneHeight);
                canvas.Children.Add(tagline);
            }

            if (GetAttentionBulletsVisibleValue())
            {
                StackPanel bullets = new StackPanel();
                PlaceAttentionElement(bullets, GetAttentionBulletsXValue(), GetAttentionBulletsYValue(), GetAttentionBulletsWidthValue(), sceneWidth, sceneHeight);
                string[] lines = GetAdminAttentionBulletLines();
                // At most the first three bullet lines are drawn; any others are ignored.
                for (int i = 0; i < Math.Min(3, lines.Length); i++) bullets.Children.Add(BuildBullet(lines[i], 18));
                canvas.Children.Add(bullets);
            }

            if (GetAttentionCtaVisibleValue())
            {
                TextBlock ctaText = new TextBlock();
                ctaText.Text = GetAdminAttentionCtaValue();
                ctaText.Foreground = Solid(GetAttentionCtaTextColorValue());
                ctaText.FontSize = 22;
                ctaText.FontWeight = FontWeights.Bold;
                ctaText.TextWrapping = TextWrapping.Wrap;
                ctaText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                ctaText.VerticalAlignment = System.Windows.VerticalAlignment.Center;

                // A flat template keeps the button free of the default chrome, so the chosen
                // background colour fills its rounded shape.
                Button cta = BuildFlatButton(ctaText, GetAttentionCtaBgColorValue());
                cta.MinHeight = 64;
                cta.Cursor = System.Windows.Input.Cursors.Hand;
                cta.Focusable = true;
                cta.ToolTip = "Ouvrir le catalogue par gammes";
                // Only the live slide (no background) drives the kiosk; in the admin preview the
                // button stays static, so a click there cannot change the kiosk state behind the
                // admin.
                if (!includeBackground)
                {
                    // Click covers mouse and keyboard; the touch handler below covers touch.
                    cta.Click += delegate { HandleKioskEvent(KioskEvent.CtaActivated); };
                    // Marking PreviewTouchDown handled stops WPF from turning the touch into mouse
                    // events, so a tap raises the kiosk event once and not again through Click.
                    cta.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; HandleKioskEvent(KioskEvent.CtaActivated); };
                }
                PlaceAttentionElement(cta, GetAttentionCtaXValue(), GetAttentionCtaYValue(), GetAttentionCtaWidthValue(), sceneWidth, sceneHeight);
                canvas.Children.Add(cta);
                // Particles are added after the button, using its placed position, so they
                // surround it on the live slide only.
                if (!includeBackground) AddAttentionCtaParticles(canvas, cta, sceneWidth, sceneHeight);
            }
        }

        /// <summary>
        /// Builds a button whose template is a rounded Border with a centred content presenter. The
        /// Border takes its Background and Padding from the button, so those two properties still
        /// work after the template is replaced.
        /// </summary>
        private Button BuildFlatButton(UIElement content, string background)
        {
            Button button = new Button();
            button.Content = content;
            button.Padding = new Thickness(26, 16, 26, 16);
            button.BorderThickness = new Thickness(0);
            button.Background = Solid(background);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            button.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

            ControlTemplate flatTemplate = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            // A TemplatedParent binding, so later changes to the button's Background, such as a
            // new colour, show up without rebuilding the template.
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            flatTemplate.VisualTree = border;
            button.Template = flatTemplate;
            return button;
        }

        /// <summary>
        /// Draws the attention background: a looping, muted video when one resolves, otherwise a
        /// still image, then a full-size gradient tint above either. Box values are used only while
        /// AdminEditing is true; otherwise the stored attention files are used.
        /// </summary>
        private void AddAttentionPreviewBackground(Canvas canvas, double sceneWidth, double sceneHeight)
        {
            // The video wins over the background image; the image is tried only when no video path
            // resolves.
            string video = ResolveEditableVideoPath(AdminEditing() && adminAttentionVideoBox != null ? adminAttentionVideoBox.Text : null, attentionVideoFile);
            if (video != null)
            {
                MediaElement media = new MediaElement();
                media.LoadedBehavior = MediaState.Manual;
                media.UnloadedBehavior = MediaState.Manual;
                media.Stretch = Stretch.UniformToFill;
                media.Volume = 0;
                media.Width = sceneWidth;
                media.Height = sceneHeight;
                // The same fade value sets the opacity of the video here and of the image in the
                // other branch.
                media.Opacity = ClampDouble(GetAttentionBgFadeValue(), 0, 1);
                media.Source = new Uri(video);
                media.MediaEnded += delegate { media.Position = TimeSpan.Zero; media.Play(); };
                media.MediaFailed += delegate(object sender, ExceptionRoutedEventArgs e) { LogLine("[BellaDex] attentionPreview.MediaFailed : " + (e.ErrorException == null ? "(unknown)" : e.ErrorException.Message)); StopVideo(media); };
                media.Loaded += delegate { media.Play(); };
                media.Unloaded += delegate { StopVideo(media); };
                canvas.Children.Add(media);
            }
            else
            {
                Image image = new Image();
                image.Stretch = Stretch.UniformToFill;
                image.Width = sceneWidth;
                image.Height = sceneHeight;
                image.Source = LoadEditableImage(AdminEditing() && adminAttentionBackgroundBox != null ? adminAttentionBackgroundBox.Text : null, attentionBackgroundFile);
                image.Opacity = ClampDouble(GetAttentionBgFadeValue(), 0, 1);
                // The image is added even without a source, but collapsed, so the canvas keeps the
                // same element order either way.
                image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
                canvas.Children.Add(image);
            }

            // The tint is added last, so it covers the video or image and keeps the text above it
            // readable.
            Border fade = new Border();
            fade.Width = sceneWidth;
            fade.Height = sceneHeight;
            fade.Background = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(188, 42, 22, 104), System.Windows.Media.Color.FromArgb(132, 31, 192, 184), DefaultMainHeadlineFontSize);
            canvas.Children.Add(fade);
        }

        /// <summary>
        /// The canvas's explicit Width comes first (an unset Width is NaN), then its laid-out
        /// ActualWidth, and 2560 only when neither is available yet.
        /// </summary>
        private double GetCanvasSceneWidth(Canvas canvas)
        {
            if (canvas.Width > 0 && !double.IsNaN(canvas.Width)) return canvas.Width;
            if (canvas.ActualWidth > 0) return canvas.ActualWidth;
            return 2560;
        }

        /// <summary>
        /// Same order as the width: explicit Height, then ActualHeight, then 1440, the design
        /// height.
        /// </summary>
        private double GetCanvasSceneHeight(Canvas canvas)
        {
            if (canvas.Height > 0 && !double.IsNaN(canvas.Height)) return canvas.Height;
            if (canvas.ActualHeight > 0) return canvas.ActualHeight;
            return 1440;
        }

        /// <summary>
        /// Converts fractions into canvas units. The width is clamped to 0.04..0.9 and the left to
        /// 0..0.95; the top is clamped to 0..0.92. Example on 2560×1440: x 0.5, y 0.1 and width 0.3
        /// give a left of 1280, a top of 144 and a width of 768.
        /// </summary>
        private void PlaceAttentionElement(FrameworkElement element, double x, double y, double width, double sceneWidth, double sceneHeight)
        {
            element.Width = sceneWidth * ClampDouble(width, 0.04, 0.9);
            Canvas.SetLeft(element, sceneWidth * ClampDouble(x, 0.0, 0.95));
            Canvas.SetTop(element, sceneHeight * ClampDouble(y, 0.0, 0.92));
        }
    }
}
