/*
 * Staff price-and-visibility editor for the admin screen, plus drag-and-drop reordering of the
 * product list and loading a product into the main product form. BuildAdminStaffPriceSection
 * creates the controls and wires them. LoadProductIntoStaffPriceForm fills them while
 * suppressStaffPriceChange is set, so the handlers from HookStaffPriceControls ignore those
 * writes. Later edits go through MarkStaffPriceChanged, which marks the form dirty and redraws the
 * preview. Dragging the preview panel stores a fractional position. SaveStaffPriceForm copies the
 * form into the product, persists visibility under identityLock, and refreshes the carousel.
 * MoveProduct reorders the products list and keeps the same product selected by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using MediaTimeline = System.Windows.Media.Animation.Timeline;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private const string SliderVideoFadeLabel = "Fondu video";
        /// <summary>
        /// Product whose list row received the mouse-down. It is cleared once DoDragDrop returns,
        /// and GetDraggedAdminProduct falls back to it when the drag data carries no product.
        /// </summary>
        private DemoProduct adminDraggedProduct;
        /// <summary>
        /// Mouse-down point relative to the window root (GetPosition(null)), used only for the
        /// drag-distance threshold.
        /// </summary>
        private Point adminProductDragStart;
        /// <summary>
        /// Product whose backdrop is currently in adminStaffPriceSceneHost. It is compared by
        /// reference so the costly backdrop is rebuilt only when the edited product changes.
        /// </summary>
        private DemoProduct adminStaffBackdropProduct;
        private CheckBox adminStaffDiscountBox;
        private bool adminStaffDraggingPricePreview;
        /// <summary>
        /// Product the staff form edits. When it is null, SaveStaffPriceForm refuses to save and
        /// the preview shows no backdrop.
        /// </summary>
        private DemoProduct adminStaffEditingProduct;
        private CheckBox adminStaffPriceEnabledBox;
        private Canvas adminStaffPricePreviewCanvas;
        /// <summary>
        /// Pointer position minus the panel's top-left corner at mouse-down, in canvas units, so
        /// the panel does not jump under the pointer while dragging.
        /// </summary>
        private Point adminStaffPricePreviewGrabOffset;
        private Border adminStaffPricePreviewPanel;
        private StackPanel adminStaffPricePreviewStack;
        private Grid adminStaffPriceSceneHost;
        private CheckBox adminStaffPriceStrikeBox;
        private ComboBox adminStaffPriceStyleBox;
        private CheckBox adminStaffProductActiveBox;
        private TextBox adminStaffPublicPriceBox;
        private TextBlock adminStaffSelectedProductText;
        private TextBox adminStaffStorePriceBox;
        private TextBlock adminVisualSelectedProductText;
        /// <summary>
        /// Reset to null whenever product order or visibility changes in this file.
        /// </summary>
        private string carouselSignature;
        /// <summary>
        /// Set while code writes staff controls itself, so their change handlers neither mark the
        /// form dirty nor re-enter.
        /// </summary>
        private bool suppressStaffPriceChange;

        /// <summary>
        /// Staff price editor: product picker, visibility and price form on the left, the product
        /// page backdrop with its draggable price panel on the right.
        /// </summary>
        private UIElement BuildAdminStaffPriceSection()
        {
            Grid grid = new Grid();
            // The two star columns split 0.85 to 1.15, so the form gets 0.85 / 2.0 = 42.5% of the
            // width and the preview gets the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

            Border formCard = BuildAdminCard("Prix et visibilite", "Choisissez une fiche, affichez-la ou masquez-la, puis reglez son prix magasin.");
            formCard.Margin = new Thickness(0, 0, PriceFontSmall, 0);
            grid.Children.Add(formCard);
            StackPanel form = (StackPanel)formCard.Child;

            adminStaffProductPickerBox = BuildSimpleCombo(new string[0]);
            adminStaffProductPickerBox.SelectionChanged += delegate { LoadSelectedStaffPriceProduct(); };
            form.Children.Add(BuildLabeledElement("Fiche produit", adminStaffProductPickerBox));

            adminStaffSelectedProductText = new TextBlock();
            adminStaffSelectedProductText.Text = "Aucun produit selectionne";
            adminStaffSelectedProductText.Foreground = Solid(DefaultButtonGradientStartColor);
            adminStaffSelectedProductText.FontSize = 13;
            adminStaffSelectedProductText.FontWeight = FontWeights.Bold;
            adminStaffSelectedProductText.Margin = new Thickness(0, 8, 0, 4);
            form.Children.Add(adminStaffSelectedProductText);

            // Both boxes start unchecked, matching what LoadProductIntoStaffPriceForm shows when
            // no product is loaded.
            adminStaffProductActiveBox = BuildBrandVisibilityRow("Afficher cette fiche dans le diaporama", false);
            adminStaffProductActiveBox.Margin = new Thickness(0, 6, 0, 6);
            form.Children.Add(adminStaffProductActiveBox);
            adminStaffPriceEnabledBox = BuildBrandVisibilityRow("Afficher une zone prix", false);
            adminStaffPriceEnabledBox.Margin = new Thickness(0, 0, 0, 6);
            form.Children.Add(adminStaffPriceEnabledBox);

            adminStaffPublicPriceBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            form.Children.Add(BuildAdminTextField("Prix public conseille", false, adminStaffPublicPriceBox, "price"));
            AttachPlaceholder(adminStaffPublicPriceBox, "ex: 149,99 €");
            adminStaffStorePriceBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            form.Children.Add(BuildAdminTextField("Prix magasin", false, adminStaffStorePriceBox));
            AttachPlaceholder(adminStaffStorePriceBox, "ex: 129,99 €");

            // Strike and discount start checked, the same default LoadProductIntoStaffPriceForm
            // and RefreshAdminStaffPricePreview use for a null product.
            adminStaffPriceStrikeBox = BuildBrandVisibilityRow("Barrer le prix public", true);
            adminStaffPriceStrikeBox.Margin = new Thickness(0, 12, 0, 6);
            form.Children.Add(adminStaffPriceStrikeBox);
            adminStaffDiscountBox = BuildBrandVisibilityRow("Afficher la remise", true);
            adminStaffDiscountBox.Margin = new Thickness(0, 0, 0, 6);
            form.Children.Add(adminStaffDiscountBox);

            adminStaffPriceStyleBox = BuildSimpleCombo(PricePerFicheOptions());
            // Starting on the inherit option means RefreshAdminStaffPricePreview falls back to the
            // global display style.
            adminStaffPriceStyleBox.SelectedItem = PricePerFicheLabel(PriceStyleInherit);
            form.Children.Add(BuildLabeledElement("Style du prix sur cette fiche", adminStaffPriceStyleBox, "price"));

            // The global display style is kept by the settings picker, which applies it and is
            // saved with the configuration; this picker forwards the staff's choice to it.
            adminStaffPriceDisplayStyleBox = BuildSimpleCombo(PriceDisplayOptions());
            adminStaffPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
            adminStaffPriceDisplayStyleBox.SelectionChanged += delegate
            {
                if (suppressStaffPriceChange || adminStaffPriceDisplayStyleBox.SelectedItem == null) return;
                if (IsHubLocked("priceDisplay"))
                {
                    // A style imposed by the hub cannot be changed here either.
                    suppressStaffPriceChange = true;
                    adminStaffPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
                    suppressStaffPriceChange = false;
                    return;
                }
                // The selection is only copied when the settings picker exists. Otherwise only the
                // preview refresh in MarkStaffPriceChanged runs.
                if (adminPriceDisplayStyleBox != null) adminPriceDisplayStyleBox.SelectedItem = adminStaffPriceDisplayStyleBox.SelectedItem;
                MarkStaffPriceChanged();
            };
            form.Children.Add(BuildLabeledElement("Mode d'affichage du prix (toutes les fiches)", adminStaffPriceDisplayStyleBox));

            adminStaffPriceTypographyBox = BuildSimpleCombo(TypographyOptions());
            adminStaffPriceTypographyBox.SelectedItem = TypographyLabel(priceTypographyStyle);
            // Typography is not routed through MarkStaffPriceChanged, so choosing it here does not
            // mark the staff form dirty or redraw the preview from this handler.
            adminStaffPriceTypographyBox.SelectionChanged += delegate { ApplyPriceTypographySelectionFromCombo(adminStaffPriceTypographyBox); };
            form.Children.Add(BuildLabeledElement("Typo des prix (toutes les fiches)", adminStaffPriceTypographyBox));

            Button saveButton = BuildActionButton("Enregistrer le prix", DefaultButtonGradientStartColor, "#FFFFFF");
            saveButton.Margin = new Thickness(0, PriceFontSmall, 0, 0);
            // Passing true asks SaveStaffPriceForm to set the status text, mark the form saved and
            // show the success toast.
            saveButton.Click += delegate { SaveStaffPriceForm(true); };
            form.Children.Add(saveButton);

            Border previewCard = BuildAdminCard("Apercu de la fiche", "Glissez la zone prix pour la placer sur la page produit.");
            Grid.SetColumn(previewCard, 1);
            grid.Children.Add(previewCard);
            StackPanel previewStack = (StackPanel)previewCard.Child;
            Border canvasFrame = new Border
            {
                BorderBrush = AccentOutlineBrush(),
                BorderThickness = new Thickness(BorderMid),
                CornerRadius = new CornerRadius(14),
                Height = AdminPreviewProductBaseHeight,
                Width = AdminPreviewProductBaseHeight * (2560 / ComputePreviewSceneHeight()),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            previewStack.Children.Add(canvasFrame);
            // The Viewbox scales the full-size canvas down uniformly. Positions from
            // e.GetPosition(canvas) are therefore in canvas units, not screen pixels, and the drag
            // maths works at full scene size.
            Viewbox viewBox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both };
            canvasFrame.Child = viewBox;
            adminStaffPricePreviewCanvas = new Canvas
            {
                Background = SeriouslyGradient(),
                Width = 2560,
                Height = ComputePreviewSceneHeight(),
                ClipToBounds = true
            };
            viewBox.Child = adminStaffPricePreviewCanvas;
            // The canvas also gets move and release, so a fast drag that slips off the panel still
            // follows the pointer and ends.
            adminStaffPricePreviewCanvas.MouseMove += OnAdminStaffPricePreviewMouseMove;
            adminStaffPricePreviewCanvas.MouseLeftButtonUp += OnAdminStaffPricePreviewMouseUp;

            // The static page backdrop is rebuilt by RefreshAdminStaffPricePreview when the product
            // changes. It ignores the mouse so only the price panel can be dragged.
            adminStaffPriceSceneHost = new Grid
            {
                Width = adminStaffPricePreviewCanvas.Width,
                Height = adminStaffPricePreviewCanvas.Height,
                IsHitTestVisible = false
            };
            // The scene host is added before the price panel, and the panel also gets a ZIndex of
            // 20, so the panel always sits above the backdrop.
            adminStaffPricePreviewCanvas.Children.Add(adminStaffPriceSceneHost);

            adminStaffPricePreviewPanel = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                CornerRadius = new CornerRadius(12),
                Background = SolidWithAlpha("#FFFFFF", 42),
                BorderBrush = SolidWithAlpha("#FFFFFF", 105),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll,
                ToolTip = "Glissez pour placer la zone prix"
            };
            adminStaffPricePreviewStack = new StackPanel();
            adminStaffPricePreviewPanel.Child = adminStaffPricePreviewStack;
            Panel.SetZIndex(adminStaffPricePreviewPanel, 20);
            // Only the panel starts a drag. The canvas handlers attached above only continue or
            // end one.
            adminStaffPricePreviewPanel.MouseLeftButtonDown += OnAdminStaffPricePreviewMouseDown;
            adminStaffPricePreviewPanel.MouseMove += OnAdminStaffPricePreviewMouseMove;
            adminStaffPricePreviewPanel.MouseLeftButtonUp += OnAdminStaffPricePreviewMouseUp;
            adminStaffPricePreviewCanvas.Children.Add(adminStaffPricePreviewPanel);

            // Hooking happens after every control exists. Subscribing earlier would skip any box
            // still null at that moment.
            HookStaffPriceControls();
            return WrapScrollableSection(grid);
        }

        /// <summary>
        /// Fills the staff form from a product, or from defaults when product is null. Suppression
        /// is wrapped in try/finally so an exception cannot leave the flag stuck and silence later
        /// edits. The preview is then refreshed once explicitly, because the suppressed handlers
        /// skipped it.
        /// </summary>
        private void LoadProductIntoStaffPriceForm(DemoProduct product)
        {
            // Set before the controls so RefreshAdminStaffPricePreview, called at the end, reads
            // the new product.
            adminStaffEditingProduct = product;
            suppressStaffPriceChange = true;
            try
            {
                if (adminStaffSelectedProductText != null)
                {
                    adminStaffSelectedProductText.Text = product == null ? "Aucun produit selectionne" : "Produit selectionne: " + product.Name;
                }
                if (adminStaffProductActiveBox != null)
                {
                    adminStaffProductActiveBox.IsChecked = product != null && product.IsActive;
                }
                if (adminStaffPriceEnabledBox != null)
                {
                    adminStaffPriceEnabledBox.IsChecked = product != null && product.PriceEnabled;
                }
                if (adminStaffPublicPriceBox != null)
                {
                    // This parses as product == null ? "" : (PublicPrice ?? ""), so a null stored
                    // price shows as an empty box.
                    adminStaffPublicPriceBox.Text = product == null ? "" : product.PublicPrice ?? "";
                }
                if (adminStaffStorePriceBox != null)
                {
                    adminStaffStorePriceBox.Text = product == null ? "" : product.StorePrice ?? "";
                }
                if (adminStaffPriceStrikeBox != null)
                {
                    // A null product leaves strike checked. An existing product uses its own flag.
                    adminStaffPriceStrikeBox.IsChecked = product == null || product.ShowPublicPriceStrike;
                }
                if (adminStaffDiscountBox != null)
                {
                    adminStaffDiscountBox.IsChecked = product == null || product.DiscountEnabled;
                }
                if (adminStaffPriceStyleBox != null)
                {
                    adminStaffPriceStyleBox.SelectedItem = PricePerFicheLabel(product == null ? PriceStyleInherit : product.PriceStyle);
                }
            }
            finally
            {
                suppressStaffPriceChange = false;
            }
            RefreshAdminStaffPricePreview();
            // Only in a staff session does loading clear the dirty flag. Elsewhere a pending dirty
            // state is kept.
            if (adminStaffSession)
            {
                // Selection nettoie le drapeau : seules les modifications faites ensuite
                // permettront l'enregistrement.
                adminFormDirty = false;
                UpdateAdminDirtyIndicator();
            }
        }

        /// <summary>
        /// Routes every change of the staff checkboxes, price boxes and per-product style to
        /// MarkStaffPriceChanged. Each call subscribes again, so calling it twice would run
        /// MarkStaffPriceChanged twice per change. The picker and the global style box are wired
        /// separately.
        /// </summary>
        private void HookStaffPriceControls()
        {
            if (adminStaffProductActiveBox != null)
            {
                adminStaffProductActiveBox.Checked += delegate { MarkStaffPriceChanged(); };
                adminStaffProductActiveBox.Unchecked += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffPriceEnabledBox != null)
            {
                adminStaffPriceEnabledBox.Checked += delegate { MarkStaffPriceChanged(); };
                adminStaffPriceEnabledBox.Unchecked += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffPublicPriceBox != null)
            {
                adminStaffPublicPriceBox.TextChanged += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffStorePriceBox != null)
            {
                adminStaffStorePriceBox.TextChanged += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffPriceStrikeBox != null)
            {
                adminStaffPriceStrikeBox.Checked += delegate { MarkStaffPriceChanged(); };
                adminStaffPriceStrikeBox.Unchecked += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffDiscountBox != null)
            {
                adminStaffDiscountBox.Checked += delegate { MarkStaffPriceChanged(); };
                adminStaffDiscountBox.Unchecked += delegate { MarkStaffPriceChanged(); };
            }
            if (adminStaffPriceStyleBox != null)
            {
                adminStaffPriceStyleBox.SelectionChanged += delegate { MarkStaffPriceChanged(); };
            }
        }

        /// <summary>
        /// Common sink for staff edits. While suppressStaffPriceChange is set, nothing happens, so
        /// programmatic loads neither dirty the form nor redraw the preview.
        /// </summary>
        private void MarkStaffPriceChanged()
        {
            if (suppressStaffPriceChange)
            {
                return;
            }
            MarkAdminFormDirty();
            RefreshAdminStaffPricePreview();
        }

        private void OnAdminStaffPricePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // No drag starts when the panel is hidden, for example when the price zone is off.
            if (adminStaffPricePreviewCanvas == null || adminStaffPricePreviewPanel == null || adminStaffPricePreviewPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            Point scene = e.GetPosition(adminStaffPricePreviewCanvas);
            // Canvas.GetLeft returns NaN until a position is set, and NaN is treated as 0. For
            // example, a pointer at (900, 500) with the panel at (800, 450) gives an offset of
            // (100, 50).
            double left = Canvas.GetLeft(adminStaffPricePreviewPanel);
            double top = Canvas.GetTop(adminStaffPricePreviewPanel);
            adminStaffPricePreviewGrabOffset = new Point(
                scene.X - (double.IsNaN(left) ? 0d : left),
                scene.Y - (double.IsNaN(top) ? 0d : top));
            adminStaffDraggingPricePreview = true;
            // Capturing the mouse keeps move and release events coming to the panel even when the
            // pointer leaves it.
            adminStaffPricePreviewPanel.CaptureMouse();
            e.Handled = true;
        }

        private void OnAdminStaffPricePreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A released button also stops the move, covering a release that never reached the up
            // handler.
            if (!adminStaffDraggingPricePreview || e.LeftButton != MouseButtonState.Pressed || adminStaffPricePreviewCanvas == null || adminStaffPricePreviewPanel == null)
            {
                return;
            }
            Rect sceneRect = GetFittedSceneRect(adminStaffPricePreviewCanvas.Width, adminStaffPricePreviewCanvas.Height);
            Point scene = e.GetPosition(adminStaffPricePreviewCanvas);
            // ActualWidth is 0 before the first layout pass, so the declared Width is used then.
            double panelWidth = adminStaffPricePreviewPanel.ActualWidth > 0 ? adminStaffPricePreviewPanel.ActualWidth : adminStaffPricePreviewPanel.Width;
            double panelHeight = adminStaffPricePreviewPanel.ActualHeight > 0 ? adminStaffPricePreviewPanel.ActualHeight : Math.Max(adminStaffPricePreviewPanel.MinHeight, 80d);
            // Clamps the panel inside the fitted scene rectangle, using at least 80 wide and 60
            // tall. For example, with a rect spanning 0 to 2560, a 300-wide panel, a pointer at
            // 2500 and an offset of 100, the wanted left of 2400 is clamped to 2560 - 300 = 2260.
            double left = Math.Max(sceneRect.Left, Math.Min(sceneRect.Right - Math.Max(panelWidth, 80d), scene.X - adminStaffPricePreviewGrabOffset.X));
            double top = Math.Max(sceneRect.Top, Math.Min(sceneRect.Bottom - Math.Max(panelHeight, 60d), scene.Y - adminStaffPricePreviewGrabOffset.Y));
            Canvas.SetLeft(adminStaffPricePreviewPanel, left);
            Canvas.SetTop(adminStaffPricePreviewPanel, top);
            // The position is stored as fractions on every move, so any preview reading them
            // follows the drag live.
            ApplyDraggedPricePosition(left, top, sceneRect);
            PositionExplorePricePanel();
            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag. Dirty marking and the full admin preview refresh happen once here, not on
        /// every move.
        /// </summary>
        private void OnAdminStaffPricePreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releases with no drag in progress are left unhandled.
            if (!adminStaffDraggingPricePreview)
            {
                return;
            }
            adminStaffDraggingPricePreview = false;
            if (adminStaffPricePreviewPanel != null)
            {
                adminStaffPricePreviewPanel.ReleaseMouseCapture();
            }
            RefreshAdminPreview();
            MarkAdminFormDirty();
            e.Handled = true;
        }

        /// <summary>
        /// Converts a canvas position into fractions of the fitted scene. For example, left 1280 on
        /// a scene rect with left 0 and width 2560 gives 0.5. The pair written is chosen by the
        /// global priceDisplayStyle, not by the product's own style, and it sets the matching
        /// Customized flag.
        /// </summary>
        private void ApplyDraggedPricePosition(double left, double top, Rect scene)
        {
            if (NormalizePriceDisplayStyle(priceDisplayStyle) == PriceDisplayPopout)
            {
                pricePopoutX = (left - scene.Left) / scene.Width;
                pricePopoutY = (top - scene.Top) / scene.Height;
                pricePopoutPositionCustomized = true;
            }
            else
            {
                priceBannerX = (left - scene.Left) / scene.Width;
                priceBannerY = (top - scene.Top) / scene.Height;
                priceBannerPositionCustomized = true;
            }
        }

        /// <summary>
        /// Redraws the staff preview from the live control values, falling back to the edited
        /// product's stored values when a control does not exist. The per-product style wins unless
        /// it is the inherit option, in which case the global display style applies.
        /// </summary>
        private void RefreshAdminStaffPricePreview()
        {
            if (adminStaffPricePreviewPanel == null || adminStaffPricePreviewStack == null)
            {
                return;
            }
            DemoProduct product = adminStaffEditingProduct;
            // IsChecked is nullable, so only an explicit true counts as enabled.
            bool enabled = adminStaffPriceEnabledBox != null
                ? adminStaffPriceEnabledBox.IsChecked == true
                : product != null && product.PriceEnabled;
            // With no text box, this uses the stored value, which may be null.
            string publicPrice = adminStaffPublicPriceBox == null
                ? (product == null ? "" : product.PublicPrice)
                : adminStaffPublicPriceBox.Text;
            string storePrice = adminStaffStorePriceBox == null
                ? (product == null ? "" : product.StorePrice)
                : adminStaffStorePriceBox.Text;
            bool showStrike = adminStaffPriceStrikeBox != null
                ? adminStaffPriceStrikeBox.IsChecked == true
                : product == null || product.ShowPublicPriceStrike;
            bool discount = adminStaffDiscountBox != null
                ? adminStaffDiscountBox.IsChecked == true
                : product == null || product.DiscountEnabled;
            string productStyle = adminStaffPriceStyleBox == null
                ? (product == null ? PriceStyleInherit : product.PriceStyle)
                : PricePerFicheOptionToValue(adminStaffPriceStyleBox.SelectedItem == null ? PriceStyleInherit : adminStaffPriceStyleBox.SelectedItem.ToString());
            string effectiveStyle = NormalizePricePerFicheStyle(productStyle) == PriceStyleInherit
                ? NormalizePriceDisplayStyle(priceDisplayStyle)
                : NormalizePricePerFicheStyle(productStyle);
            // The backdrop is rebuilt only when the product object changes. Reselecting the same
            // object keeps it, and a null product leaves the host empty.
            if (adminStaffPriceSceneHost != null && !ReferenceEquals(adminStaffBackdropProduct, product))
            {
                adminStaffPriceSceneHost.Children.Clear();
                adminStaffBackdropProduct = product;
                if (product != null)
                {
                    adminStaffPriceSceneHost.Children.Add(BuildAdminFullscreenPreviewScene(product, false));
                }
            }
            SetPriceInfoContent(adminStaffPricePreviewPanel, adminStaffPricePreviewStack, enabled, publicPrice, storePrice, showStrike, discount, PriceFontLarge, PriceFontSmall, true, effectiveStyle);
            // If the canvas is missing, 2560 by 1440 is used as the scene size.
            PositionPricePanel(adminStaffPricePreviewPanel, adminStaffPricePreviewCanvas == null ? 2560 : adminStaffPricePreviewCanvas.Width, adminStaffPricePreviewCanvas == null ? 1440 : adminStaffPricePreviewCanvas.Height, effectiveStyle);
        }

        /// <summary>
        /// Saves the staff form into the edited product. It returns false when no product is
        /// selected or when hiding it would leave no active product, and true otherwise. refreshUi
        /// false skips the status text, the saved marker and the success toast.
        /// </summary>
        private bool SaveStaffPriceForm(bool refreshUi)
        {
            DemoProduct product = adminStaffEditingProduct;
            if (product == null)
            {
                if (adminStatus != null)
                {
                    adminStatus.Text = "Selectionnez un produit avant d'enregistrer le prix.";
                }
                ShowAdminToast("Selectionnez un produit", false);
                return false;
            }

            // A missing active box counts as active, so no product is ever hidden through a
            // missing control.
            bool active = adminStaffProductActiveBox == null || adminStaffProductActiveBox.IsChecked == true;
            // For example, with three products where only this one is active, the count of others
            // is 0. Hiding is refused, and the box is re-checked under suppression so the reset
            // does not dirty the form.
            if (!active && CountActiveProductsExcept(product) == 0)
            {
                if (adminStatus != null)
                {
                    adminStatus.Text = "Gardez au moins une fiche active dans le diaporama.";
                }
                ShowAdminToast("Au moins une fiche doit rester active", false);
                if (adminStaffProductActiveBox != null)
                {
                    suppressStaffPriceChange = true;
                    adminStaffProductActiveBox.IsChecked = true;
                    suppressStaffPriceChange = false;
                }
                return false;
            }

            product.IsActive = active;
            string key = ProductKey(product);
            // staffRemovedKeys and its save run together inside identityLock, so the set and what
            // SaveKioskIdentity writes stay in step.
            lock (identityLock)
            {
                if (active)
                {
                    staffRemovedKeys.Remove(key);
                }
                else
                {
                    staffRemovedKeys.Add(key);
                }
                SaveKioskIdentity();
            }
            // A missing enable box saves the price as disabled, while a missing strike or discount
            // box saves true. These are the same defaults the preview uses.
            product.PriceEnabled = adminStaffPriceEnabledBox != null && adminStaffPriceEnabledBox.IsChecked == true;
            product.PublicPrice = SafeTrim(adminStaffPublicPriceBox == null ? "" : adminStaffPublicPriceBox.Text);
            product.StorePrice = SafeTrim(adminStaffStorePriceBox == null ? "" : adminStaffStorePriceBox.Text);
            product.ShowPublicPriceStrike = adminStaffPriceStrikeBox == null || adminStaffPriceStrikeBox.IsChecked == true;
            product.DiscountEnabled = adminStaffDiscountBox == null || adminStaffDiscountBox.IsChecked == true;
            if (adminStaffPriceStyleBox != null)
            {
                product.PriceStyle = PricePerFicheOptionToValue(adminStaffPriceStyleBox.SelectedItem == null ? PriceStyleInherit : adminStaffPriceStyleBox.SelectedItem.ToString());
            }
            // For example: Staff : "X" affichee, prix 129,99 € (barre 149,99 €). The barre part is
            // omitted when the public price is empty.
            Log("Staff : \"" + product.Name + "\" " + (active ? "affichee" : "masquee") + (product.PriceEnabled ? ", prix " + SafeTrim(product.StorePrice) + (SafeTrim(product.PublicPrice).Length == 0 ? "" : " (barre " + SafeTrim(product.PublicPrice) + ")") : ", prix masque") + ".");
            staffTracePending = true;

            // When the main product editor holds the same object, its price controls are updated
            // so they show the values just saved.
            if (ReferenceEquals(product, adminEditingProduct))
            {
                if (adminPriceEnabledBox != null)
                {
                    adminPriceEnabledBox.IsChecked = product.PriceEnabled;
                }
                if (adminPublicPriceBox != null)
                {
                    adminPublicPriceBox.Text = product.PublicPrice ?? "";
                }
                if (adminStorePriceBox != null)
                {
                    adminStorePriceBox.Text = product.StorePrice ?? "";
                }
                if (adminPriceStrikeBox != null)
                {
                    adminPriceStrikeBox.IsChecked = product.ShowPublicPriceStrike;
                }
                if (adminDiscountBox != null)
                {
                    adminDiscountBox.IsChecked = product.DiscountEnabled;
                }
                if (adminPriceStyleBox != null)
                {
                    adminPriceStyleBox.SelectedItem = PricePerFicheLabel(product.PriceStyle);
                }
            }

            // Un produit masque ne doit pas rester affiche plein ecran dans le carrousel public.
            SaveAdminConfig();
            RefreshAdminProductList();
            carouselSignature = null;
            // If the carousel's current product is no longer active, selection jumps to the first
            // active one. Otherwise only the navigation and indicators are rebuilt for the new
            // visibility.
            if (!IsActiveProductIndex(selectedIndex))
            {
                SelectProduct(GetFirstActiveIndex(), true);
            }
            else
            {
                BuildProductNav();
                UpdateCarouselIndicators();
            }
            // The detail price is refreshed only when the product on screen is the one just saved.
            if (selectedIndex >= 0 && selectedIndex < products.Count && ReferenceEquals(products[selectedIndex], product))
            {
                RefreshDetailPrice(product);
            }
            RefreshAdminStaffPricePreview();
            RefreshAdminPreview();
            if (refreshUi)
            {
                adminStatus.Text = "Visibilite et prix enregistres pour " + product.Name + ".";
                MarkAdminSaved();
                ShowAdminToast("Visibilite et prix enregistres", true);
            }
            return true;
        }

        /// <summary>
        /// Counts active products other than the excluded one, compared by reference. For [A
        /// active, B hidden, C active] excluding A, the result is 1.
        /// </summary>
        private int CountActiveProductsExcept(DemoProduct excluded)
        {
            int count = 0;
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct candidate = products[i];
                if (!ReferenceEquals(candidate, excluded) && candidate.IsActive)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Only records the row's product, taken from its DataContext, and the start point. The
        /// drag itself begins in ContinueAdminProductDrag once the pointer has moved far enough.
        /// </summary>
        private void BeginAdminProductDrag(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement source = sender as FrameworkElement;
            adminDraggedProduct = source == null ? null : source.DataContext as DemoProduct;
            adminProductDragStart = e.GetPosition(null);
        }

        private void ContinueAdminProductDrag(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || adminDraggedProduct == null)
            {
                return;
            }
            Point current = e.GetPosition(null);
            // Moves under the system drag distance on both axes are ignored, so a plain click
            // never starts a drag. Passing either threshold starts one.
            if (Math.Abs(current.X - adminProductDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - adminProductDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            DependencyObject dragSource = sender as DependencyObject;
            if (dragSource == null)
            {
                return;
            }
            DataObject data = new DataObject(typeof(DemoProduct), adminDraggedProduct);
            // DoDragDrop blocks until the drop ends, so clearing adminDraggedProduct afterwards
            // ends this drag.
            DragDrop.DoDragDrop(dragSource, data, DragDropEffects.Move);
            adminDraggedProduct = null;
            e.Handled = true;
        }

        private void OnAdminProductDragOver(object sender, DragEventArgs e)
        {
            DemoProduct dragged = GetDraggedAdminProduct(e);
            DemoProduct target = GetAdminRowProduct(sender);
            // Move is offered only over a different product row. Dropping a row on itself shows no
            // effect.
            e.Effects = dragged != null && target != null && !ReferenceEquals(dragged, target)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnAdminProductDrop(object sender, DragEventArgs e)
        {
            DemoProduct dragged = GetDraggedAdminProduct(e);
            DemoProduct target = GetAdminRowProduct(sender);
            if (dragged == null || target == null || ReferenceEquals(dragged, target))
            {
                e.Handled = true;
                return;
            }
            FrameworkElement rowElement = sender as FrameworkElement;
            bool insertAfter = false;
            if (rowElement != null)
            {
                Point dropPosition = e.GetPosition(rowElement);
                // A drop in the lower half of the row inserts after it. For example, with a row
                // height of 40, y = 25 means after and y = 15 means before.
                insertAfter = dropPosition.Y > rowElement.ActualHeight / 2.0;
            }
            // The list state is applied before the reorder, so MoveProduct works on the current
            // list state.
            ApplyAdminProductListState();
            MoveProduct(dragged, target, insertAfter);
            e.Handled = true;
        }

        private DemoProduct GetDraggedAdminProduct(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(DemoProduct)))
            {
                return e.Data.GetData(typeof(DemoProduct)) as DemoProduct;
            }
            return adminDraggedProduct;
        }

        private DemoProduct GetAdminRowProduct(object sender)
        {
            FrameworkElement element = sender as FrameworkElement;
            return element == null ? null : element.DataContext as DemoProduct;
        }

        /// <summary>
        /// Moves source before or after target in products and keeps the previously selected
        /// product selected by reference. For [A,B,C,D], moving A onto C before gives [B,A,C,D],
        /// and after gives [B,C,A,D]. Moving D onto B before gives [A,D,B,C]. The change stays in
        /// memory until the admin saves.
        /// </summary>
        private void MoveProduct(DemoProduct source, DemoProduct target, bool insertAfterTarget)
        {
            DemoProduct selected = selectedIndex >= 0 && selectedIndex < products.Count ? products[selectedIndex] : null;
            int sourceIndex = products.IndexOf(source);
            int targetIndex = products.IndexOf(target);
            if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
            {
                return;
            }
            products.RemoveAt(sourceIndex);
            if (sourceIndex < targetIndex)
            {
                // Removing an earlier item shifts the target down by one. In the A-onto-C case, C
                // moves from index 2 to 1.
                targetIndex--;
            }
            int insertIndex = insertAfterTarget ? targetIndex + 1 : targetIndex;
            // The clamp keeps the insert index within 0 to Count, which allows an insert at the
            // end.
            insertIndex = Math.Max(0, Math.Min(products.Count, insertIndex));
            products.Insert(insertIndex, source);
            if (selected != null)
            {
                selectedIndex = products.IndexOf(selected);
            }
            // When nothing was selected and selectedIndex is negative, the first active product
            // becomes selected.
            if (selectedIndex < 0)
            {
                selectedIndex = GetFirstActiveIndex();
            }
            carouselSignature = null;
            RefreshAdminProductList();
            BuildProductNav();
            UpdateCarouselIndicators();
            MarkAdminFormDirty();
            adminStatus.Text = "Ordre du carousel modifie. Cliquez sur Enregistrer les modifications pour le conserver.";
        }

        /// <summary>
        /// A product row may be the CheckBox itself, or a Grid or Border carrying the CheckBox in
        /// its Tag. Anything else gives null.
        /// </summary>
        private System.Windows.Controls.CheckBox GetAdminProductCheckBox(UIElement element)
        {
            System.Windows.Controls.CheckBox checkBox = element as System.Windows.Controls.CheckBox;
            if (checkBox != null)
            {
                return checkBox;
            }
            Grid grid = element as Grid;
            if (grid != null)
            {
                return grid.Tag as System.Windows.Controls.CheckBox;
            }
            Border border = element as Border;
            if (border != null)
            {
                return border.Tag as System.Windows.Controls.CheckBox;
            }
            return null;
        }

        /// <summary>
        /// Fills every main product editor field from the product and mirrors the selection into
        /// the staff price tab. A null product is ignored. The dirty flag and the undo history are
        /// cleared last, after all control writes, so loading never counts as an edit.
        /// </summary>
        private void LoadProductIntoAdminForm(DemoProduct product)
        {
            if (product == null)
            {
                return;
            }

            if (adminPreflightPanel != null)
            {
                adminPreflightPanel.Visibility = Visibility.Collapsed;
            }

            ShowProductStep(1);
            adminEditingProduct = product;
            adminFormTitle.Text = "Modifier un produit";
            adminProductSaveButton.Content = "Enregistrer ce produit";
            if (adminSelectedProductText != null)
            {
                adminSelectedProductText.Text = "Produit selectionne: " + product.Name;
            }
            if (adminVisualSelectedProductText != null)
            {
                adminVisualSelectedProductText.Text = "Produit selectionne: " + product.Name;
            }
            adminNameBox.Text = product.Name;
            adminCategoryBox.Text = product.Category;
            if (adminCategoryComboBox != null)
            {
                adminCategoryComboBox.Text = product.Category;
            }
            if (adminFamilyComboBox != null)
            {
                // A family key with no matching label falls back to the first entry.
                adminFamilyComboBox.SelectedItem = FamilyKeyToLabel(product.CategoryKey);
                if (adminFamilyComboBox.SelectedItem == null)
                {
                    adminFamilyComboBox.SelectedIndex = 0;
                }
            }
            SetAdminTaglineValue(product.Tagline);
            if (adminDescriptionBox != null)
            {
                // The description box gets the plain text of the rich tagline value.
                adminDescriptionBox.Text = GetPlainTextFromRichValue(product.Tagline);
            }
            adminPlatformBox.Text = product.Platform;
            if (adminPriceEnabledBox != null)
            {
                adminPriceEnabledBox.IsChecked = product.PriceEnabled;
            }
            if (adminPublicPriceBox != null)
            {
                adminPublicPriceBox.Text = product.PublicPrice ?? "";
            }
            if (adminStorePriceBox != null)
            {
                adminStorePriceBox.Text = product.StorePrice ?? "";
            }
            if (adminPriceStrikeBox != null)
            {
                adminPriceStrikeBox.IsChecked = product.ShowPublicPriceStrike;
            }
            if (adminDiscountBox != null)
            {
                adminDiscountBox.IsChecked = product.DiscountEnabled;
            }
            if (adminPriceStyleBox != null)
            {
                adminPriceStyleBox.SelectedItem = PricePerFicheLabel(product.PriceStyle);
            }
            if (adminStaffProductPickerBox != null)
            {
                // Choisir un produit dans l'editeur fiche selectionne aussi le meme produit
                // dans l'onglet Prix et le cadrage, pour ne pas editer par inadvertance
                // un autre modele reste actif.
                adminStaffEditingProduct = product;
                RefreshAdminStaffProductPicker();
                LoadProductIntoStaffPriceForm(product);
            }
            adminImageBox.Text = ResolveEditableAssetPath(imageDir, product.ImageFile);
            // Stored values that are not set map to defaults: a scale of 0 or less shows 1.0, and
            // a negative opacity shows 0.32.
            adminProductScaleBox.Text = FormatAdminDouble(product.ProductScale <= 0 ? 1.0 : product.ProductScale);
            adminVideoBox.Text = ResolveEditableAssetPath(videoDir, product.VideoFile);
            adminVideoOpacityBox.Text = FormatAdminDouble(product.VideoOpacity < 0 ? 0.32 : product.VideoOpacity);
            UpdateLabeledSliderValue(SliderVideoFadeLabel, GetAdminVideoFadeValue());
            if (adminProductDurationBox != null)
            {
                // A duration of 0 or less shows as "0".
                adminProductDurationBox.Text = product.DisplaySeconds <= 0 ? "0" : product.DisplaySeconds.ToString();
            }
            if (adminProductMotionEnabledBox != null)
            {
                adminProductMotionEnabledBox.IsChecked = product.MotionEnabled;
            }
            if (adminProductMotionModeBox != null)
            {
                adminProductMotionModeBox.SelectedItem = MotionModeLabel(product.MotionMode);
            }
            if (adminProductMotionIntensityBox != null)
            {
                // Intensity and speed of 0 or less show the global motion defaults instead.
                adminProductMotionIntensityBox.Text = FormatAdminDouble(product.MotionIntensity <= 0 ? productMotionIntensity : product.MotionIntensity);
            }
            if (adminProductMotionSpeedBox != null)
            {
                adminProductMotionSpeedBox.Text = FormatAdminDouble(product.MotionSeconds <= 0 ? productMotionSeconds : product.MotionSeconds);
            }
            adminBackgroundBox.Text = ResolveEditableAssetPath(imageDir, product.BackgroundFile);
            // The product position is copied into the draft fields rather than edited on the
            // product directly.
            adminDraftProductX = product.ProductX;
            adminDraftProductY = product.ProductY;
            SetAdminAudioTracks(product.AudioDemos);
            // Highlights and metrics are shown one per line, joined with CRLF.
            adminHighlightsBox.Text = string.Join("\r\n", product.Highlights);
            SetPlainRichTextBoxText(adminHighlightsRichBox, adminHighlightsBox.Text);
            adminMetricsBox.Text = string.Join("\r\n", product.Metrics);
            adminStatus.Text = "Edition: " + product.Name + ".";
            RefreshAdminProductPicker();
            RefreshAdminPreview();
            adminFormDirty = false;
            UpdateAdminDirtyIndicator();
            // Annule-refaire repart sur le produit tout juste charge : pas d'undo parasite
            ResetUndoHistory();
        }

        /// <summary>
        /// Returns "" for an empty name, the combined path when that file exists, and otherwise the
        /// name as stored. For example, "a.png" with directory "img" gives "img\a.png" only if that
        /// file exists. A rooted fileName makes Path.Combine return it unchanged.
        /// </summary>
        private string ResolveEditableAssetPath(string directory, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "";
            }
            string absolutePath = Path.Combine(directory, fileName);
            if (!File.Exists(absolutePath))
            {
                return fileName;
            }
            return absolutePath;
        }

        private void ChooseFile(System.Windows.Controls.TextBox target, string filter)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // filter must be a valid label|pattern string. A catch-all pair is appended after it.
            dialog.Filter = filter + "|Tous les fichiers|*.*";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            // Owning the dialog by this window makes it modal. Cancelling leaves the text box
            // unchanged.
            if (dialog.ShowDialog(this) == true)
            {
                target.Text = dialog.FileName;
            }
        }

    }
}
