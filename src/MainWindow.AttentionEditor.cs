/*
 * Builds the admin editor for the attention slide: a scrollable two-column grid with an editing
 * card on the left and a preview card on the right. BuildAdminAttentionSection fills each input
 * from the current attention settings, stores the controls in fields, and lays out one row per
 * slide element through BuildAttentionElementControls and AddAttentionLayoutCell. Layout values,
 * logo opacity and background fade are kept as 0–1 fractions and shown as 0–100 percentages by
 * FormatAttentionLayoutPercent. Change tracking and preview hooks are attached only after every
 * control exists and holds its starting value. The preview is then drawn once explicitly.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Brush = System.Windows.Media.Brush;
using BrushConverter = System.Windows.Media.BrushConverter;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Screen = System.Windows.Forms.Screen;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Size = System.Windows.Size;

namespace BellaDex;

public partial class MainWindow
{
    /// <summary>
    /// Text, opacity, fade and colour inputs of the attention slide editor. Each is assigned in
    /// BuildAdminAttentionSection and stays null until that method has run.
    /// </summary>
    private TextBox adminAttentionBulletsBox;
    private TextBox adminAttentionCtaBox;
    private TextBox adminAttentionTaglineBox;
    private TextBox adminAttentionTitleBox;
    private TextBox adminAttentionLogoOpacityBox;
    private TextBox adminAttentionBgFadeBox;
    private TextBox adminAttentionCtaBgBox;
    private TextBox adminAttentionCtaTextColorBox;
    /// <summary>
    /// Layout controls for the title, tagline, bullets, logo and CTA. Each element has a visibility
    /// checkbox plus left, top and width boxes, and those boxes show percentages of the slide.
    /// </summary>
    private CheckBox adminAttentionTitleVisibleBox;
    private TextBox adminAttentionTitleXBox;
    private TextBox adminAttentionTitleYBox;
    private TextBox adminAttentionTitleWidthBox;
    private CheckBox adminAttentionTaglineVisibleBox;
    private TextBox adminAttentionTaglineXBox;
    private TextBox adminAttentionTaglineYBox;
    private TextBox adminAttentionTaglineWidthBox;
    private CheckBox adminAttentionBulletsVisibleBox;
    private TextBox adminAttentionBulletsXBox;
    private TextBox adminAttentionBulletsYBox;
    private TextBox adminAttentionBulletsWidthBox;
    private CheckBox adminAttentionLogoVisibleBox;
    private TextBox adminAttentionLogoXBox;
    private TextBox adminAttentionLogoYBox;
    private TextBox adminAttentionLogoWidthBox;
    private CheckBox adminAttentionCtaVisibleBox;
    private TextBox adminAttentionCtaXBox;
    private TextBox adminAttentionCtaYBox;
    private TextBox adminAttentionCtaWidthBox;

    /// <summary>
    /// Returns the whole attention editor wrapped in a vertical-only ScrollViewer. It reassigns
    /// every editor field, so controls from an earlier call are replaced rather than reused.
    /// </summary>
    private UIElement BuildAdminAttentionSection()
    {
        var editorScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // The star widths split the space 0.95 to 1.05, so the preview column is slightly wider.
        // Out of 1000 px, the editor gets 475 px and the preview gets 525 px, before margins.
        var editorGrid = new Grid();
        editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
        editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
        editorScroll.Content = editorGrid;

        var editorCard = BuildAdminCard("Slide d'appel", "Modifiez le slide non produit de la veille.");
        editorCard.Margin = new Thickness(0, 0, PriceFontSmall, 0);
        Grid.SetColumn(editorCard, 0);
        editorGrid.Children.Add(editorCard);

        // BuildAdminCard's Child is cast directly. The cast throws InvalidCastException if that
        // child is ever not a StackPanel.
        var editorPanel = (StackPanel)editorCard.Child;
        adminAttentionSlideBox = new CheckBox
        {
            Content = "Afficher le slide d'appel",
            IsChecked = attentionSlideEnabled,
            Foreground = Solid("#21194D"),
            FontSize = PriceFontSmall,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Children are appended in order, so the order of these calls is the top-to-bottom order
        // of the editor. The label goes in first so that it sits above the checkbox.
        editorPanel.Children.Add(BuildLabelWithHelp("Activation", "attention"));
        editorPanel.Children.Add(adminAttentionSlideBox);

        adminAttentionTitleBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionTitleBox.Text = attentionSlideTitle;
        editorPanel.Children.Add(BuildAdminTextField("Titre", false, adminAttentionTitleBox, "attention"));

        adminAttentionTaglineBox = BuildAdminTextBox(84, true);
        adminAttentionTaglineBox.Text = attentionSlideTagline;
        editorPanel.Children.Add(BuildAdminTextField("Message", false, adminAttentionTaglineBox, "attention"));

        adminAttentionBulletsBox = BuildAdminTextBox(116, true);
        adminAttentionBulletsBox.Text = attentionSlideBullets;
        editorPanel.Children.Add(BuildAdminTextField("Arguments", false, adminAttentionBulletsBox, "attention"));

        adminAttentionCtaBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionCtaBox.Text = attentionCtaText;
        editorPanel.Children.Add(BuildAdminTextField("Bouton d'appel", false, adminAttentionCtaBox, "attention"));

        adminAttentionLogoBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, attentionLogoFile) };
        editorPanel.Children.Add(
            BuildFriendlyPickerCard(
                "Logo du slide",
                adminAttentionLogoBox,
                "Images|*.png;*.jpg;*.jpeg;*.webp",
                true,
                "Optionnel. Si vide, reprend le logo SelriMex.",
                "attention",
                true));
        // Opacity is stored as a fraction and shown as a percentage. A stored 0.36 appears as 36,
        // matching the default named in the label.
        adminAttentionLogoOpacityBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionLogoOpacityBox.Text = FormatAttentionLayoutPercent(attentionLogoOpacity);
        editorPanel.Children.Add(
            BuildAdminTextField(
                "Opacité du logo (%) — 100 = plein, 36 par défaut",
                false,
                adminAttentionLogoOpacityBox));

        // The fade value uses the same fraction-to-percentage display as the logo opacity.
        adminAttentionBgFadeBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionBgFadeBox.Text = FormatAttentionLayoutPercent(attentionBgFade);
        editorPanel.Children.Add(
            BuildAdminTextField(
                "Fondu du fond image / vidéo (%)",
                false,
                adminAttentionBgFadeBox));

        // The colour boxes show the stored strings unchanged, without any conversion or validation
        // here.
        adminAttentionCtaBgBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionCtaBgBox.Text = attentionCtaBgColor;
        editorPanel.Children.Add(
            BuildAdminTextField(
                "Couleur de fond du bouton CTA (#hex)",
                false,
                adminAttentionCtaBgBox));

        adminAttentionCtaTextColorBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
        adminAttentionCtaTextColorBox.Text = attentionCtaTextColor;
        editorPanel.Children.Add(
            BuildAdminTextField(
                "Couleur du texte du bouton CTA (#hex)",
                false,
                adminAttentionCtaTextColorBox));

        adminAttentionBackgroundBox = new TextBox { Text = ResolveEditableAssetPath(imageDir, attentionBackgroundFile) };
        editorPanel.Children.Add(
            BuildFriendlyPickerCard(
                "Image de fond",
                adminAttentionBackgroundBox,
                "Images|*.png;*.jpg;*.jpeg;*.webp",
                true,
                "Affichee quand aucune video n'est choisie.",
                "attention",
                true));

        adminAttentionVideoBox = new TextBox { Text = ResolveEditableAssetPath(videoDir, attentionVideoFile) };
        editorPanel.Children.Add(
            BuildFriendlyPickerCard(
                "Video de fond",
                adminAttentionVideoBox,
                "Videos|*.mp4;*.mov;*.wmv;*.avi",
                false,
                "Optionnelle. Elle remplace l'image de fond.",
                "attention",
                true));

        // Everything below this heading is positioning: each element gets one bordered row with
        // visibility, left, top and width.
        var layoutTitle = new TextBlock
        {
            Text = "Placement des elements",
            Foreground = Solid("#21194D"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, PriceFontSmall, 0, 4)
        };
        editorPanel.Children.Add(layoutTitle);

        // Every layout box starts from the current stored value through BuildAttentionLayoutBox.
        // Out-of-range values are clamped for display only, not in storage.
        adminAttentionTitleVisibleBox = BuildAdminVisibilityBox(attentionTitleVisible);
        adminAttentionTitleXBox = BuildAttentionLayoutBox(attentionTitleX);
        adminAttentionTitleYBox = BuildAttentionLayoutBox(attentionTitleY);
        adminAttentionTitleWidthBox = BuildAttentionLayoutBox(attentionTitleWidth);
        editorPanel.Children.Add(
            BuildAttentionElementControls(
                "Titre",
                adminAttentionTitleVisibleBox,
                adminAttentionTitleXBox,
                adminAttentionTitleYBox,
                adminAttentionTitleWidthBox));

        adminAttentionTaglineVisibleBox = BuildAdminVisibilityBox(attentionTaglineVisible);
        adminAttentionTaglineXBox = BuildAttentionLayoutBox(attentionTaglineX);
        adminAttentionTaglineYBox = BuildAttentionLayoutBox(attentionTaglineY);
        adminAttentionTaglineWidthBox = BuildAttentionLayoutBox(attentionTaglineWidth);
        editorPanel.Children.Add(
            BuildAttentionElementControls(
                "Message",
                adminAttentionTaglineVisibleBox,
                adminAttentionTaglineXBox,
                adminAttentionTaglineYBox,
                adminAttentionTaglineWidthBox));

        adminAttentionBulletsVisibleBox = BuildAdminVisibilityBox(attentionBulletsVisible);
        adminAttentionBulletsXBox = BuildAttentionLayoutBox(attentionBulletsX);
        adminAttentionBulletsYBox = BuildAttentionLayoutBox(attentionBulletsY);
        adminAttentionBulletsWidthBox = BuildAttentionLayoutBox(attentionBulletsWidth);
        editorPanel.Children.Add(
            BuildAttentionElementControls(
                "Arguments",
                adminAttentionBulletsVisibleBox,
                adminAttentionBulletsXBox,
                adminAttentionBulletsYBox,
                adminAttentionBulletsWidthBox));

        adminAttentionLogoVisibleBox = BuildAdminVisibilityBox(attentionLogoVisible);
        adminAttentionLogoXBox = BuildAttentionLayoutBox(attentionLogoX);
        adminAttentionLogoYBox = BuildAttentionLayoutBox(attentionLogoY);
        adminAttentionLogoWidthBox = BuildAttentionLayoutBox(attentionLogoWidth);
        editorPanel.Children.Add(
            BuildAttentionElementControls(
                "Logo",
                adminAttentionLogoVisibleBox,
                adminAttentionLogoXBox,
                adminAttentionLogoYBox,
                adminAttentionLogoWidthBox));

        adminAttentionCtaVisibleBox = BuildAdminVisibilityBox(attentionCtaVisible);
        adminAttentionCtaXBox = BuildAttentionLayoutBox(attentionCtaX);
        adminAttentionCtaYBox = BuildAttentionLayoutBox(attentionCtaY);
        adminAttentionCtaWidthBox = BuildAttentionLayoutBox(attentionCtaWidth);
        editorPanel.Children.Add(
            BuildAttentionElementControls(
                "Bouton",
                adminAttentionCtaVisibleBox,
                adminAttentionCtaXBox,
                adminAttentionCtaYBox,
                adminAttentionCtaWidthBox));

        var previewCard = BuildAdminCard("Apercu du slide", "Controle visuel direct du slide d'appel.");
        Grid.SetColumn(previewCard, 1);
        editorGrid.Children.Add(previewCard);
        var previewPanel = (StackPanel)previewCard.Child;

        // The frame keeps the slide's aspect ratio: its height is fixed and its width is scaled by
        // 2560 over the scene height. With a scene height of 1440, for example, the ratio is about
        // 1.78, so a base height of 300 gives a width of about 533.
        var previewFrame = new Border
        {
            BorderBrush = AccentOutlineBrush(),
            BorderThickness = new Thickness(BorderMid),
            CornerRadius = new CornerRadius(14),
            Height = AdminPreviewProductBaseHeight,
            Width = AdminPreviewProductBaseHeight * (2560d / ComputePreviewSceneHeight()),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        previewPanel.Children.Add(previewFrame);

        // Uniform stretch in both directions scales the rendered slide up or down to fit the frame
        // without distorting it.
        adminAttentionPreviewViewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both
        };
        previewFrame.Child = adminAttentionPreviewViewbox;

        var previewActions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        previewPanel.Children.Add(previewActions);

        var refreshPreviewButton = BuildActionButton(
            "Actualiser",
            "#FFFFFF",
            DefaultButtonGradientStartColor);
        refreshPreviewButton.Margin = new Thickness(0, 0, 10, 0);
        // The preview is redrawn when this button is clicked, as well as through the hooks
        // attached at the end of this method.
        refreshPreviewButton.Click += (_, _) => RefreshAdminAttentionPreview();
        previewActions.Children.Add(refreshPreviewButton);

        var fullscreenButton = BuildActionButton(
            "Voir en plein ecran",
            DefaultButtonGradientStartColor,
            "#FFFFFF");
        fullscreenButton.Click += (_, _) => OpenAdminAttentionFullscreenPreview();
        previewActions.Children.Add(fullscreenButton);

        // Handlers attached after the boxes were filled never see those initial assignments. As a
        // result, loading the editor does not go through the dirty-tracking handlers.
        HookDirtyTracking(
            adminAttentionSlideBox,
            adminAttentionTitleBox,
            adminAttentionTaglineBox,
            adminAttentionBulletsBox,
            adminAttentionCtaBox,
            adminAttentionLogoBox,
            adminAttentionLogoOpacityBox,
            adminAttentionBgFadeBox,
            adminAttentionCtaBgBox,
            adminAttentionCtaTextColorBox,
            adminAttentionBackgroundBox,
            adminAttentionVideoBox,
            adminAttentionTitleVisibleBox,
            adminAttentionTaglineVisibleBox,
            adminAttentionBulletsVisibleBox,
            adminAttentionLogoVisibleBox,
            adminAttentionCtaVisibleBox,
            adminAttentionTitleXBox,
            adminAttentionTitleYBox,
            adminAttentionTitleWidthBox,
            adminAttentionTaglineXBox,
            adminAttentionTaglineYBox,
            adminAttentionTaglineWidthBox,
            adminAttentionBulletsXBox,
            adminAttentionBulletsYBox,
            adminAttentionBulletsWidthBox,
            adminAttentionLogoXBox,
            adminAttentionLogoYBox,
            adminAttentionLogoWidthBox,
            adminAttentionCtaXBox,
            adminAttentionCtaYBox,
            adminAttentionCtaWidthBox);
        // The preview hooks are attached once all the controls exist. The explicit refresh that
        // follows draws the starting state, since no change event has fired yet.
        HookAdminAttentionPreviewEvents();
        RefreshAdminAttentionPreview();
        return editorScroll;
    }

    /// <summary>
    /// Creates an unlabelled checkbox centred in its layout cell. The tooltip and the cell caption
    /// give it its meaning.
    /// </summary>
    private CheckBox BuildAdminVisibilityBox(bool isVisible)
    {
        return new CheckBox
        {
            IsChecked = isVisible,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = "Afficher cet element"
        };
    }

    /// <summary>
    /// Creates a bold, labelled checkbox with extra bottom margin so that it stands as its own row.
    /// </summary>
    private CheckBox BuildBrandVisibilityRow(string label, bool isChecked)
    {
        return new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            Foreground = Solid("#21194D"),
            FontSize = PriceFontSmall,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 14)
        };
    }

    /// <summary>
    /// Creates a narrow, fixed-width percentage box. RestrictToNumeric receives a range of 0 to 100
    /// with decimals allowed, which matches the percentages FormatAttentionLayoutPercent produces.
    /// </summary>
    private TextBox BuildAttentionLayoutBox(double value)
    {
        var box = BuildAdminTextBox(34, false);
        box.Width = 58;
        box.Text = FormatAttentionLayoutPercent(value);
        RestrictToNumeric(box, 0, 100, allowDecimal: true);
        return box;
    }

    /// <summary>
    /// Clamps the stored fraction to 0–1 before scaling it, so the shown text always lies between 0
    /// and 100. For example, 0.42 gives 42, 1.3 gives 100, and -0.1 gives 0. The final text format
    /// comes from FormatAdminDouble.
    /// </summary>
    private static string FormatAttentionLayoutPercent(double value)
    {
        return FormatAdminDouble(ClampDouble(value, 0, 1) * 100);
    }

    /// <summary>
    /// Creates a bordered row for one slide element. The name fills the star column, and the four
    /// controls each take an auto-sized column to its right.
    /// </summary>
    private UIElement BuildAttentionElementControls(
        string label,
        CheckBox visibleBox,
        TextBox xBox,
        TextBox yBox,
        TextBox widthBox)
    {
        var row = new Border
        {
            Background = Solid("#FCFAFF"),
            BorderBrush = Solid("#E5D9F4"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(GeoRefreshHours),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 0)
        };

        // The first column is star-sized, so the label takes any leftover width while the control
        // columns shrink to their content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Child = grid;

        var title = new TextBlock
        {
            Text = label,
            Foreground = Solid("#21194D"),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The title has no column set, so it stays in column 0.
        grid.Children.Add(title);

        // Columns 1 to 4 must match the four auto columns defined above. A column index outside
        // 0–4 would be placed in the last column instead.
        AddAttentionLayoutCell(grid, visibleBox, "Visible", 1);
        AddAttentionLayoutCell(grid, xBox, "Gauche %", 2);
        AddAttentionLayoutCell(grid, yBox, "Haut %", 3);
        AddAttentionLayoutCell(grid, widthBox, "Largeur %", 4);
        return row;
    }

    /// <summary>
    /// Places a small caption above a control in the given grid column. The 10 px left margin
    /// spaces adjacent cells apart.
    /// </summary>
    private void AddAttentionLayoutCell(
        Grid grid,
        Control control,
        string label,
        int column)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);

        var labelTextBlock = new TextBlock
        {
            Text = label,
            Foreground = Solid("#6D668C"),
            FontSize = GeoRefreshHours,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(labelTextBlock);
        panel.Children.Add(control);
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so the content is measured to the viewport width and grows
    /// only vertically. This is the same setup the attention editor uses for its own outer scroll.
    /// </summary>
    private ScrollViewer WrapScrollableSection(UIElement content)
    {
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
    }
}
