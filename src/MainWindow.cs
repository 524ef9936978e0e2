/*
 * Shows a product's audio demo tracks as play/pause buttons with a seekable progress bar, plays
 * the chosen file through one shared MediaPlayer, and builds the admin list for editing those
 * tracks. Track buttons call ToggleAudio, which goes to PlayAudio or StopAudio. Those methods
 * update the shared fields currentAudioPath and isAudioPlaying and then rebuild the panel through
 * RefreshAudioPanel, so the new controls reflect the new state. Progress is drawn by
 * UpdateAudioProgress and by the seek handlers, both through PaintAudioProgress. Every configured
 * file name is mapped to a real file in audioDir by ResolveAudioPath. The admin list is an
 * ItemsControl whose rows are built in code when each row host loads, and it is rebuilt by
 * rebinding its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Management;
using Forms=System.Windows.Forms;
using Drawing=System.Drawing;
using IoPath=System.IO.Path;
using WinPoint=System.Windows.Point;
using WinSize=System.Windows.Size;
using System.Windows.Media.TextFormatting;
using System.IO.Compression;

namespace BellaDex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Container rebuilt from scratch by RenderAudioPanel; the status, caption and progress
        /// fields below point at controls inside it and are replaced on every rebuild.
        /// </summary>
        private StackPanel audioPanel;
        private TextBlock audioStatus;
        private TextBlock audioCaption;
        private Grid audioProgressRow;
        private Border audioProgressTrack;
        private Border audioProgressFill;
        private Border audioProgressThumb;
        private TextBlock audioProgressLabel;
        /// <summary>
        /// Single player shared by all tracks: PlayAudio stops and closes it before opening a new
        /// file, so at most one demo sounds at a time.
        /// </summary>
        private MediaPlayer audioPlayer;
        private DispatcherTimer audioProgressTimer;
        /// <summary>
        /// Resolved full path of the track currently opened, or null when stopped; compared
        /// case-insensitively to decide which button shows the pause glyph and whether a click
        /// means stop.
        /// </summary>
        private string currentAudioPath;
        /// <summary>
        /// Set only after Play succeeds in PlayAudio and cleared in StopAudio; progress updates and
        /// seeking do nothing while it is false.
        /// </summary>
        private bool isAudioPlaying;
        /// <summary>
        /// True while a mouse button or touch is held on the seek strip; UpdateAudioProgress skips
        /// its repaint meanwhile so timed updates do not pull the fill away from the pointer.
        /// </summary>
        private bool audioSeekDragging;
        /// <summary>
        /// Full paths listed here make BuildAudioTrackButton mark the track as missing; PlayAudio
        /// removes a path when it opens that path again.
        /// </summary>
        private HashSet<string> failedAudioPaths;

        // Audio demo playback

        private void RenderAudioPanel(DemoProduct product) {
            audioPanel.Children.Clear();
            audioPanel.Visibility = product.AudioDemos.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
            // With no demos the panel is collapsed, but the swarm actions are still appended, just
            // as on the normal path at the end.
            if (product.AudioDemos.Length == 0) { AppendSwarmActions(product); return; }

            TextBlock heading = new TextBlock();
            heading.Text = "TEST AUDIO IMMERSIF";
            heading.Foreground = Solid("#FFF071");
            heading.FontSize = 16;
            heading.FontWeight = FontWeights.Bold;
            audioPanel.Children.Add(heading);

            WrapPanel tracks = new WrapPanel();
            tracks.Margin = new Thickness(0, 10, 0, 0);
            audioPanel.Children.Add(tracks);
            foreach (AudioDemo demo in product.AudioDemos) {
                // A null path means no file exists for this demo; the button is then drawn in its
                // disabled style, though it stays clickable.
                string full = ResolveAudioPath(demo.FileName);
                Button btn = BuildAudioTrackButton(demo, full != null);
                // Each button's click handler toggles its own demo rather than whichever one the
                // loop saw last.
                AudioDemo capturedDemo = demo;
                btn.Click += (sender, e) => ToggleAudio(capturedDemo);
                // Same test as BuildAudioTrackButton: the track is current only if it resolves and
                // matches the playing path ignoring case.
                bool isCurrentTrack = full != null
                    && !string.IsNullOrEmpty(currentAudioPath)
                    && string.Equals(full, currentAudioPath, StringComparison.OrdinalIgnoreCase);
                btn.Opacity = AudioTrackOpacity(isCurrentTrack, isAudioPlaying);
                tracks.Children.Add(btn);
            }

            // A new status block replaces the old field, so SetAudioStatus calls made before this
            // rebuild are lost.
            audioStatus = new TextBlock();
            audioStatus.Text = "Choisissez une piste pour tester le casque.";
            audioStatus.Foreground = Solid("#FFF1FC");
            audioStatus.FontSize = 14;
            audioStatus.TextWrapping = TextWrapping.Wrap;
            audioStatus.Margin = new Thickness(0, 2, 0, 0);
            audioPanel.Children.Add(audioStatus);

            // The caption starts collapsed; ShowAudioCaption reveals it after PlayAudio rebuilds
            // the panel.
            audioCaption = new TextBlock();
            audioCaption.Foreground = Solid("#E9D8FF");
            audioCaption.FontSize = 14;
            audioCaption.FontStyle = FontStyles.Italic;
            audioCaption.TextWrapping = TextWrapping.Wrap;
            audioCaption.Margin = new Thickness(0, 4, 0, 0);
            audioCaption.Visibility = Visibility.Collapsed;
            audioPanel.Children.Add(audioCaption);

            audioProgressRow = new Grid();
            audioProgressRow.Margin = new Thickness(0, 8, 0, 0);
            // The progress row shows only if playback was already running when the panel was
            // built; StopAudio collapses it again.
            audioProgressRow.Visibility = isAudioPlaying ? Visibility.Visible : Visibility.Collapsed;
            // Column 0 (star) holds the seek strip and column 1 (auto) the time label, so the
            // strip takes whatever width the label leaves.
            audioProgressRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            audioProgressRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Track, fill and thumb are stacked in the same seek grid cell; the fill grows from
            // the left edge to show the played part.
            audioProgressTrack = new Border();
            audioProgressTrack.Height = 8;
            audioProgressTrack.CornerRadius = new CornerRadius(4);
            audioProgressTrack.Background = SolidWithAlpha("#FFFFFF", 60);
            audioProgressTrack.VerticalAlignment = VerticalAlignment.Center;
            audioProgressFill = new Border();
            audioProgressFill.Height = 8;
            audioProgressFill.CornerRadius = new CornerRadius(4);
            audioProgressFill.Background = Solid("#FFF071");
            audioProgressFill.HorizontalAlignment = HorizontalAlignment.Left;
            audioProgressFill.VerticalAlignment = VerticalAlignment.Center;
            audioProgressFill.Width = 0;

            // The thumb is 22 px wide, and its -11 left margin centres it on the fill's end;
            // PaintAudioProgress keeps the same offset, for example a fill of 100 px puts the
            // thumb at 89 to 111.
            audioProgressThumb = new Border();
            audioProgressThumb.Width = 22;
            audioProgressThumb.Height = 22;
            audioProgressThumb.CornerRadius = new CornerRadius(11);
            audioProgressThumb.Background = Solid("#FFFFFF");
            audioProgressThumb.BorderBrush = Solid("#FFF071");
            audioProgressThumb.BorderThickness = new Thickness(3);
            audioProgressThumb.HorizontalAlignment = HorizontalAlignment.Left;
            audioProgressThumb.VerticalAlignment = VerticalAlignment.Center;
            audioProgressThumb.Margin = new Thickness(-11, 0, 0, 0);

            // A 40 px transparent grid around the 8 px track; the transparent background makes the
            // whole strip hit-testable, which gives touch a larger target.
            Grid seekArea = new Grid();
            seekArea.Height = 40;
            seekArea.Background = Brushes.Transparent;
            seekArea.Cursor = Cursors.Hand;
            seekArea.Children.Add(audioProgressTrack);
            seekArea.Children.Add(audioProgressFill);
            seekArea.Children.Add(audioProgressThumb);
            // Press captures the mouse so moves and release outside the strip still arrive here,
            // and it seeks at once, so a simple click jumps to that point.
            seekArea.MouseLeftButtonDown += (s, e) => {
                Grid area = (Grid)s;
                area.CaptureMouse();
                audioSeekDragging = true;
                AudioSeekToPointer(e.GetPosition(area).X, true);
                e.Handled = true;
            };
            // Dragging only repaints the fill and label (commit false); the player position
            // changes on press and release only.
            seekArea.MouseMove += (s, e) => {
                if (!audioSeekDragging) return;
                AudioSeekToPointer(e.GetPosition((Grid)s).X, false);
            };
            // Release seeks to the final point and ends the drag; Handled stops the press and
            // release from bubbling to parent elements.
            seekArea.MouseLeftButtonUp += (s, e) => {
                if (!audioSeekDragging) return;
                Grid area = (Grid)s;
                area.ReleaseMouseCapture();
                audioSeekDragging = false;
                AudioSeekToPointer(e.GetPosition(area).X, true);
                e.Handled = true;
            };
            // Touch mirrors the mouse handlers, with capture bound to the specific touch device so
            // several fingers do not interfere.
            seekArea.TouchDown += (s, e) => {
                Grid area = (Grid)s;
                area.CaptureTouch(e.TouchDevice);
                audioSeekDragging = true;
                AudioSeekToPointer(e.GetTouchPoint(area).Position.X, true);
                e.Handled = true;
            };
            seekArea.TouchMove += (s, e) => {
                if (!audioSeekDragging) return;
                AudioSeekToPointer(e.GetTouchPoint((Grid)s).Position.X, false);
                e.Handled = true;
            };
            // The final seek reads the touch point before capture is released, then clears the
            // drag flag so timed progress updates resume.
            seekArea.TouchUp += (s, e) => {
                if (!audioSeekDragging) return;
                Grid area = (Grid)s;
                AudioSeekToPointer(e.GetTouchPoint(area).Position.X, true);
                area.ReleaseTouchCapture(e.TouchDevice);
                audioSeekDragging = false;
                e.Handled = true;
            };

            Grid.SetColumn(seekArea, 0);
            audioProgressRow.Children.Add(seekArea);

            audioProgressLabel = new TextBlock();
            audioProgressLabel.Foreground = Solid("#FFF1FC");
            audioProgressLabel.FontSize = 14;
            audioProgressLabel.Margin = new Thickness(12, 0, 0, 0);
            audioProgressLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(audioProgressLabel, 1);
            audioProgressRow.Children.Add(audioProgressLabel);

            audioPanel.Children.Add(audioProgressRow);
            AppendSwarmActions(product);
        }

        /// <summary>
        /// Refreshes the label and fill from the player's position; returns early when stopped,
        /// before the row exists, or while the user drags.
        /// </summary>
        private void UpdateAudioProgress() {
            if (!isAudioPlaying || audioProgressRow == null) return;
            if (audioSeekDragging) return;
            try {
                TimeSpan position = audioPlayer.Position;
                // Right after Open, or for media without a known length, NaturalDuration has no
                // TimeSpan; duration is then zero, and the ratio and label helpers get the flag to
                // handle that case.
                bool hasDuration = audioPlayer.NaturalDuration.HasTimeSpan;
                TimeSpan duration = hasDuration ? audioPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
                audioProgressLabel.Text = FormatAudioProgress(position, hasDuration, duration);
                double width = audioProgressTrack.ActualWidth;
                // ActualWidth is zero before layout, so nothing is painted until the strip has a
                // real width; the fill width is the track width times the played ratio.
                if (width > 0) PaintAudioProgress(width * AudioProgressRatio(position, hasDuration, duration), hasDuration);
            } catch (Exception) { }
        }

        /// <summary>
        /// Sets the fill width and moves the thumb to its end; negative widths are clamped to zero.
        /// The thumb is hidden when the media cannot be seeked.
        /// </summary>
        private void PaintAudioProgress(double fillWidth, bool seekable) {
            if (audioProgressFill == null) return;
            if (fillWidth < 0) fillWidth = 0;
            audioProgressFill.Width = fillWidth;
            if (audioProgressThumb == null) return;
            audioProgressThumb.Visibility = seekable ? Visibility.Visible : Visibility.Collapsed;
            audioProgressThumb.Margin = new Thickness(fillWidth - 11, 0, 0, 0);
        }

        /// <summary>
        /// Maps a pointer X on the seek strip to a time; with commit false it only previews, with
        /// commit true it also moves the player and counts as user activity.
        /// </summary>
        private void AudioSeekToPointer(double x, bool commit) {
            if (!isAudioPlaying || audioProgressTrack == null) return;
            NoteUiEffect();
            try {
                // Seeking needs a known, positive duration and a laid-out track; otherwise the
                // pointer is ignored without any repaint.
                if (!audioPlayer.NaturalDuration.HasTimeSpan) return;
                TimeSpan duration = audioPlayer.NaturalDuration.TimeSpan;
                double width = audioProgressTrack.ActualWidth;
                if (width <= 0 || duration <= TimeSpan.Zero) return;
                // The target time and the drawn ratio both come from the same x and width, so the
                // label and fill stay in step during a drag.
                TimeSpan target = AudioSeekTarget(x, width, duration);
                PaintAudioProgress(width * AudioSeekRatio(x, width), true);
                audioProgressLabel.Text = FormatAudioProgress(target, true, duration);
                if (commit) {
                    audioPlayer.Position = target;
                    lastActivity = DateTime.Now;
                }
            } catch (Exception ex) { LogLine("[BellaDex] AudioSeek : " + ex.Message); }
        }

        /// <summary>
        /// Builds one track tile whose colours and glyph depend on whether the file resolves
        /// (enabled) and whether it is the track now playing.
        /// </summary>
        private Button BuildAudioTrackButton(AudioDemo demo, bool enabled) {
            string full = ResolveAudioPath(demo.FileName);
            // isCurrent requires enabled, so an unresolved track can never show the pause glyph
            // even if the paths happened to match.
            bool isCurrent = enabled && !string.IsNullOrEmpty(currentAudioPath)
                && string.Equals(full, currentAudioPath, StringComparison.OrdinalIgnoreCase);
            Button button = new Button();
            button.Width = 286;
            button.Height = 56;
            button.Margin = new Thickness(0, 0, 10, 10);
            button.Padding = new Thickness(18, 8, 20, 8);
            // Always enabled, even for missing files, so a click still reaches ToggleAudio, which
            // then reports that the demo is not installed.
            button.IsEnabled = true;
            ApplyConfiguredButtonVisual(button,
                isCurrent ? buttonActiveBackgroundColor : (enabled ? buttonBackgroundColor : "#FFFFFF"),
                isCurrent ? buttonActiveTextColor : (enabled ? buttonTextColor : "#E4DAFF"),
                isCurrent);
            // Disabled tracks override the configured visual with a translucent white background
            // and pale text, after ApplyConfiguredButtonVisual has run.
            if (!enabled) {
                button.Background = SolidWithAlpha("#FFFFFF", 34);
                button.Foreground = Solid("#E4DAFF");
            }
            ApplyHoverPressFeedback(button);

            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border iconCircle = new Border();
            iconCircle.Width = 28;
            iconCircle.Height = 28;
            iconCircle.CornerRadius = new CornerRadius(14);
            iconCircle.Background = isCurrent ? Solid(buttonActiveTextColor)
                : (enabled ? Solid(buttonTextColor) : SolidWithAlpha("#FFFFFF", 82));
            iconCircle.VerticalAlignment = VerticalAlignment.Center;
            iconCircle.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(iconCircle, 0);
            // The playing track shows two pause bars in the circle; every other track shows a play
            // triangle.
            if (isCurrent) {
                StackPanel pauseGlyph = new StackPanel();
                pauseGlyph.Orientation = Orientation.Horizontal;
                pauseGlyph.HorizontalAlignment = HorizontalAlignment.Center;
                pauseGlyph.VerticalAlignment = VerticalAlignment.Center;
                pauseGlyph.Children.Add(BuildPauseBar());
                Border secondBar = BuildPauseBar();
                secondBar.Margin = new Thickness(4, 0, 0, 0);
                pauseGlyph.Children.Add(secondBar);
                iconCircle.Child = pauseGlyph;
            } else {
                // Triangle defined on a 9 by 11 box, stretched to 11 by 12 and shifted 3 px right
                // inside the circle.
                Polygon playGlyph = new Polygon();
                playGlyph.Points = new PointCollection(new[] {
                    new Point(0, 0), new Point(0, 11), new Point(9, 5.5)
                });
                playGlyph.Fill = Brushes.White;
                playGlyph.Width = 11;
                playGlyph.Height = 12;
                playGlyph.Stretch = Stretch.Fill;
                playGlyph.Margin = new Thickness(3, 0, 0, 0);
                playGlyph.HorizontalAlignment = HorizontalAlignment.Center;
                playGlyph.VerticalAlignment = VerticalAlignment.Center;
                iconCircle.Child = playGlyph;
            }
            content.Children.Add(iconCircle);

            StackPanel labels = new StackPanel();
            labels.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(labels, 1);
            content.Children.Add(labels);

            TextBlock title = new TextBlock();
            title.Text = demo.Title;
            title.Foreground = isCurrent ? Solid(buttonActiveTextColor) : (enabled ? Solid(buttonTextColor) : Solid("#E4DAFF"));
            title.FontSize = 14;
            title.FontWeight = FontWeights.Bold;
            title.TextAlignment = TextAlignment.Left;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(title);

            // A track counts as missing only if it resolves now but its path is still in
            // failedAudioPaths.
            bool missing = enabled && full != null && failedAudioPaths.Contains(full);
            string subtitle = AudioTrackSubtitle(enabled, missing, isCurrent);
            // An empty subtitle adds no second line, so the title alone is centred vertically in
            // the tile.
            if (subtitle.Length > 0) {
                TextBlock caption = new TextBlock();
                caption.Text = subtitle;
                caption.Foreground = isCurrent ? Solid(buttonActiveTextColor) : Solid("#E4DAFF");
                caption.Opacity = 0.85;
                caption.FontSize = 12;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                labels.Children.Add(caption);
            }

            button.Content = content;
            return button;
        }

        /// <summary>
        /// Pause bar in the default gradient start colour, drawn on the circle that takes the
        /// active text colour.
        /// </summary>
        private Border BuildPauseBar() {
            Border bar = new Border();
            bar.Width = 4;
            bar.Height = 12;
            bar.CornerRadius = new CornerRadius(2);
            bar.Background = Solid(DefaultButtonGradientStartColor);
            return bar;
        }

        /// <summary>
        /// Clicking the playing track stops it; clicking any other resolvable track switches to it,
        /// since PlayAudio stops the current one first.
        /// </summary>
        private void ToggleAudio(AudioDemo demo) {
            string full = ResolveAudioPath(demo.FileName);
            if (full == null) { SetAudioStatus("Cette démo n'est pas installée sur cette borne."); return; }
            if (!string.IsNullOrEmpty(currentAudioPath)
                && string.Equals(full, currentAudioPath, StringComparison.OrdinalIgnoreCase)) {
                StopAudio();
                return;
            }
            PlayAudio(demo);
        }

        /// <summary>
        /// Order matters here: state is set before RefreshAudioPanel so the rebuilt panel shows the
        /// pause glyph and a visible progress row, and status and caption are set after it so the
        /// rebuild does not reset them.
        /// </summary>
        private void PlayAudio(AudioDemo demo) {
            string full = ResolveAudioPath(demo.FileName);
            if (full == null) { SetAudioStatus("Fichier audio absent."); return; }
            try {
                // Stops and closes the previous track without rebuilding the panel; the rebuild
                // happens once below, after the new state is set.
                StopAudio(false);
                // MediaPlayer.Open loads asynchronously, so the duration may be unknown for a
                // moment after Play; the progress and seek code allow for that.
                audioPlayer.Open(new Uri(full));
                // Volume is clamped to the player's 0 to 1 range, for example a maxAudioVolume of
                // 1.4 gives 1.0 and -0.2 gives 0.
                audioPlayer.Volume = Math.Min(1.0, Math.Max(0.0, maxAudioVolume));
                audioPlayer.Play();
                currentAudioPath = full;
                isAudioPlaying = true;
                lastActivity = DateTime.Now;
                lastMouseMoveActivity = lastActivity;
                failedAudioPaths.Remove(full);  // retry a previously failed stream
                Metric("audioPlays");
                TrackEvent("audio_started", "audio", demo.Title ?? "");
                RefreshAudioPanel();
                SetAudioStatus("Lecture : " + demo.Title + " — mettez le casque.");
                if (audioProgressTimer != null) { audioProgressTimer.Start(); }
                ShowAudioCaption(demo.Description);
            } catch (Exception ex) {
                LogLine("[BellaDex] PlayAudio : " + ex.Message);
                SetAudioStatus("Lecture impossible sur ce poste.");
            }
        }

        /// <summary>
        /// Stop from the user: also rebuilds the product panel and the admin track list so both
        /// drop their pause icons.
        /// </summary>
        private void StopAudio() {
            StopAudio(true);
        }

        private void StopAudio(bool refreshPanel) {
            // The UI effect is noted only when something was actually playing.
            if (isAudioPlaying) NoteUiEffect();
            // Errors from Stop or Close are only logged; the state below is reset either way.
            try { audioPlayer.Stop(); audioPlayer.Close(); }
            catch (Exception ex) { LogLine("[BellaDex] StopAudio : " + ex.Message); }
            currentAudioPath = null;
            isAudioPlaying = false;
            audioSeekDragging = false;
            if (audioProgressTimer != null) audioProgressTimer.Stop();
            if (audioProgressRow != null) audioProgressRow.Visibility = Visibility.Collapsed;
            HideAudioCaption();
            // Rebuilding first and setting the status after keeps "Lecture arrêtée." from being
            // replaced by the rebuilt panel's default text.
            if (refreshPanel) { RefreshAudioPanel(); RefreshAdminAudioTracksEditor(); }
            SetAudioStatus("Lecture arrêtée.");
        }

        /// <summary>
        /// No-op until RenderAudioPanel has created the status block.
        /// </summary>
        private void SetAudioStatus(string text) {
            if (audioStatus != null) audioStatus.Text = text;
        }

        /// <summary>
        /// Trims the text and shows it between French guillemets; null or blank text hides the
        /// caption instead.
        /// </summary>
        private void ShowAudioCaption(string text) {
            if (audioCaption == null) return;
            string value = text == null ? "" : text.Trim();
            if (value.Length == 0) { audioCaption.Visibility = Visibility.Collapsed; return; }
            audioCaption.Text = "« " + value + " »";
            audioCaption.Visibility = Visibility.Visible;
        }

        private void HideAudioCaption() {
            if (audioCaption != null) audioCaption.Visibility = Visibility.Collapsed;
        }

        /// Re-renders the product audio panel at its current position.
        private void RefreshAudioPanel() {
            // Does nothing when no product is selected or the panel is not built, so it is safe to
            // call from StopAudio at any time.
            if (audioPanel != null && selectedIndex >= 0 && selectedIndex < products.Count)
                RenderAudioPanel(products[selectedIndex]);
        }

        /// Resolves a configured FileName (plus or without extension) to the real
        /// file in the shared audio folder, or null when nothing usable exists.
        private string ResolveAudioPath(string fileName) {
            // A name with an extension must match that exact file; without one, the extensions are
            // tried in list order and the first existing file wins.
            if (string.IsNullOrEmpty(fileName)) return null;
            // An absolute fileName makes Path.Combine ignore audioDir, so it is checked as given.
            if (IoPath.HasExtension(fileName)) {
                string direct = IoPath.Combine(audioDir, fileName);
                return File.Exists(direct) ? direct : null;
            }
            // For example, "demo" with both demo.wav and demo.mp3 present resolves to demo.wav,
            // because .wav comes before .mp3 here.
            string[] exts = { ".flac", ".wav", ".mp3", ".m4a", ".mp4", ".aac", ".wma" };
            foreach (string ext in exts) {
                string candidate = IoPath.Combine(audioDir, fileName + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// The admin audio track list. Each track gets a preview/verify button.
        private UIElement BuildAudioTracksEditor() {
            StackPanel stack = new StackPanel();
            stack.Margin = new Thickness(0, 16, 0, 0);
            TextBlock heading = new TextBlock();
            heading.Text = "Pistes audio (testables sur la fiche produit)";
            heading.Foreground = Solid("#21194D");
            heading.FontSize = 18;
            heading.FontWeight = FontWeights.Bold;
            heading.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(heading);

            TextBlock hint = new TextBlock();
            hint.Text = "Le visiteur peut écouter ces pistes pour tester le casque. Cliquez sur ▶ pour verifier le fichier.";
            hint.Foreground = Solid("#6D668C");
            hint.FontSize = 12;
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 3, 0, 8);
            stack.Children.Add(hint);

            // Kept in a field so RefreshAdminAudioTracksEditor can rebind it when the playing
            // state or the list changes.
            adminAudioTracksList = new ItemsControl();
            adminAudioTracksList.ItemTemplate = BuildAdminAudioTrackTemplate();
            adminAudioTracksList.ItemsSource = adminAudioTracks;
            stack.Children.Add(adminAudioTracksList);

            stack.Children.Add(BuildAddAudioTrackButton());
            return stack;
        }

        /// One track row per DataTemplate instance, built from the bound demo via
        /// a Loaded host.
        private DataTemplate BuildAdminAudioTrackTemplate() {
            // The template holds only an empty ContentControl; the real row is created in code
            // when that host loads.
            DataTemplate template = new DataTemplate(typeof(AudioDemo));
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ContentControl));
            // Since rows are built on Loaded, every regenerated host builds a fresh row that reads
            // the current playing state.
            host.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AdminAudioTrackHostLoaded));
            template.VisualTree = host;
            return template;
        }

        private void AdminAudioTrackHostLoaded(object sender, RoutedEventArgs e) {
            ContentControl host = sender as ContentControl;
            if (host == null) return;
            // The host's DataContext is the AudioDemo item from adminAudioTracks; any other value
            // leaves the host empty.
            AudioDemo demo = host.DataContext as AudioDemo;
            host.Content = demo == null ? null : BuildAdminAudioTrackRow(demo);
        }

        /// <summary>
        /// Five columns: preview button, title box, file name (taking the spare width), replace
        /// button and remove button.
        /// </summary>
        private UIElement BuildAdminAudioTrackRow(AudioDemo demo) {
            Border row = new Border();
            row.Background = SolidWithAlpha("#FFFFFF", 18);
            row.BorderBrush = Solid("#E5D9F4");
            row.BorderThickness = new Thickness(1);
            row.CornerRadius = new CornerRadius(12);
            row.Padding = new Thickness(12, 8, 12, 8);
            row.Margin = new Thickness(0, 4, 0, 4);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Child = grid;

            bool isCurrent = IsAdminAudioTrackPlaying(demo);
            Button preview = BuildAdminAudioIconButton(isCurrent ? "⏸" : "▶", 40,
                isCurrent ? "Arreter la lecture" : "Tester la piste",
                isCurrent ? DefaultButtonGradientStartColor : "#FFFFFF",
                isCurrent ? "#FFFFFF" : DefaultButtonGradientStartColor);
            // Preview is disabled when the file does not resolve, and is then dimmed.
            preview.IsEnabled = ResolveAudioPath(demo.FileName) != null;
            preview.Opacity = preview.IsEnabled ? 1.0 : DefaultAttentionBulletsWidth;
            // Preview does not dirty the form.
            preview.Click += (sender, e) => ToggleAdminAudioTrack(demo);
            Grid.SetColumn(preview, 0);
            grid.Children.Add(preview);

            TextBox titleBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            titleBox.Width = 200;
            // Text is set before the TextChanged handler is attached, so filling the box does not
            // mark the form dirty; the "Demo audio" fallback is only written to the demo once the
            // admin edits the title.
            titleBox.Text = DefaultIfBlank(demo.Title, "Demo audio");
            titleBox.Margin = new Thickness(10, 0, 10, 0);
            // Edits write straight into the bound demo object, then mark the form dirty and
            // refresh the preview.
            titleBox.TextChanged += (sender, e) => {
                demo.Title = titleBox.Text;
                MarkAdminFormDirty();
                RefreshAdminPreview();
            };
            Grid.SetColumn(titleBox, 1);
            grid.Children.Add(titleBox);

            string full = GetAdminAudioTrackFullPath(demo);
            TextBlock fileCaption = new TextBlock();
            fileCaption.Text = GetAdminAudioTrackFileName(demo);
            // The caption shows the file name; the full path is available on hover.
            fileCaption.ToolTip = full;
            fileCaption.Foreground = Solid("#21194D");
            fileCaption.Opacity = 0.7;
            fileCaption.FontSize = 14;
            fileCaption.TextTrimming = TextTrimming.CharacterEllipsis;
            fileCaption.VerticalAlignment = VerticalAlignment.Center;
            fileCaption.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(fileCaption, 2);
            grid.Children.Add(fileCaption);

            Button replace = BuildAdminAudioIconButton("📁", 32, "Choisir un fichier", "#FFFFFF", DefaultButtonGradientStartColor);
            replace.Margin = new Thickness(0, 0, 8, 0);
            replace.Click += (sender, e) => ReplaceAdminAudioTrackFile(demo);
            Grid.SetColumn(replace, 3);
            grid.Children.Add(replace);

            Button remove = BuildAdminAudioIconButton("🗑", 32, "Supprimer cette piste", "#FFFFFF", "#E25555");
            remove.Click += (sender, e) => RemoveAdminAudioTrack(demo);
            Grid.SetColumn(remove, 4);
            grid.Children.Add(remove);

            return row;
        }

        /// <summary>
        /// Square icon button of the given size; 40 px buttons use an 18 pt glyph and smaller ones
        /// 14 pt, so the preview (40) is larger than replace and remove (32).
        /// </summary>
        private Button BuildAdminAudioIconButton(string icon, double size, string tooltip, string background, string foreground) {
            Button button = new Button();
            button.Width = size;
            button.Height = size;
            button.MinWidth = size;
            button.MinHeight = size;
            button.Padding = new Thickness(0);
            button.Background = Solid(background);
            button.Foreground = Solid(foreground);
            button.BorderBrush = AccentOutlineBrush();
            button.BorderThickness = new Thickness(1);
            button.FontSize = size >= 40 ? 18 : 14;
            button.FontWeight = FontWeights.Bold;
            button.ToolTip = tooltip;
            button.Content = icon;
            ApplyRoundedButtonTemplate(button, 210);
            ApplyHoverPressFeedback(button);
            return button;
        }

        /// A dashed call-to-action rather than a solid button.
        private UIElement BuildAddAudioTrackButton() {
            Grid holder = new Grid();
            holder.Height = 50;
            holder.Margin = new Thickness(0, 8, 0, 0);

            // The dashed outline sits behind the transparent button; with hit testing off, every
            // click goes to the button.
            Rectangle border = new Rectangle();
            border.RadiusX = 12;
            border.RadiusY = 12;
            border.Stroke = AccentOutlineBrush();
            border.StrokeThickness = BorderMid;
            // WPF dash lengths are multiples of the stroke thickness, so dashes and gaps are 4
            // thicknesses each.
            border.StrokeDashArray = new DoubleCollection(new double[] { 4, 4 });
            border.Fill = Brushes.Transparent;
            border.IsHitTestVisible = false;
            holder.Children.Add(border);

            Button button = new Button();
            button.Content = "+ Ajouter une piste";
            button.Background = Brushes.Transparent;
            button.Foreground = Solid(DefaultButtonGradientStartColor);
            button.BorderBrush = Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
            button.FontSize = PriceFontSmall;
            button.FontWeight = FontWeights.Bold;
            button.Padding = new Thickness(16, 10, 16, 10);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Click += (sender, e) => AddAdminAudioTrackFromPicker();
            ApplyRoundedButtonTemplate(button, 12);
            ApplyHoverPressFeedback(button);
            holder.Children.Add(button);

            return holder;
        }

        /// <summary>
        /// Clearing and resetting ItemsSource forces the ItemsControl to regenerate its containers;
        /// setting the same collection again alone would change nothing, so rows would keep stale
        /// icons.
        /// </summary>
        private void RefreshAdminAudioTracksEditor() {
            if (adminAudioTracksList == null) return;
            adminAudioTracksList.ItemsSource = null;
            adminAudioTracksList.ItemsSource = adminAudioTracks;
        }

    }
}
