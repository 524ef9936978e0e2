using System;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private Canvas swarmEqStage;
        private double[] swarmEqValues;

        // Glisser sur la piste d'une bande = deplace son curseur (position X dans la piste).
        private void SetDemoSwarmBand(int captured, Canvas track, Action<double> moveTo)
        {
            // A one-element array lets every handler below share one mutable drag flag.
            bool[] dragging = new bool[] { false };
            track.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                dragging[0] = true;
                // Capturing the mouse keeps move and up events coming when the pointer leaves the
                // track mid-drag.
                track.CaptureMouse();
                moveTo(e.GetPosition(track).X);
            };
            track.PreviewMouseMove += delegate(object s, MouseEventArgs e)
            {
                // Without this check a plain hover over the track would move the cursor.
                if (dragging[0]) moveTo(e.GetPosition(track).X);
            };
            track.PreviewMouseLeftButtonUp += delegate { dragging[0] = false; track.ReleaseMouseCapture(); };
            // Tactile : on branche aussi l'API touch ; Handled evite un double
            // declenchement si la touche est aussi promue en souris.
            track.PreviewTouchDown += delegate(object s, TouchEventArgs e)
            {
                // Touch capture makes the later move and up events for this finger arrive here
                // even outside the track.
                track.CaptureTouch(e.TouchDevice);
                moveTo(e.GetTouchPoint(track).Position.X);
                e.Handled = true;
            };
            track.PreviewTouchMove += delegate(object s, TouchEventArgs e)
            {
                // Only a finger captured by its press on the track moves the cursor; one that
                // touched down elsewhere and slides across the track does not.
                if (!track.AreAnyTouchesCaptured) return;
                moveTo(e.GetTouchPoint(track).Position.X);
                e.Handled = true;
            };
            track.PreviewTouchUp += delegate(object s, TouchEventArgs e)
            {
                track.ReleaseTouchCapture(e.TouchDevice);
                e.Handled = true;
            };
        }

        // Zone tactile d'une bande EQ : la position Y dans swarmEqStage donne la valeur de la bande.
        private void SetSwarmEqHit(int captured, Rectangle hit, double plotH)
        {
            // This is a one-element array so the handlers share one mutable drag flag.
            bool[] dragging = new bool[] { false };
            Action<double> setFrom = delegate(double y)
            {
                // captured must be a valid index into swarmEqValues.
                swarmEqValues[captured] = SwarmEqValueAt(y, plotH);
                RedrawSwarmEqStage();
                // Dragging a band counts as shopper activity, the same as a tap.
                lastActivity = DateTime.Now;
                NoteUiEffect();
            };
            hit.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                dragging[0] = true;
                hit.CaptureMouse();
                // Y is read relative to swarmEqStage, not the hit rectangle, so every band maps
                // the same height to the same value.
                setFrom(e.GetPosition(swarmEqStage).Y);
            };
            hit.PreviewMouseMove += delegate(object s, MouseEventArgs e)
            {
                if (dragging[0]) setFrom(e.GetPosition(swarmEqStage).Y);
            };
            hit.PreviewMouseLeftButtonUp += delegate { dragging[0] = false; hit.ReleaseMouseCapture(); };
            // Tactile : memes reglages via les evenements touch.
            hit.PreviewTouchDown += delegate(object s, TouchEventArgs e)
            {
                // While this finger is captured, its moves still reach this rectangle after it
                // slides off.
                hit.CaptureTouch(e.TouchDevice);
                setFrom(e.GetTouchPoint(swarmEqStage).Position.Y);
                e.Handled = true;
            };
            hit.PreviewTouchMove += delegate(object s, TouchEventArgs e)
            {
                // As on a band track, only a finger pressed on this band sets its value.
                if (!hit.AreAnyTouchesCaptured) return;
                setFrom(e.GetTouchPoint(swarmEqStage).Position.Y);
                e.Handled = true;
            };
            hit.PreviewTouchUp += delegate(object s, TouchEventArgs e)
            {
                hit.ReleaseTouchCapture(e.TouchDevice);
                e.Handled = true;
            };
        }

        // Egaliseur 10 bandes : la scene swarmEqStage (y = 0 sur +9 dB, hauteur 180) porte la
        // courbe, et par-dessus une zone tactile par bande ; les prereglages a droite.
        private UIElement BuildSwarmEqScreen()
        {
            double plotH = 180;
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.05, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border leftPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(18, 14, 24, 16) };
            Grid plot = new Grid();
            plot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            plot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            plot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            plot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            plot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftPanel.Child = plot;

            TextBlock title = new TextBlock { Text = "ÉGALISEUR 10 BANDES", Foreground = Solid("#FFFFFF"), FontSize = 16, FontWeight = FontWeights.Bold };
            Grid.SetColumnSpan(title, 2);
            plot.Children.Add(title);

            // Echelle dB a gauche, alignee sur la scene (meme marge haute).
            Canvas scale = new Canvas { Height = plotH, Margin = new Thickness(0, 40, 0, 0) };
            for (int db = -9; db <= 9; db += 3)
            {
                TextBlock mark = new TextBlock
                {
                    Text = (db > 0 ? "+" : "") + db.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Foreground = Solid(SwMuted), FontSize = 10
                };
                Canvas.SetLeft(mark, 0);
                Canvas.SetTop(mark, SwarmEqPointY(db, plotH) - 7);
                scale.Children.Add(mark);
            }
            Grid.SetRow(scale, 1);
            plot.Children.Add(scale);

            // Child 0 of the stage is the drawing layer that RedrawSwarmEqStage clears; the band hit
            // rectangles come after it, so they stay on top and are never removed.
            swarmEqStage = new Canvas { Height = plotH, Background = Brushes.Transparent, Margin = new Thickness(0, 40, 0, 0) };
            swarmEqStage.Children.Add(new Canvas { IsHitTestVisible = false });
            for (int i = 0; i < 10; i++)
            {
                Rectangle hit = new Rectangle { Height = plotH, Fill = Brushes.Transparent, Cursor = Cursors.Hand, Tag = i };
                SetSwarmEqHit(i, hit, plotH);
                swarmEqStage.Children.Add(hit);
            }
            // The width is known only after layout, so the curve is drawn again on each resize.
            swarmEqStage.SizeChanged += delegate { RedrawSwarmEqStage(); };
            Grid.SetRow(swarmEqStage, 1);
            Grid.SetColumn(swarmEqStage, 1);
            plot.Children.Add(swarmEqStage);

            // Frequences sous la scene : dix colonnes egales, comme les bandes.
            Grid freqs = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            string[] bands = { "31", "62", "125", "250", "500", "1K", "2K", "4K", "8K", "16K" };
            for (int i = 0; i < bands.Length; i++)
            {
                freqs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock f = new TextBlock { Text = bands[i], Foreground = Solid(SwMuted), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetColumn(f, i);
                freqs.Children.Add(f);
            }
            Grid.SetRow(freqs, 2);
            Grid.SetColumn(freqs, 1);
            plot.Children.Add(freqs);
            Grid.SetColumn(leftPanel, 0);
            root.Children.Add(leftPanel);

            // Prereglages : le choix recopie la courbe puis redessine la scene. The active row is
            // the preset whose curve equals the current values, so none is lit after a drag.
            Border rightPanel = new Border { Background = Solid(SwPanel), Padding = new Thickness(0, 18, 0, 18) };
            StackPanel presets = new StackPanel();
            presets.Children.Add(new TextBlock { Text = "PRÉRÉGLAGES", Foreground = Solid("#FFFFFF"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(20, 0, 20, 12) });
            System.Collections.Generic.List<Border> rows = new System.Collections.Generic.List<Border>();
            Action<Border, bool> style = delegate(Border row, bool active)
            {
                row.Background = active ? Solid(SwPanelHi) : Brushes.Transparent;
                Grid g = (Grid)row.Child;
                ((Border)g.Children[0]).Background = active ? Solid("#AD3CCF") : Brushes.Transparent;
                ((TextBlock)g.Children[1]).Foreground = Solid(active ? "#FFFFFF" : SwMuted);
            };
            foreach (string name in SwarmEqPresets)
            {
                string captured = name;
                double[] curve = SwarmEqPreset(name);
                bool active = true;
                for (int k = 0; k < 10; k++) if (Math.Abs(curve[k] - swarmEqValues[k]) > 0.05) { active = false; break; }
                Border row = new Border { Height = 44, Cursor = Cursors.Hand };
                Grid g = new Grid();
                g.Children.Add(new Border { Width = 3, HorizontalAlignment = HorizontalAlignment.Left });
                g.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 20, 0) });
                row.Child = g;
                style(row, active);
                rows.Add(row);
                Action pick = delegate
                {
                    Array.Copy(SwarmEqPreset(captured), swarmEqValues, 10);
                    RedrawSwarmEqStage();
                    foreach (Border r in rows) style(r, r == row);
                    lastActivity = DateTime.Now;
                    NoteUiEffect();
                };
                row.MouseLeftButtonUp += delegate { pick(); };
                row.TouchUp += delegate(object s, TouchEventArgs e) { pick(); e.Handled = true; };
                presets.Children.Add(row);
            }
            presets.Children.Add(new TextBlock
            {
                Text = "Partez d'un préréglage puis ajustez la courbe au doigt : chaque bande monte ou descend de 9 dB au plus.",
                Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 0)
            });
            rightPanel.Child = presets;
            Grid.SetColumn(rightPanel, 2);
            root.Children.Add(rightPanel);

            RedrawSwarmEqStage();
            return root;
        }

        // Redessine la courbe, les poignees et les valeurs depuis swarmEqValues[0..9]. Les zones
        // tactiles sont seulement replacees : l'une d'elles tient la capture pendant un glisser.
        private void RedrawSwarmEqStage()
        {
            if (swarmEqStage == null || swarmEqStage.Children.Count == 0) return;
            Canvas drawing = swarmEqStage.Children[0] as Canvas;
            double plotH = swarmEqStage.Height;
            double w = swarmEqStage.ActualWidth;
            // Before the first layout the width is 0; SizeChanged calls again once it is known.
            if (drawing == null || w <= 0 || double.IsNaN(plotH)) return;
            double colW = w / 10;
            foreach (UIElement child in swarmEqStage.Children)
            {
                Rectangle hit = child as Rectangle;
                if (hit == null || !(hit.Tag is int)) continue;
                hit.Width = colW;
                Canvas.SetLeft(hit, (int)hit.Tag * colW);
                Canvas.SetTop(hit, 0);
            }
            drawing.Children.Clear();

            // Guides every 3 dB; the 0 dB line is solid, the others dotted.
            for (int db = -9; db <= 9; db += 3)
            {
                double gy = SwarmEqPointY(db, plotH);
                Line guide = new Line { X1 = 0, X2 = w, Y1 = gy, Y2 = gy, Stroke = Solid(SwLine), StrokeThickness = db == 0 ? 1.4 : 1 };
                if (db != 0) guide.StrokeDashArray = new DoubleCollection { 2, 4 };
                drawing.Children.Add(guide);
            }
            PointCollection points = new PointCollection();
            for (int i = 0; i < 10; i++)
            {
                double cx = (i + 0.5) * colW;
                Line column = new Line { X1 = cx, X2 = cx, Y1 = 0, Y2 = plotH, Stroke = Solid(SwLine), StrokeThickness = 1, Opacity = 0.5 };
                drawing.Children.Add(column);
                points.Add(new Point(cx, SwarmEqPointY(swarmEqValues[i], plotH)));
            }

            // The area between the curve and the 0 dB line is lightly filled.
            double zero = SwarmEqPointY(0, plotH);
            PointCollection area = new PointCollection();
            area.Add(new Point(points[0].X, zero));
            foreach (Point p in points) area.Add(p);
            area.Add(new Point(points[9].X, zero));
            drawing.Children.Add(new Polygon { Points = area, Fill = SolidWithAlpha(SwViolet, 48) });

            LinearGradientBrush stroke = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            stroke.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid(SwViolet)).Color, 0));
            stroke.GradientStops.Add(new GradientStop(((SolidColorBrush)Solid("#AD3CCF")).Color, 1));
            drawing.Children.Add(new Polyline { Points = points, Stroke = stroke, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round });

            for (int i = 0; i < 10; i++)
            {
                Ellipse knob = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White, Stroke = Solid("#AD3CCF"), StrokeThickness = 2 };
                Canvas.SetLeft(knob, points[i].X - 7);
                Canvas.SetTop(knob, points[i].Y - 7);
                drawing.Children.Add(knob);
                // The value sits above its knob, e.g. "+4.5" or "-2.0"; at +9 dB it uses the stage's
                // top margin.
                double v = swarmEqValues[i];
                TextBlock value = new TextBlock
                {
                    Text = (v > 0 ? "+" : "") + v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    Foreground = Solid("#FFFFFF"), FontSize = 10, Width = colW, TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(value, i * colW);
                Canvas.SetTop(value, points[i].Y - 26);
                drawing.Children.Add(value);
            }
        }

        private struct DevPropKey
        {
            public Guid FormatId;
            public uint Pid;
        }

        private enum HealthLevel
        {
            Ok,
            Warn,
            Down
        }

        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        private struct SpDevInfoData
        {
            public uint Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// One line of the health banner: { name, value, level, action }. Action stays null while
        /// the signal is OK.
        /// </summary>
        private sealed class HealthSignal
        {
            public readonly string Label;
            public readonly string Value;
            public readonly HealthLevel Level;
            public readonly string Action;

            public HealthSignal(string label, string value, HealthLevel level, string action)
            {
                Label = label;
                Value = value;
                Level = level;
                Action = action;
            }
        }

        /// <summary>
        /// A password file as LoadPasswordEntry reads it. HashHex is "" when no valid entry is
        /// configured; only the "v2:" form sets Iterations; a bare legacy SHA-256 has no salt.
        /// </summary>
        private sealed class PasswordEntry
        {
            public byte[] Salt;
            public string HashHex = "";
            public int Iterations;
            public string SourcePath;

            public bool IsConfigured { get { return !string.IsNullOrEmpty(HashHex); } }
            public bool IsV2 { get { return IsConfigured && Iterations > 0; } }
            public bool IsLegacy { get { return IsConfigured && !IsV2 && (Salt == null || Salt.Length == 0); } }
        }

        /// <summary>
        /// A problem found before saving a product. A blocking one stops the save; Focus may be null.
        /// </summary>
        private sealed class PreflightIssue
        {
            public readonly bool Blocking;
            public readonly string Message;
            public readonly Control Focus;

            public PreflightIssue(bool blocking, string message, Control focus)
            {
                Blocking = blocking;
                Message = message;
                Focus = focus;
            }
        }

        /// <summary>
        /// The layout and product values taken when the admin unlocks, so unsaved changes can be
        /// undone.
        /// </summary>
        private sealed class AdminLiveSnapshot
        {
            public double TurtleX, TurtleY, TurtleW;
            public double SeriouslyX, SeriouslyY, SeriouslyW;
            public double SecondaryX, SecondaryY, SecondaryW;
            public double HeadlineX, HeadlineY, HeadlineW, HeadlineFontSize;
            public double QrX, QrY, PopoutX, PopoutY, BannerX, BannerY, ProductX, ProductY;
            public string HeadlineFont, ButtonStyle, GradientStart, GradientEnd;
            public bool PopoutCustomized, BannerCustomized, PopoutPassive, PopoutHoverZoom;
            public DemoProduct Product;
        }

        private sealed class AdminSliderBinding
        {
            public Slider Slider;
            public TextBlock ValueText;
            public double Step;
            public string Unit;
        }

        /// <summary>
        /// The transforms of the price pop-out, kept in its Border's Tag.
        /// </summary>
        private sealed class PricePopoutMotionState
        {
            public RotateTransform Rotate;
            public ScaleTransform Scale;
            public TranslateTransform Translate;
        }

        /// <summary>
        /// A font found in the typography folder; null stands for "no folder font".
        /// </summary>
        private sealed class TypographyFontOption
        {
            public string Label;
            public FontFamily Family;
            public FontWeight Weight;
            public FontStyle Style;
            public FontStretch Stretch;
        }

        /// <summary>
        /// One key of the simulated keyboard. Nx/Ny hold the key centre, in canvas pixels first,
        /// then as a fraction of the canvas. Label is null for the space bar.
        /// </summary>
        private sealed class SwarmKeyCap
        {
            public Border Cap;
            public TextBlock Label;
            public double Nx;
            public double Ny;
        }

        /// <summary>
        /// A WebClient whose requests give up after a short delay, so a dead hub cannot hold a
        /// diagnostic or an exit.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            public int TimeoutMs = 10000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = TimeoutMs;
                    HttpWebRequest http = request as HttpWebRequest;
                    if (http != null)
                    {
                        http.ReadWriteTimeout = TimeoutMs;
                    }
                }
                return request;
            }
        }
    }
}
