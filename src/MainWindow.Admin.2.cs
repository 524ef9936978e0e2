/*
 * Runs the kiosk's admin panel work on the main window: the button colour picker, the choice
 * between closing the app and hiding it in the notification area, and the undo of unsaved layout
 * edits. It also copies media files into the managed folders with size limits, writes the
 * tab-separated category and attribute lines, and builds product keys. When the admin closes,
 * unsaved changes go through ConfirmUnsavedAdminChanges. That call either saves them or rolls the
 * layout fields back from the snapshot taken by TakeAdminLiveSnapshot. Staff sessions
 * (adminStaffSession) hide the kiosk in the tray, while full admin sessions end the process
 * through ExitApplication.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Upper bound for imported audio files: 314572800 bytes is 300 × 1024 × 1024, which
        /// matches the "300 Mo" text in GetAssetSizeLimitMessage.
        /// </summary>
        private const long MaxAudioAssetBytes = 314572800L;
        private double turtleLogoX;
        private double turtleLogoY;
        private double turtleLogoWidth;
        private double seriouslyLogoX;
        private double seriouslyLogoY;
        private double seriouslyLogoWidth;
        private double secondaryLogoX;
        private double secondaryLogoY;
        private double secondaryLogoWidth;
        private double mainHeadlineX;
        private double mainHeadlineY;
        /// <summary>
        /// Copy of the live layout and button-style fields. RestoreAdminLiveSnapshot reads it when
        /// the user discards unsaved changes; while it is null, nothing is restored.
        /// </summary>
        private AdminLiveSnapshot adminLiveSnapshot;
        /// <summary>
        /// Decides what the admin exit button does: true hides the kiosk in the tray
        /// (MinimizeKiosk), false ends the app (ExitApplication). OpenAdmin resets it to false.
        /// </summary>
        private bool adminStaffSession;
        /// <summary>
        /// Set while a check-in report is owed. CloseAdmin clears it and sends one
        /// ReportCheckInAsync.
        /// </summary>
        private bool staffTracePending;
        /// <summary>
        /// When true, MinimizeKiosk and ActivateKiosk return at once, and CloseAdmin does not put
        /// the window back on top.
        /// </summary>
        private bool windowedTestMode;
        private bool appClosing;
        private bool kioskMinimized;
        /// <summary>
        /// Time the kiosk was hidden in the tray. ActivateKiosk resets it to DateTime.MinValue.
        /// </summary>
        private DateTime kioskMinimizedSince;
        /// <summary>
        /// Created on first use by EnsureTrayIcon and kept across minimize cycles. It is only
        /// hidden and reused, and it is disposed only in ExitApplication.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayIcon;

        void ChooseColor(TextBox target)
        {
            if (target == null) return;
            // If the box holds no valid hex colour, the default gradient start colour is used as
            // the starting point. That value picks the highlighted swatch and fills the preview.
            string current = ValidateHexColor(target.Text, DefaultButtonGradientStartColor);
            Window dialog = new Window();
            dialog.Owner = this;
            dialog.Title = "Choisir une couleur";
            dialog.Width = AdminPreviewProductBaseHeight;
            dialog.SizeToContent = SizeToContent.Height;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.Background = Solid("#FCFAFF");
            Border shell = new Border();
            shell.Background = Solid("#FCFAFF");
            shell.BorderBrush = Solid("#E5D9F4");
            shell.BorderThickness = new Thickness(1);
            shell.CornerRadius = new CornerRadius(GeoRefreshHours);
            shell.Padding = new Thickness(22);
            dialog.Content = shell;
            StackPanel root = new StackPanel();
            shell.Child = root;
            TextBlock title = new TextBlock();
            title.Text = "Couleur du bouton";
            title.Foreground = Solid("#21194D");
            title.FontSize = 18;
            title.FontWeight = FontWeights.Bold;
            root.Children.Add(title);
            WrapPanel palette = new WrapPanel();
            palette.Margin = new Thickness(0, PriceFontSmall, 0, 14);
            root.Children.Add(palette);
            // Shared by every swatch. Setting DialogResult on the modal window closes it, so a
            // click on a valid swatch writes the colour and closes the picker in one step.
            Action<string> applyColor = delegate(string value)
            {
                string normalized;
                if (!TryNormalizeHexColor(value, out normalized)) return;
                target.Text = normalized;
                dialog.DialogResult = true;
            };
            string[] colors = new string[]
            {
                "#FFF071", "#D80ABF", DefaultButtonGradientStartColor, "#5EE2F2", "#1F8A4C", "#E25555",
                "#FFB347", "#21194D", "#FFFFFF", "#1A1320", "#6D668C", "#FCFAFF"
            };
            for (int i = 0; i < colors.Length; i++)
            {
                // Copied into a local variable so that each Click handler captures its own colour
                // rather than the loop variable.
                string colorValue = colors[i];
                Button swatch = new Button();
                swatch.Width = 44;
                swatch.Height = 44;
                swatch.MinWidth = 44;
                swatch.MinHeight = 44;
                swatch.Margin = new Thickness(0, 0, 8, 8);
                swatch.Padding = new Thickness(0);
                swatch.Background = Solid(colorValue);
                // The swatch that matches the current colour (case-insensitive) gets a dark
                // 2-pixel border; the others get a light 1-pixel border.
                swatch.BorderBrush = string.Equals(colorValue, current, StringComparison.OrdinalIgnoreCase) ? Solid("#21194D") : Solid("#E5D9F4");
                swatch.BorderThickness = new Thickness(string.Equals(colorValue, current, StringComparison.OrdinalIgnoreCase) ? 2 : 1);
                swatch.ToolTip = colorValue;
                swatch.Click += delegate { applyColor(colorValue); };
                ApplyRoundedButtonTemplate(swatch, 6);
                ApplyHoverPressFeedback(swatch);
                palette.Children.Add(swatch);
            }
            TextBlock customLabel = BuildFieldLabel("Couleur personnalisee", false);
            customLabel.Margin = new Thickness(0, 0, 0, 5);
            root.Children.Add(customLabel);
            Grid customRow = new Grid();
            customRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            customRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(customRow);
            Border preview = new Border();
            preview.Width = 38;
            preview.Height = 38;
            preview.CornerRadius = new CornerRadius(6);
            preview.BorderBrush = Solid("#E5D9F4");
            preview.BorderThickness = new Thickness(1);
            preview.Margin = new Thickness(0, 0, 8, 0);
            preview.Background = Solid(current);
            customRow.Children.Add(preview);
            TextBox customBox = BuildAdminTextBox(38, false);
            customBox.Text = current;
            // Checks the typed value live: a valid colour shows in the preview with a green
            // border, otherwise an invalid-colour brush and a red border. The target box is not
            // touched until Apply.
            customBox.TextChanged += delegate
            {
                string normalized;
                if (TryNormalizeHexColor(customBox.Text, out normalized))
                {
                    preview.Background = Solid(normalized);
                    customBox.BorderBrush = Solid("#1F8A4C");
                }
                else
                {
                    preview.Background = InvalidColorSwatchBrush();
                    customBox.BorderBrush = Solid("#E25555");
                }
            };
            Grid.SetColumn(customBox, 1);
            customRow.Children.Add(customBox);
            StackPanel actions = new StackPanel();
            actions.Orientation = Orientation.Horizontal;
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Thickness(0, 18, 0, 0);
            root.Children.Add(actions);
            Button cancel = BuildActionButton("Annuler", "#FFFFFF", DefaultButtonGradientStartColor);
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += delegate { dialog.DialogResult = false; };
            actions.Children.Add(cancel);
            Button apply = BuildActionButton("Appliquer", DefaultButtonGradientStartColor, "#FFFFFF");
            // Apply writes the target only when the text normalizes. Otherwise the dialog stays
            // open with a red border and focus in the box.
            apply.Click += delegate
            {
                string normalized;
                if (TryNormalizeHexColor(customBox.Text, out normalized))
                {
                    target.Text = normalized;
                    dialog.DialogResult = true;
                    return;
                }
                customBox.BorderBrush = Solid("#E25555");
                customBox.Focus();
            };
            actions.Children.Add(apply);
            // Escape closes the dialog without changing the target box.
            dialog.KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    dialog.DialogResult = false;
                }
            };
            dialog.ShowDialog();
        }
        /// <summary>
        /// Ends the process: tray icon removed, audio and videos stopped, then one last telemetry
        /// send before Close.
        /// </summary>
        void ExitApplication()
        {
            // Both flags are raised before Close() at the end, so the closing path sees that this
            // close is intended.
            allowClose = true;
            appClosing = true;
            if (trayIcon != null)
            {
                // Errors while hiding or disposing the icon are ignored so they cannot block
                // shutdown. The field is nulled either way.
                try { trayIcon.Visible = false; trayIcon.Dispose(); }
                catch { }
                trayIcon = null;
            }
            StopAudio();
            if (heroVideo.Source != null) heroVideo.Stop();
            if (detailVideo.Source != null) detailVideo.Stop();
            try
            {
                // Telemetry runs on a background thread that is joined for at most 3000 ms. A slow
                // or unreachable server delays the exit by up to three seconds, and as a
                // background thread it cannot keep the process alive after Close.
                System.Threading.Thread t = new System.Threading.Thread(delegate()
                {
                    try
                    {
                        // Forces TLS 1.2 for the request. It sends only when a telemetry URL is
                        // resolved and remote updates are enabled; any error is swallowed.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        string url = SiblingApiUrl("telemetry");
                        if (url != null && remoteUpdateEnabled) SendTelemetry(url);
                    }
                    catch { }
                });
                t.IsBackground = true;
                t.Start();
                t.Join(3000);
            }
            catch { }
            Close();
        }

        // Bouton "Quitter" du panneau admin. Selon le profil : pour le magasin
        // (acces PC), on reduit la borne en zone de notification ; pour
        // l'administrateur, on ferme la borne.
        void ConfirmExitFromAdmin()
        {
            // Cancel in the unsaved-changes prompt (or a failed save) aborts both the minimize and
            // the exit.
            if (!ConfirmUnsavedAdminChanges()) return;
            if (adminStaffSession)
            {
                adminLayer.Visibility = Visibility.Collapsed;
                MinimizeKiosk();
                return;
            }
            ExitApplication();
        }

        void UpdateExitButtonsLabel()
        {
            // The label follows the session type, so it matches what ConfirmExitFromAdmin will do.
            string text = adminStaffSession
                ? "Réduire la borne (accès PC)"
                : "Fermer la borne (arrêt complet)";
            foreach (Button b in adminExitButtons)
            {
                if (b != null) b.Content = text;
            }
        }
        void MinimizeKiosk()
        {
            // In windowed test mode the window is never hidden to the tray.
            if (windowedTestMode) return;
            kioskMinimized = true;
            kioskMinimizedSince = DateTime.Now;
            adminLayer.Visibility = Visibility.Collapsed;
            // Audio is stopped while videos are only paused, so ActivateKiosk can resume the same
            // video state.
            StopAudio();
            if (detailVideo.Source != null) detailVideo.Pause();
            if (heroVideo.Source != null) heroVideo.Pause();
            // allowClose goes back to false so the hidden window is again guarded against closing.
            allowClose = false;
            Cursor = Cursors.Arrow;
            EnsureTrayIcon();
            // The icon is made visible before Hide(), so the user always has a way to bring the
            // window back.
            trayIcon.Visible = true;
            Topmost = false;
            ShowInTaskbar = false;
            Hide();
            Log("Borne reduite en zone de notification (systray). L'app continue de pinger.");
            // The hidden app keeps running and reports this state change right away.
            ReportCheckInAsync();
            // The balloon is best-effort; an error is ignored.
            try { trayIcon.ShowBalloonTip(3000, "Borne réduite", "La borne tourne en arrière-plan. Cliquez l'icône près de l'horloge pour la réafficher.", System.Windows.Forms.ToolTipIcon.Info); }
            catch { }
        }
        void EnsureTrayIcon()
        {
            // Only one NotifyIcon is ever created; later calls reuse it.
            if (trayIcon != null) return;
            trayIcon = new System.Windows.Forms.NotifyIcon();
            try
            {
                // Uses the executable's own icon; if extraction fails, it falls back to the
                // generic application icon.
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            }
            catch { trayIcon.Icon = System.Drawing.SystemIcons.Application; }
            trayIcon.Text = "BellaDex — borne réduite (cliquer pour réafficher)";
            // Double-click, left click and the "Réafficher" menu item all reach ActivateKiosk
            // through the window's Dispatcher.
            trayIcon.DoubleClick += delegate { this.Dispatcher.Invoke(new Action(ActivateKiosk)); };
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            System.Windows.Forms.ToolStripMenuItem rest = new System.Windows.Forms.ToolStripMenuItem("Réafficher la borne");
            rest.Click += delegate { this.Dispatcher.Invoke(new Action(ActivateKiosk)); };
            menu.Items.Add(rest);
            trayIcon.ContextMenuStrip = menu;
            trayIcon.MouseClick += delegate(object s, System.Windows.Forms.MouseEventArgs e)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) this.Dispatcher.Invoke(new Action(ActivateKiosk));
            };
        }
        void ActivateKiosk()
        {
            if (windowedTestMode) return;
            // Remembers whether the kiosk really was in the tray, so the log line and check-in
            // happen only on a real return and not on a repeat call.
            bool together = kioskMinimized;
            kioskMinimized = false;
            kioskMinimizedSince = DateTime.MinValue;
            if (trayIcon != null) trayIcon.Visible = false;
            // Restores full-screen kiosk mode: shown, out of the taskbar, maximized, topmost,
            // cursor hidden, and back to the rest screen.
            Show();
            ShowInTaskbar = false;
            WindowState = WindowState.Maximized;
            Topmost = true;
            Activate();
            Cursor = Cursors.None;
            EnterRestState();
            if (together) { Log("Borne reactivee en plein ecran."); ReportCheckInAsync(); }
        }
        void TakeAdminLiveSnapshot()
        {
            // Captures the layout fields, headline font, QR and price positions, animation flags,
            // button style and colours, plus the product being edited and its position. The
            // position is recorded as 0,0 when no product is being edited.
            adminLiveSnapshot = new AdminLiveSnapshot
            {
                TurtleX = turtleLogoX, TurtleY = turtleLogoY, TurtleW = turtleLogoWidth,
                SeriouslyX = seriouslyLogoX, SeriouslyY = seriouslyLogoY, SeriouslyW = seriouslyLogoWidth,
                SecondaryX = secondaryLogoX, SecondaryY = secondaryLogoY, SecondaryW = secondaryLogoWidth,
                HeadlineX = mainHeadlineX, HeadlineY = mainHeadlineY, HeadlineW = mainHeadlineWidth,
                HeadlineFontSize = mainHeadlineFontSize, HeadlineFont = mainHeadlineFontFamily,
                QrX = detailQrX, QrY = detailQrY,
                PopoutX = pricePopoutX, PopoutY = pricePopoutY,
                BannerX = priceBannerX, BannerY = priceBannerY,
                PopoutCustomized = pricePopoutPositionCustomized, BannerCustomized = priceBannerPositionCustomized,
                PopoutPassive = pricePopoutPassiveAnimationEnabled, PopoutHoverZoom = pricePopoutHoverZoomEnabled,
                ButtonStyle = buttonStyle, GradientStart = buttonGradientStartColor, GradientEnd = buttonGradientEndColor,
                Product = adminEditingProduct,
                ProductX = (adminEditingProduct != null ? adminEditingProduct.ProductX : 0),
                ProductY = (adminEditingProduct != null ? adminEditingProduct.ProductY : 0)
            };
        }
        void RestoreAdminLiveSnapshot()
        {
            AdminLiveSnapshot snap = adminLiveSnapshot;
            if (snap == null) return;
            turtleLogoX = snap.TurtleX;
            turtleLogoY = snap.TurtleY;
            turtleLogoWidth = snap.TurtleW;
            seriouslyLogoX = snap.SeriouslyX;
            seriouslyLogoY = snap.SeriouslyY;
            seriouslyLogoWidth = snap.SeriouslyW;
            secondaryLogoX = snap.SecondaryX;
            secondaryLogoY = snap.SecondaryY;
            secondaryLogoWidth = snap.SecondaryW;
            mainHeadlineX = snap.HeadlineX;
            mainHeadlineY = snap.HeadlineY;
            mainHeadlineWidth = snap.HeadlineW;
            mainHeadlineFontSize = snap.HeadlineFontSize;
            mainHeadlineFontFamily = snap.HeadlineFont;
            detailQrX = snap.QrX;
            detailQrY = snap.QrY;
            pricePopoutX = snap.PopoutX;
            pricePopoutY = snap.PopoutY;
            priceBannerX = snap.BannerX;
            priceBannerY = snap.BannerY;
            pricePopoutPositionCustomized = snap.PopoutCustomized;
            priceBannerPositionCustomized = snap.BannerCustomized;
            pricePopoutPassiveAnimationEnabled = snap.PopoutPassive;
            pricePopoutHoverZoomEnabled = snap.PopoutHoverZoom;
            buttonStyle = snap.ButtonStyle;
            buttonGradientStartColor = snap.GradientStart;
            buttonGradientEndColor = snap.GradientEnd;
            // The product position is written back only if that product is still in the list, so a
            // product deleted meanwhile is not changed.
            if (snap.Product != null && products.Contains(snap.Product))
            {
                snap.Product.ProductX = snap.ProductX;
                snap.Product.ProductY = snap.ProductY;
            }
            // After the fields are rolled back, hub overrides are applied again on top so
            // hub-enforced values stay in force, and the display is refreshed.
            ApplyHubSettingsOverrides();
            RefreshAfterHubPolicyChange();
        }
        bool ConfirmUnsavedAdminChanges()
        {
            // A clean form needs no prompt and always lets the caller continue.
            if (!adminFormDirty) return true;
            // Yes saves, No discards, Cancel keeps the admin open. Closing the box with its X
            // button also returns Cancel.
            MessageBoxResult choice = MessageBox.Show(this,
                "Vous avez des modifications non enregistrées.\n\nVoulez-vous les enregistrer avant de quitter ?",
                "Modifications non enregistrées",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (choice == MessageBoxResult.Cancel) return false;
            if (choice == MessageBoxResult.No)
            {
                // No rolls the fields back from the snapshot and re-syncs the admin controls to
                // those values before clearing the dirty flag.
                RestoreAdminLiveSnapshot();
                SyncAdminMotionControls();
                SyncAdminLayoutControls();
                SyncAdminExperienceControls();
                adminFormDirty = false;
                UpdateAdminDirtyIndicator();
                return true;
            }
            // Yes returns the save result, so a failed save keeps the admin open.
            return SaveAdminChangesBeforeExit();
        }
        bool SaveAdminChangesBeforeExit()
        {
            // A staff session saves only its price form. Otherwise the product form is saved
            // first; if it fails, the settings are not saved and the exit is cancelled.
            if (adminStaffSession) return SaveStaffPriceForm(true);
            if (ShouldSaveAdminProductForm() && !SaveAdminProductFromForm(false)) { ShowAdminSaveError(); return false; }
            return SaveAdminSettings(false);
        }
        bool IsSameDirectory(string left, string right)
        {
            try
            {
                // Both paths become absolute with trailing separators removed, then compared
                // case-insensitively. For example, "C:\data\img\" and "c:\Data\img" are equal. An
                // invalid or null path is logged and counts as different.
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { LogLine("[BellaDex] IsSameDirectory : " + ex.Message); return false; }
        }
        /// <summary>
        /// Limit in bytes chosen by destination folder: 5242880 (5 × 1024 × 1024) for images,
        /// MaxAudioAssetBytes for audio. Video and any other folder return 0, which
        /// ValidateAssetSizeForImport treats as no limit.
        /// </summary>
        long GetAssetSizeLimit(string targetDirectory)
        {
            if (IsSameDirectory(targetDirectory, imageDir)) return 5242880L;
            if (IsSameDirectory(targetDirectory, videoDir)) return 0L;
            if (IsSameDirectory(targetDirectory, audioDir)) return MaxAudioAssetBytes;
            return 0;
        }
        string GetAssetSizeLimitMessage(string targetDirectory)
        {
            if (IsSameDirectory(targetDirectory, videoDir)) return "Video trop lourde (> 0 Mo). Veuillez compresser.";
            if (IsSameDirectory(targetDirectory, audioDir)) return "Audio trop lourd (> 300 Mo). Veuillez compresser.";
            return "Image trop lourde (> 5 Mo). Veuillez compresser.";
        }
        /// <summary>
        /// Recognizes the messages built by GetAssetSizeLimitMessage; all of them contain "trop
        /// lourd".
        /// </summary>
        bool IsAssetSizeLimitMessage(string message)
        {
            string text = SafeTrim(message);
            return text.IndexOf("trop lourd", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("trop lourde", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        bool ValidateAssetSizeForImport(string sourcePath, string targetDirectory, out string message)
        {
            message = null;
            long limit = GetAssetSizeLimit(targetDirectory);
            // With no limit, or no readable source file, the check passes. A missing file is left
            // to the caller to report.
            if (limit <= 0) return true;
            if (String.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return true;
            FileInfo fileInfo = new FileInfo(sourcePath);
            // A file exactly at the limit is accepted; only a larger one fails, and the folder's
            // message is returned.
            if (fileInfo.Length <= limit) return true;
            message = GetAssetSizeLimitMessage(targetDirectory);
            return false;
        }
        string CopyAssetFile(string sourcePath, string targetDirectory, string prefix)
        {
            if (String.IsNullOrWhiteSpace(sourcePath)) return null;
            // Works on the absolute source path so that the existence check, the size check and
            // the inside-folder test all see the same file.
            string sourceFull = Path.GetFullPath(sourcePath);
            if (!File.Exists(sourceFull)) throw new FileNotFoundException("fichier introuvable", sourcePath);
            string oversizeMessage;
            if (!ValidateAssetSizeForImport(sourceFull, targetDirectory, out oversizeMessage))
                throw new InvalidOperationException(oversizeMessage);
            Directory.CreateDirectory(targetDirectory);
            string targetFull = Path.GetFullPath(targetDirectory);
            // A file already inside the managed folder is not copied again; its bare name is
            // returned as is.
            bool alreadyManaged = IsPathInside(sourceFull, targetFull);
            if (alreadyManaged) return Path.GetFileName(sourceFull);
            string extension = Path.GetExtension(sourceFull);
            // New name: slug of the prefix, a dash, the current tick count, then the original
            // extension. For example, prefix "Mario Kart" with ".mp4" gives
            // "mario-kart-<ticks>.mp4".
            string targetName = Slug(prefix) + "-" + DateTime.Now.Ticks + extension;
            string targetPath = Path.Combine(targetFull, targetName);
            // Overwrite is false, so the copy throws instead of replacing a file that already has
            // that name.
            File.Copy(sourceFull, targetPath, false);
            return targetName;
        }
        string CopyOrKeepAsset(string input, string targetDirectory, string currentFile, string prefix, bool required, string label)
        {
            string text = SafeTrim(input);
            // Empty input keeps currentFile when the field is required and one exists. A required
            // field with nothing to keep throws "<label> requis.", and an optional field returns
            // null.
            if (String.IsNullOrWhiteSpace(text))
            {
                if (required && !String.IsNullOrWhiteSpace(currentFile)) return currentFile;
                if (required) throw new InvalidOperationException(label + " requis.");
                return null;
            }
            // A relative name that already exists in the target folder is kept as a bare file name
            // with no copy. Otherwise the text is resolved as a path and copied in.
            if (!Path.IsPathRooted(text))
            {
                string relative = Path.Combine(targetDirectory, text);
                if (File.Exists(relative)) return Path.GetFileName(relative);
            }
            if (File.Exists(text)) return CopyAssetFile(text, targetDirectory, prefix);
            throw new InvalidOperationException(label + " introuvable.");
        }
        AudioDemo[] BuildAudioDemosFromAdminTracks(string productName)
        {
            List<AudioDemo> list = new List<AudioDemo>();
            for (int i = 0; i < adminAudioTracks.Count; i++)
            {
                AudioDemo track = adminAudioTracks[i];
                // Tracks that are null or have a blank file name are skipped.
                string rawFileName = track == null ? "" : SafeTrim(track.FileName);
                if (String.IsNullOrWhiteSpace(rawFileName)) continue;
                string fileName = rawFileName;
                try
                {
                    // The copy prefix uses the track's position in the admin list, while the
                    // default title below counts only the tracks kept. With tracks [blank,
                    // "a.mp3"], the copy is named "<slug>-audio-2-…" but the default title is
                    // "Demo audio 1".
                    string copiedFile = CopyOrKeepAsset(rawFileName, audioDir, null, Slug(productName) + "-audio-" + (i + 1), false, "Audio produit");
                    if (!String.IsNullOrWhiteSpace(copiedFile)) fileName = copiedFile;
                }
                // Only a name that matches no file is kept as typed; an oversize file or a failed
                // copy stops the save with its message, as for the video.
                catch (Exception ex) when (!File.Exists(rawFileName) && !File.Exists(Path.Combine(audioDir, rawFileName))) { LogLine("[BellaDex] BuildAudioDemosFromAdminTracks : " + ex.Message); fileName = rawFileName; }
                list.Add(new AudioDemo(DefaultIfBlank(track.Title, "Demo audio " + (list.Count + 1)), fileName, DefaultIfBlank(track.Description, "Audio local")));
            }
            return list.ToArray();
        }
        bool IsPathInside(string path, string directory)
        {
            // A separator is appended before the prefix test so that "C:\img2\a.png" is not seen
            // as inside "C:\img". The match is case-insensitive.
            string prefix = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        void ClearAdminProductForm()
        {
            // With no product being edited the form is in "add" mode, as the title and button
            // texts set next show.
            adminEditingProduct = null;
            if (adminFormTitle != null) adminFormTitle.Text = "Ajouter un produit";
            if (adminProductSaveButton != null) adminProductSaveButton.Content = "Enregistrer ce produit";
            if (adminSelectedProductText != null) adminSelectedProductText.Text = "Nouveau produit";
            if (adminVisualSelectedProductText != null) adminVisualSelectedProductText.Text = "Nouveau produit";
            adminNameBox.Text = "";
            adminCategoryBox.Text = "";
            if (adminCategoryComboBox != null) { adminCategoryComboBox.Text = ""; adminCategoryComboBox.SelectedItem = null; }
            if (adminFamilyComboBox != null) adminFamilyComboBox.SelectedIndex = 0;
            SetAdminTaglineValue("");
            if (adminDescriptionBox != null) adminDescriptionBox.Text = "";
            adminPlatformBox.Text = "";
            if (adminPriceEnabledBox != null) adminPriceEnabledBox.IsChecked = false;
            if (adminPublicPriceBox != null) adminPublicPriceBox.Text = "";
            if (adminStorePriceBox != null) adminStorePriceBox.Text = "";
            // A new product starts with the strike-through and discount options checked and the
            // price display off.
            if (adminPriceStrikeBox != null) adminPriceStrikeBox.IsChecked = true;
            if (adminDiscountBox != null) adminDiscountBox.IsChecked = true;
            if (adminPriceStyleBox != null) adminPriceStyleBox.SelectedItem = PricePerFicheLabel(PriceStyleInherit);
            adminImageBox.Text = "";
            adminProductScaleBox.Text = "1";
            adminVideoBox.Text = "";
            // The video fade default of 0.32 is written to both the text box and its slider label
            // so they agree.
            adminVideoOpacityBox.Text = FormatAdminDouble(0.32);
            UpdateLabeledSliderValue(SliderVideoFadeLabel, 0.32);
            if (adminProductDurationBox != null) adminProductDurationBox.Text = "0";
            // The motion fields start from the global product-motion settings rather than fixed
            // values.
            if (adminProductMotionEnabledBox != null) adminProductMotionEnabledBox.IsChecked = productMotionEnabled;
            if (adminProductMotionModeBox != null) adminProductMotionModeBox.SelectedItem = MotionModeLabel(productMotionMode);
            if (adminProductMotionIntensityBox != null) adminProductMotionIntensityBox.Text = FormatAdminDouble(productMotionIntensity);
            if (adminProductMotionSpeedBox != null) adminProductMotionSpeedBox.Text = FormatAdminDouble(productMotionSeconds);
            adminBackgroundBox.Text = "";
            adminDraftProductX = 0.08;
            adminDraftProductY = DefaultAttentionLogoWidth;
            SetAdminAudioTracks(new AudioDemo[0]);
            adminHighlightsBox.Text = "";
            SetPlainRichTextBoxText(adminHighlightsRichBox, "");
            adminMetricsBox.Text = "";
            RefreshAdminPreview();
        }

        // Section "Gammes" : titre et sous-titre de l'accueil par categories, puis la liste des
        // gammes (lecture seule, elles viennent de la configuration ou du hub).
        private UIElement BuildAdminCategoriesSection()
        {
            StackPanel stack = new StackPanel();

            Border homeCard = BuildAdminCard("Accueil par categories", "Titre et sous-titre affiches au-dessus des gammes.");
            homeCard.Margin = new Thickness(0, 0, 0, PriceFontSmall);
            stack.Children.Add(homeCard);
            StackPanel homeStack = (StackPanel)homeCard.Child;
            // Both boxes start from the live values, with an empty string when unset. The title
            // shows DefaultCatHomeTitle as a placeholder while empty, and edits mark the admin
            // form dirty.
            adminCatTitleBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            adminCatTitleBox.Text = catHomeTitle ?? "";
            homeStack.Children.Add(BuildAdminTextField("Titre", false, adminCatTitleBox));
            AttachPlaceholder(adminCatTitleBox, DefaultCatHomeTitle);
            adminCatSubtitleBox = BuildAdminTextBox(DeliberateMoveDistancePx, false);
            adminCatSubtitleBox.Text = catHomeSubtitle ?? "";
            homeStack.Children.Add(BuildAdminTextField("Sous-titre (optionnel)", false, adminCatSubtitleBox));
            HookDirtyTracking(adminCatTitleBox, adminCatSubtitleBox);

            Border listCard = BuildAdminCard("Gammes", "Ordre, affichage et criteres du comparateur de chaque gamme.");
            stack.Children.Add(listCard);
            // Kept in a field so RefreshAdminCategoryRefList can rebuild its rows later.
            adminCatRefList = new StackPanel();
            // Filled by RefreshAdminCategoryRefList each time the admin opens.
            ((StackPanel)listCard.Child).Children.Add(adminCatRefList);
            return WrapScrollableSection(stack);
        }

        // Fills the categories section's family list from categoryRefs, in their order, and brings
        // the home title and subtitle boxes back to the live values. Does nothing while that
        // section is not built.
        private void RefreshAdminCategoryRefList()
        {
            if (adminCatTitleBox != null) adminCatTitleBox.Text = catHomeTitle ?? "";
            if (adminCatSubtitleBox != null) adminCatSubtitleBox.Text = catHomeSubtitle ?? "";
            if (adminCatRefList == null) return;
            adminCatRefList.Children.Clear();
            // Rows are listed by Order; refs with equal Order keep their stored order, since
            // OrderBy is stable.
            List<CategoryRef> refs = categoryRefs.OrderBy(r => r.Order).ToList();
            // With no refs, a single note explains that families come from the products.
            if (refs.Count == 0)
            {
                TextBlock empty = new TextBlock();
                empty.Text = "Aucune gamme définie : les familles sont déduites des produits.";
                empty.Foreground = Solid("#6D668C");
                empty.FontSize = 13;
                empty.TextWrapping = TextWrapping.Wrap;
                adminCatRefList.Children.Add(empty);
                return;
            }
            foreach (CategoryRef r in refs)
            {
                Border row = new Border();
                // Hidden families get a greyed row background.
                row.Background = Solid(r.Enabled ? "#FFFFFF" : "#F3EFF9");
                row.BorderBrush = Solid("#E5D9F4");
                row.BorderThickness = new Thickness(1);
                row.CornerRadius = new CornerRadius(14);
                row.Padding = new Thickness(GeoRefreshHours);
                row.Margin = new Thickness(0, 0, 0, 10);
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Child = grid;
                Image thumb = new Image();
                thumb.Width = 58;
                thumb.Height = 42;
                thumb.Stretch = Stretch.Uniform;
                thumb.Margin = new Thickness(0, 0, GeoRefreshHours, 0);
                thumb.Source = LoadImage(FamilyRefImage(r.Key));
                grid.Children.Add(thumb);
                StackPanel text = new StackPanel();
                text.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);
                TextBlock name = new TextBlock();
                name.Text = FamilyDisplayName(r.Key) + "  (" + r.Key + ")";
                name.Foreground = Solid("#21194D");
                name.FontSize = 14;
                name.FontWeight = FontWeights.Bold;
                text.Children.Add(name);
                TextBlock detail = new TextBlock();
                // The second line reads, for example, "Masquée · ordre 3 · comparateur : …". The
                // comparator part is left out when no criteria are set.
                detail.Text = (r.Enabled ? "Affichée" : "Masquée") + " · ordre " + r.Order
                    + (string.IsNullOrWhiteSpace(r.CompareMetrics) ? "" : " · comparateur : " + r.CompareMetrics);
                detail.Foreground = Solid("#6D668C");
                detail.FontSize = GeoRefreshHours;
                detail.TextWrapping = TextWrapping.Wrap;
                detail.Margin = new Thickness(0, 2, 0, 0);
                text.Children.Add(detail);
                adminCatRefList.Children.Add(row);
            }
        }

        internal static string FormatCategoryRefLine(string key, string name, string image, int order, bool enabled, string metrics)
        {
            // Builds one tab-separated record. Name, image and metrics are Base64-encoded so tabs
            // or line breaks in them cannot split the record; the key is only trimmed, and the
            // order uses invariant digits.
            return String.Join("\t", "categoryRef", SafeTrim(key), Enc(name ?? ""), Enc(image ?? ""),
                order.ToString(CultureInfo.InvariantCulture), (enabled ? "1" : "0"), Enc(metrics ?? ""));
        }
        internal static string FormatAttrRefLine(string key, string label, string kind, int order, string askLabel, int askOrder, double weight)
        {
            // Any kind other than "multi" (case-insensitive) is written as "single". The sixth
            // field is always "1". The weight uses the "R" round-trip format with invariant
            // culture, so it reads back as the same double.
            return String.Join("\t", "attrRef", SafeTrim(key), Enc(label ?? ""), (String.Equals(kind, "multi", StringComparison.OrdinalIgnoreCase) ? "multi" : "single"),
                order.ToString(CultureInfo.InvariantCulture), "1", Enc(askLabel ?? ""), askOrder.ToString(CultureInfo.InvariantCulture), weight.ToString("R", CultureInfo.InvariantCulture));
        }
        internal static string FormatAttrValLine(string key, string value, string label, int order)
        {
            // Key and value are only trimmed, not encoded, so they must not contain tabs; only the
            // label is Base64-encoded.
            return String.Join("\t", "attrVal", SafeTrim(key), SafeTrim(value), Enc(label ?? ""), order.ToString(CultureInfo.InvariantCulture));
        }
        static string Enc(string value)
        {
            // UTF-8 then Base64, the encoding that Dec reverses; null is treated as an empty
            // string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }
        static string Dec(string value)
        {
            // Text that is not valid Base64 is logged and decoded as an empty string instead of
            // throwing.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? "")); }
            catch (Exception ex) { LogLine("[BellaDex] Dec : " + ex.Message); return ""; }
        }
        static string[] SplitTextLines(string text)
        {
            List<string> lines = new List<string>();
            // Normalizes CRLF and lone CR to LF, then keeps trimmed non-empty lines. For example,
            // "a\r\n\r\n b " gives ["a", "b"].
            string normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string raw in normalized.Split('\n'))
            {
                string t = raw.Trim();
                if (t.Length > 0) lines.Add(t);
            }
            return lines.ToArray();
        }

        string ProductKey(DemoProduct product)
        {
            // The key is assigned lazily on first request and then stored on the product, so it
            // stays stable even if the name changes later.
            if (String.IsNullOrWhiteSpace(product.AdminKey)) product.AdminKey = MakeUniqueProductKey(product.Name, product);
            return product.AdminKey;
        }
        string MakeUniqueProductKey(string name, DemoProduct ignoredProduct)
        {
            string baseKey = Slug(name);
            string candidate = baseKey;
            int n = 2;
            bool conflict;
            // Each clash bumps the suffix and rescans all products from the start, skipping the
            // product being keyed. With "zelda" and "zelda-2" taken, name "Zelda" tries "zelda",
            // then "zelda-2", and returns "zelda-3". Keys are compared case-insensitively.
            do
            {
                conflict = false;
                for (int i = 0; i < products.Count; i++)
                {
                    DemoProduct existing = products[i];
                    if (object.ReferenceEquals(existing, ignoredProduct)) continue;
                    if (String.Equals(existing.AdminKey, candidate, StringComparison.OrdinalIgnoreCase))
                    {
                        conflict = true;
                        candidate = baseKey + "-" + n;
                        n++;
                        break;
                    }
                }
            } while (conflict);
            return candidate;
        }
        static string Slug(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "product";
            StringBuilder sb = new StringBuilder();
            bool dash = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = Char.ToLowerInvariant(value[i]);
                // Only ASCII letters and digits are kept, lowercased. Any run of other characters,
                // accented letters included, becomes a single dash.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); dash = false; }
                else if (!dash) { sb.Append('-'); dash = true; }
            }
            // Leading and trailing dashes are trimmed, and an empty result falls back to
            // "product". "Pokémon Écarlate!" gives "pok-mon-carlate", and "!!!" gives "product".
            string result = sb.ToString().Trim('-');
            return result.Length == 0 ? "product" : result;
        }
        static string SafeTrim(string value)
        {
            return value == null ? "" : value.Trim();
        }
        static string DefaultIfBlank(string value, string fallback)
        {
            string t = SafeTrim(value);
            return String.IsNullOrWhiteSpace(t) ? fallback : t;
        }
        void OpenAdmin()
        {
            NoteStaffPresence();
            lastActivity = DateTime.Now;
            Cursor = Cursors.Arrow;
            HideComparator();
            if (comparerButton != null) comparerButton.Visibility = Visibility.Collapsed;
            currentCategoryFilter = "";
            // Every opening starts as a non-staff session behind the password prompt, with the
            // editor hidden until login.
            adminStaffSession = false;
            if (adminSimpleModeBox != null)
            {
                adminSimpleModeBox.IsEnabled = true;
                adminSimpleModeBox.Opacity = 1;
            }
            adminFeedback.Text = "";
            ClearAdminPasswordInput();
            SetAdminPasswordVisibility(false);
            UpdateAdminLoginAttemptsLabel();
            adminLoginPanel.Visibility = Visibility.Visible;
            adminEditorPanel.Visibility = Visibility.Collapsed;
            // Every admin control is reloaded from the live settings, so nothing left from an
            // earlier session is shown.
            adminRotationBox.Text = rotationSeconds.ToString();
            SyncAdminMotionControls();
            SyncAdminLayoutControls();
            SyncAdminExperienceControls();
            adminStatus.Text = "";
            RefreshAdminProductList();
            RefreshAdminStaffProductPicker();
            RefreshAdminCategoryRefList();
            adminLayer.Visibility = Visibility.Visible;
            // Topmost is dropped while the admin is open; CloseAdmin restores it unless in
            // windowed test mode.
            Topmost = false;
            ShowMissingFilesWarningOnce();
            UpdateAdminLoginLockState();
            FocusAdminPasswordInput();
        }
        void OpenAdminForExit()
        {
            OpenAdmin();
            if (adminFeedback != null)
            {
                // Explains which password minimizes and which one ends the app, matching the two
                // paths in ConfirmExitFromAdmin.
                adminFeedback.Foreground = Solid("#FFF071");
                adminFeedback.Text = "Mot de passe magasin = réduire la borne (accès au PC, l'app reste active en arrière-plan et se réaffiche après inactivité). Mot de passe administrateur = fermer complètement la borne. Puis « Quitter / réduire ».";
            }
        }
        void CloseAdmin()
        {
            // Closing is abandoned if the user cancels the unsaved-changes prompt or the save
            // fails.
            if (!ConfirmUnsavedAdminChanges()) return;
            adminLayer.Visibility = Visibility.Collapsed;
            if (!windowedTestMode) Topmost = true;
            // The cursor is hidden again only when the kiosk is idle.
            if (isIdle)
                Cursor = Cursors.None;
            if (staffTracePending)
            {
                staffTracePending = false;
                ReportCheckInAsync();
            }
        }
    }
}
