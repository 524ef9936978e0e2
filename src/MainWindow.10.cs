/*
 * Admin-side part of the main window: the diagnostics tab, configuration export, import and
 * publishing as zip archives, and builders for admin form widgets. Export and hub publishing both
 * call SaveAdminConfig and then WriteConfigZip, which packs the admin TSV and the media folders
 * under fixed entry names. Import runs in a set order: a name-only preview from
 * BuildImportDryRunSummary, then extraction through ResolveImportTargetPath, then
 * CollectMissingManifestMedia for media left out of light archives, then a restart. The form
 * builders record each input's placeholder and required-warning labels in two dictionaries so
 * other code can show or hide them later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Size threshold in bytes for a light export: 25 × 1024 × 1024 = 26214400, which matches
        /// the "&gt; 25 Mo" shown in the export prompt. Only files strictly larger than this are
        /// left out.
        /// </summary>
        private const long ExportHeavyMediaBytes = 26214400L;
        /// <summary>
        /// Root-level entry name that WriteConfigZip writes and ImportConfigurationFromZip matches
        /// case-insensitively. Both sides must use this constant, or the manifest will be extracted
        /// or ignored instead of read.
        /// </summary>
        private const string ExportManifestEntryName = "heavy-media-manifest.txt";
        /// <summary>
        /// Help texts keyed by short tooltip keys. The dictionary uses the default comparer, so
        /// lookups are case-sensitive, and a key that is not listed gives a plain label with no
        /// help icon.
        /// </summary>
        private static readonly Dictionary<string, string> _adminTooltips = new Dictionary<string, string>
        {
            { "attention", "Slide d'appel affiché en mode veille pour attirer les visiteurs vers la borne." },
            { "buttonstyle", "Aspect des boutons de la borne : couleur unie ou dégradé." },
            { "fade", "Opacité de la vidéo de fond : 0 = fond invisible, 1 = fond pleinement visible." },
            { "highlights", "Arguments affichés sur la fiche produit, un par ligne. Trois à cinq lignes courtes se lisent le mieux." },
            { "idlemode", "Sans interaction pendant un moment, la borne revient d'elle-même en mode veille." },
            { "image", "Image principale du produit, en PNG ou JPG de 5 Mo maximum." },
            { "metrics", "Une caractéristique par ligne, sous la forme « Libellé|Valeur »." },
            { "motion", "Animation de l'image produit : type de mouvement, amplitude et durée d'une boucle." },
            { "platform", "Consoles et systèmes avec lesquels le produit fonctionne." },
            { "preview", "Le rendu est visible dans l'aperçu de la fiche produit avant l'enregistrement." },
            { "price", "Affichage du prix sur la fiche produit : style, typographie et position." },
            { "rotation", "Temps qu'un produit reste à l'écran avant de passer au suivant en mode veille." },
            { "tagline", "Texte court qui présente le produit sous son nom." },
            { "transition", "Effet et durée du passage d'un slide à l'autre." },
            { "video", "Vidéo facultative de la fiche produit. MP4 H.264 en 1920×1080 recommandé." }
        };
        /// <summary>
        /// Log path read by the diagnostics tab. When File.Exists returns false for it, including
        /// for null, the tab shows the "no journal" text.
        /// </summary>
        private string logFile;
        /// <summary>
        /// Store name shown in diagnostics, used as the slug of the published version and passed in
        /// the publish query string. When it is empty, the version prefix becomes "borne".
        /// </summary>
        private string storeName;
        /// <summary>
        /// Placeholder overlay for each admin TextBox, filled by BuildAdminFieldInputShell.
        /// Building a shell again for the same box replaces its entry.
        /// </summary>
        private readonly Dictionary<TextBox, TextBlock> adminPlaceholderLabels;
        /// <summary>
        /// "Required" warning label for each admin TextBox, registered in the same call as its
        /// placeholder and keyed by the same box.
        /// </summary>
        private readonly Dictionary<TextBox, TextBlock> adminRequiredWarnings;

        /// <summary>
        /// Builds a fixed-width text table with one row per product, showing scale and position. A
        /// name longer than 28 characters is cut to 27 plus "…" (28 in total), and every name is
        /// then padded to 30 so the numeric columns line up under the header.
        /// </summary>
        private void RefreshAdminVisualRecap()
        {
            // The recap box can be absent when this runs; in that case nothing is built.
            if (adminVisualRecapBox == null)
            {
                return;
            }

            var sb = new StringBuilder();
            // "Fiche" is padded to the same 30 columns as the names, and the 54 dashes underline
            // the header row.
            sb.Append("Fiche".PadRight(30)).Append("Taille   PosX     PosY\r\n");
            sb.Append(new string('-', 54)).Append("\r\n");
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct p = products[i];
                string name = SafeTrim(p.Name);
                if (name.Length > 28) name = name.Substring(0, 27) + "…";
                // A scale of zero or below is replaced by 1 before ClampDouble is called with
                // bounds 0.25 and 2.8. For example, a stored -0.5 is shown as 1.00. The table
                // shows the values passed through ClampDouble, not the raw stored fields.
                double scale = ClampDouble(p.ProductScale <= 0 ? 1 : p.ProductScale, 0.25, 2.8);
                double px = ClampDouble(p.ProductX, 0, 0.95);
                double py = ClampDouble(p.ProductY, 0, 0.9);
                // Scale uses two decimals and X uses three, each padded to 9 characters; Y comes
                // last and is not padded. The invariant culture forces a dot separator on
                // French-locale machines, giving rows like "1.25     0.400    0.120".
                sb.Append(name.PadRight(30))
                    .Append(scale.ToString("0.00", CultureInfo.InvariantCulture).PadRight(9))
                    .Append(px.ToString("0.000", CultureInfo.InvariantCulture).PadRight(9))
                    .Append(py.ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("\r\n");
            }
            adminVisualRecapBox.Text = sb.ToString();
        }

        /// <summary>
        /// Refreshes the health view and the visual recap first, then fills each diagnostics
        /// control independently. Every block checks its own control for null, so a missing control
        /// skips only that block.
        /// </summary>
        private void RefreshAdminDiagnostics()
        {
            RefreshAdminHealth();
            RefreshAdminVisualRecap();

            if (adminDiagStateText != null)
            {
                string version = "";
                try
                {
                    // A failure to read the assembly version is logged and leaves the version
                    // empty, so the rest of the refresh still runs.
                    version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception ex) { LogLine("[BellaDex] RefreshAdminDiagnostics version : " + ex.Message); }

                // Mode is inferred from the paths alone: a data directory different from the
                // binary directory means installed, and the same directory means portable.
                bool installed = !IsSameDirectory(dataDir, binDir);
                // IsStartupEnabled is only consulted when TaskExists is true. This gives three
                // states: active, installed but disabled, or not installed.
                adminDiagStateText.Text =
                    "Magasin : " + (string.IsNullOrEmpty(storeName) ? "(non defini)" : storeName) + "\n" +
                    "Identifiant borne : " + kioskId + "\n" +
                    "Version : " + version + "\n" +
                    "Mode : " + (installed ? "installe (donnees dans ProgramData)" : "portable (donnees a cote de l'exe)") + "\n" +
                    "Donnees : " + dataDir + "\n" +
                    "Demarrage automatique : " + (TaskExists() ? (IsStartupEnabled() ? "actif" : "installe mais desactive") : "non installe") + "\n" +
                    "Machine : " + Environment.MachineName + " / session " + Environment.UserName;
            }

            // The box is left untouched while it has keyboard focus, so a refresh does not
            // overwrite a store name the admin is still typing.
            if (adminDiagStoreNameBox != null && !adminDiagStoreNameBox.IsKeyboardFocusWithin)
            {
                adminDiagStoreNameBox.Text = storeName;
            }

            if (adminDiagUsageText != null)
            {
                Func<string, int> get;
                // The counters are read under usageLock, so the five values form a single
                // snapshot. A key missing from usageCounters is shown as 0.
                lock (usageLock)
                {
                    get = k => usageCounters.ContainsKey(k) ? usageCounters[k] : 0;
                    adminDiagUsageText.Text =
                        "Réveils (sorties de veille) : " + get("wakeups") + "\n" +
                        "Navigations produit : " + get("productViews") + "\n" +
                        "Lectures audio : " + get("audioPlays") + "\n" +
                        "Déverrouillages staff : " + get("staffUnlocks") + "\n" +
                        "Déverrouillages admin : " + get("adminUnlocks") + "\n" +
                        "(compteurs en attente d'envoi au hub ; remis à zéro après transmission)";
                }
            }

            if (adminDiagMissingFilesText != null)
            {
                // An empty or whitespace warning means every referenced file was found, and the
                // reassuring text is shown instead.
                string missing = BuildMissingFilesWarning();
                adminDiagMissingFilesText.Text = string.IsNullOrWhiteSpace(missing)
                    ? "Tous les fichiers references par les fiches produits sont presents."
                    : missing;
            }

            if (adminDiagLogBox != null)
            {
                try
                {
                    if (File.Exists(logFile))
                    {
                        string[] lines = File.ReadAllLines(logFile);
                        int take = Math.Max(0, lines.Length - 200);
                        var sb = new StringBuilder();
                        for (int i = take; i < lines.Length; i++)
                        {
                            sb.AppendLine(lines[i]);
                        }
                        adminDiagLogBox.Text = sb.Length == 0 ? "(journal vide)" : sb.ToString();
                        // Scrolls to the end so the newest entry is visible without the admin
                        // scrolling.
                        adminDiagLogBox.ScrollToEnd();
                    }
                    else
                    {
                        adminDiagLogBox.Text = "(aucun journal pour le moment)";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading the log is shown in the box itself instead of
                    // propagating out of the refresh.
                    adminDiagLogBox.Text = "Lecture du journal impossible : " + ex.Message;
                }
            }
        }

        // Remplit un .zip de la configuration (demo-admin.tsv + tous les medias).
        // Si excludeHeavy = true, les fichiers au-dela du seuil ExportHeavyMediaBytes
        // ne sont pas inclus : leurs noms sont listes dans un fichier manifeste a part
        // dans l'archive (ExportManifestEntryName), pour etre recopies plus tard via
        // une cle USB. Retourne le nombre de fichiers ainsi exclus (0 si aucun).
        private int WriteConfigZip(string destPath, bool excludeHeavy)
        {
            // Collects one manifest line per excluded file in the form "entry path<TAB>byte size".
            var heavyFiles = new StringBuilder();
            int heavyCount = 0;
            // Create mode opens the destination as a new file and fails if it already exists.
            // Callers therefore either delete the target first or use a fresh temporary name.
            using (ZipArchive zip = ZipFile.Open(destPath, ZipArchiveMode.Create))
            {
                string adminPath = GetAdminConfigPath();
                // The config entry is optional; without the TSV, the archive holds media only.
                if (File.Exists(adminPath))
                {
                    zip.CreateEntryFromFile(adminPath, "config/demo-admin.tsv");
                }

                // The two arrays are parallel: index d pairs a local media folder with its folder
                // name under "assets/". Folders that do not exist are skipped.
                string[] mediaDirs = new string[] { imageDir, videoDir, audioDir, fontDir };
                string[] mediaArchiveNames = new string[] { "images", "videos", "audio", "fonts" };
                for (int d = 0; d < mediaDirs.Length; d++)
                {
                    if (!Directory.Exists(mediaDirs[d]))
                    {
                        continue;
                    }

                    // Directory.GetFiles without a search option lists only the top level, so
                    // media in subfolders are not exported. Entry names are unique within each
                    // assets folder.
                    foreach (string file in Directory.GetFiles(mediaDirs[d]))
                    {
                        string entry = "assets/" + mediaArchiveNames[d] + "/" + Path.GetFileName(file);
                        FileInfo fi = new FileInfo(file);
                        // Exclusion needs both the light mode and a size strictly above the
                        // threshold, so a file of exactly 26214400 bytes is still packed.
                        if (excludeHeavy && fi.Length > ExportHeavyMediaBytes)
                        {
                            // Produces a line such as "assets/videos/intro.mp4\t52428800". Import
                            // reads only the path before the tab.
                            heavyFiles.AppendLine(entry + "\t" + fi.Length.ToString(CultureInfo.InvariantCulture));
                            heavyCount++;
                            continue;
                        }
                        zip.CreateEntryFromFile(file, entry);
                    }
                }

                // The manifest entry exists only when at least one file was left out. A full
                // archive has none, and import then skips the missing-media step.
                if (heavyFiles.Length > 0)
                {
                    ZipArchiveEntry manifest = zip.CreateEntry(ExportManifestEntryName);
                    // Written as UTF-8 without BOM; the importer reads it back with Encoding.UTF8.
                    using (StreamWriter sw = new StreamWriter(manifest.Open(), new UTF8Encoding(false)))
                    {
                        sw.Write(heavyFiles.ToString());
                    }
                }
            }
            // The count is non-zero only when excludeHeavy was true and some media exceeded the
            // threshold.
            return heavyCount;
        }

        /// <summary>
        /// Sends a full configuration archive to the hub. It checks the settings, asks for
        /// confirmation, saves the config, zips it to a temporary file, uploads it with an HTTP
        /// POST and deletes the temporary file whatever the outcome.
        /// </summary>
        private void PublishConfigToHub()
        {
            string token = SafeTrim(publishToken);
            string baseUrl = SiblingApiUrl("publish");
            if (string.IsNullOrEmpty(token) || baseUrl == null || !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Publication non configurée.\n\nRenseignez l'URL du hub (https) et le jeton de publication dans Paramètres > Mise à jour à distance.", "Publier vers le hub", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult answer = MessageBox.Show(this,
                "Publier la configuration actuelle (avec tous les médias) vers le hub ?\n\nElle y apparaîtra comme paquet de contenu. Aucune borne ne la recevra tant que vous n'aurez pas créé une règle de déploiement dans le hub.",
                "Publier vers le hub",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }

            string tempZip = null;
            try
            {
                // Saving first makes sure the archive contains the edits currently on screen,
                // since WriteConfigZip reads the TSV from disk.
                SaveAdminConfig();

                // The version is the store slug (or "borne") plus a local timestamp to the minute.
                // Two publications within the same minute from the same store therefore get the
                // same version label.
                string version = (string.IsNullOrEmpty(storeName) ? "borne" : Slug(storeName)) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
                // A GUID-based file name gives a path that does not exist yet, which Create mode
                // in WriteConfigZip requires.
                tempZip = Path.Combine(Path.GetTempPath(), "tbkiosk-publish-" + Guid.NewGuid().ToString("N") + ".zip");
                if (adminStatus != null) adminStatus.Text = "Publication en cours…";

                // Publishing always packs every media file, heavy ones included; the excluded
                // count is not needed here.
                WriteConfigZip(tempZip, false);
                double sizeMb = new FileInfo(tempZip).Length / 1048576.0;

                // This assignment is process-wide and replaces the allowed protocol set, so later
                // connections from this process are also limited to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Each query value is escaped so spaces or symbols in the store name or version
                // cannot break the URL.
                string url = baseUrl + "?kioskId=" + Uri.EscapeDataString(kioskId)
                    + "&store=" + Uri.EscapeDataString(storeName)
                    + "&version=" + Uri.EscapeDataString(version);
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("X-Publish-Token", token);
                    client.Headers.Add("Content-Type", "application/zip");
                    client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                    client.Headers.Add("X-Kiosk-Token", deviceToken);
                    // WebClient throws a WebException for a non-success status, which lands in the
                    // catch below and is reported with its message.
                    client.UploadFile(url, "POST", tempZip);
                }

                Log("Configuration publiee au hub : version " + version + " (" + sizeMb.ToString("0.0", CultureInfo.InvariantCulture) + " Mo)");
                if (adminStatus != null) adminStatus.Text = "Publiée au hub : " + version;
                MessageBox.Show(this,
                    "Configuration publiée au hub (version « " + version + " »).\n\nDans le hub : onglet Paquets pour la retrouver, puis Déploiements pour l'affecter à une ou plusieurs bornes.",
                    "Publication réussie",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log("PublishConfigToHub : " + ex.Message);
                MessageBox.Show(this, "Échec de la publication : " + ex.Message + "\n\nVérifiez l'URL, le jeton et la connexion réseau.", "Publier vers le hub", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and failure alike. A failed delete is swallowed so that
                // cleanup cannot hide the real outcome.
                if (tempZip != null)
                {
                    try { File.Delete(tempZip); } catch { }
                }
            }
        }

        /// <summary>
        /// Exports the configuration to a user-chosen zip. Steps: save the config, choose light or
        /// full, choose the destination, replace any existing file, write the archive and report
        /// how many heavy media were left out.
        /// </summary>
        private void ExportConfigurationToZip()
        {
            try
            {
                SaveAdminConfig();

                MessageBoxResult answer = MessageBox.Show(this,
                    "Créer une archive LÉGÈRE ?\n\nOui : les médias lourds (> 25 Mo, typiquement les vidéos) ne sont pas inclus. Leur liste voyage dans l'archive et la borne cible demandera de les sélectionner à l'import (depuis une clé USB par exemple).\n\nNon : archive complète avec tous les médias (peut peser plusieurs centaines de Mo).",
                    "Export de configuration",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                // Yes means light and No means full; Cancel stops before the save dialog opens.
                // SaveAdminConfig has already run by this point.
                if (answer == MessageBoxResult.Cancel)
                {
                    return;
                }
                bool lightweight = answer == MessageBoxResult.Yes;

                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Archive de configuration|*.zip";
                // The suggested name carries a minute-level timestamp, so successive exports do
                // not collide by default.
                dlg.FileName = "selrimex-kiosk-config-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip";
                if (dlg.ShowDialog(this) != true)
                {
                    return;
                }

                // An existing file is removed first because WriteConfigZip opens the destination
                // in Create mode.
                if (File.Exists(dlg.FileName))
                {
                    File.Delete(dlg.FileName);
                }

                // The count can only be non-zero when the admin chose the light archive.
                int heavyExcluded = WriteConfigZip(dlg.FileName, lightweight);

                Log("Configuration exportee vers " + dlg.FileName + (heavyExcluded > 0 ? " (" + heavyExcluded + " media(s) lourd(s) a fournir a l'import)" : ""));
                if (adminStatus != null) adminStatus.Text = heavyExcluded > 0
                    ? "Archive légère exportée : " + heavyExcluded + " média(s) lourd(s) seront demandés à l'import."
                    : "Configuration exportée : " + dlg.FileName;
                ShowAdminToast("Configuration exportee", true);
            }
            catch (Exception ex)
            {
                // Any failure in saving, the dialogs or the zip writing ends here, logged and
                // shown as a failure toast.
                Log("ExportConfigurationToZip : " + ex.Message);
                ShowAdminToast("Echec de l'export", false);
            }
        }

        // Inspecte un .zip de configuration avant import et retourne un petit rapport lisible :
        // combien de fichiers seront ajoutes ou remplaces (et dans quel dossier). Aucun fichier
        // de l'archive n'est lu, on se base uniquement sur les noms de fichiers.
        private string BuildImportDryRunSummary(string zipPath)
        {
            // Walks the archive's entries and sorts them into config, images, videos and audio.
            // Each media file is counted as added or replaced depending on whether its name
            // already exists in the local folder. Errors are returned as text so the preview
            // dialog still opens.
            try
            {
                int configCount = 0;
                int imageNew = 0, imageExisting = 0;
                int videoNew = 0, videoExisting = 0;
                int audioNew = 0, audioExisting = 0;
                long totalBytes = 0;
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // An entry with an empty Name is a folder entry and is not counted.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            continue;
                        }
                        string relative = entry.FullName.Replace('\\', '/');
                        // Entries whose path contains ".." are skipped, the same filter the real
                        // import applies, so the preview and the extraction consider the same
                        // entries.
                        if (relative.Contains(".."))
                        {
                            continue;
                        }
                        // The uncompressed size is added before classification, so fonts, the
                        // manifest and unrecognised entries also count towards the total.
                        totalBytes += entry.Length;

                        if (relative.Equals("config/demo-admin.tsv", StringComparison.OrdinalIgnoreCase))
                        {
                            configCount++;
                            continue;
                        }

                        string dir = null;
                        if (relative.StartsWith("assets/images/", StringComparison.OrdinalIgnoreCase)) dir = imageDir;
                        else if (relative.StartsWith("assets/videos/", StringComparison.OrdinalIgnoreCase)) dir = videoDir;
                        else if (relative.StartsWith("assets/audio/", StringComparison.OrdinalIgnoreCase)) dir = audioDir;
                        else continue; // polices + autres dossiers ignores : pas pertinent a chiffrer ici

                        // Only the file name is checked in the matching local folder. With a.png
                        // and b.png in the archive and only a.png on disk, the images line reads
                        // "1 ajoutée(s), 1 remplacée(s)".
                        bool exists = File.Exists(Path.Combine(dir, entry.Name));
                        // dir was assigned from one of these fields just above, so comparing
                        // against them picks the right pair of counters.
                        if (dir == imageDir) { if (exists) imageExisting++; else imageNew++; }
                        else if (dir == videoDir) { if (exists) videoExisting++; else videoNew++; }
                        else { if (exists) audioExisting++; else audioNew++; }
                    }
                }

                var sb = new StringBuilder();
                sb.AppendLine("• Configuration (produits, prix, réglages) : " + (configCount > 0 ? "remplacée" : "absente de l'archive"));
                sb.AppendLine("• Images : " + imageNew + " ajoutée(s), " + imageExisting + " remplacée(s)");
                sb.AppendLine("• Vidéos : " + videoNew + " ajoutée(s), " + videoExisting + " remplacée(s)");
                sb.AppendLine("• Audios : " + audioNew + " ajoutée(s), " + audioExisting + " remplacée(s)");
                sb.AppendLine("• Taille totale : " + (totalBytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " Mo");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // The message ends with a newline so it fits into the preview text in place of the
                // bullet list.
                LogLine("[BellaDex] BuildImportDryRunSummary : " + ex.Message);
                return "(impossible d'analyser l'archive : " + ex.Message + ")\n";
            }
        }

        /// <summary>
        /// Imports an archive in four steps: a preview that changes nothing, then extraction of
        /// recognised entries, then collection of heavy media listed in the manifest, then a
        /// restart so the new configuration is loaded.
        /// </summary>
        private void ImportConfigurationFromZip()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Archive de configuration|*.zip";
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            string dryRun = BuildImportDryRunSummary(dlg.FileName);
            // The preview is built from a separate read of the archive. Answering No returns with
            // no file changed.
            MessageBoxResult answer = MessageBox.Show(this,
                "Aperçu de l'import (rien n'est encore modifié) :\n\n" + dryRun + "\nLes mots de passe de la borne ne sont pas modifiés.\n\nAppliquer cet import ?",
                "Importer une configuration — aperçu",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                string manifestText = null;
                // The archive is opened again for extraction; the preview's handle was already
                // closed.
                using (ZipArchive zip = ZipFile.OpenRead(dlg.FileName))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Folder entries and paths containing ".." are skipped here exactly as in
                        // the preview.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            continue;
                        }

                        string relative = entry.FullName.Replace('\\', '/');
                        if (relative.Contains(".."))
                        {
                            continue;
                        }

                        // The manifest is read into memory instead of being extracted. If several
                        // entries match the name, the last one read wins.
                        if (string.Equals(relative, ExportManifestEntryName, StringComparison.OrdinalIgnoreCase))
                        {
                            using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                            {
                                manifestText = sr.ReadToEnd();
                            }
                            continue;
                        }

                        // Entries outside the known config and assets folders get no target and
                        // are skipped.
                        string target = ResolveImportTargetPath(relative, entry.Name);
                        if (target == null)
                        {
                            continue;
                        }

                        // The destination folder is created first, since a fresh machine may not
                        // have the assets folders yet.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Files that ImportEntryMatchesExistingFile reports as matching are left
                        // alone. Any other file is extracted with overwrite enabled, replacing the
                        // local copy.
                        if (!ImportEntryMatchesExistingFile(entry, target))
                        {
                            entry.ExtractToFile(target, true);
                        }
                    }
                }

                Log("Configuration importee depuis " + dlg.FileName);
                // Runs after the archive is closed and before the restart prompt, so missing heavy
                // media can be supplied before the new configuration loads.
                CollectMissingManifestMedia(manifestText);

                MessageBox.Show(this, "Configuration importée. La borne va redémarrer pour l'appliquer.", "Import terminé", MessageBoxButton.OK, MessageBoxImage.Information);
                // The restart is what applies the extracted TSV; this method does not reload the
                // settings in place.
                RestartApplication();
            }
            catch (Exception ex)
            {
                Log("ImportConfigurationFromZip : " + ex.Message);
                ShowAdminToast("Echec de l'import", false);
            }
        }

        // Determine la destination locale d'une entree de l'archive, d'apres son chemin
        // relatif. Retourne null si le fichier n'a pas de destination standard dans ce
        // projet (on l'ignore silencieusement plutot que de deviner un dossier).
        private string ResolveImportTargetPath(string relative, string fileName)
        {
            // Maps an archive path to a local file using only the last file name, so
            // "assets/images/x/y.png" lands at imageDir\y.png. The import and the manifest
            // handling both rely on this mapping, so they always agree on targets.
            if (string.Equals(relative, "config/demo-admin.tsv", StringComparison.OrdinalIgnoreCase))
            {
                return GetAdminConfigPath();
            }
            if (relative.StartsWith("assets/images/", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(imageDir, fileName);
            }
            if (relative.StartsWith("assets/videos/", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(videoDir, fileName);
            }
            if (relative.StartsWith("assets/audio/", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(audioDir, fileName);
            }
            if (relative.StartsWith("assets/fonts/", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(fontDir, fileName);
            }
            // Paths outside the recognised folders get no target.
            return null;
        }

        // Apres un import, compare le manifeste eventuel de l'archive a ce qui
        // est effectivement sur cette borne, et propose de copier tout de suite
        // les fichiers lourds manquants depuis un autre dossier (cle USB, reseau,
        // etc.). Tout ce qui reste ensuite est consigne dans le journal et signale
        // dans le diagnostic via BuildMissingFilesWarning().
        private void CollectMissingManifestMedia(string manifestText)
        {
            // An empty manifest, as in full archives, means there is nothing to collect.
            if (string.IsNullOrWhiteSpace(manifestText))
            {
                return;
            }

            var missing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Splits on '\n' and trims a trailing '\r' from each line, so the CRLF endings written
            // by AppendLine are handled.
            string[] lines = manifestText.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.TrimEnd('\r');
                // Only the first field, the entry path, is used; the size after the tab is
                // ignored.
                string[] fields = line.Split('\t');
                if (fields.Length < 1)
                {
                    continue;
                }

                string relative = fields[0].Replace('\\', '/');
                if (relative.Contains(".."))
                {
                    continue;
                }

                string fileName = Path.GetFileName(relative);
                string target = ResolveImportTargetPath(relative, fileName);
                // Lines with an unknown folder are dropped, and so are files already present on
                // this machine, for example copied there earlier.
                if (target == null || File.Exists(target))
                {
                    continue;
                }

                // Keys are file names compared case-insensitively. If two manifest lines share a
                // name in different folders, only the first one's target is kept.
                if (!missing.ContainsKey(fileName))
                {
                    missing[fileName] = target;
                }
            }

            // Each pass lists what is still missing and lets the admin select files. The loop ends
            // when every file is copied or when either dialog is cancelled.
            while (missing.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in missing)
                {
                    sb.AppendLine("  - " + kv.Key);
                }

                MessageBoxResult maybe = MessageBox.Show(this,
                    "Cette archive légère référence " + missing.Count + " média(s) lourd(s) qui ne sont pas encore sur cette borne :\n\n"
                    + sb
                    + "\nCliquez sur OK pour les sélectionner maintenant (clé USB, dossier réseau…) : ils seront copiés automatiquement au bon endroit.\nCliquez sur Annuler pour les copier plus tard à la main dans le dossier assets.",
                    "Médias à fournir",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information);
                if (maybe != MessageBoxResult.OK)
                {
                    break;
                }

                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Multiselect = true;
                dlg.Title = "Sélectionnez les médias manquants (les noms doivent correspondre)";
                if (dlg.ShowDialog(this) != true)
                {
                    break;
                }

                int copied = 0;
                // Selected files are matched to targets by name only. Names that match nothing are
                // logged and ignored.
                foreach (string selected in dlg.FileNames)
                {
                    string name = Path.GetFileName(selected);
                    string target;
                    if (!missing.TryGetValue(name, out target))
                    {
                        Log("Import medias : fichier ignore (nom inattendu) : " + name);
                        continue;
                    }

                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The copy overwrites any existing target. Only a successful copy removes
                        // the name, so a failed one appears again in the next pass.
                        File.Copy(selected, target, true);
                        missing.Remove(name);
                        copied++;
                        Log("Import medias : " + name + " copie vers " + target);
                    }
                    catch (Exception ex)
                    {
                        Log("Import medias : echec de copie de " + name + " : " + ex.Message);
                    }
                }

                // When nothing was copied, this warning is shown and the loop then offers the
                // selection again.
                if (copied == 0)
                {
                    MessageBox.Show(this, "Aucun des fichiers sélectionnés ne correspond aux noms attendus. Vérifiez que les noms de fichiers sont identiques à ceux listés.", "Médias à fournir", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Files still missing are logged and listed one last time before import continues.
            if (missing.Count > 0)
            {
                var remaining = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in missing)
                {
                    remaining.AppendLine("  - " + kv.Key);
                }
                Log("Import medias : " + missing.Count + " fichier(s) restant(s) a copier manuellement.");
                MessageBox.Show(this,
                    "Il reste " + missing.Count + " média(s) à copier manuellement dans le dossier assets :\n\n"
                    + remaining
                    + "\nLes fiches concernées s'afficheront sans leur média tant qu'ils sont absents (voir l'onglet Diagnostic).",
                    "Médias manquants",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Starts a new instance of the same executable, then closes this window. If starting the
        /// new process fails, the error is logged and the window still closes.
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(exePath);
            }
            catch (Exception ex)
            {
                Log("RestartApplication : " + ex.Message);
            }
            // allowClose is set to true before Close is called, so the window's own closing
            // handling sees that this close is allowed.
            this.allowClose = true;
            this.Close();
        }

        /// <summary>
        /// Builds a white rounded card with a soft shadow, a bold heading and an optional subtitle.
        /// The card's Child is the inner StackPanel, so callers add content to that panel.
        /// </summary>
        private Border BuildAdminCard(string title, string subtitle)
        {
            var card = new Border();
            card.Background = Solid("#FFFFFF");
            card.BorderBrush = Solid("#E9DDF8");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);
            card.Padding = new Thickness(18);
            card.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(72, 48, 135),
                BlurRadius = 18,
                ShadowDepth = 5,
                Opacity = 0.08
            };
            var stack = new StackPanel();
            card.Child = stack;
            var heading = new TextBlock();
            heading.Text = title;
            heading.Foreground = Solid("#21194D");
            heading.FontSize = 20;
            heading.FontWeight = FontWeights.Bold;
            stack.Children.Add(heading);
            // The 14-unit bottom gap goes on the subtitle when there is one and on the heading
            // otherwise, so content below starts at the same spacing either way.
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                var sub = new TextBlock();
                sub.Text = subtitle;
                sub.Foreground = Solid("#6D668C");
                sub.FontSize = 13;
                sub.TextWrapping = TextWrapping.Wrap;
                sub.Margin = new Thickness(0, 3, 0, 14);
                stack.Children.Add(sub);
            }
            else
            {
                heading.Margin = new Thickness(0, 0, 0, 14);
            }
            return card;
        }

        private TextBlock BuildFieldLabel(string text, bool required)
        {
            var label = new TextBlock();
            label.Foreground = Solid("#51486F");
            label.FontSize = 14;
            label.FontWeight = FontWeights.Bold;
            label.Margin = new Thickness(0, 0, 0, 5);
            label.Inlines.Add(new Run(text));
            // A required field gets a red " *" as a separate Run, so only the asterisk is
            // coloured.
            if (required)
            {
                label.Inlines.Add(new Run(" *") { Foreground = Solid("#E25555") });
            }
            return label;
        }

        private bool HasAdminTooltip(string tooltipKey)
        {
            // Null or whitespace keys return false without touching the dictionary.
            return !string.IsNullOrWhiteSpace(tooltipKey) && _adminTooltips.ContainsKey(tooltipKey);
        }

        private UIElement BuildLabelWithHelp(string text, string tooltipKey)
        {
            return BuildLabelWithHelp(text, tooltipKey, 14, "#51486F");
        }

        private UIElement BuildLabelWithHelp(string text, string tooltipKey, double fontSize, string foreground)
        {
            // Without a known key, the plain label is used, and fontSize and foreground are not
            // applied.
            if (!HasAdminTooltip(tooltipKey))
            {
                return BuildFieldLabel(text, false);
            }

            var stack = new StackPanel();
            stack.Orientation = Orientation.Horizontal;
            stack.Margin = new Thickness(0, 0, 0, 5);

            var label = new TextBlock();
            label.Text = text;
            label.Foreground = Solid(foreground);
            label.FontSize = fontSize;
            label.FontWeight = FontWeights.Bold;
            label.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(label);

            var helpIcon = new TextBlock();
            helpIcon.Text = " ⓘ ";
            helpIcon.Foreground = Solid("#51486F");
            helpIcon.FontSize = 12;
            helpIcon.Opacity = 0.5;
            helpIcon.Cursor = Cursors.Hand;
            helpIcon.VerticalAlignment = VerticalAlignment.Center;
            helpIcon.ToolTip = _adminTooltips[tooltipKey];
            // The tooltip opens after 200 ms and stays up for 8 seconds.
            ToolTipService.SetInitialShowDelay(helpIcon, 200);
            ToolTipService.SetShowDuration(helpIcon, 8000);
            stack.Children.Add(helpIcon);

            return stack;
        }

        private UIElement BuildAdminLabel(string label, bool required, string tooltipKey)
        {
            // When a tooltip is found, the help label has no required flag, so the label shows no
            // asterisk.
            if (!HasAdminTooltip(tooltipKey))
            {
                return BuildFieldLabel(label, required);
            }
            return BuildLabelWithHelp(label, tooltipKey);
        }

        /// <summary>
        /// The multiline setting switches Return acceptance, wrapping and the vertical scrollbar
        /// together, so single-line boxes neither wrap nor scroll.
        /// </summary>
        private TextBox BuildAdminTextBox(double height, bool multiline)
        {
            return new TextBox
            {
                Height = height,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                Padding = new Thickness(11, 8, 11, 8),
                FontSize = 14,
                Background = Solid("#FFFFFF"),
                Foreground = Solid("#21194D"),
                BorderBrush = Solid("#E5D9F4"),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Same field without a help icon; a null key always leads to the plain label.
        /// </summary>
        private UIElement BuildAdminTextField(string label, bool required, TextBox box)
        {
            return BuildAdminTextField(label, required, box, null);
        }

        /// <summary>
        /// Stacks the label above the input shell, with a 10-unit gap from the previous field.
        /// </summary>
        private UIElement BuildAdminTextField(string label, bool required, TextBox box, string tooltipKey)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Children =
                {
                    BuildAdminLabel(label, required, tooltipKey),
                    BuildAdminFieldInputShell(box)
                }
            };
        }

        /// <summary>
        /// Lays the box out in a star-width column with the warning in an auto-width column. The
        /// box and its placeholder share a grid cell so the placeholder overlays the box.
        /// </summary>
        private UIElement BuildAdminFieldInputShell(TextBox box)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var inputHost = new Grid();
            inputHost.Children.Add(box);

            var placeholder = new TextBlock();
            placeholder.Foreground = Solid("#888888");
            placeholder.FontSize = box.FontSize;
            placeholder.TextWrapping = TextWrapping.Wrap;
            // The margin follows the box padding plus a small offset, so with padding 11,8 the
            // placeholder sits at 13,9 beside the caret.
            placeholder.Margin = new Thickness(box.Padding.Left + 2, box.Padding.Top + 1, box.Padding.Right + 2, 0);
            // The placeholder is not hit-testable, so clicks on it reach the TextBox underneath.
            placeholder.IsHitTestVisible = false;
            placeholder.Visibility = Visibility.Collapsed;
            inputHost.Children.Add(placeholder);
            // Both overlays start collapsed. They are shown later through these dictionaries,
            // which is why every shell must be registered here.
            adminPlaceholderLabels[box] = placeholder;

            grid.Children.Add(inputHost);

            var warning = new TextBlock();
            warning.Text = "⚠ Requis";
            warning.Foreground = Solid("#E25555");
            warning.FontSize = 14;
            warning.FontWeight = FontWeights.Bold;
            warning.VerticalAlignment = VerticalAlignment.Center;
            warning.Margin = new Thickness(8, 0, 0, 0);
            warning.Visibility = Visibility.Collapsed;
            Grid.SetColumn(warning, 1);
            grid.Children.Add(warning);
            adminRequiredWarnings[box] = warning;

            return grid;
        }
    }
}
