/*
 * Runs the product admin screen's preflight-and-save flow and a few housekeeping jobs around it.
 * SaveAdminProductWithPreflight calls RunProductPreflight. With no issues it saves at once through
 * SaveAdminProductFromForm; otherwise RenderPreflight lists the issues and, when none of them
 * blocks, offers a button that saves anyway. A save resynchronises its backing values, copies
 * assets, validates and clamps the numeric fields, writes every field onto a new or existing
 * DemoProduct, and can then rebuild the product list and pickers. Those views read the shared
 * products list, adminEditingProduct, adminStaffEditingProduct and the suppressStaffPriceChange
 * flag. The other jobs query and toggle the startup scheduled task through schtasks, purge stale
 * temp and pending installer files, and convert the tagline between rich and plain text.
 */
using System;
using System.IO.Compression;
using System.Windows;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Admin form controls. Several methods here return early when one of them is null, but
        /// SaveAdminProductFromForm reads the name, image, video and background boxes directly, so
        /// those must be assigned before a save.
        /// </summary>
        private System.Windows.Controls.TextBox adminBackgroundBox;
        private System.Windows.Controls.TextBox adminImageBox;
        private System.Windows.Controls.TextBox adminNameBox;
        /// <summary>
        /// Cleared and refilled by RenderPreflight on each call. It holds the title line, one line
        /// per issue and, for non-blocking results, the "save anyway" button.
        /// </summary>
        private System.Windows.Controls.StackPanel adminPreflightList;
        /// <summary>
        /// Made visible by RenderPreflight and collapsed again just before each save path calls
        /// SaveAdminProductFromForm.
        /// </summary>
        private System.Windows.Controls.Border adminPreflightPanel;
        /// <summary>
        /// One Border row per entry of products, in the same order; each row and its inner grid
        /// keep the row's CheckBox in Tag.
        /// </summary>
        private System.Windows.Controls.StackPanel adminProductList;
        private System.Windows.Controls.ComboBox adminProductPickerBox;
        private System.Windows.Controls.ComboBox adminStaffProductPickerBox;
        /// <summary>
        /// Its FlowDocument is serialised whole to XAML on save, so any formatting typed here is
        /// kept in the stored tagline.
        /// </summary>
        private System.Windows.Controls.RichTextBox adminTaglineBox;
        private System.Windows.Controls.TextBox adminVideoBox;

        // V1.2.83 – Etat de démarrage de la tâche planifiée via schtasks /Query
        // (fonctionne aussi en NON ADMIN, contrairement à Get-ScheduledTask).
        // On lit le champ "Mode d'exécution" : s'il contient "Disabled" ou "Désactivé", ou si on n'a pas
        // pu lire la sortie (schtasks manquant/erreur), la tâche est considérée comme inactive.
        private bool IsStartupEnabled()
        {
            int code;
            string so, se;
            // A false return from RunSchtasks and a non-zero exit code are both read as "not
            // enabled", so a missing task and a failed query look the same to callers;
            // StartupTaskState tells them apart through TaskExists.
            if (!RunSchtasks("/Query /TN \"SelriMexKioskDemo\" /FO LIST", out code, out so, out se) || code != 0)
            {
                // Tâche absente ou erreur de lecture : "non activé"
                return false;
            }
            if (so.IndexOf("Disabled", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Cas EN : "Disabled"
                return false;
            }
            if (so.IndexOf("sactiv", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Cas FR : "Désactivé" attrapé sans dépendre de l'accent
                return false;
            }
            // Any other successful output counts as enabled, including one where neither marker
            // appears at all.
            return true;
        }

        /// <summary>
        /// Returns true only when three things hold: the task exists, schtasks /Change exits with
        /// 0, and a fresh query reports the requested state. For example, asking to enable while
        /// the query still shows "Disabled" logs the mismatch and returns false even though the
        /// change command was accepted.
        /// </summary>
        private bool ApplyStartupSetting(bool enabled)
        {
            if (!TaskExists())
            {
                // Tâche absente (mode portable : on ne crée jamais de tâche sans privilèges).
                // No-op propre, état inchangé, raison journalisée via LogLine.
                LogLine("[BellaDex] ApplyStartupSetting : " + "tache planifiee \"SelriMexKioskDemo\" ABSENTE (mode portable ou installation incomplete)" + " — demande '" + (enabled ? "activer" : "desactiver") + "' sans effet.");
                return false;
            }
            int code;
            string so, se;
            // The switch becomes "/ENABLE" or "/DISABLE" from the flag; no task is ever created
            // here, only an existing one is toggled.
            if (!RunSchtasks("/Change /TN \"SelriMexKioskDemo\" /" + (enabled ? "ENABLE" : "DISABLE"), out code, out so, out se) || code != 0)
            {
                LogLine("[BellaDex] schtasks /Change exit " + code + " : " + SafeTrim(se) + " (droits insuffisants ? la tache appartient a l'installateur)");
                return false;
            }
            // Vérifie avec schtasks /Query (fiable en non-admin)
            bool confirmed = (IsStartupEnabled() == enabled);
            if (!confirmed)
            {
                LogLine("[BellaDex] ApplyStartupSetting : /Change accepte mais etat NON confirme a la relecture.");
            }
            return confirmed;
        }

        // V1.2.84 : nettoyage en tâche de fond des fichiers temporaires tbkiosk-* de %TEMP%
        // ayant plus de 24 h, pour ne jamais toucher un fichier encore utilisé.
        private void PurgeStaleTempFiles()
        {
            // The scan and deletes run on a thread-pool thread so the caller is not held up by
            // disk work; LogLine is therefore called from that background thread.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object param0)
            {
                try
                {
                    // The cutoff uses local time. Called at 10:00, it deletes a file last written
                    // at 09:30 the previous day and keeps one written at 11:00 that day.
                    DateTime cutoff = DateTime.Now.AddDays(-1);
                    int purged = 0;
                    // The search pattern is applied to the top level of the temp folder only;
                    // subfolders are not scanned.
                    foreach (string f in System.IO.Directory.GetFiles(System.IO.Path.GetTempPath(), "tbkiosk-*"))
                    {
                        // Each file has its own try, so a locked or vanished file is skipped
                        // without stopping the loop and is not counted as purged.
                        try
                        {
                            if (System.IO.File.GetLastWriteTime(f) < cutoff)
                            {
                                System.IO.File.Delete(f);
                                purged++;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Nothing is logged when no file qualified, which avoids a log line on every
                    // call.
                    if (purged > 0)
                    {
                        LogLine("[BellaDex] " + purged + " fichier(s) temporaire(s) ancien(s) supprime(s).");
                    }
                }
                catch (Exception tempEx)
                {
                    // Reached only for failures outside the per-file loop, such as the temp folder
                    // listing itself failing.
                    LogLine("[BellaDex] PurgeStaleTempFiles : " + tempEx.Message);
                }
                return;
            });
        }

        // V1.2.84 : les fichiers d'installation en attente sous data\update\ sont supprimés
        // seulement si le dernier lancement de l'installateur date d'au moins 10 minutes.
        private void CleanupPendingUpdateSetup()
        {
            // Skips cleanup while an installer may still be reading these files. For example, an
            // installer launched at 09:55 and a call at 10:03 gives 8 minutes, so nothing is
            // deleted.
            if ((DateTime.Now - updateLaunchedAt).TotalMinutes < 10d)
            {
                return;
            }
            // One try covers all three deletes, so an exception on an earlier file leaves the
            // later ones in place until a following call, and the error is not reported.
            try
            {
                string pendingFile = System.IO.Path.Combine(dataDir, "update", "pending-setup.exe");
                if (System.IO.File.Exists(pendingFile))
                {
                    System.IO.File.Delete(pendingFile);
                }
                string inboxFile = System.IO.Path.Combine(dataDir, "update", "inbox", "pending-setup.exe");
                if (System.IO.File.Exists(inboxFile))
                {
                    System.IO.File.Delete(inboxFile);
                }
                string reqFile = System.IO.Path.Combine(dataDir, "update", "inbox", "request.json");
                if (System.IO.File.Exists(reqFile))
                {
                    System.IO.File.Delete(reqFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks existence first because IsStartupEnabled alone returns false both for a missing
        /// task and for a disabled one; this gives the three distinct strings "absent", "disabled"
        /// and "enabled".
        /// </summary>
        private string StartupTaskState()
        {
            if (!TaskExists())
            {
                return "absent";
            }
            if (!IsStartupEnabled())
            {
                return "disabled";
            }
            return "enabled";
        }

        // V1.2.52 – Récupère la valeur sérialisée du slogan depuis le RichTextBox Admin.
        // Retourne la chaîne XAML du FlowDocument si l'utilisateur a saisi du texte, sinon chaîne vide.
        private string GetAdminTaglineValue()
        {
            if (adminTaglineBox == null)
            {
                return "";
            }
            // A TextRange spanning the whole document yields its plain text; it is used only to
            // decide whether anything meaningful was typed.
            System.Windows.Documents.TextRange range = new System.Windows.Documents.TextRange(adminTaglineBox.Document.ContentStart, adminTaglineBox.Document.ContentEnd);
            string plain = SafeTrim(range.Text);
            // Whitespace-only input returns "", so the save path's DefaultIfBlank substitutes the
            // default tagline instead of storing an empty document.
            if (string.IsNullOrWhiteSpace(plain))
            {
                return "";
            }
            try
            {
                // Saves the entire FlowDocument as XAML, keeping fonts, colours and paragraphs for
                // later reloading through SetAdminTaglineValue.
                return System.Windows.Markup.XamlWriter.Save(adminTaglineBox.Document);
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] GetAdminTaglineValue : " + ex.Message);
                // If serialisation fails, the trimmed plain text is returned instead, so the
                // tagline survives without its formatting.
                return plain;
            }
        }

        // V1.2.52 – Charge une valeur (XAML FlowDocument ou texte plain) dans le
        // RichTextBox Admin du slogan.
        private void SetAdminTaglineValue(string value)
        {
            if (adminTaglineBox == null)
            {
                return;
            }
            // Replaces the box's whole Document rather than editing it, with size 14 and the given
            // brush passed as the creation defaults.
            adminTaglineBox.Document = CreateFlowDocumentFromValue(value, 14d, Solid("#21194D"));
        }

        // V1.2.52 – Renvoie le texte brut d'une valeur (XAML ou plain) pour affichage
        // dans les cartes produit (le slogan reste plain côté carte).
        private string GetPlainTextFromRichValue(string value)
        {
            // Builds a throwaway document only to read its text back; the brush passed has no
            // effect on the string returned.
            System.Windows.Documents.FlowDocument doc = CreateFlowDocumentFromValue(value, 14d, System.Windows.Media.Brushes.White);
            System.Windows.Documents.TextRange range = new System.Windows.Documents.TextRange(doc.ContentStart, doc.ContentEnd);
            return SafeTrim(range.Text);
        }

        // V1.2.71 – Pré-vérification (non destructive) : le champ chemin image résout-il vers un fichier existant ?
        // Accepte un chemin absolu existant OU un nom de fichier présent dans le dossier image du produit.
        private bool PreflightImageResolves(string value)
        {
            // An empty value counts as resolving because the caller reports an empty field
            // separately.
            string v = SafeTrim(value);
            if (v.Length == 0)
            {
                // This keeps a blank field from ever being reported as "not found".
                return true;
            }
            // Any exception, for example from a path string the IO calls reject, also counts as
            // resolving, so preflight never blocks because of the check itself.
            try
            {
                if (System.IO.File.Exists(v))
                {
                    return true;
                }
                // Only the file-name part is tried in imageDir. For example, "C:\old\logo.png"
                // passes when imageDir contains logo.png, even though the original folder is gone.
                return System.IO.File.Exists(System.IO.Path.Combine(imageDir, System.IO.Path.GetFileName(v)));
            }
            catch
            {
                return true;
            }
        }

        // V1.2.71 – Résolution vidéo : chemin absolu existant OU nom de fichier
        // résolvable via ResolveVideoPath.
        private bool PreflightVideoResolves(string value)
        {
            string v = SafeTrim(value);
            if (v.Length == 0)
            {
                return true;
            }
            try
            {
                if (System.IO.File.Exists(v))
                {
                    return true;
                }
                // Tries the absolute path first, then hands only the file name to ResolveVideoPath
                // and treats a null result as not found.
                return ResolveVideoPath(System.IO.Path.GetFileName(v)) != null;
            }
            catch
            {
                return true;
            }
        }

        // V1.2.73 – Résolution audio : mêmes règles que PreflightVideoResolves.
        // Chemin absolu existant OU nom de fichier résolvable via ResolveAudioPath.
        private bool PreflightAudioResolves(string value)
        {
            string v = SafeTrim(value);
            if (v.Length == 0)
            {
                return true;
            }
            try
            {
                if (System.IO.File.Exists(v))
                {
                    return true;
                }
                // Same order as the video check: the absolute path first, then the bare file name
                // through ResolveAudioPath, with null meaning not found.
                return ResolveAudioPath(System.IO.Path.GetFileName(v)) != null;
            }
            catch
            {
                return true;
            }
        }

        // V1.2.71 – Calcule la liste des anomalies du formulaire produit (nom, prix, image, vidéo, fond, audio). Ne modifie rien :
        // sert uniquement à pré-vérifier avant un enregistrement. Bloquants = nom vide, prix non numériques, image introuvable
        // → l'utilisateur doit corriger ; non bloquants = image absente, vidéo/fond/audio introuvables, prix non saisis
        // → simple info, l'utilisateur peut passer outre.
        private System.Collections.Generic.List<PreflightIssue> RunProductPreflight()
        {
            // Issues are appended in field order, and RenderPreflight shows them in that same
            // order.
            System.Collections.Generic.List<PreflightIssue> issues = new System.Collections.Generic.List<PreflightIssue>();
            if (adminNameBox != null && SafeTrim(adminNameBox.Text).Length == 0)
            {
                issues.Add(new PreflightIssue(true, "Le nom du produit est obligatoire.", adminNameBox));
            }
            // Prices are checked only while the price zone checkbox is ticked; with it unticked,
            // even invalid price text raises no issue here.
            if (adminPriceEnabledBox != null && adminPriceEnabledBox.IsChecked == true)
            {
                string pub = SafeTrim(adminPublicPriceBox != null ? adminPublicPriceBox.Text : "");
                string store = SafeTrim(adminStorePriceBox != null ? adminStorePriceBox.Text : "");
                double parsed;
                // Only the success of the parse matters here; the parsed value is discarded, and
                // the save path stores the trimmed text itself.
                if (pub.Length > 0 && !TryParsePriceValue(pub, out parsed))
                {
                    issues.Add(new PreflightIssue(true, "Le prix public « " + pub + " » n'est pas un nombre valide (ex : 199,99).", adminPublicPriceBox));
                }
                if (store.Length > 0 && !TryParsePriceValue(store, out parsed))
                {
                    issues.Add(new PreflightIssue(true, "Le prix magasin « " + store + " » n'est pas un nombre valide (ex : 149,99).", adminStorePriceBox));
                }
                // Both fields empty is only a warning. One empty field beside a valid one raises
                // nothing.
                if (pub.Length == 0 && store.Length == 0)
                {
                    issues.Add(new PreflightIssue(false, "La zone prix est activée mais aucun prix n'est saisi.", adminPublicPriceBox));
                }
            }
            if (adminImageBox != null)
            {
                // V1.2.72 – Champ VIDE : simple info (visuel générique affiché) ; champ non vide qui ne résout vers aucun
                // fichier (absolu ou relatif au dossier image) : bloquant, le visuel principal est critique.
                string img = SafeTrim(adminImageBox.Text);
                // An empty image is a warning, but a non-empty name that resolves nowhere is
                // blocking. "a.png" missing both as typed and in imageDir therefore stops the
                // save.
                if (img.Length == 0)
                {
                    issues.Add(new PreflightIssue(false, "Aucune image produit : un visuel générique sera affiché.", adminImageBox));
                }
                else if (!PreflightImageResolves(img))
                {
                    issues.Add(new PreflightIssue(true, "Image introuvable : « " + System.IO.Path.GetFileName(img) + " » (visuel principal manquant).", adminImageBox));
                }
            }
            if (adminVideoBox != null)
            {
                string vid = SafeTrim(adminVideoBox.Text);
                // A missing video is only a warning, which matches the save path keeping an
                // unresolved video name exactly as typed.
                if (vid.Length > 0 && !PreflightVideoResolves(vid))
                {
                    issues.Add(new PreflightIssue(false, "Vidéo introuvable : « " + System.IO.Path.GetFileName(vid) + " ».", adminVideoBox));
                }
            }
            if (adminBackgroundBox != null)
            {
                string bg = SafeTrim(adminBackgroundBox.Text);
                // Backgrounds are checked against imageDir because the save path copies them into
                // that same folder.
                if (bg.Length > 0 && !PreflightImageResolves(bg))
                {
                    issues.Add(new PreflightIssue(false, "Fond introuvable : « " + System.IO.Path.GetFileName(bg) + " ».", adminBackgroundBox));
                }
            }
            // V1.2.73 – Audio :
            // les pistes sont dans la collection adminAudioTracks (UI) ; on vérifie donc cette collection,
            // pas la textbox adminAudioBox.
            if (adminAudioTracks != null)
            {
                // Each audio track is checked separately, so two missing tracks give two issues.
                // Null entries and blank file names are skipped.
                foreach (AudioDemo track in adminAudioTracks)
                {
                    if (track == null)
                    {
                        continue;
                    }
                    string au = SafeTrim(track.FileName);
                    if (au.Length > 0 && !PreflightAudioResolves(au))
                    {
                        // There is no single control to focus for a track, so the issue carries
                        // null and RenderPreflight never focuses for it.
                        issues.Add(new PreflightIssue(false, "Audio introuvable : « " + System.IO.Path.GetFileName(au) + " ».", null));
                    }
                }
            }
            return issues;
        }

        // V1.2.70 – Enregistrement garde-fou : formulaire propre → enregistrement direct, sinon affichage des anomalies.
        private void SaveAdminProductWithPreflight()
        {
            // A clean form hides any panel left from an earlier attempt and saves directly with a
            // full UI refresh.
            System.Collections.Generic.List<PreflightIssue> issues = RunProductPreflight();
            if (issues.Count == 0)
            {
                if (adminPreflightPanel != null)
                {
                    adminPreflightPanel.Visibility = Visibility.Collapsed;
                }
                SaveAdminProductFromForm(true);
                return;
            }
            bool hasBlocking = false;
            // One blocking issue is enough to make the whole panel blocking. For example, one bad
            // price plus two missing media files gives the red panel with no "save anyway" button.
            foreach (PreflightIssue i in issues)
            {
                if (i.Blocking)
                {
                    hasBlocking = true;
                    break;
                }
            }
            RenderPreflight(issues, hasBlocking);
        }

        private void RenderPreflight(System.Collections.Generic.List<PreflightIssue> issues, bool blocking)
        {
            // Without both containers there is nowhere to show issues, so the save is neither
            // performed nor reported.
            if (adminPreflightPanel == null || adminPreflightList == null)
            {
                return;
            }
            // Clearing first keeps repeated save attempts from stacking old titles, lines and
            // buttons.
            adminPreflightList.Children.Clear();
            adminPreflightPanel.Background = Solid(blocking ? "#FDEAEA" : "#FBF2DE");
            System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock {
                Text = (blocking ? "Corrigez ces points avant d'enregistrer :" : "Vérifiez ces points avant d'enregistrer :"),
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 14, Foreground = Solid(blocking ? "#8A1C1C" : "#8A5A00"),
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            adminPreflightList.Children.Add(title);
            foreach (PreflightIssue issue in issues)
            {
                // The leading marker tells blocking issues ("●") from warnings ("▲") within the
                // same list.
                System.Windows.Controls.TextBlock line = new System.Windows.Controls.TextBlock {
                    Text = (issue.Blocking ? "● " : "▲ ") + issue.Message,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14, LineHeight = DeviceMinPingSeconds, Foreground = Solid(issue.Blocking ? "#8A1C1C" : "#8A5A00"),
                    Margin = new System.Windows.Thickness(0, 2, 0, 2)
                };
                adminPreflightList.Children.Add(line);
            }
            if (!blocking)
            {
                // The override button calls SaveAdminProductFromForm directly, skipping preflight.
                // A new button and handler are made on each render, and the cleared list drops the
                // old ones.
                System.Windows.Controls.Button continueBtn = BuildActionButton("Enregistrer quand même", "#C98A00", "#FFFFFF");
                continueBtn.Margin = new System.Windows.Thickness(0, 10, 0, 0);
                continueBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                continueBtn.Click += delegate {
                    if (adminPreflightPanel != null)
                    {
                        adminPreflightPanel.Visibility = Visibility.Collapsed;
                    }
                    SaveAdminProductFromForm(true);
                };
                adminPreflightList.Children.Add(continueBtn);
            }
            else
            {
                // Focuses the first blocking issue that carries a control. The break in both try
                // and catch means only one Focus attempt is made, even if it throws.
                foreach (PreflightIssue issue in issues)
                {
                    if (issue.Blocking && issue.Focus != null)
                    {
                        try
                        {
                            issue.Focus.Focus();
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            adminPreflightPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns false and leaves the product untouched on any failure up to the field writes. It
        /// relies on the form controls being assigned, and the copies and conversions are finished
        /// before any field is changed.
        /// </summary>
        private bool SaveAdminProductFromForm(bool refreshUi)
        {
            // 1.2.69 – Filet de sécurité Famille : resynchroniser ici depuis le combo, quel que soit le chemin d'appel.
            SyncAdminCategoryBackingFromCombo();
            // V1.2.83 – Description fusionnée au slogan : resynchroniser le slogan depuis la zone Description
            // avant validation/sauvegarde.
            SyncAdminTaglineBackingFromDescription();
            // V1.2.89 – Points forts resynchronisés depuis le RichTextBox natif.
            SyncAdminHighlightsBackingFromRichBox();
            // The name is checked again here because the override button and other callers can
            // reach this method without preflight.
            string name = SafeTrim(adminNameBox.Text);
            if (string.IsNullOrWhiteSpace(name))
            {
                FocusAdminRequiredError(adminNameBox, "Nom du produit");
                return false;
            }
            string imageFile;
            string videoFile;
            string backgroundFile;
            AudioDemo[] audioDemos;
            // Asset copying happens before any field of the product is touched, so a copy failure
            // leaves the existing product unchanged. A video or background name that matches no
            // file is kept as typed, as the audio tracks are; only the image must resolve.
            try
            {
                string video = SafeTrim(adminVideoBox.Text);
                string background = SafeTrim(adminBackgroundBox.Text);
                // The image always goes through CopyOrKeepAsset, with the current product's file
                // (null when creating) and the name slug passed along; any exception lands in the
                // catch below.
                imageFile = CopyOrKeepAsset(SafeTrim(adminImageBox.Text), imageDir, adminEditingProduct == null ? null : adminEditingProduct.ImageFile, Slug(name), false, "Image produit");
                // For example, "intro.mp4" found neither in videoDir nor as a full path is stored
                // as "intro.mp4" unchanged, while an empty or existing name goes through
                // CopyOrKeepAsset with the "-video" suffix.
                videoFile = video.Length > 0 && !System.IO.File.Exists(System.IO.Path.Combine(videoDir, video)) && !System.IO.File.Exists(video) ? video : CopyOrKeepAsset(video, videoDir, adminEditingProduct == null ? null : adminEditingProduct.VideoFile, Slug(name) + "-video", false, "Video produit");
                backgroundFile = background.Length > 0 && !System.IO.File.Exists(System.IO.Path.Combine(imageDir, background)) && !System.IO.File.Exists(background) ? background : CopyOrKeepAsset(background, imageDir, adminEditingProduct == null ? null : adminEditingProduct.BackgroundFile, Slug(name) + "-background", false, "Background produit");
                audioDemos = BuildAudioDemosFromAdminTracks(name);
            }
            catch (Exception ex)
            {
                // The exception message is shown in the status line as well as logged, and the
                // product keeps its previous values.
                LogLine("[BellaDex] SaveAdminProductFromForm : " + ex.Message);
                adminStatus.Text = ex.Message;
                // V1.2.69 – Signale l'échec de l'enregistrement à l'utilisateur.
                ShowAdminSaveError();
                return false;
            }
            // Empty highlight or metric text falls back to a single default line in the same
            // "label|text" pipe format the other lines use.
            string[] highlights = SplitTextLines(adminHighlightsBox.Text);
            if (highlights.Length == 0)
            {
                highlights = new string[] { "Demo locale|Produit ajoute depuis l'administration." };
            }
            string[] metrics = SplitTextLines(adminMetricsBox.Text);
            if (metrics.Length == 0)
            {
                metrics = new string[] { "Demo|Active" };
            }
            // Scale is parsed, then clamped instead of rejected. For example, "3" is stored as 2.8
            // and "0.1" as 0.25.
            double productScale;
            if (!TryParseFlexibleDouble(adminProductScaleBox.Text, out productScale))
            {
                adminStatus.Text = "Taille du visuel invalide. Saisissez un nombre entre 0.25 et 2.80.";
                adminProductScaleBox.Focus();
                return false;
            }
            productScale = ClampDouble(productScale, 0.25, 2.8);
            double videoOpacity;
            if (!TryParseFlexibleDouble(adminVideoOpacityBox.Text, out videoOpacity))
            {
                adminStatus.Text = "Fondu video invalide. Saisissez un nombre entre 0 et 1.";
                adminVideoOpacityBox.Focus();
                return false;
            }
            // An opacity of "1.5" is stored as 1 and "-0.2" as 0.
            videoOpacity = ClampDouble(videoOpacity, 0d, 1d);
            // An empty box leaves 0, which stands for the global duration. Text that is present
            // but not an integer is rejected.
            int displaySeconds = 0;
            if (adminProductDurationBox != null && !string.IsNullOrWhiteSpace(adminProductDurationBox.Text) && !int.TryParse(adminProductDurationBox.Text, out displaySeconds))
            {
                adminStatus.Text = "Duree d'affichage invalide. Saisissez 0 pour utiliser la duree globale ou un nombre de secondes.";
                adminProductDurationBox.Focus();
                return false;
            }
            // Zero and negative values become 0, for example "-5" gives 0; positive values go
            // through ClampRotationSeconds.
            displaySeconds = displaySeconds <= 0 ? 0 : ClampRotationSeconds(displaySeconds);
            // Starts from the global intensity, so a missing box keeps that value, which is still
            // clamped below.
            double productMotionIntensityValue = productMotionIntensity;
            if (adminProductMotionIntensityBox != null && !TryParseFlexibleDouble(adminProductMotionIntensityBox.Text, out productMotionIntensityValue))
            {
                adminStatus.Text = "Amplitude d'animation invalide. Saisissez un nombre entre 1 et 24.";
                adminProductMotionIntensityBox.Focus();
                return false;
            }
            productMotionIntensityValue = ClampDouble(productMotionIntensityValue, 1d, DefaultMainHeadlineFontSize);
            // Starts from the global motion period, so a missing speed box keeps that value, which
            // is still clamped below.
            double productMotionSecondsValue = productMotionSeconds;
            if (adminProductMotionSpeedBox != null && !TryParseFlexibleDouble(adminProductMotionSpeedBox.Text, out productMotionSecondsValue))
            {
                adminStatus.Text = "Rythme d'animation invalide. Saisissez un nombre entre 2 et 12.";
                adminProductMotionSpeedBox.Focus();
                return false;
            }
            productMotionSecondsValue = ClampDouble(productMotionSecondsValue, 2d, GeoRefreshHours);
            // Captured before adminEditingProduct is reassigned, so the status text can still tell
            // an addition from an edit.
            bool isCreatingProduct = adminEditingProduct == null;
            DemoProduct product = adminEditingProduct;
            // A new product is added to products before the shared writes below, which set its
            // fields again. An edited product is changed in place, so the object already in
            // products is updated directly.
            if (product == null)
            {
                product = new DemoProduct(name, "", "", "", imageFile, videoFile, audioDemos, highlights, metrics);
                product.BackgroundFile = backgroundFile;
                // MakeUniqueProductKey receives the new product itself, alongside the name.
                product.AdminKey = MakeUniqueProductKey(name, product);
                product.IsCustom = true;
                product.IsActive = true;
                products.Add(product);
            }
            product.Name = name;
            product.Category = DefaultIfBlank(adminCategoryBox.Text, "Produit SelriMex");
            // 1.2.69 – La clé de famille est écrite à chaque création/édition.
            if (adminFamilyComboBox != null) { product.CategoryKey = FamilyLabelToKey(adminFamilyComboBox.SelectedItem as string); }
            product.Tagline = DefaultIfBlank(GetAdminTaglineValue(), "Demo interactive locale.");
            product.Platform = DefaultIfBlank(adminPlatformBox.Text, "Compatible PC");
            product.ImageFile = imageFile;
            product.VideoFile = videoFile;
            product.BackgroundFile = backgroundFile;
            product.AudioDemos = audioDemos;
            product.Highlights = highlights;
            product.Metrics = metrics;
            product.ProductScale = productScale;
            // Position comes from the draft values held on the form rather than from a text box.
            product.ProductX = adminDraftProductX;
            product.ProductY = adminDraftProductY;
            product.VideoOpacity = videoOpacity;
            product.DisplaySeconds = displaySeconds;
            // Without its control, each motion setting falls back to the matching global value.
            product.MotionEnabled = adminProductMotionEnabledBox != null ? adminProductMotionEnabledBox.IsChecked == true : productMotionEnabled;
            product.MotionMode = NormalizeMotionMode(adminProductMotionModeBox != null && adminProductMotionModeBox.SelectedItem != null ? adminProductMotionModeBox.SelectedItem.ToString() : productMotionMode);
            product.MotionIntensity = productMotionIntensityValue;
            product.MotionSeconds = productMotionSecondsValue;
            product.PriceEnabled = adminPriceEnabledBox != null && adminPriceEnabledBox.IsChecked == true;
            product.PublicPrice = SafeTrim(adminPublicPriceBox != null ? adminPublicPriceBox.Text : "");
            product.StorePrice = SafeTrim(adminStorePriceBox != null ? adminStorePriceBox.Text : "");
            // A missing strike or discount checkbox counts as ticked, so both default to true.
            product.ShowPublicPriceStrike = adminPriceStrikeBox == null || adminPriceStrikeBox.IsChecked == true;
            product.DiscountEnabled = adminDiscountBox == null || adminDiscountBox.IsChecked == true;
            // V1.2.59 - Style prix valeur par produit ('inherit' suit le global).
            if (adminPriceStyleBox != null)
            {
                product.PriceStyle = PricePerFicheOptionToValue(adminPriceStyleBox.SelectedItem == null ? PriceStyleInherit : adminPriceStyleBox.SelectedItem.ToString());
            }
            // Keeps the staff price form in step when it shows the same object that was just
            // saved.
            if (object.ReferenceEquals(product, adminStaffEditingProduct))
            {
                LoadProductIntoStaffPriceForm(product);
            }
            // The saved product becomes the one being edited, so a second save updates it rather
            // than adding a duplicate.
            adminEditingProduct = product;
            // Only with refreshUi are the config saved and the list, picker, selection and form
            // rebuilt. The toast and the dirty-flag reset happen either way.
            if (refreshUi)
            {
                SaveAdminConfig();
                RefreshAdminProductList();
                SelectProduct(products.IndexOf(product), false);
                LoadProductIntoAdminForm(product);
                adminStatus.Text = isCreatingProduct ? "Produit ajoute au carousel: " + name + "." : "Produit modifie: " + name + ".";
                MarkAdminSaved();
            }
            ShowAdminToast("✓ Produit enregistré : " + product.Name, true);
            adminFormDirty = false;
            UpdateAdminDirtyIndicator();
            return true;
        }

        /// <summary>
        /// With no list built, only reports whether any product is active. Otherwise each row's
        /// checkbox state is copied into its product first, and false is returned when every row is
        /// OFF.
        /// </summary>
        private bool ApplyAdminProductListState()
        {
            bool any = false;
            if (adminProductList == null)
            {
                for (int i = 0; i < products.Count; i++)
                {
                    any = any || products[i].IsActive;
                }
                return any;
            }
            for (int i = 0; i < adminProductList.Children.Count; i++)
            {
                System.Windows.Controls.CheckBox check = GetAdminProductCheckBox(adminProductList.Children[i]);
                if (check != null)
                {
                    // Each CheckBox holds its product in Tag, as set by RefreshAdminProductList;
                    // rows without a checkbox or product are skipped.
                    DemoProduct product = check.Tag as DemoProduct;
                    if (product != null)
                    {
                        product.IsActive = check.IsChecked == true;
                        any = any || product.IsActive;
                    }
                }
            }
            return any;
        }

        private void RefreshAdminProductList()
        {
            if (adminProductList == null)
            {
                return;
            }
            // The whole list is rebuilt from products on every call, so row order and position
            // numbers always follow the list's current order.
            adminProductList.Children.Clear();
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct product = products[i];
                System.Windows.Controls.Border row = new System.Windows.Controls.Border();
                row.DataContext = product;
                // The product being edited gets its own background and border brushes, so it
                // stands out from the other rows.
                row.Background = object.ReferenceEquals(product, adminEditingProduct) ? Solid("#F5EEFF") : Solid("#FFFFFF");
                row.BorderBrush = object.ReferenceEquals(product, adminEditingProduct) ? Solid(DefaultButtonGradientStartColor) : Solid("#E5D9F4");
                row.BorderThickness = new System.Windows.Thickness(1d);
                row.CornerRadius = new System.Windows.CornerRadius(14d);
                row.Padding = new System.Windows.Thickness(GeoRefreshHours);
                row.Margin = new System.Windows.Thickness(0d, 0d, 0d, 10d);
                row.AllowDrop = true;
                row.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking a row loads it into the form and then rebuilds the list, so the
                // highlight moves to the newly selected product.
                row.MouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
                {
                    System.Windows.FrameworkElement source = sender as System.Windows.FrameworkElement;
                    DemoProduct selected = source == null ? null : source.DataContext as DemoProduct;
                    if (selected != null)
                    {
                        LoadProductIntoAdminForm(selected);
                        RefreshAdminProductList();
                    }
                };
                // Rows accept drops and carry drag handlers; the visible order here is taken from
                // products on every rebuild.
                row.PreviewMouseLeftButtonDown += BeginAdminProductDrag;
                row.PreviewMouseMove += ContinueAdminProductDrag;
                row.DragOver += OnAdminProductDragOver;
                row.Drop += OnAdminProductDrop;

                // Five columns: position badge, thumbnail, a star-sized text column that takes the
                // remaining width, the ON/OFF checkbox, and the grip.
                System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1d, System.Windows.GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                row.Child = grid;

                System.Windows.Controls.Border position = new System.Windows.Controls.Border();
                position.Background = Solid("#F8F4FF");
                position.BorderBrush = Solid("#E5D9F4");
                position.BorderThickness = new System.Windows.Thickness(1d);
                position.CornerRadius = new System.Windows.CornerRadius(GeoRefreshHours);
                position.Width = 34d;
                position.Height = 34d;
                position.Margin = new System.Windows.Thickness(0d, 0d, GeoRefreshHours, 0d);
                position.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                System.Windows.Controls.TextBlock positionText = new System.Windows.Controls.TextBlock();
                // The badge is one-based: the first product shows 1.
                positionText.Text = (i + 1).ToString();
                positionText.Foreground = Solid(DefaultButtonGradientStartColor);
                positionText.FontSize = 13d;
                positionText.FontWeight = System.Windows.FontWeights.Bold;
                positionText.TextAlignment = System.Windows.TextAlignment.Center;
                positionText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                positionText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                position.Child = positionText;
                grid.Children.Add(position);

                System.Windows.Controls.Border thumb = new System.Windows.Controls.Border();
                thumb.Width = 58d;
                thumb.Height = 42d;
                thumb.Background = Solid("#F3EFF9");
                thumb.BorderBrush = Solid("#E5D9F4");
                thumb.BorderThickness = new System.Windows.Thickness(1d);
                thumb.CornerRadius = new System.Windows.CornerRadius(10d);
                thumb.Margin = new System.Windows.Thickness(0d, 0d, GeoRefreshHours, 0d);
                thumb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                System.Windows.Controls.Image thumbImg = new System.Windows.Controls.Image();
                // A missing image file shows the placeholder instead, so the row layout stays the
                // same.
                thumbImg.Source = LoadProductImageOrPlaceholder(product.ImageFile);
                thumbImg.Stretch = System.Windows.Media.Stretch.Uniform;
                thumbImg.Margin = new System.Windows.Thickness(5d);
                thumb.Child = thumbImg;
                System.Windows.Controls.Grid.SetColumn(thumb, 1);
                grid.Children.Add(thumb);

                System.Windows.Controls.StackPanel textStack = new System.Windows.Controls.StackPanel();
                textStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                System.Windows.Controls.Grid.SetColumn(textStack, 2);
                grid.Children.Add(textStack);
                System.Windows.Controls.TextBlock nameText = new System.Windows.Controls.TextBlock();
                nameText.Text = product.Name;
                nameText.Foreground = Solid("#21194D");
                nameText.FontSize = 14d;
                nameText.FontWeight = System.Windows.FontWeights.Bold;
                nameText.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                textStack.Children.Add(nameText);
                System.Windows.Controls.TextBlock catText = new System.Windows.Controls.TextBlock();
                // Products created from the admin form carry IsCustom, which adds the " - ajoute"
                // suffix.
                catText.Text = product.Category + (product.IsCustom ? " - ajoute" : "");
                catText.Foreground = Solid("#6D668C");
                catText.FontSize = GeoRefreshHours;
                catText.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                catText.Margin = new System.Windows.Thickness(0d, 2d, 0d, 0d);
                textStack.Children.Add(catText);

                System.Windows.Controls.CheckBox check = new System.Windows.Controls.CheckBox();
                check.Tag = product;
                // The initial state is set before the Checked/Unchecked handlers are attached, so
                // building the list does not mark the form dirty.
                check.IsChecked = product.IsActive;
                check.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                check.Foreground = Solid("#21194D");
                check.FontSize = 13d;
                check.FontWeight = System.Windows.FontWeights.Bold;
                check.Content = product.IsActive ? "ON" : "OFF";
                check.Margin = new System.Windows.Thickness(14d, 0d, GeoRefreshHours, 0d);
                // Toggling writes IsActive straight into the product and only marks the form
                // dirty; it is persisted by a later config save.
                check.Checked += delegate
                {
                    product.IsActive = true;
                    check.Content = "ON";
                    MarkAdminFormDirty();
                };
                check.Unchecked += delegate
                {
                    product.IsActive = false;
                    check.Content = "OFF";
                    MarkAdminFormDirty();
                };
                System.Windows.Controls.Grid.SetColumn(check, 3);
                grid.Children.Add(check);

                // Both the grid and the row keep the checkbox in Tag, so code holding either
                // element can reach it.
                grid.Tag = check;
                row.Tag = check;
                System.Windows.Controls.TextBlock grip = new System.Windows.Controls.TextBlock();
                grip.Text = "|||";
                grip.Foreground = Solid("#B0A5C8");
                grip.FontSize = PriceFontSmall;
                grip.FontWeight = System.Windows.FontWeights.Bold;
                grip.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                grip.Margin = new System.Windows.Thickness(8d, 0d, 0d, 0d);
                System.Windows.Controls.Grid.SetColumn(grip, 4);
                grid.Children.Add(grip);
                adminProductList.Children.Add(row);
            }
            // 1.2.55 - A chaque réécriture de liste : liste produits + liste Réglages > Prix synchronisées.
            RefreshAdminProductPicker();
        }

        private void RefreshAdminProductPicker()
        {
            // Refreshes the main picker first, then the staff price picker, so both reflect the
            // rebuilt list.
            RefreshAdminProductPicker(adminProductPickerBox, adminEditingProduct);
            RefreshAdminStaffProductPicker();
        }

        /// <summary>
        /// Rebuilds the items from products and reselects the given product by reference. When that
        /// product is absent or null, the first item is chosen; an empty list leaves nothing
        /// selected.
        /// </summary>
        private void RefreshAdminProductPicker(System.Windows.Controls.ComboBox picker, DemoProduct selected)
        {
            if (picker == null)
            {
                return;
            }
            picker.Items.Clear();
            System.Windows.Controls.ComboBoxItem selectedItem = null;
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct product = products[i];
                System.Windows.Controls.ComboBoxItem item = new System.Windows.Controls.ComboBoxItem();
                item.Content = product.Name + " - " + product.Category;
                item.Tag = product;
                picker.Items.Add(item);
                if (object.ReferenceEquals(product, selected))
                {
                    selectedItem = item;
                }
            }
            if (selectedItem != null)
            {
                picker.SelectedItem = selectedItem;
            }
            else if (picker.Items.Count > 0)
            {
                picker.SelectedIndex = 0;
            }
        }

        // 1.2.55 - Liste déroulante de la section Réglages > Prix : reflète le produit en cours d'édition prix,
        // sinon adminEditingProduct, sinon le premier produit actif (et charge ses réglages prix).
        private void RefreshAdminStaffProductPicker()
        {
            if (adminStaffProductPickerBox == null)
            {
                return;
            }
            // The product currently in the price form is preferred, then the product being edited,
            // and only then the first active product.
            DemoProduct selected = adminStaffEditingProduct;
            if (selected == null)
            {
                selected = adminEditingProduct;
            }
            if (selected == null && products.Count > 0)
            {
                selected = products[GetFirstActiveIndex()];
            }
            // The flag makes LoadSelectedStaffPriceProduct ignore selection changes fired while
            // the items are rebuilt, so the rebuild alone does not reload the price form.
            suppressStaffPriceChange = true;
            RefreshAdminProductPicker(adminStaffProductPickerBox, selected);
            suppressStaffPriceChange = false;
            // The price form is reloaded only when the chosen product differs from the one it
            // already shows.
            if (selected != null && !object.ReferenceEquals(adminStaffEditingProduct, selected))
            {
                LoadProductIntoStaffPriceForm(selected);
            }
        }

        private void LoadSelectedStaffPriceProduct()
        {
            // Ignores changes made during a programmatic rebuild, and does nothing before the
            // picker exists.
            if (suppressStaffPriceChange || adminStaffProductPickerBox == null)
            {
                return;
            }
            System.Windows.Controls.ComboBoxItem selected = adminStaffProductPickerBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // With no selection, null is passed on to LoadProductIntoStaffPriceForm.
            DemoProduct product = selected == null ? null : selected.Tag as DemoProduct;
            LoadProductIntoStaffPriceForm(product);
        }
    }
}
