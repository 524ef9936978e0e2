/*
 * Builds the WPF element trees for the simulated Swarm device screens: a keyboard picture, the
 * key-configuration screen with its layer tabs and function list, and the analogue (Hall-effect)
 * screen with its actuation and rapid-trigger panels. The builders read the shared fields
 * swarmSimDevice and swarmSubTab, and on the analogue screen also swarmHallDetail,
 * swarmHallRapidTab and swarmActuation, when they run. The UI is therefore a snapshot of that
 * state. Tabs and rows change the state in their tap handlers and then call RenderSwarmDevice with
 * the current section, and that rebuild is what makes a tap visible. BuildSwarmKeyboardLayout
 * chooses the keyboard picture and can fall back to a vector keyboard drawn on a canvas, which can
 * also report each key's centre in 0..1 coordinates.
 */
namespace BellaDex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Outline colour shared by key caps, the side panel, the knob, the search box, separators
        /// and row borders in this part of the window.
        /// </summary>
        private const string SwLine = "#2A313A";
        /// <summary>
        /// Device being simulated. The keyboard layout builder tolerates null here, and the
        /// device's Name and ImageFile decide which keyboard picture and right-hand extra are
        /// drawn.
        /// </summary>
        private SwarmSimDevice swarmSimDevice;
        /// <summary>
        /// Selected layer tab: "" for the primary (or analogue) tab, otherwise "fn", "game" or
        /// "easy". Screens read it only at build time.
        /// </summary>
        private string swarmSubTab;

        /// <summary>
        /// Chooses the keyboard picture in this order: the animated keyboard when preview is true,
        /// then the device's product image, then the keyboard-off.png asset, and last the vector
        /// drawing. Callers in this file pass false.
        /// </summary>
        private UIElement BuildSwarmKeyboardLayout(bool preview)
        {
            if (preview)
            {
                return BuildSwarmAnimatedKeyboard();
            }

            // The name test is case-insensitive, and a null name counts as empty, so a missing
            // device or a missing name is never treated as Vulcan.
            bool isVulcan = swarmSimDevice != null && (swarmSimDevice.Name ?? "").ToLowerInvariant().Contains("vulcan");
            // A Vulcan device skips its product image even when it has one, and moves on to the
            // asset or the vector keyboard.
            if (!isVulcan && swarmSimDevice != null && !string.IsNullOrEmpty(swarmSimDevice.ImageFile))
            {
                return new Image
                {
                    Source = LoadProductImageOrPlaceholder(swarmSimDevice.ImageFile),
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = 0.85
                };
            }

            ImageSource keyboardImage = SwarmAsset("keyboard-off.png");
            // When SwarmAsset yields nothing, the vector keyboard is drawn instead.
            if (keyboardImage != null)
            {
                return new Image
                {
                    Source = keyboardImage,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            // No collection list is passed here, so key positions are not gathered and the frame
            // uses the BorderMid thickness.
            return BuildSwarmVectorKeyboard(null);
        }

        /// <summary>
        /// Draws the keyboard on a canvas from row specs, adds a device-dependent extra at the
        /// right, frames the drawing and returns a centred host grid. When collect is non-null,
        /// each drawn key is added to it with its centre scaled to 0..1 of the canvas size.
        /// </summary>
        private UIElement BuildSwarmVectorKeyboard(List<SwarmKeyCap> collect)
        {
            // Sizes are in canvas units. Callers in this file wrap the result in a Viewbox, which
            // scales the whole drawing to fit.
            double keySize = 30;
            double keyGap = 4;
            double padding = 6;
            var canvas = new Canvas();

            // Each spec is "label:units", where units is the width in key widths. The label "gap"
            // reserves empty space, and "space" draws a key without text.
            string[][] rows =
            {
                new[] { "ÉCHAP:1", "gap:0.5", "F1:1", "F2:1", "F3:1", "F4:1", "gap:0.5", "F5:1", "F6:1", "F7:1", "F8:1", "gap:0.5", "F9:1", "F10:1", "F11:1", "F12:1" },
                new[] { "²:1", "1:1", "2:1", "3:1", "4:1", "5:1", "6:1", "7:1", "8:1", "9:1", "0:1", "°:1", "+:1", "←:1.5", "gap:0.4", "INS:1", "↖:1", "PG↑:1" },
                new[] { "⇥:1.5", "A:1", "Z:1", "E:1", "R:1", "T:1", "Y:1", "U:1", "I:1", "O:1", "P:1", "¨:1", "£:1", "gap:0.4", "SUP:1", "FIN:1", "PG↓:1" },
                new[] { "⇪:1.75", "Q:1", "S:1", "D:1", "F:1", "G:1", "H:1", "J:1", "K:1", "L:1", "M:1", "%:1", "µ:1", "⏎:1.25" },
                new[] { "⇧:1.25", "<:1", "W:1", "X:1", "C:1", "V:1", "B:1", "N:1", "?:1", ".:1", "/:1", "§:1", "⇧:1.95", "gap:0.4", "gap:1", "↑:1" },
                new[] { "CTRL:1.25", "⊞:1.25", "ALT:1.25", "space:6.25", "ALTGR:1.25", "FN:1", "▤:1", "CTRL:1.25", "gap:0.4", "←:1", "↓:1", "→:1" }
            };

            // y is the top of the current row. maxX tracks the furthest row end, including the gap
            // after that row's last key.
            double y = padding;
            double maxX = 0;
            foreach (string[] row in rows)
            {
                double x = padding;
                foreach (string spec in row)
                {
                    // Splitting at the last colon lets a label itself contain a colon. Every spec
                    // must contain at least one colon for Substring to work.
                    int sep = spec.LastIndexOf(':');
                    string label = spec.Substring(0, sep);
                    // Invariant culture makes "1.5" parse as one and a half whatever the machine's
                    // decimal separator.
                    double units = double.Parse(spec.Substring(sep + 1), CultureInfo.InvariantCulture);
                    // A key of n units spans n key widths plus the n−1 gaps it covers, so it lines
                    // up with n single keys. For 1.5 units this gives 1.5×30 + 0.5×4 = 47, and for
                    // the 6.25 space bar 187.5 + 21 = 208.5.
                    double width = units * keySize + (units - 1) * keyGap;

                    if (label == "gap")
                    {
                        // A gap advances x by its units plus one key gap but does not update maxX.
                        // A 0.5 gap moves x by 19 and a 0.4 gap by 16.
                        x += units * keySize + keyGap;
                        continue;
                    }

                    var cap = new Border
                    {
                        Width = width,
                        Height = keySize,
                        CornerRadius = new CornerRadius(3),
                        Background = Solid("#141922"),
                        BorderBrush = Solid(SwLine),
                        BorderThickness = new Thickness(1)
                    };
                    // text stays null for the space bar, and that null is what goes into the
                    // collected key cap's Label.
                    TextBlock text = null;
                    if (label != "space")
                    {
                        text = new TextBlock
                        {
                            Text = label,
                            Foreground = Solid(SwMuted),
                            FontSize = label.Length > 2 ? 8 : 10,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        cap.Child = text;
                    }
                    Canvas.SetLeft(cap, x);
                    Canvas.SetTop(cap, y);
                    canvas.Children.Add(cap);

                    if (collect != null)
                    {
                        // The centre is stored in canvas units here and scaled after the canvas
                        // size is known. For example, ÉCHAP's centre is (6 + 15, 6 + 15) = (21,
                        // 21).
                        collect.Add(new SwarmKeyCap { Cap = cap, Label = text, Nx = x + width / 2, Ny = y + keySize / 2 });
                    }

                    // With these rows, the second and last rows both end at x = 617, so maxX
                    // becomes 617 and the last keys' right edge is at 613.
                    x += width + keyGap;
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                }
                // After the six rows, y is 6 + 6×34 = 210, which is the bottom of the last row
                // plus one gap.
                y += keySize + keyGap;
            }

            // The device test goes through SwarmNameKey and looks for "KB7". A null device gets
            // the knob instead of the panel.
            bool hasSidePanel = swarmSimDevice != null && SwarmNameKey(swarmSimDevice.Name).Contains("KB7");
            if (hasSidePanel)
            {
                double panelWidth = 96;
                // The panel spans the key rows exactly: 210 − 6 = 204 tall, starting at the first
                // row's top.
                double panelHeight = y - padding;
                var panel = new Border
                {
                    Width = panelWidth,
                    Height = panelHeight,
                    CornerRadius = new CornerRadius(4),
                    Background = Solid("#0E1218"),
                    BorderBrush = Solid(SwLine),
                    BorderThickness = new Thickness(1)
                };
                // Its left edge sits 8 past maxX, which is 617 + 8 = 625 for this layout.
                Canvas.SetLeft(panel, maxX + 8);
                Canvas.SetTop(panel, padding);
                canvas.Children.Add(panel);

                // The screen is inset 8 horizontally on each side of the panel, 8 at the top and
                // 18 at the bottom. The panel is 204 tall, so the screen is 178 tall and runs from
                // y 14 to 192.
                var screen = new Border
                {
                    Width = panelWidth - 16,
                    Height = panelHeight - 26,
                    CornerRadius = new CornerRadius(3),
                    Background = Solid("#1B1440"),
                    BorderBrush = Solid(SwViolet),
                    BorderThickness = new Thickness(1)
                };
                Canvas.SetLeft(screen, maxX + 16);
                Canvas.SetTop(screen, padding + 8);
                canvas.Children.Add(screen);

                // Draws a 3×3 grid of 18-unit rings on a 22 horizontal and 24 vertical pitch. The
                // grid starts 6 inside the screen's left edge (maxX + 22 against maxX + 16) and 8
                // below its top.
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        var dot = new Border
                        {
                            Width = 18,
                            Height = 18,
                            CornerRadius = new CornerRadius(9),
                            BorderBrush = Solid("#6F7BD6"),
                            BorderThickness = new Thickness(1)
                        };
                        Canvas.SetLeft(dot, maxX + 22 + col * 22);
                        Canvas.SetTop(dot, padding + 16 + row * 24);
                        canvas.Children.Add(dot);
                    }
                }
                // Pushes maxX past the panel so the canvas covers it: 617 + 104 = 721, which gives
                // a canvas width of 727 after padding.
                maxX += panelWidth + 8;
            }
            else
            {
                // The knob sits at the top right, in the space past the function row, which ends
                // at x 505.
                var knob = new Ellipse
                {
                    Width = 40,
                    Height = 40,
                    Stroke = Solid(SwLine),
                    StrokeThickness = 2,
                    Fill = Solid("#141922")
                };
                // maxX − 44 = 573 puts the 40-unit knob's right edge at 613, flush with the last
                // keys' right edge.
                Canvas.SetLeft(knob, maxX - 44);
                Canvas.SetTop(knob, padding);
                canvas.Children.Add(knob);

                var knobRing = new Ellipse
                {
                    Width = 22,
                    Height = 22,
                    Stroke = Solid(SwMuted),
                    StrokeThickness = BorderMid
                };
                // Offsets of 9 centre the 22-unit ring in the 40-unit knob; both are centred at
                // (593, 26).
                Canvas.SetLeft(knobRing, maxX - 35);
                Canvas.SetTop(knobRing, padding + 9);
                canvas.Children.Add(knobRing);
            }

            // Padding is added on the far sides, giving 623 × 216 without the side panel.
            canvas.Width = maxX + padding;
            canvas.Height = y + padding;

            if (collect != null)
            {
                foreach (SwarmKeyCap keyCap in collect)
                {
                    // Dividing by the final canvas size turns centres into 0..1 fractions. ÉCHAP's
                    // (21, 21) becomes about (0.034, 0.097) on a 623 × 216 canvas. The zero checks
                    // keep the division defined.
                    keyCap.Nx = canvas.Width > 0 ? keyCap.Nx / canvas.Width : 0;
                    keyCap.Ny = canvas.Height > 0 ? keyCap.Ny / canvas.Height : 0;
                }
            }

            // The frame is 16 units larger than the canvas in both directions, and its gradient
            // border runs from top-left to bottom-right.
            var frame = new Border
            {
                Width = canvas.Width + 16,
                Height = canvas.Height + 16,
                CornerRadius = new CornerRadius(10)
            };
            var frameBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            // These casts require Solid to return a SolidColorBrush, because its Color is read to
            // build each gradient stop.
            frameBrush.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid(SwViolet)).Color, 0));
            frameBrush.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid("#AD3CCF")).Color, 1));
            frame.BorderBrush = frameBrush;
            // Collecting callers get a fixed 2-unit border; other callers use BorderMid.
            frame.BorderThickness = new Thickness(collect != null ? 2 : BorderMid);

            var host = new Grid();
            var inner = new Grid { Width = canvas.Width, Height = canvas.Height };
            inner.Children.Add(canvas);
            frame.Child = inner;
            host.Children.Add(frame);
            host.HorizontalAlignment = HorizontalAlignment.Center;
            host.VerticalAlignment = VerticalAlignment.Center;
            return host;
        }

        /// <summary>
        /// Builds a round 30-unit button (corner radius half the size) showing a 2×2 grid icon. No
        /// click handler is attached here.
        /// </summary>
        private UIElement BuildSwarmGridButton()
        {
            var button = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15) };
            button.BorderBrush = Solid(SwLine);
            button.BorderThickness = new Thickness(1.4);
            button.Cursor = Cursors.Hand;

            var icon = new Canvas
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Four 4.5-unit squares at offsets 0 and 7 leave a 2.5 gap between them and end at
            // 11.5, inside the 12-unit icon.
            for (int row = 0; row < 2; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    var square = new Rectangle { Width = 4.5, Height = 4.5, Fill = Solid("#FFFFFF") };
                    Canvas.SetLeft(square, col * 7);
                    Canvas.SetTop(square, row * 7);
                    icon.Children.Add(square);
                }
            }
            button.Child = icon;
            return button;
        }

        /// <summary>
        /// The label takes the star column and the value the auto column, so values line up at the
        /// right edge whatever the label's length.
        /// </summary>
        private UIElement BuildSwarmValueRow(string label, string value, string valueColor)
        {
            var row = new Grid();
            row.Margin = new Thickness(0, 11, 0, 11);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new TextBlock { Text = label, Foreground = Solid(SwMuted), FontSize = 12 };
            labelText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(labelText, 0);
            row.Children.Add(labelText);

            var valueText = new TextBlock
            {
                Text = value,
                Foreground = Solid(valueColor ?? "#FFFFFF"),
                FontSize = 12,
                FontWeight = FontWeights.Bold
            };
            valueText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);
            return row;
        }

        /// <summary>
        /// Champ de recherche de la maquette : décoratif, il ne filtre rien.
        /// </summary>
        private UIElement BuildSwarmSearchBox(string placeholder)
        {
            var box = new Border
            {
                Background = Solid("#12161B"),
                BorderBrush = Solid(SwLine),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 12, 0, 4)
            };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A null placeholder shows as empty text.
            var text = new TextBlock { Text = placeholder ?? "", Foreground = Solid(SwMuted), FontSize = 12 };
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 0);
            row.Children.Add(text);

            // The glyph sits in the auto column, so it stays at the right edge of the box.
            var glyph = new TextBlock { Text = "⌕", Foreground = Solid(SwMuted), FontSize = 14 };
            glyph.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(glyph, 1);
            row.Children.Add(glyph);
            box.Child = row;
            return box;
        }

        /// <summary>
        /// Builds the key-configuration screen, with the keyboard or device image on the left and
        /// the function panel on the right. keyboard chooses between the tabbed keyboard view and a
        /// dimmed device image, and also picks the right panel's wording.
        /// </summary>
        private UIElement BuildSwarmConfigScreen(bool keyboard)
        {
            var root = new Grid();
            // The star weights split whatever width the fixed 18-unit spacer leaves, at 2.05 to 1.
            // On 1018 units, the left panel gets about 672 and the right about 328.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.05, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(18, 14, 18, 16) };
            var leftGrid = new Grid();
            // Row 0 holds the tabs at their own height, and row 1 takes the rest for the keyboard
            // or image.
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftPanel.Child = leftGrid;

            if (keyboard)
            {
                var tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                // Each tab is active when swarmSubTab equals its key exactly. Tapping it stores
                // that key and rebuilds through SwarmSetSubTab.
                tabs.Children.Add(BuildSwarmTab("PRIMARY", swarmSubTab == "", () => SwarmSetSubTab("")));
                tabs.Children.Add(BuildSwarmTab("FN", swarmSubTab == "fn", () => SwarmSetSubTab("fn")));
                tabs.Children.Add(BuildSwarmTab("GAME MODE", swarmSubTab == "game", () => SwarmSetSubTab("game")));
                tabs.Children.Add(BuildSwarmTab("EASY SHIFT", swarmSubTab == "easy", () => SwarmSetSubTab("easy")));
                Grid.SetRow(tabs, 0);
                leftGrid.Children.Add(tabs);

                // The Viewbox scales the keyboard uniformly to fit the row, capped at 260 high.
                // For example, the 639 × 232 framed vector keyboard grows by at most 260 / 232 ≈
                // 1.12.
                var keyboardView = new Viewbox { Stretch = Stretch.Uniform, Margin = new Thickness(6, 20, 6, 6), MaxHeight = 260 };
                keyboardView.Child = BuildSwarmKeyboardLayout(false);
                Grid.SetRow(keyboardView, 1);
                leftGrid.Children.Add(keyboardView);
            }
            else
            {
                // Other devices get no tabs, so row 0 stays empty and the image fills row 1.
                var deviceHost = new Grid { Margin = new Thickness(10, 8, 10, 8) };
                var deviceImage = new Image { Stretch = Stretch.Uniform, Opacity = 0.5, Margin = new Thickness(30) };
                // This branch needs swarmSimDevice to be set. An empty ImageFile leaves the image
                // without a source.
                if (!string.IsNullOrEmpty(swarmSimDevice.ImageFile))
                {
                    deviceImage.Source = LoadProductImageOrPlaceholder(swarmSimDevice.ImageFile);
                }
                deviceHost.Children.Add(deviceImage);
                Grid.SetRow(deviceHost, 1);
                leftGrid.Children.Add(deviceHost);
            }
            Grid.SetColumn(leftPanel, 0);
            root.Children.Add(leftPanel);

            var rightPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(20, 18, 20, 18) };
            var content = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock { Text = "FONCTIONS", Foreground = Solid("#FFFFFF"), FontSize = 16, FontWeight = FontWeights.Bold };
            Grid.SetColumn(title, 0);
            header.Children.Add(title);

            var help = new TextBlock { Text = "?", Foreground = Solid(SwMuted), FontSize = 14 };
            Grid.SetColumn(help, 1);
            header.Children.Add(help);

            content.Children.Add(header);
            content.Children.Add(BuildSwarmSearchBox("Search for function"));

            // A 1-unit-high border serves as the horizontal rule under the search box.
            var separator = new Border { Height = 1, Background = Solid(SwLine), Margin = new Thickness(0, 8, 0, 16) };
            content.Children.Add(separator);

            // The layer list appears only for a keyboard with a non-primary tab. The primary tab,
            // and any other device, gets the select-a-key prompt.
            if (keyboard && swarmSubTab.Length > 0)
            {
                // Any non-empty key other than "fn" and "game" is treated as Easy Shift, for both
                // the title and the bindings below.
                string layerTitle = swarmSubTab == "fn" ? "COUCHE FN" : swarmSubTab == "game" ? "COUCHE MODE JEU" : "COUCHE EASY SHIFT";
                var layerHeader = new TextBlock
                {
                    Text = layerTitle,
                    Foreground = Solid("#FFFFFF"),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                content.Children.Add(layerHeader);

                // Each binding is a pair {key combination, action}, with a fixed list per layer.
                string[][] bindings;
                if (swarmSubTab == "fn")
                {
                    bindings = new[]
                    {
                        new[] { "FN + F1", "Piste précédente" },
                        new[] { "FN + F2", "Lecture / pause" },
                        new[] { "FN + F3", "Piste suivante" },
                        new[] { "FN + F5", "Couper le son" },
                        new[] { "FN + F9", "Enregistrer une macro" },
                        new[] { "FN + ↑", "Luminosité +" },
                        new[] { "FN + ↓", "Luminosité −" }
                    };
                }
                else if (swarmSubTab == "game")
                {
                    bindings = new[]
                    {
                        new[] { "⊞ Windows", "Neutralisée" },
                        new[] { "ALT + TAB", "Neutralisée" },
                        new[] { "ALT + F4", "Active" },
                        new[] { "ÉCHAP", "Active" },
                        new[] { "▤ Menu", "Neutralisée" }
                    };
                }
                else
                {
                    bindings = new[]
                    {
                        new[] { "VERR. MAJ + A", "Macro — Apex Legends" },
                        new[] { "VERR. MAJ + Z", "Couper le micro" },
                        new[] { "VERR. MAJ + E", "Profil suivant" },
                        new[] { "VERR. MAJ + ESPACE", "Lecture / pause" }
                    };
                }

                foreach (string[] binding in bindings)
                {
                    var bindingGrid = new Grid();
                    bindingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    bindingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var keyText = new TextBlock
                    {
                        Text = binding[0],
                        Foreground = Solid("#FFFFFF"),
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(keyText, 0);
                    bindingGrid.Children.Add(keyText);

                    var actionText = new TextBlock
                    {
                        Text = binding[1],
                        Foreground = Solid(SwMuted),
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(actionText, 1);
                    bindingGrid.Children.Add(actionText);

                    // A bottom-only border draws a rule under each binding row.
                    var bindingRow = new Border
                    {
                        Padding = new Thickness(0, 9, 0, 9),
                        BorderBrush = Solid(SwLine),
                        BorderThickness = new Thickness(0, 0, 0, 1)
                    };
                    bindingRow.Child = bindingGrid;
                    content.Children.Add(bindingRow);
                }

                var hint = new TextBlock
                {
                    Text = "Cliquez une touche du clavier pour changer son affectation dans cette couche.",
                    Foreground = Solid(SwSubtitle),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 14, 0, 0)
                };
                content.Children.Add(hint);
            }
            else
            {
                var warning = new TextBlock();
                // Two runs let the warning sign and the message have different colours while
                // wrapping as one text block.
                warning.Inlines.Add(new Run("⚠  ") { Foreground = Solid("#E7B53C") });
                warning.Inlines.Add(new Run("VEUILLEZ D'ABORD SÉLECTIONNER UNE TOUCHE") { Foreground = Solid(SwSubtitle), FontWeight = FontWeights.Bold });
                warning.FontSize = 12;
                warning.TextWrapping = TextWrapping.Wrap;
                content.Children.Add(warning);

                var instructions = new TextBlock();
                // The wording depends on keyboard: keyboards point to the key drawing, other
                // devices to the outline in the left panel.
                instructions.Text = keyboard
                    ? "Cliquez sur une touche du clavier à gauche pour commencer à attribuer les fonctions pertinentes."
                    : "Cliquez sur le contour du volet gauche pour sélectionner une touche et commencer à attribuer les fonctions pertinentes.";
                instructions.Foreground = Solid(SwSubtitle);
                instructions.FontSize = 12;
                instructions.TextWrapping = TextWrapping.Wrap;
                instructions.Margin = new Thickness(0, 10, 0, 0);
                content.Children.Add(instructions);
            }

            rightPanel.Child = content;
            Grid.SetColumn(rightPanel, 2);
            root.Children.Add(rightPanel);
            return root;
        }

        /// <summary>
        /// En-tête d'onglet : blanc souligné de violet quand il est actif, gris sinon. A null onTap
        /// is allowed, and the tap still records activity.
        /// </summary>
        private UIElement BuildSwarmTab(string label, bool active, Action onTap)
        {
            // The transparent background makes the whole tab, gaps included, take the tap.
            var tab = new StackPanel { Margin = new Thickness(12, 0, 12, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var text = new TextBlock
            {
                Text = label,
                Foreground = Solid(active ? "#FFFFFF" : SwMuted),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(2, 4, 2, 7)
            };
            tab.Children.Add(text);
            // Inactive tabs keep a transparent underline of the same height, so the labels stay
            // level when the active tab changes.
            var underline = new Border { Height = 2, Background = active ? Solid("#AD3CCF") : Brushes.Transparent };
            tab.Children.Add(underline);
            // onTap runs before lastActivity is stamped, so any rebuild it starts happens first.
            tab.MouseLeftButtonUp += (s, e) => { if (onTap != null) onTap(); lastActivity = DateTime.Now; };
            // Touch release is marked handled so bubbling handlers on parent elements do not also
            // react; the mouse path leaves the event unhandled.
            tab.TouchUp += (s, e) => { if (onTap != null) onTap(); lastActivity = DateTime.Now; e.Handled = true; };
            return tab;
        }

        /// <summary>
        /// Changes the layer tab and rebuilds the current section. RenderSwarmDevice keeps the
        /// sub-tab because the section does not change.
        /// </summary>
        private void SwarmSetSubTab(string tab)
        {
            // A null tab maps to "", the primary tab, so the equality tests in the screen builders
            // compare against a string.
            swarmSubTab = tab ?? "";
            // The rebuild is what moves the highlight, because tabs read swarmSubTab only when
            // they are built.
            RenderSwarmDevice(swarmSimSection);
        }

        /// <summary>
        /// Fonction analogique (touches à effet Hall) : clavier à gauche, réglages à droite. The
        /// GAME MODE and EASY SHIFT tabs show their side panel; the analogue tab shows the Hall
        /// overview, or the detail named by swarmHallDetail ("activation" or "rapid").
        /// </summary>
        private UIElement BuildSwarmAnalogScreen()
        {
            var root = new Grid();
            // Same split as the configuration screen.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.05, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(18, 14, 18, 16) };
            var leftGrid = new Grid();
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftPanel.Child = leftGrid;

            var tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // ANALOGIQUE is active for any key other than "game" and "easy", so an "fn" left over
            // from the configuration screen shows as the analogue tab.
            tabs.Children.Add(BuildSwarmTab("ANALOGIQUE", swarmSubTab != "game" && swarmSubTab != "easy", () => SwarmSetSubTab("")));
            tabs.Children.Add(BuildSwarmTab("GAME MODE", swarmSubTab == "game", () => SwarmSetSubTab("game")));
            tabs.Children.Add(BuildSwarmTab("EASY SHIFT", swarmSubTab == "easy", () => SwarmSetSubTab("easy")));
            Grid.SetRow(tabs, 0);
            leftGrid.Children.Add(tabs);

            var keyboardView = new Viewbox { Stretch = Stretch.Uniform, Margin = new Thickness(6, 20, 6, 6), MaxHeight = 260 };
            // The same keyboard picture as the configuration screen, chosen by
            // BuildSwarmKeyboardLayout.
            keyboardView.Child = BuildSwarmKeyboardLayout(false);
            Grid.SetRow(keyboardView, 1);
            leftGrid.Children.Add(keyboardView);
            Grid.SetColumn(leftPanel, 0);
            root.Children.Add(leftPanel);

            // The game and easy tabs give the right column to BuildSwarmAnalogSidePanel and return
            // before the Hall header is built.
            if (swarmSubTab == "game" || swarmSubTab == "easy")
            {
                var side = BuildSwarmAnalogSidePanel(swarmSubTab);
                Grid.SetColumn(side, 2);
                root.Children.Add(side);
                return root;
            }

            var rightPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(20, 18, 20, 18) };
            var content = new StackPanel();
            var header = new Grid();
            // Three columns: back arrow (auto width, so zero when absent), title (star width) and
            // help mark (auto width).
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A detail view gets a back arrow to the overview.
            if (swarmHallDetail.Length > 0)
            {
                var back = new TextBlock { Text = "‹", Foreground = Solid("#FFFFFF"), FontSize = 20, Margin = new Thickness(0, -4, 12, 0), Cursor = Cursors.Hand };
                // Clearing swarmHallDetail and rebuilding returns to the overview. swarmSubTab is
                // left alone, so the analogue tab stays selected.
                back.MouseLeftButtonUp += (s, e) => { swarmHallDetail = ""; RenderSwarmDevice(swarmSimSection); };
                back.TouchUp += (s, e) => { swarmHallDetail = ""; RenderSwarmDevice(swarmSimSection); e.Handled = true; };
                Grid.SetColumn(back, 0);
                header.Children.Add(back);
            }
            // The title follows the detail key; an empty key shows the overview title.
            string title = swarmHallDetail == "activation" ? "POINT D'ACTIVATION"
                         : swarmHallDetail == "rapid" ? "RAPID TRIGGER" : "EFFET HALL";
            var titleText = new TextBlock { Text = title, Foreground = Solid("#FFFFFF"), FontSize = 16, FontWeight = FontWeights.Bold };
            Grid.SetColumn(titleText, 1);
            header.Children.Add(titleText);
            var help = new TextBlock { Text = "?", Foreground = Solid(SwMuted), FontSize = 14 };
            Grid.SetColumn(help, 2);
            header.Children.Add(help);
            content.Children.Add(header);

            if (swarmHallDetail == "activation")
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Profondeur à laquelle l'appui est pris en compte : court pour réagir plus vite, profond pour éviter les frappes involontaires.",
                    Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 12)
                });
                // The depth label is captured by the slider callback below, so it updates in place
                // without a rebuild.
                var depth = new TextBlock
                {
                    Text = swarmActuation.ToString("0.0", CultureInfo.InvariantCulture) + " mm",
                    Foreground = Solid("#FFFFFF"), FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4)
                };
                content.Children.Add(depth);
                // The slider works in 0..1 over 0.1 to 4.0 mm and reports a percentage; the depth
                // is kept to 0.1 mm steps.
                content.Children.Add(BuildSwarmSlider("0.1 mm", "4.0 mm", (swarmActuation - 0.1) / 3.9, pct =>
                {
                    // For pct = 20, this is 0.1 + 3.9 × 0.2 = 0.88, stored as 0.9. A pct of 0
                    // gives 0.1 and 100 gives 4.0. Going the other way, a stored 2.0 starts the
                    // slider at 1.9 / 3.9 ≈ 0.487.
                    swarmActuation = Math.Round(0.1 + 3.9 * pct / 100.0, 1);
                    // Only the captured label changes here; the overview row shows the new depth
                    // on the next rebuild.
                    depth.Text = swarmActuation.ToString("0.0", CultureInfo.InvariantCulture) + " mm";
                }));
                content.Children.Add(BuildSwarmValueRow("COURSE TOTALE", "4.0 mm", null));
                content.Children.Add(BuildSwarmSettingRow("MÊME RÉGLAGE POUR TOUTES LES TOUCHES", true, null));
            }
            else if (swarmHallDetail == "rapid")
            {
                // The −12 left margin cancels the first tab's own 12-unit margin, so its label
                // aligns with the content above.
                var rapidTabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-12, 14, 0, 6) };
                // The rapid sub-tabs store "frappe" or "relache" in swarmHallRapidTab and then
                // rebuild the section.
                rapidTabs.Children.Add(BuildSwarmTab("FRAPPE", swarmHallRapidTab == "frappe",
                    () => { swarmHallRapidTab = "frappe"; RenderSwarmDevice(swarmSimSection); }));
                rapidTabs.Children.Add(BuildSwarmTab("RELÂCHEMENT", swarmHallRapidTab == "relache",
                    () => { swarmHallRapidTab = "relache"; RenderSwarmDevice(swarmSimSection); }));
                content.Children.Add(rapidTabs);
                content.Children.Add(BuildSwarmSettingRow("RAPID TRIGGER ACTIVÉ", true, null));
                content.Children.Add(new TextBlock
                {
                    Text = swarmHallRapidTab == "relache"
                        ? "Distance de remontée qui relâche la touche, sans attendre son point d'activation."
                        : "Distance d'enfoncement qui réactive la touche dès qu'elle repart vers le bas, sans revenir au repos.",
                    Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 6)
                });
                content.Children.Add(BuildSwarmSlider("0.1 mm", "1.0 mm", 0.3, null));
            }
            else
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Chaque touche mesure sa propre profondeur d'appui. Touchez une fonction pour la régler.",
                    Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 10)
                });
                // Each entry is {detail key, label, current value}.
                string[][] functions =
                {
                    new[] { "activation", "POINT D'ACTIVATION", swarmActuation.ToString("0.0", CultureInfo.InvariantCulture) + " mm" },
                    new[] { "rapid", "RAPID TRIGGER", "Activé" }
                };
                foreach (string[] function in functions)
                {
                    // The key is copied to a local inside the loop, so each row's handlers capture
                    // their own detail key.
                    string key = function[0];
                    // Transparent backgrounds on the row and its border let the blank space
                    // between label and value take the tap too.
                    var row = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var label = new TextBlock { Text = function[1], Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(label, 0);
                    row.Children.Add(label);
                    // The value gets a trailing chevron to mark the row as opening a detail view.
                    var value = new TextBlock { Text = function[2] + "   ›", Foreground = Solid(SwMuted), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(value, 1);
                    row.Children.Add(value);
                    var line = new Border { Padding = new Thickness(0, 12, 0, 12), Background = Brushes.Transparent, Cursor = Cursors.Hand, BorderBrush = Solid(SwLine), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
                    // Tapping a row opens its detail by storing the row's key in swarmHallDetail
                    // and rebuilding; touch is marked handled in the same way as the tabs.
                    line.MouseLeftButtonUp += (s, e) => { swarmHallDetail = key; RenderSwarmDevice(swarmSimSection); };
                    line.TouchUp += (s, e) => { swarmHallDetail = key; RenderSwarmDevice(swarmSimSection); e.Handled = true; };
                    content.Children.Add(line);
                }
            }

            rightPanel.Child = content;
            Grid.SetColumn(rightPanel, 2);
            root.Children.Add(rightPanel);
            return root;
        }
    }
}
