/*
 * Builds the WPF controls of a lighting and keyboard-settings preview for a simulated device, and
 * animates its key lighting. BuildSwarmLightScreen assembles a preview area, one tile per
 * SwarmLightEffects entry, and a settings column. The settings toggle and brightness slider write
 * swarmLightOn and swarmLightLevel, then call ApplySwarmLightPreview. That method recolours the
 * halo from the selected effect's two colours and calls ApplySwarmKeyboardLight, which samples
 * SwarmEffectAt for each key in swarmLightKeys at the current swarmLightPhase. A DispatcherTimer
 * started by StartSwarmLightAnimation advances the phase and repaints the keys on each tick, so
 * the effect name, on/off flag, level and phase are state shared by the tiles, the settings
 * controls and the timer.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;

namespace BellaDex
{
    /// <summary>
    /// Simulateur de l'écosystème Swarm, interne au lecteur : sélecteur de couleur,
    /// panneaux latéraux MODE JEU / EASY SHIFT, vignettes d'effets lumineux et aperçu
    /// animé de l'éclairage du clavier. Réglages aperçus SANS rien appliquer.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Text colour for the grey description lines in the side panels.
        /// </summary>
        private const string SwSubtitle = "#B4BCC6";
        /// <summary>
        /// Each entry is a name, a first colour and a second colour. The name is what
        /// swarmLightEffect holds and what SwarmEffectAt switches on, so renaming an entry here
        /// without renaming its case there drops the effect to the default full-brightness
        /// gradient. BuildSwarmLightTile reads a fourth string as an image asset, but every entry
        /// here has three, so each tile gets its gradient and label.
        /// </summary>
        private static readonly string[][] SwarmLightEffects =
        {
            new string[] { "AIMO", "#FF3CAC", "#2B86C5" },
            new string[] { "VAGUE DE COULEUR", "#FF4D4D", "#4D7CFF" },
            new string[] { "PLEIN ÉCLAIRAGE", "#8A3FFC", "#AD3CCF" },
            new string[] { "SERPENT", "#00E676", "#00B0FF" },
            new string[] { "BATTEMENT", "#FF1744", "#FF9100" },
            new string[] { "RESPIRATION", "#00E5FF", "#2979FF" },
            new string[] { "FADE FX", "#FF4081", "#7C4DFF" },
            new string[] { "ONDE", "#18FFFF", "#651FFF" }
        };
        /// <summary>
        /// Selected effect name, compared by exact string equality with the first element of each
        /// SwarmLightEffects entry; a name that matches none leaves the colour lookups on their
        /// fallbacks.
        /// </summary>
        private string swarmLightEffect;
        /// <summary>
        /// Brightness in 0..1, set from the slider as its percentage divided by 100.
        /// </summary>
        private double swarmLightLevel;
        private bool swarmLightOn;
        /// <summary>
        /// Animation time, advanced 0.02 per timer tick; one phase unit is one full cycle of the
        /// periodic effects such as RESPIRATION and BATTEMENT.
        /// </summary>
        private double swarmLightPhase;
        /// <summary>
        /// Keys repainted by ApplySwarmKeyboardLight; BuildSwarmAnimatedKeyboard clears it before
        /// handing it on, and an empty list turns the repaint into a no-op.
        /// </summary>
        private System.Collections.Generic.List<SwarmKeyCap> swarmLightKeys;
        /// <summary>
        /// Non-null only while the animation runs; StopSwarmLightAnimation sets it back to null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer swarmLightTimer;
        /// <summary>
        /// Preview border whose background ApplySwarmLightPreview replaces; while it is null, that
        /// method does nothing at all.
        /// </summary>
        private Border swarmLightPreviewHalo;
        /// <summary>
        /// Device picture that is dimmed while lighting is off; null in keyboard mode.
        /// </summary>
        private Image swarmLightPreviewImage;

        /// <summary>
        /// Builds a display-only picker around one colour: a saturation/value square, the current
        /// swatch with hue and intensity strips, the colour's R, G and B values, and a fixed set of
        /// saved colours. current must be something Solid turns into a SolidColorBrush, since that
        /// brush's Color is read directly.
        /// </summary>
        UIElement BuildSwarmColorPicker(string current)
        {
            StackPanel box = new StackPanel();

            // Palette de la Swarm II : gradient teinté -> noir avec curseur blanc.
            // Gamme teintée de la couleur courante.
            Color tint = ((SolidColorBrush)Solid(current)).Color;
            Grid gradGrid = new Grid() { Height = 150, Margin = new Thickness(0, 0, 0, 12) };
            // The bottom layer runs from white to the tint, left to right. The next border lays a
            // transparent-to-black vertical gradient over it, so the top-right corner shows the
            // tint itself and the bottom edge goes black.
            Border gradA = new Border();
            LinearGradientBrush ga = new LinearGradientBrush();
            ga.StartPoint = new Point(0, 0); ga.EndPoint = new Point(1, 0);
            ga.GradientStops.Add(new GradientStop(Colors.White, 0));
            ga.GradientStops.Add(new GradientStop(tint, 1));
            gradA.Background = ga; gradGrid.Children.Add(gradA);
            Border gradB = new Border();
            LinearGradientBrush gb = new LinearGradientBrush();
            gb.StartPoint = new Point(0, 0); gb.EndPoint = new Point(0, 1);
            gb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
            gb.GradientStops.Add(new GradientStop(Colors.Black, 1));
            gradB.Background = gb; gradGrid.Children.Add(gradB);
            // Pinned to the top-right corner, where the layered gradients equal the tint, so it
            // marks the current colour without computing a position.
            Ellipse cursor = new Ellipse() { Width = 14, Height = 14, Stroke = Brushes.White, StrokeThickness = 2,
                                             HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                                             Margin = new Thickness(0, 8, 8, 0) };
            gradGrid.Children.Add(cursor);
            box.Children.Add(gradGrid);

            // Ligne : swatch de la couleur active  +  bandes de teinte et d'intensité
            Grid swatchRow = new Grid();
            swatchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            swatchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border swatch = new Border { Width = 44, Height = 44, Background = Solid(current), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 12, 0) };
            swatch.Child = new TextBlock { Text = "+", Foreground = Solid("#FFFFFF"), FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(swatch, 0); swatchRow.Children.Add(swatch);

            StackPanel swatches = new StackPanel();
            Border hueStrip = new Border { Height = 12, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 3, 0, 8) };
            LinearGradientBrush hguide = new LinearGradientBrush();
            hguide.StartPoint = new Point(0, 0); hguide.EndPoint = new Point(1, 0);
            // Seven stops at 0, 1/6 … 1. SwarmHue wraps h = 1 back to 0, so the last stop is red
            // like the first and the strip closes the colour wheel. For example, i = 2 gives h =
            // 1/3, which is pure green (0, 255, 0).
            for (int i = 0; i <= 6; i++)
                hguide.GradientStops.Add(new GradientStop(SwarmHue(i / 6.0, 1.0), i / 6.0));
            hueStrip.Background = hguide;
            swatches.Children.Add(hueStrip);
            // Intensity strip from black to the tint: the same colour at decreasing brightness.
            Border tintStrip = new Border { Height = 12, CornerRadius = new CornerRadius(6) };
            LinearGradientBrush tguide = new LinearGradientBrush();
            tguide.StartPoint = new Point(0, 0); tguide.EndPoint = new Point(1, 0);
            tguide.GradientStops.Add(new GradientStop(Colors.Black, 0));
            tguide.GradientStops.Add(new GradientStop(tint, 1));
            tintStrip.Background = tguide;
            swatches.Children.Add(tintStrip);
            Grid.SetColumn(swatches, 1); swatchRow.Children.Add(swatches);
            box.Children.Add(swatchRow);

            // Réglages internes du sélecteur : RGB (palette) + valeurs R/G/B
            StackPanel rgbRow = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Border rgbMenu = new Border { Background = Solid("#12161B"), BorderBrush = Solid(SwLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 10, 0) };
            rgbMenu.Child = new TextBlock { Text = "RGB ⌄", Foreground = Solid(SwMuted), FontSize = 12 };
            rgbRow.Children.Add(rgbMenu);
            // Values come from the tint's byte channels; invariant culture keeps them as plain
            // digits whatever the user's locale.
            string[][] rgbRows = new string[][] {
                new string[] { "R", tint.R.ToString(CultureInfo.InvariantCulture) },
                new string[] { "G", tint.G.ToString(CultureInfo.InvariantCulture) },
                new string[] { "B", tint.B.ToString(CultureInfo.InvariantCulture) } };
            foreach (string[] field in rgbRows)
            {
                rgbRow.Children.Add(new TextBlock { Text = field[0], Foreground = Solid(SwMuted), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) });
                Border r = new Border { Background = Solid("#12161B"), BorderBrush = Solid(SwLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(10, 4, 10, 4) };
                r.Child = new TextBlock { Text = field[1], Foreground = Solid("#FFFFFF"), FontSize = 12 };
                rgbRow.Children.Add(r);
            }
            box.Children.Add(rgbRow);

            // Couleurs déjà enregistrées dans l'application.
            box.Children.Add(new TextBlock { Text = "COULEURS ENREGISTRÉES :", Foreground = Solid(SwMuted), FontSize = 12, Margin = new Thickness(0, 16, 0, 8) });
            // Fixed list of fourteen colours; the first chip alone gets a 2-pixel white ring,
            // marking it as current.
            string[] recent = new string[] { "#E8003C", "#E8564B", "#E8912A", "#E8DC2A", "#2ED8C3", "#2AA8E8", "#5B54E8", "#8B54E8", "#C254E8", "#E854A8", "#7FE8B0", "#54D877", "#8FD82A", "#B7D82A" };
            WrapPanel chips = new WrapPanel() { MaxWidth = 300 };
            for (int k = 0; k < recent.Length; k++)
            {
                Border chip = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Solid(recent[k]), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand, BorderBrush = k == 0 ? Solid("#FFFFFF") : Brushes.Transparent, BorderThickness = new Thickness(k == 0 ? 2 : 0) };
                chips.Children.Add(chip);
            }
            box.Children.Add(chips);
            return box;
        }

        // Panneau latéral MODE JEU / EASY SHIFT : réglages aperçus, jamais appliqués.
        UIElement BuildSwarmAnalogSidePanel(string tab)
        {
            Border panelBox = new Border { Background = Solid(SwPanel), Padding = new Thickness(20, 18, 20, 18) };
            StackPanel box = new StackPanel();

            // En-tête : titre + aide.
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock
            {
                Text = tab == "game" ? "MODE JEU" : "EASY SHIFT",
                Foreground = Solid("#FFFFFF"),
                FontSize = 16, FontWeight = FontWeights.Bold
            };
            Grid.SetColumn(title, 0); head.Children.Add(title);
            TextBlock helpGlyph = new TextBlock { Text = "?", Foreground = Solid(SwMuted), FontSize = 14 };
            Grid.SetColumn(helpGlyph, 1); head.Children.Add(helpGlyph);
            box.Children.Add(head);

            if (tab == "game")
            {
                // MODE JEU : neutralise les touches Windows/Alt/Esc le temps d'une
                // session de jeu et durcit la détection des appuis.
                TextBlock gameDesc = new TextBlock();
                gameDesc.Text = "Le mode jeu neutralise les touches qui font quitter une partie et durcit la détection des appuis.";
                gameDesc.Foreground = Solid(SwSubtitle);
                gameDesc.FontSize = 12; gameDesc.TextWrapping = TextWrapping.Wrap;
                gameDesc.Margin = new Thickness(0, 16, 0, 10);
                box.Children.Add(gameDesc);
                box.Children.Add(BuildSwarmSettingRow("MODE JEU ACTIVÉ", true, null));
                box.Children.Add(BuildSwarmSettingRow("DÉSACTIVER LA TOUCHE WINDOWS", true, null));
                box.Children.Add(BuildSwarmSettingRow("DÉSACTIVER ALT + TAB", true, null));
                box.Children.Add(BuildSwarmSettingRow("DÉSACTIVER ALT + F4", false, null));
                box.Children.Add(BuildSwarmSettingRow("DÉSACTIVER ÉCHAP", false, null));
                TextBlock rapidTitle = new TextBlock { Text = "RAPID TRIGGER", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 20, 0, 2) };
                box.Children.Add(rapidTitle);
                TextBlock rapidDesc = new TextBlock { Text = "La touche se réarme dès qu'elle remonte, sans revenir au repos : les appuis répétés s'enchaînent plus vite.", Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                box.Children.Add(rapidDesc);
                // Starts at 0.3 of the slider's 0..1 input, between the 0.1 mm and 1.0 mm end
                // labels.
                box.Children.Add(BuildSwarmSlider("0.1 mm", "1.0 mm", 0.3, null));
                box.Children.Add(BuildSwarmSettingRow("ANTI-REBOND RENFORCÉ", false, null));
            }
            else
            {
                // EASY SHIFT : couche de fonctions activée par une touche modificatrice maintenue.
                TextBlock esDesc = new TextBlock();
                esDesc.Text = "Easy Shift transforme une touche en modificateur : la maintenir donne à tout le clavier une seconde couche de fonctions.";
                esDesc.Foreground = Solid(SwSubtitle);
                esDesc.FontSize = 12; esDesc.TextWrapping = TextWrapping.Wrap;
                esDesc.Margin = new Thickness(0, 16, 0, 10);
                box.Children.Add(esDesc);
                box.Children.Add(BuildSwarmSettingRow("COUCHE EASY SHIFT ACTIVÉE", true, null));
                TextBlock modTitle = new TextBlock { Text = "TOUCHE MODIFICATRICE", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 8) };
                box.Children.Add(modTitle);
                // Index 0 preselects VERR. MAJ.
                box.Children.Add(BuildSwarmSegmented(new string[] { "VERR. MAJ", "FN", "ALT GR" }, 0));
                TextBlock bindTitle = new TextBlock { Text = "AFFECTATIONS DE LA COUCHE", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 20, 0, 6) };
                box.Children.Add(bindTitle);
                string[][] binds = new string[][] {
                    new string[] { "A", "Macro — Apex Legends" },
                    new string[] { "Z", "Couper le micro" },
                    new string[] { "E", "Profil suivant" },
                    new string[] { "R", "Enregistrer une macro" },
                    new string[] { "ESPACE", "Lecture / pause" } };
                foreach (string[] bind in binds)
                {
                    Grid row = new Grid() { Margin = new Thickness(0, 0, 0, 2) };
                    // A fixed 84-pixel first column lines up the key caps, so every action label
                    // starts at the same x.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    Border cap = new Border { Background = Solid(SwPanelHi), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 5, 0, 5) };
                    cap.Child = new TextBlock { Text = bind[0], Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold };
                    Grid.SetColumn(cap, 0); row.Children.Add(cap);
                    TextBlock act = new TextBlock { Text = bind[1], Foreground = Solid(SwMuted), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(act, 1); row.Children.Add(act);
                    box.Children.Add(row);
                }
            }
            panelBox.Child = box;
            return panelBox;
        }

        // Rangée de pastilles de couleur cliquables (sélecteur de la maquette Swarm).
        UIElement BuildSwarmColorRow(string[] colors, int selected)
        {
            // Builds a row of round dots with the one at selected ringed in white; a click moves
            // the ring. A selected index outside the array rings none, and the choice is not
            // passed back to the caller.
            StackPanel stackPanel = new StackPanel() { Orientation = Orientation.Horizontal };
            Border[] dots = new Border[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                // Copy of the loop index for the closures. A C# for-loop variable is one variable
                // shared by all iterations, so without this copy every dot's handler would see
                // colors.Length once the loop ends.
                int captured = i;
                Border dot = new Border();
                dot.Width = 28; dot.Height = 28; dot.CornerRadius = new CornerRadius(14);
                dot.Background = Solid(colors[i]); dot.Margin = new Thickness(0, 0, 10, 0);
                dot.Cursor = Cursors.Hand;
                dot.BorderBrush = (i == selected) ? Solid("#FFFFFF") : Solid(SwLine);
                dot.BorderThickness = new Thickness((i == selected) ? 2 : 1);
                dots[i] = dot;
                // Reads the shared dots array, which is complete before any click can arrive, and
                // restyles every dot so that exactly one keeps the white ring.
                Action pick = delegate {
                    for (int d = 0; d < dots.Length; d++)
                    {
                        dots[d].BorderBrush = (d == captured) ? Solid("#FFFFFF") : Solid(SwLine);
                        dots[d].BorderThickness = new Thickness((d == captured) ? 2 : 1);
                    }
                    this.lastActivity = DateTime.Now;
                    NoteUiEffect();
                };
                dot.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs ev) { pick(); };
                // Marking the touch handled keeps WPF from promoting it to a mouse event, which
                // would run pick a second time.
                dot.TouchUp += delegate(object s, TouchEventArgs ev) { pick(); ev.Handled = true; };
                stackPanel.Children.Add(dot);
            }
            return stackPanel;
        }

        // Boutons segmentés (maquette Swarm) : le choix ne fait que changer le style.
        UIElement BuildSwarmSegmented(string[] options, int selectedIndex)
        {
            // Builds a row of mutually exclusive text segments with selectedIndex highlighted. A
            // click only moves the highlight and stamps lastActivity; the choice is not exposed to
            // the caller.
            Border frame = new Border { BorderBrush = Solid(SwLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
            StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal };
            Border[] segments = new Border[options.Length];
            TextBlock[] labels = new TextBlock[options.Length];
            // The chosen segment gets the violet fill and white text, the others stay transparent
            // with muted text. An index outside the options selects none.
            Action<int> select = delegate(int chosen) {
                for (int d = 0; d < segments.Length; d++)
                {
                    segments[d].Background = (d == chosen) ? Solid(SwViolet) : Brushes.Transparent;
                    labels[d].Foreground = (d == chosen) ? Solid("#FFFFFF") : Solid(SwMuted);
                }
            };
            for (int i = 0; i < options.Length; i++)
            {
                int captured = i;
                TextBlock label = new TextBlock { Text = options[i], FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                // Segments after the first get a hairline on their left edge as a divider.
                Border segment = new Border { Padding = new Thickness(14, 7, 14, 7), Cursor = Cursors.Hand, BorderBrush = Solid(SwLine), BorderThickness = new Thickness(i > 0 ? 1 : 0, 0, 0, 0) };
                segment.Child = label;
                segments[i] = segment;
                labels[i] = label;
                segment.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs ev) { select(captured); this.lastActivity = DateTime.Now; NoteUiEffect(); };
                // As in BuildSwarmColorRow, handling the touch stops WPF from promoting it to a
                // mouse event that would select again.
                segment.TouchUp += delegate(object s, TouchEventArgs ev) { select(captured); this.lastActivity = DateTime.Now; NoteUiEffect(); ev.Handled = true; };
                row.Children.Add(segment);
            }
            // Runs only after the loop. Before it, the segments and labels arrays still hold
            // nulls, and the first restyle would throw.
            select(selectedIndex);
            frame.Child = row;
            return frame;
        }

        // Vignette d'effet de la lumière (maquette SWARM LIGHT)
        UIElement BuildSwarmLightTile(string[] effect)
        {
            // Builds one 150 by 104 tile, framed when its name equals swarmLightEffect. A click
            // stores the name and calls RenderSwarmDevice("eclairage"); this tile's own border is
            // not changed in place.
            string[] captured = effect;
            bool selected = (effect[0] == this.swarmLightEffect);
            Border tile = new Border();
            tile.Width = 150; tile.Height = 104; tile.Margin = new Thickness(0, 0, 10, 10);
            tile.CornerRadius = new CornerRadius(4); tile.Cursor = Cursors.Hand;
            tile.BorderBrush = selected ? Solid("#AD3CCF") : Brushes.Transparent;
            // The border is always 2 pixels and only transparent when unselected, so selecting a
            // tile never changes its size or shifts the wrap layout.
            tile.BorderThickness = new Thickness(2);
            tile.ClipToBounds = true;
            // Only an entry with a fourth string gets an image; a null from SwarmAsset also falls
            // back to the gradient.
            ImageSource previewSource = (effect.Length > 3) ? SwarmAsset(effect[3]) : null;
            if (previewSource != null)
            {
                // Image de l'effet rognée au cadre de la vignette.
                Image img = new Image();
                img.Source = previewSource; img.Stretch = Stretch.UniformToFill;
                tile.Child = img;
            }
            else
            {
                // Diagonal gradient from the first colour at top-left to the second at
                // bottom-right, with the name on a translucent black plate so it stays readable
                // over both.
                LinearGradientBrush tg = new LinearGradientBrush();
                tg.StartPoint = new Point(0, 0); tg.EndPoint = new Point(1, 1);
                tg.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid(effect[1])).Color, 0));
                tg.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid(effect[2])).Color, 1));
                tile.Background = tg;
                TextBlock label = new TextBlock();
                label.Text = effect[0]; label.Foreground = Brushes.White; label.FontSize = 12; label.FontWeight = FontWeights.Bold;
                label.TextWrapping = TextWrapping.Wrap; label.TextAlignment = TextAlignment.Center;
                label.HorizontalAlignment = HorizontalAlignment.Center; label.VerticalAlignment = VerticalAlignment.Center;
                label.Margin = new Thickness(8);
                Border labelPlate = new Border { Background = SolidWithAlpha("#000000", 110), CornerRadius = new CornerRadius(2) };
                labelPlate.Child = label;
                tile.Child = labelPlate;
            }
            // Typed as RoutedEventHandler only; its arguments are never read, which is why the
            // handlers pass nulls.
            RoutedEventHandler pick = delegate {
                this.swarmLightEffect = captured[0];
                RenderSwarmDevice("eclairage"); // re-rend l'écran pour montrer l'effet choisi
                TrackEvent("swarm_sim_action", "swarm", "effet", 0, null);
                this.lastActivity = DateTime.Now;
            };
            tile.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs ev) { pick(null, null); };
            tile.TouchUp += delegate(object s, TouchEventArgs ev) { pick(null, null); ev.Handled = true; };
            return tile;
        }

        /// <summary>
        /// Écran ÉCLAIRAGE : aperçu vivant (clavier animé, ou image de l'appareil dans son halo),
        /// vignettes d'effets, marche/arrêt, luminosité et couleur. Rien n'est appliqué.
        /// </summary>
        UIElement BuildSwarmLightScreen(bool keyboard)
        {
            Grid root = new Grid();
            // Three columns: preview and effects take 2.05 shares of the width, then an 18-pixel
            // gutter, then the settings column with one share.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.05, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border leftPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(18, 14, 18, 8) };
            Grid leftGrid = new Grid();
            // The preview row takes the leftover height while the title and tile rows size to
            // content, so a taller window grows only the preview.
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftPanel.Child = leftGrid;

            // Aperçu. The halo is built for keyboards too: ApplySwarmLightPreview stops early without
            // it, and would then skip the keyboard refresh as well.
            this.swarmLightPreviewHalo = new Border { Padding = new Thickness(28, 20, 28, 20), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 12) };
            if (keyboard)
            {
                // The animated keyboard starts the light timer; RenderSwarmDevice stops it on the
                // next screen.
                this.swarmLightPreviewImage = null;
                Viewbox keys = new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 260 };
                keys.Child = BuildSwarmKeyboardLayout(true);
                this.swarmLightPreviewHalo.Child = keys;
            }
            else
            {
                // Same picture as the home card: the product image, else a generic render by
                // category.
                Image picture = new Image { Stretch = Stretch.Uniform, MaxHeight = 240 };
                // The image is the device's ImageFile when it is non-empty. Otherwise it comes
                // from the category: a category containing "souris" in any letter case gets
                // device-pc.png, and any other or missing category gets headset-render.png. No
                // device at all also takes the headset render.
                string file = this.swarmSimDevice != null ? this.swarmSimDevice.ImageFile : "";
                if (!string.IsNullOrEmpty(file)) picture.Source = LoadProductImageOrPlaceholder(file);
                else
                {
                    string category = this.swarmSimDevice != null ? (this.swarmSimDevice.CategoryKey ?? "") : "";
                    picture.Source = SwarmAsset(category.ToLowerInvariant().Contains("souris") ? "device-pc.png" : "headset-render.png");
                }
                // Stored so ApplySwarmLightPreview can drop it to 0.55 opacity while lighting is
                // off.
                this.swarmLightPreviewImage = picture;
                this.swarmLightPreviewHalo.Child = picture;
            }
            Grid.SetRow(this.swarmLightPreviewHalo, 0); leftGrid.Children.Add(this.swarmLightPreviewHalo);

            TextBlock effectsTitle = new TextBlock { Text = "EFFETS", Foreground = Solid("#FFFFFF"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(effectsTitle, 1); leftGrid.Children.Add(effectsTitle);
            WrapPanel tiles = new WrapPanel();
            // One tile per table entry, in table order.
            foreach (string[] e in SwarmLightEffects) tiles.Children.Add(BuildSwarmLightTile(e));
            Grid.SetRow(tiles, 2); leftGrid.Children.Add(tiles);
            Grid.SetColumn(leftPanel, 0); root.Children.Add(leftPanel);

            // The effect's two colours feed the colour row and the picker; the fallback matches
            // ApplySwarmKeyboardLight.
            string c1 = SwViolet, c2 = "#AD3CCF";
            // Exact-name lookup; with no match, c1 and c2 keep the fallback pair.
            foreach (string[] effect in SwarmLightEffects) if (effect[0] == this.swarmLightEffect) { c1 = effect[1]; c2 = effect[2]; break; }

            StackPanel settings;
            UIElement panel = BuildSwarmPanel("ÉCLAIRAGE", out settings);
            settings.Children.Add(BuildSwarmValueRow("EFFET", this.swarmLightEffect, null));
            // Toggling writes the shared flag and repaints at once; a running timer also reads the
            // new state on its next tick.
            settings.Children.Add(BuildSwarmSettingRow("ÉCLAIRAGE ACTIVÉ", this.swarmLightOn, v => { this.swarmLightOn = v; ApplySwarmLightPreview(); }));
            settings.Children.Add(new TextBlock { Text = "LUMINOSITÉ", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 0) });
            // The slider takes 0..1 but reports 0..100, and swarmLightLevel must stay in 0..1 for
            // the halo and key arithmetic.
            settings.Children.Add(BuildSwarmSlider("0 %", "100 %", this.swarmLightLevel, pct => { this.swarmLightLevel = pct / 100.0; ApplySwarmLightPreview(); }));
            settings.Children.Add(new TextBlock { Text = "COULEURS DE L'EFFET", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 10) });
            // Two dots for the effect's colours with the first ringed; the picker below starts
            // from that same first colour.
            settings.Children.Add(BuildSwarmColorRow(new string[] { c1, c2 }, 0));
            UIElement picker = BuildSwarmColorPicker(c1);
            ((FrameworkElement)picker).Margin = new Thickness(0, 16, 0, 0);
            settings.Children.Add(picker);
            // The settings column scrolls on its own when its rows exceed the available height.
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            Grid.SetColumn(scroll, 2); root.Children.Add(scroll);

            // Paints the halo, and the keys if any exist, once, so the first frame shows the
            // stored state before any change or tick.
            ApplySwarmLightPreview();
            return root;
        }

        /// <summary>
        /// Called when the screen is built and after each toggle or brightness change.
        /// </summary>
        void ApplySwarmLightPreview()
        {
            // Met à jour l'aperçu vivant : halo coloré + opacité de l'image selon l'état allumé/éteint.
            if (this.swarmLightPreviewHalo == null) return;
            // Dark fallback pair, used for the halo only when the effect name matches no entry.
            string c1 = "#202731", c2 = "#12161B";
            foreach (string[] effect in SwarmLightEffects) if (effect[0] == this.swarmLightEffect) { c1 = effect[1]; c2 = effect[2]; break; }
            RadialGradientBrush halo = new RadialGradientBrush();
            // Halo strength: when on, 40 + 130 × level, so level 0 gives 40, 0.5 gives 105 and 1
            // gives 170; when off, a fixed 16 whatever the level.
            byte glow = this.swarmLightOn ? (byte)(40 + 130 * this.swarmLightLevel) : (byte)16;
            Color a = ((SolidColorBrush)Solid(c1)).Color, b = ((SolidColorBrush)Solid(c2)).Color;
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(glow, a.R, a.G, a.B), 0));
            // Second colour at a third of that alpha, at 70 % of the radius (170 gives 56), fading
            // to full transparency at the edge.
            halo.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(glow / 3), b.R, b.G, b.B), 0.7));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
            this.swarmLightPreviewHalo.Background = halo;
            if (this.swarmLightPreviewImage != null) this.swarmLightPreviewImage.Opacity = this.swarmLightOn ? 1.0 : 0.55;
            // Runs even without a keyboard on screen; it returns at once when swarmLightKeys is
            // empty.
            ApplySwarmKeyboardLight();
        }

        // Teinte RVB pure (h ∈ [0,1], v ∈ [0,1]) — le "RGB" du réglage lumière de la Swarm.
        internal static Color SwarmHue(double h, double v)
        {
            // Wraps any hue into [0,1), so callers may pass values past 1 or below 0, as AIMO
            // does. A tiny negative h can round to exactly 1 here, which gives sector 6.
            h -= Math.Floor(h);
            int sector = (int)(h * 6.0);
            double f = h * 6.0 - sector;
            double p = 0.0, q = 1.0 - f, t = f;
            double r, g, b;
            // sector % 6 folds that 6 back to 0, which is red. Example with h = 0.25: h × 6 = 1.5,
            // so sector 1 and f = 0.5, giving r = 0.5, g = 1, b = 0 and (127, 255, 0) after
            // truncation.
            switch (sector % 6) {
                case 0: r = 1; g = t; b = p; break;
                case 1: r = q; g = 1; b = p; break;
                case 2: r = p; g = 1; b = t; break;
                case 3: r = p; g = q; b = 1; break;
                case 4: r = t; g = p; b = 1; break;
                default: r = 1; g = p; b = q; break;
            }
            // v is clamped so the byte casts stay within 0..255.
            if (v < 0) v = 0; if (v > 1) v = 1;
            return Color.FromRgb((byte)(r * 255 * v), (byte)(g * 255 * v), (byte)(b * 255 * v));
        }

        /// <summary>
        /// Luminance de l'effet lumineux simulé à un instant donné, pour une position
        /// normalisée (nx,ny) ∈ [0,1]². out hue ≥ 0 = teinte chromatique à appliquer,
        /// sinon dégradé des deux couleurs de l'effet. Formes : BATTEMENT pulsé,
        /// RESPIRATION douce, SERPENT balayé, FADE FX ondes, ONDE = anneaux concentriques.
        /// </summary>
        internal static void SwarmEffectAt(string effect, double phase, double nx, double ny,
                                           out double hue, out double lum)
        {
            // hue −1 is the sentinel for "use the two-colour gradient". Effects that never set hue
            // keep it, and lum starts at full.
            hue = -1; lum = 1.0;
            switch (effect)
            {
                case "AIMO":
                    // Teinte qui défile en diagonale (nx·0.45 + ny·0.25) au fil de la phase,
                    // avec une respiration lente de la luminosité entre 0.5 et 1.
                    hue = nx * 0.45 + ny * 0.25 + phase * 0.35;
                    lum = 0.75 + 0.25 * Math.Sin((nx + ny + phase) * Math.PI * 2);
                    break;
                case "VAGUE DE COULEUR":
                    // Arc-en-ciel qui défile horizontalement au fil de la phase.
                    // Wrapped into [0,1): a negative hue would read as the gradient sentinel.
                    hue = nx * 0.9 - phase * 0.6;
                    hue -= Math.Floor(hue);
                    lum = 1.0;
                    break;
                case "PLEIN ÉCLAIRAGE":
                    lum = 1.0;
                    break;
                case "SERPENT":
                    // s runs from 0 at nx = ny = 0 to 1 at nx = ny = 1, weighted mostly by nx. The
                    // front follows the fractional part of 0.8·phase, so one pass takes 1.25 phase
                    // units.
                    double s = ny * 0.28 + nx * 0.72;
                    double head = s - (phase * 0.8 - Math.Floor(phase * 0.8));
                    if (head < 0) head += 1;
                    // Keys up to 0.22 past the front are lit, fading linearly, and the rest sit at
                    // 0.06. Example with phase = 0.5: the front is at 0.4, so a key at s = 0.5 has
                    // head 0.1 and lum 1 − 0.1/0.22 ≈ 0.55.
                    lum = head < 0.22 ? (1.0 - head / 0.22) : 0.06;
                    break;
                case "BATTEMENT":
                    // pulsation périodique (décroissance rapide + rebond)
                    double bp = phase - Math.Floor(phase);
                    // Two decaying spikes per phase unit, at bp = 0 and bp = 0.22. At bp = 0, pat
                    // ≈ 1.10, capped to 1, so lum is 1; at bp = 0.22, pat ≈ 0.77 and lum ≈ 0.80;
                    // by bp = 0.6, lum is about 0.13. Position is ignored, so every key pulses
                    // together.
                    double pat = Math.Exp(-8 * bp) + 0.6 * Math.Exp(-8 * Math.Abs(bp - 0.22));
                    lum = 0.1 + 0.9 * Math.Min(1.0, pat);
                    break;
                case "RESPIRATION":
                    // The whole keyboard swings between 0.12 at whole phase values and 1.0 at each
                    // half, one breath per phase unit.
                    lum = 0.12 + 0.88 * (0.5 - 0.5 * Math.Cos(phase * Math.PI * 2));
                    break;
                case "FADE FX":
                    // A brightness wave along nx only, between 0.15 and 1, moving toward larger nx
                    // as phase grows.
                    lum = 0.15 + 0.85 * (0.5 + 0.5 * Math.Sin((nx * 1.6 - phase * 1.4) * Math.PI * 2));
                    break;
                case "ONDE":
                    // anneaux concentriques qui s'éloignent du centre
                    double dxx = nx - 0.5, dyy = (ny - 0.5) * 0.45;
                    double rr = Math.Sqrt(dxx * dxx + dyy * dyy);
                    // Crests repeat every 1/4.5 ≈ 0.22 of rr and move outward as phase grows.
                    lum = 0.12 + 0.88 * (0.5 + 0.5 * Math.Sin((rr * 4.5 - phase * 1.6) * Math.PI * 2));
                    break;
                default:
                    lum = 1.0;
                    break;
            }
            // The clamp keeps the blend in ApplySwarmKeyboardLight between the unlit and lit
            // colours, never past either.
            if (lum < 0) lum = 0; if (lum > 1) lum = 1;
        }

        /// <summary>
        /// Clavier vectoriel animé : construit les touches, applique l'éclairage initial
        /// puis lance l'animation de l'effet.
        /// </summary>
        UIElement BuildSwarmAnimatedKeyboard()
        {
            // Cleared first so caps from an earlier keyboard are no longer repainted by the timer.
            this.swarmLightKeys.Clear();
            // The list is handed to BuildSwarmVectorKeyboard, and every later repaint reads
            // whatever keys it then holds.
            UIElement keyboard = BuildSwarmVectorKeyboard(this.swarmLightKeys);
            ApplySwarmKeyboardLight();     // état initial
            StartSwarmLightAnimation();    // effet animé tant que la fenêtre vit
            return keyboard;
        }

        void StartSwarmLightAnimation()
        {
            // Stopping first keeps a single timer; a second live timer would also advance the
            // phase and double the animation speed.
            StopSwarmLightAnimation();
            // Each start restarts the effects from phase 0.
            this.swarmLightPhase = 0.0;
            this.swarmLightTimer = new System.Windows.Threading.DispatcherTimer();
            this.swarmLightTimer.Interval = TimeSpan.FromMilliseconds(50); // 20 fps
            // DispatcherTimer raises Tick on the UI thread, so the handler may set key brushes
            // directly.
            this.swarmLightTimer.Tick += delegate {
                // 0.02 per 50 ms tick is 0.4 phase units per second, so a RESPIRATION breath or a
                // BATTEMENT beat lasts 2.5 s, and a SERPENT pass lasts about 3.1 s.
                this.swarmLightPhase += 0.02;
                // Keeps the value small; past 1000, which takes about 42 minutes, the phase jumps
                // back to 0.
                if (this.swarmLightPhase > 1000) this.swarmLightPhase = 0.0;
                ApplySwarmKeyboardLight();
            };
            this.swarmLightTimer.Start();
        }

        void StopSwarmLightAnimation()
        {
            if (this.swarmLightTimer != null)
            {
                this.swarmLightTimer.Stop();
                // Nulling marks the animation as stopped; calling this with no timer does nothing.
                this.swarmLightTimer = null;
            }
        }

        void ApplySwarmKeyboardLight()
        {
            // Évalue l'effet à l'instant courant pour chaque touche, scalé par le niveau de
            // lumière, et fusionné vers le noir clavier (vraie luminosité réglable). La
            // légende de chaque touche passe en sombre ou en clair selon la luminosité du cap.
            if (this.swarmLightKeys.Count == 0) return;
            // Same lookup and fallback pair as BuildSwarmLightScreen, so the keys and the colour
            // dots agree.
            string c1 = SwViolet, c2 = "#AD3CCF";
            foreach (string[] effect in SwarmLightEffects) if (effect[0] == this.swarmLightEffect) { c1 = effect[1]; c2 = effect[2]; break; }
            Color a = ((SolidColorBrush)Solid(c1)).Color, b = ((SolidColorBrush)Solid(c2)).Color;
            // Unlit key colour: with lighting off every key takes it, and lit keys blend up from
            // it.
            Color off = ((SolidColorBrush)Solid("#141922")).Color; // touches éteintes
            foreach (SwarmKeyCap key in this.swarmLightKeys)
            {
                Color col;
                if (!this.swarmLightOn) { col = off; } else {
                    double hue, lum;
                    SwarmEffectAt(this.swarmLightEffect, this.swarmLightPhase, key.Nx, key.Ny, out hue, out lum);
                    // Intensité réglable : le niveau de lumière module la luminance.
                    lum *= (0.25 + 0.75 * this.swarmLightLevel);
                    Color lit;
                    // Hue-driven effects take a saturated rainbow colour. The rest mix the two
                    // effect colours by key.Nx; for example, 0.25 lands a quarter of the way from
                    // a to b.
                    if (hue >= 0) { lit = SwarmHue(hue, 1.0); }
                    else {
                        double tParam = key.Nx;   // première couleur à gauche, seconde à droite
                        lit = Color.FromRgb(
                            (byte)(a.R + (b.R - a.R) * tParam),
                            (byte)(a.G + (b.G - a.G) * tParam),
                            (byte)(a.B + (b.B - a.B) * tParam));
                    }
                    // Linear blend from off to lit by lum. Example with lit (255, 0, 0) at lum
                    // 0.5: R = 20 + 235 × 0.5 → 137, G = 25 − 12.5 → 12, B = 34 − 17 = 17, giving
                    // (137, 12, 17). With lum in 0..1, each result lies between the two channels,
                    // so the byte casts cannot overflow.
                    col = Color.FromRgb(
                        (byte)(off.R + (lit.R - off.R) * lum),
                        (byte)(off.G + (lit.G - off.G) * lum),
                        (byte)(off.B + (lit.B - off.B) * lum));
                }
                // A new brush for every key on every tick, twenty times a second.
                key.Cap.Background = new SolidColorBrush(col);
                if (key.Label != null)
                {
                    // Rec. 601 luma weights; above 0.55 the legend turns dark. The unlit #141922
                    // gives about 0.10 and keeps the light legend. Pure green (0, 255, 0) gives
                    // 0.587 and switches to dark, while pure red gives 0.299 and stays light.
                    double luma = (col.R * 0.299 + col.G * 0.587 + col.B * 0.114) / 255.0;
                    key.Label.Foreground = luma > 0.55 ? Solid("#101318") : Solid("#C9D2DC");
                }
            }
        }
    }
}
