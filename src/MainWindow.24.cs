using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BellaDex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Shared 1.5 px value. The icons use it as a corner radius, a border thickness and a
        /// canvas offset, and the slider rails and fills use it as their corner radius.
        /// </summary>
        private const double BorderMid = 1.5;
        /// <summary>
        /// Despite its name, this file uses it only as a 2.5 px drawing length: a corner radius, a
        /// canvas offset, and half the diameter of the 5 px dots in the fallback section icon.
        /// </summary>
        private const double DeviceSettleSeconds = 2.5;
        /// <summary>
        /// In this file it is only a 15 px length: a canvas left position, a point and line
        /// coordinate, and the size of a square icon outline.
        /// </summary>
        private const double SustainedMoveDistancePx = 15;
        /// <summary>
        /// Colour strings passed to Solid. SwMuted draws inactive vector icons and slider end
        /// labels, SwRail the empty slider rail, SwSide the fill of the keyboard icon's triangle,
        /// and SwViolet the on state of toggles and the filled part of tracks.
        /// </summary>
        private const string SwMuted = "#8A94A0";
        private const string SwRail = "#3A424C";
        private const string SwSide = "#0E1218";
        private const string SwViolet = "#7B3FE4";

        /// <summary>
        /// Builds one 46 px sidebar entry. When active, it gets the highlighted background and a 3
        /// px accent bar along its left edge. A tap by mouse or touch runs onTap if one was given,
        /// then refreshes lastActivity, so a tap counts as activity even when onTap is null.
        /// </summary>
        UIElement BuildSwarmGlobalItem(string key, string tip, bool active, Action onTap) {
            var b = new Border {
                Height = 46,
                Background = active ? Solid(SwPanelHi) : Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tip
            };
            // The grid puts the accent bar and the icon in the same cell: the bar is left-aligned
            // and the icon centres itself over it.
            var g = new Grid();
            if (active) {
                var bar = new Border {
                    Width = 3, Background = Solid("#AD3CCF"),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                g.Children.Add(bar);
            }
            g.Children.Add(BuildSwarmGlobalIcon(key, active));
            b.Child = g;
            b.MouseLeftButtonUp += (s, e) => { if (onTap != null) onTap(); lastActivity = DateTime.Now; };
            // The touch is marked handled, as in BuildSwarmToggle, so a single touch does not run
            // onTap a second time through a mouse release.
            b.TouchUp += (s, e) => { if (onTap != null) onTap(); lastActivity = DateTime.Now; e.Handled = true; };
            return b;
        }

        /// <summary>
        /// Chooses the sidebar icon for a key. "macros" and "reglages" try a PNG asset first; when
        /// SwarmAsset returns null, they fall through to the vector drawing. "appareils" gets its
        /// own drawing, and every other key, including macros or reglages without an asset, gets
        /// the keyboard drawing in the else branch.
        /// </summary>
        UIElement BuildSwarmGlobalIcon(string key, bool active) {
            // Opacity only affects the image icons. The vector fallback shows its active state
            // through colour instead: white when active, SwMuted otherwise.
            double op = active ? 1.0 : DefaultSlideTransitionSeconds;
            if (key == "macros") {
                var img = SwarmAsset("icon-macros.png");
                if (img != null) {
                    var ic = new Image { Source = img, Width = 22, Height = 22, Stretch = Stretch.Uniform };
                    ic.HorizontalAlignment = HorizontalAlignment.Center;
                    ic.VerticalAlignment = VerticalAlignment.Center;
                    ic.Opacity = op;
                    return ic;
                }
            }
            if (key == "reglages") {
                var gs = SwarmAsset("gear.png");
                if (gs != null) {
                    var ic = new Image { Source = gs, Width = 22, Height = 22, Stretch = Stretch.Uniform };
                    ic.HorizontalAlignment = HorizontalAlignment.Center;
                    ic.VerticalAlignment = VerticalAlignment.Center;
                    ic.Opacity = op;
                    return ic;
                }
            }
            string col = active ? "#FFFFFF" : SwMuted;
            var v = new Canvas { Width = 24, Height = 22 };
            v.HorizontalAlignment = HorizontalAlignment.Center;
            v.VerticalAlignment = VerticalAlignment.Center;
            // The devices icon is a keypad outline with a 2×3 grid of button dots, a small rounded
            // outline to its right, and a short vertical line at x = 19.
            if (key == "appareils") {
                var pad = new Rectangle {
                    Width = 13, Height = 9, RadiusX = BorderMid, RadiusY = BorderMid,
                    Stroke = Solid(col), StrokeThickness = 1.4, Fill = Brushes.Transparent
                };
                Canvas.SetLeft(pad, 1); Canvas.SetTop(pad, 6.5);
                v.Children.Add(pad);
                // The button dots are placed at x = 3.4, 6.5 and 9.6 (a step of 3.1) and at y = 9
                // and 12, inside the keypad, which spans x 1–14 and y 6.5–15.5.
                for (int r = 0; r < 2; r++)
                    for (int cc = 0; cc < 3; cc++) {
                        var bt = new Rectangle { Width = 1.6, Height = 1.6, Fill = Solid(col) };
                        Canvas.SetLeft(bt, 3.4 + cc * 3.1); Canvas.SetTop(bt, 9 + r * 3);
                        v.Children.Add(bt);
                    }
                // This outline is 8 px wide and placed at left 15, top 5. Its height is taken from
                // GeoRefreshHours.
                var net = new Border {
                    Width = 8, Height = GeoRefreshHours, CornerRadius = new CornerRadius(4),
                    BorderBrush = Solid(col), BorderThickness = new Thickness(1.4)
                };
                Canvas.SetLeft(net, SustainedMoveDistancePx); Canvas.SetTop(net, 5);
                v.Children.Add(net);
                // The line runs from y 6.5 to 9.5 at x = 19, which is the horizontal centre of the
                // 8 px outline at left 15. Its thickness comes from MaxSlideTransitionSeconds.
                var mast = new Line { X1 = 19, Y1 = 6.5, X2 = 19, Y2 = 9.5, Stroke = Solid(col), StrokeThickness = MaxSlideTransitionSeconds };
                v.Children.Add(mast);
            } else {
                var kb = new Border {
                    Width = 18, Height = 13, CornerRadius = new CornerRadius(DeviceSettleSeconds),
                    BorderBrush = Solid(col), BorderThickness = new Thickness(1.4)
                };
                Canvas.SetLeft(kb, 3); Canvas.SetTop(kb, 3.5);
                v.Children.Add(kb);
                // The triangle's y coordinates come from PriceFontSmall and DeviceMinPingSeconds.
                // Because it is added after the outline, its SwSide fill paints over whatever part
                // of the outline it overlaps.
                var led = new Polygon {
                    Points = new PointCollection(new[] { new Point(7, PriceFontSmall), new Point(7, DeviceMinPingSeconds), new Point(11, PriceFontSmall) }),
                    Stroke = Solid(col), StrokeThickness = 1.4, Fill = Solid(SwSide)
                };
                v.Children.Add(led);
                // Three 2 px keys at x = 6.5, 10.1 and 13.7 (a step of 3.6), all at y = 9.
                for (int c = 0; c < 3; c++) {
                    var key2 = new Rectangle { Width = 2, Height = 2, Fill = Solid(col) };
                    Canvas.SetLeft(key2, 6.5 + c * 3.6); Canvas.SetTop(key2, 9);
                    v.Children.Add(key2);
                }
            }
            return v;
        }

        /// <summary>
        /// Chooses an icon for a device section. It maps the section name to a PNG asset and draws
        /// a vector fallback when the section has no asset or SwarmAsset returns null. Active icons
        /// are fully opaque or white; inactive ones are dimmed or drawn in SwMuted.
        /// </summary>
        UIElement BuildSwarmSectionIcon(string section, bool active) {
            // Evaluated on every call, but only the "configuration" section reads it: a keyboard
            // device gets the keyboard image there instead of the config image.
            bool kb = SwarmIsKeyboard(swarmSimDevice);
            // The conditions are tested in order. "analogique" and "supplementaires" map to null,
            // so they always get a drawn icon. Any name matched by none of the conditions, for
            // example "micro", falls through to icon-headset.png.
            string asset = section == "egaliseur" ? "icon-eq.png" :
                section == "eclairage" ? "icon-lighting.png" :
                section == "configuration" ? (kb ? "icon-keyboard.png" : "icon-config.png") :
                section == "clavier" ? "icon-keyboard.png" :
                section == "analogique" || section == "supplementaires" ? null : "icon-headset.png";
            var img = asset != null ? SwarmAsset(asset) : null;
            if (img != null) {
                return new Image {
                    Source = img, Width = 22, Height = 22,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = active ? 1.0 : DefaultSlideTransitionSeconds
                };
            }
            string col = active ? "#FFFFFF" : SwMuted;
            // The fallback canvas is a square whose side comes from DeviceMinPingSeconds. The
            // shapes below are laid out in a 0–20 coordinate range.
            var v = new Canvas { Width = DeviceMinPingSeconds, Height = DeviceMinPingSeconds };
            v.HorizontalAlignment = HorizontalAlignment.Center;
            v.VerticalAlignment = VerticalAlignment.Center;
            if (section == "egaliseur") {
                // Each triple is {left, top, height} for a 2.4 px wide bar. For example, the
                // middle bar starts at x 9, y 3 and is 17 tall, so it reaches y 20.
                var bars = new[] { new[] { 3.0, 8.0, 12.0 }, new[] { 9.0, 3.0, 17.0 }, new[] { 15.0, 10.0, 10.0 } };
                foreach (var bar in bars) {
                    var rect = new Rectangle { Width = 2.4, Height = bar[2], Fill = Solid(col) };
                    Canvas.SetLeft(rect, bar[0]); Canvas.SetTop(rect, bar[1]);
                    v.Children.Add(rect);
                }
            } else if (section == "eclairage") {
                // The 9 px ring at 5.5 spans 5.5–14.5, so it is centred on (10, 10). The four
                // ticks below stop 2.1 px short of it (at 3.4 and 16.6).
                var ring = new Ellipse { Width = 9, Height = 9, Stroke = Solid(col), StrokeThickness = 1.8 };
                Canvas.SetLeft(ring, 5.5); Canvas.SetTop(ring, 5.5);
                v.Children.Add(ring);
                // Each entry is {x1, y1, x2, y2}: one vertical tick at the top and one at the
                // bottom, then one horizontal tick on the left and one on the right.
                var ticks = new[] {
                    new[] { 10.0, 0.0, 10.0, 3.4 }, new[] { 10.0, 16.6, 10.0, 20.0 },
                    new[] { 0.0, 10.0, 3.4, 10.0 }, new[] { 16.6, 10.0, 20.0, 10.0 }
                };
                foreach (var t in ticks) {
                    var ln = new Line { X1 = t[0], Y1 = t[1], X2 = t[2], Y2 = t[3],
                        Stroke = Solid(col), StrokeThickness = 1.8 };
                    v.Children.Add(ln);
                }
            } else if (section == "analogique") {
                // A 12 px square with two small chevrons on its right, joined by a vertical line
                // at x = 18 that runs from y 5 to SustainedMoveDistancePx.
                var knob = new Border {
                    Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
                    BorderBrush = Solid(col), BorderThickness = new Thickness(BorderMid)
                };
                Canvas.SetLeft(knob, BorderMid); Canvas.SetTop(knob, 4);
                v.Children.Add(knob);
                var t1 = new Polyline { Stroke = Solid(col), StrokeThickness = 1.4,
                    Points = new PointCollection(new[] { new Point(16, 3), new Point(18, 5), new Point(16, 7) }) };
                v.Children.Add(t1);
                var t2 = new Polyline { Stroke = Solid(col), StrokeThickness = 1.4,
                    Points = new PointCollection(new[] { new Point(16, 17), new Point(18, SustainedMoveDistancePx), new Point(16, 13) }) };
                v.Children.Add(t2);
                var line = new Line { X1 = 18, Y1 = 5, X2 = 18, Y2 = SustainedMoveDistancePx, Stroke = Solid(col), StrokeThickness = 1.4 };
                v.Children.Add(line);
            } else if (section == "supplementaires") {
                // A 15 px square at (2.5, 2.5) has its centre at 10, and the 3 px dot at 8.5 also
                // has its centre at 10, so the dot sits in the middle of the square.
                var cas = new Border {
                    Width = SustainedMoveDistancePx, Height = SustainedMoveDistancePx, CornerRadius = new CornerRadius(3),
                    BorderBrush = Solid(col), BorderThickness = new Thickness(BorderMid)
                };
                Canvas.SetLeft(cas, DeviceSettleSeconds); Canvas.SetTop(cas, DeviceSettleSeconds);
                v.Children.Add(cas);
                var dot = new Ellipse { Width = 3, Height = 3, Fill = Solid(col) };
                Canvas.SetLeft(dot, 8.5); Canvas.SetTop(dot, 8.5);
                v.Children.Add(dot);
            } else {
                // This is the fallback for every other section, whether its asset is missing or it
                // is unknown. Each pair is {line y, dot left}. For the first row, the dot's top is
                // 4 − 2.5 = 1.5, so the 5 px dot is centred vertically on the line at y 4.
                var rows = new[] { new[] { 4.0, 6.0 }, new[] { 10.0, 13.0 }, new[] { PriceFontSmall, 9.0 } };
                foreach (var row in rows) {
                    var ln = new Line { X1 = 1, Y1 = row[0], X2 = 19, Y2 = row[0],
                        Stroke = Solid(col), StrokeThickness = 1.6 };
                    v.Children.Add(ln);
                    var dot = new Ellipse { Width = 5, Height = 5, Fill = Solid(col) };
                    Canvas.SetLeft(dot, row[1]); Canvas.SetTop(dot, row[0] - DeviceSettleSeconds);
                    v.Children.Add(dot);
                }
            }
            return v;
        }

        /// <summary>
        /// Builds a pill-shaped on/off switch. The current value lives in a one-element array so
        /// the flip closure can change it. The initial value is only drawn; onChange is not called
        /// for it. Each tap flips the value, recolours the pill, moves the knob to the other side
        /// and then reports the change.
        /// </summary>
        UIElement BuildSwarmToggle(bool initial, Action<bool> onChange) {
            bool[] state = { initial };
            var shell = new Border { Width = 44, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = Solid(initial ? SwViolet : "#3A424C"),
                    Cursor = System.Windows.Input.Cursors.Hand };
            // The knob's 3 px side margins keep it inset from the pill's rounded ends. Its
            // position comes from its alignment: right when on, left when off.
            var knob = new Ellipse { Width = PriceFontSmall, Height = PriceFontSmall, Fill = Brushes.White,
                    HorizontalAlignment = initial ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Margin = new Thickness(3, 0, 3, 0) };
            shell.Child = knob;
            // The state is flipped before onChange runs, so the callback receives the new value.
            // lastActivity and NoteUiEffect are updated on every flip, even when onChange is null.
            Action flip = () => {
                state[0] = !state[0];
                shell.Background = Solid(state[0] ? SwViolet : "#3A424C");
                knob.HorizontalAlignment = state[0] ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                if (onChange != null) onChange(state[0]);
                lastActivity = DateTime.Now;
                NoteUiEffect();
            };
            // Both the mouse and touch handlers call flip. The touch is marked handled so WPF
            // promotes no mouse release from it, which would flip the toggle back.
            shell.MouseLeftButtonUp += (s, e) => flip();
            shell.TouchUp += (s, e) => { flip(); e.Handled = true; };
            return shell;
        }

        /// <summary>
        /// Builds a labelled horizontal slider. It has three columns: the left label, a track that
        /// takes the remaining width, and the right label. The fraction is kept in a one-element
        /// array shared by the place and moveTo closures. Pointer input converts an x position into
        /// a fraction, and onChange receives that fraction scaled to 0–100.
        /// </summary>
        UIElement BuildSwarmSlider(string left, string right, double initial, Action<double> onChange) {
            // The initial value is clamped into 0–1 before anything is drawn. For example, 1.4
            // becomes 1 and −0.2 becomes 0.
            double[] frac = { Math.Max(0, Math.Min(1, initial)) };
            var root = new Grid { Height = 30, Margin = new Thickness(0, 4, 0, 10) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tlL = new TextBlock { Text = left, Foreground = Solid(SwMuted), FontSize = GeoRefreshHours,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, GeoRefreshHours, 0) };
            Grid.SetColumn(tlL, 0);
            root.Children.Add(tlL);
            var tlR = new TextBlock { Text = right, Foreground = Solid(SwMuted), FontSize = GeoRefreshHours,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(GeoRefreshHours, 0, 0, 0) };
            Grid.SetColumn(tlR, 2);
            root.Children.Add(tlR);

            var track = new Canvas { Background = Brushes.Transparent };
            Grid.SetColumn(track, 1);
            var rail = new Rectangle { Height = 3, RadiusX = BorderMid, RadiusY = BorderMid, Fill = Solid(SwRail) };
            track.Children.Add(rail);
            var fill = new Rectangle { Height = 3, RadiusX = BorderMid, RadiusY = BorderMid };
            var fillBrush = new LinearGradientBrush();
            fillBrush.StartPoint = new Point(0, 0);
            fillBrush.EndPoint = new Point(1, 0);
            // The colours are taken out of the brushes that Solid returns to build the gradient
            // stops. With start (0,0) and end (1,0), the gradient runs across the fill's own
            // width, so it stretches as the fill grows.
            fillBrush.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid(SwViolet)).Color, 0));
            fillBrush.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid("#AD3CCF")).Color, 1));
            fill.Fill = fillBrush;
            track.Children.Add(fill);
            var knob = new Ellipse { Width = PriceFontSmall, Height = PriceFontSmall, Fill = Brushes.White };
            track.Children.Add(knob);

            Action place = () => {
                // kd = 13 is the knob allowance used in this geometry. Until the track is at least
                // 6 px wide, nothing is positioned.
                double w = track.ActualWidth, kd = 13;
                if (w < 6) return;
                // Worked example for w = 213: rw = 200 and cy = 13.5, which centres the 3 px line
                // in the 30 px row. At a fraction of 0.5, the knob's left is 100 and the fill's
                // width is 0.5 × 200 + 6.5 = 106.5. The rail runs from 6.5 to 206.5.
                double rw = w - kd, cy = (30 - 3) / 2.0;
                Canvas.SetLeft(fill, 0);
                Canvas.SetTop(fill, cy);
                fill.Width = Math.Max(1.5, frac[0] * rw + kd / 2.0);
                rail.Width = rw;
                Canvas.SetLeft(rail, kd / 2.0);
                // The rail is 3 px tall, so this offset is zero and the rail's top equals cy.
                Canvas.SetTop(rail, cy + (3 - rail.Height) / 2.0);
                Canvas.SetLeft(knob, frac[0] * rw);
                Canvas.SetTop(knob, (30 - PriceFontSmall) / 2.0);
            };
            // The initial fraction is first drawn when the track receives its size, and it is
            // redrawn whenever the width changes.
            track.SizeChanged += (s, e) => place();
            // The pointer x is divided by the track's full width and clamped. For example, x = 150
            // on a 200 px track gives a fraction of 0.75, and onChange receives 75. A zero or
            // negative width gives 0.
            Action<double> moveTo = (xpx) => {
                double w = track.ActualWidth;
                frac[0] = w <= 0 ? 0 : Math.Max(0, Math.Min(1, xpx / w));
                place();
                if (onChange != null) onChange(frac[0] * 100);
                NoteUiEffect();
            };
            // Mouse capture keeps MouseMove events arriving while the button is held, even when
            // the pointer leaves the track. The dragging flag limits moves to the time between
            // press and release.
            bool[] dragging = { false };
            track.MouseLeftButtonDown += (s, e) => { dragging[0] = true; track.CaptureMouse();
                moveTo(e.GetPosition(track).X); lastActivity = DateTime.Now; };
            track.MouseMove += (s, e) => { if (dragging[0]) moveTo(e.GetPosition(track).X); };
            track.MouseLeftButtonUp += (s, e) => { dragging[0] = false; track.ReleaseMouseCapture(); };
            // Touch captures its own device, so TouchMove keeps updating while any touch is
            // captured. The down and move events are marked handled, and the touch's capture is
            // released on TouchUp.
            track.TouchDown += (s, e) => { track.CaptureTouch(e.TouchDevice);
                moveTo(e.GetTouchPoint(track).Position.X); lastActivity = DateTime.Now; e.Handled = true; };
            track.TouchMove += (s, e) => { if (track.AreAnyTouchesCaptured) {
                moveTo(e.GetTouchPoint(track).Position.X); e.Handled = true; } };
            track.TouchUp += (s, e) => { track.ReleaseTouchCapture(e.TouchDevice); };
            root.Children.Add(track);
            return root;
        }

        /// <summary>
        /// A settings row: the bold label fills the remaining width and the toggle sits in an
        /// auto-width column on the right. The onChange callback is passed straight to the toggle.
        /// </summary>
        UIElement BuildSwarmSettingRow(string label, bool toggleOn, Action<bool> onChange) {
            var g = new Grid { Margin = new Thickness(0, 12, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var t = new TextBlock { Text = label, Foreground = Solid("#FFFFFF"),
                FontSize = GeoRefreshHours, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(t, 0);
            g.Children.Add(t);
            var tog = BuildSwarmToggle(toggleOn, onChange);
            Grid.SetColumn(tog, 1);
            g.Children.Add(tog);
            return g;
        }

        /// <summary>
        /// Builds a panel whose header holds the title on the left and a static "↺  ?" text on the
        /// right. That text has no input handler. The panel's stack is returned through content so
        /// the caller can add rows below the header.
        /// </summary>
        UIElement BuildSwarmPanel(string title, out StackPanel content) {
            var panel = new Border { Background = Solid(SwPanel),
                Padding = new Thickness(DefaultMainHeadlineFontSize, 18, DefaultMainHeadlineFontSize, DeviceMinPingSeconds),
                Margin = new Thickness(0, 0, 0, 0) };
            var stack = new StackPanel();
            var h = new Grid();
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tt = new TextBlock { Text = title, Foreground = Solid("#FFFFFF"),
                FontSize = PriceFontSmall, FontWeight = FontWeights.Bold };
            Grid.SetColumn(tt, 0);
            h.Children.Add(tt);
            var help = new TextBlock { Text = "↺  ?", Foreground = Solid(SwMuted), FontSize = GeoRefreshHours };
            Grid.SetColumn(help, 1);
            h.Children.Add(help);
            stack.Children.Add(h);
            panel.Child = stack;
            // content is the same stack that already holds the header, so everything the caller
            // adds appears after it.
            content = stack;
            return panel;
        }

        /// <summary>
        /// Section PARAMÈTRES d'un casque : niveaux sur des bandes à glisser, et microphone. The
        /// values live only in the drawn controls; nothing is kept or applied.
        /// </summary>
        UIElement BuildSwarmSettingsScreen() {
            // Two equal panel columns separated by an 18 px gutter.
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel levels;
            var left = BuildSwarmPanel("NIVEAUX", out levels);
            // Each entry is {label, left end, right end}; starts holds the cursor positions (0..1).
            var bands = new[] {
                new[] { "VOLUME PRINCIPAL", "0 %", "100 %" },
                new[] { "MÉLANGE JEU / CHAT", "JEU", "CHAT" },
                new[] { "RETOUR MICRO", "0 %", "100 %" }
            };
            // These are matched to bands by index. For example, the mix band starts at 0.5,
            // halfway between JEU and CHAT.
            var starts = new[] { 0.7, 0.5, 0.3 };
            for (int i = 0; i < bands.Length; i++) {
                levels.Children.Add(new TextBlock { Text = bands[i][0], Foreground = Solid("#FFFFFF"),
                    FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 2) });
                // Each band builds its own track inline rather than using BuildSwarmSlider. It
                // uses different geometry: a 14 px knob that is centred on the position and a
                // track inset by 8 px.
                var row = new Grid { Height = 30 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var tl = new TextBlock { Text = bands[i][1], Foreground = Solid(SwMuted), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                Grid.SetColumn(tl, 0);
                row.Children.Add(tl);
                var tr = new TextBlock { Text = bands[i][2], Foreground = Solid(SwMuted), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                Grid.SetColumn(tr, 2);
                row.Children.Add(tr);
                // The 8 px side margins leave room for the half knob that overhangs each end.
                var track = new Canvas { Background = Brushes.Transparent, Margin = new Thickness(8, 0, 8, 0),
                    Cursor = System.Windows.Input.Cursors.Hand };
                var rail = new Rectangle { Height = 3, RadiusX = BorderMid, RadiusY = BorderMid, Fill = Solid(SwRail) };
                track.Children.Add(rail);
                var fill = new Rectangle { Height = 3, RadiusX = BorderMid, RadiusY = BorderMid, Fill = Solid(SwViolet) };
                track.Children.Add(fill);
                var knob = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White };
                track.Children.Add(knob);
                // Each loop pass creates its own array, so every band's closures keep that band's
                // position separately.
                double[] pos = { starts[i] };
                // Worked example for w = 200 and pos = 0.7: the fill is 140 wide and the knob's
                // left is 133, so the 14 px knob is centred at 140. The knob's top of 8 and the
                // rail's top of 13.5 both centre on y 15 in the 30 px row.
                Action place = () => {
                    double w = track.ActualWidth;
                    if (w <= 0) return;
                    rail.Width = w;
                    Canvas.SetTop(rail, 13.5);
                    fill.Width = pos[0] * w;
                    Canvas.SetTop(fill, 13.5);
                    Canvas.SetLeft(knob, pos[0] * w - 7);
                    Canvas.SetTop(knob, 8);
                };
                track.SizeChanged += (s, e) => place();
                // SetDemoSwarmBand receives the band index, the track and a callback that takes an
                // x position in track pixels. The callback clamps x against the width, redraws and
                // records activity. For example, x = 50 on a 200 px track gives 0.25.
                SetDemoSwarmBand(i, track, x => {
                    double w = track.ActualWidth;
                    pos[0] = w <= 0 ? 0 : Math.Max(0, Math.Min(1, x / w));
                    place();
                    lastActivity = DateTime.Now;
                    NoteUiEffect();
                });
                Grid.SetColumn(track, 1);
                row.Children.Add(track);
                levels.Children.Add(row);
            }
            Grid.SetColumn(left, 0);
            root.Children.Add(left);

            StackPanel mic;
            var right = BuildSwarmPanel("MICROPHONE", out mic);
            // With a null onChange, these toggles only change their own appearance when tapped.
            mic.Children.Add(BuildSwarmSettingRow("MICRO ACTIVÉ", true, null));
            mic.Children.Add(BuildSwarmSettingRow("RÉDUCTION DU BRUIT", true, null));
            mic.Children.Add(BuildSwarmSettingRow("COUPURE EN RELEVANT LE MICRO", true, null));
            mic.Children.Add(new TextBlock { Text = "SENSIBILITÉ", Foreground = Solid("#FFFFFF"), FontSize = 12,
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 0) });
            // The sensitivity slider starts at 0.6 and reports to no one.
            mic.Children.Add(BuildSwarmSlider("−", "+", 0.6, null));
            Grid.SetColumn(right, 2);
            root.Children.Add(right);
            return root;
        }

        /// <summary>
        /// Section PARAMÈTRES SUPPLÉMENTAIRES : alimentation, invites vocales et fiche de l'appareil.
        /// Aperçu seulement.
        /// </summary>
        UIElement BuildSwarmExtraScreen() {
            // The same layout as the levels screen: two equal panels separated by an 18 px gutter.
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel power;
            var left = BuildSwarmPanel("ALIMENTATION", out power);
            // Same fixed 82 % as the battery drawn on the home card.
            power.Children.Add(BuildSwarmValueRow("BATTERIE", "82 %", SwGreen));
            power.Children.Add(BuildSwarmSettingRow("MISE EN VEILLE AUTOMATIQUE", true, null));
            power.Children.Add(new TextBlock { Text = "DÉLAI AVANT LA VEILLE", Foreground = Solid("#FFFFFF"), FontSize = 12,
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 0) });
            // The standby delay slider starts at a fraction of 0.25 between its two end labels.
            // Its null onChange means movements are only drawn.
            power.Children.Add(BuildSwarmSlider("5 min", "60 min", 0.25, null));
            power.Children.Add(BuildSwarmSettingRow("ALERTE DE BATTERIE FAIBLE", true, null));
            Grid.SetColumn(left, 0);
            root.Children.Add(left);

            StackPanel voice;
            var right = BuildSwarmPanel("INVITES VOCALES", out voice);
            voice.Children.Add(BuildSwarmSettingRow("INVITES VOCALES", true, null));
            voice.Children.Add(BuildSwarmSettingRow("BIP DE MICRO COUPÉ", true, null));
            voice.Children.Add(new TextBlock { Text = "LANGUE DES INVITES", Foreground = Solid("#FFFFFF"), FontSize = 12,
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 8) });
            voice.Children.Add(BuildSwarmSegmented(new[] { "FRANÇAIS", "ENGLISH", "DEUTSCH" }, 0));
            var sep = new Border { Height = 1, Background = Solid(SwLine), Margin = new Thickness(0, 20, 0, 0) };
            voice.Children.Add(sep);
            // When there is no simulated device, an empty name is passed. The code reads parts[0]
            // and parts[1], so SwarmTradeName is expected to return at least two entries.
            var parts = SwarmTradeName(swarmSimDevice != null ? swarmSimDevice.Name : "");
            // The two parts are joined with a space only when the second part is non-empty. For
            // example, {"A", "B"} shows "A B" and {"A", ""} shows "A".
            voice.Children.Add(BuildSwarmValueRow("APPAREIL", parts[1].Length > 0 ? parts[0] + " " + parts[1] : parts[0], null));
            // The firmware row always shows "À jour" in SwGreen.
            voice.Children.Add(BuildSwarmValueRow("MICROLOGICIEL", "À jour", SwGreen));
            Grid.SetColumn(right, 2);
            root.Children.Add(right);
            return root;
        }
    }
}
