/*
 * Applies downloaded content updates to the kiosk and records visitor usage as JSON event lines.
 * Content arrives either as a zip extracted in place or as a per-file list: each file is checked
 * by SHA-256, staged, then copied on the UI thread, after which the application restarts. Both
 * paths stop playing media first and retry locked files while pumping the dispatcher. Taps, dead
 * and rage taps, visitor sessions, product opens and dwell times share per-session fields;
 * StartVisitorSession and EndVisitorSession bracket them, and every event goes through TrackEvent.
 * The remaining static helpers compute labels, ratios and decisions for audio, mouse input and
 * idle screens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Labels for how a product fiche was opened. NormalizeOpenSource maps any other value to
        /// OpenSourceDefault.
        /// </summary>
        internal const string OpenSourceNav = "nav";
        internal const string OpenSourceCarousel = "carousel";
        internal const string OpenSourceShortcut = "shortcut";
        internal const string OpenSourceSlide = "slide";
        internal const string OpenSourceDefault = "auto";
        /// <summary>
        /// While a visitor session is open, RotationPauseSecondsFor returns this fixed pause
        /// instead of the idle setting.
        /// </summary>
        internal const double InSessionRotationPauseSeconds = 30;
        /// <summary>
        /// Accepted open-source labels, checked in this order by NormalizeOpenSource;
        /// OpenSourceDefault is the only one that OpenSourceIsIntent treats as non-intent.
        /// </summary>
        internal static readonly string[] OpenSources = new string[] { OpenSourceNav, OpenSourceCarousel, OpenSourceShortcut, OpenSourceCategory, OpenSourceReco, OpenSourceSlide, OpenSourceDefault };
        /// <summary>
        /// A tap counts as dead when no UI effect is noted within this delay; three dead taps on
        /// one zone, each within RageTapWindow of the previous one, make a rage tap.
        /// </summary>
        private static readonly TimeSpan DeadTapDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan RageTapWindow = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Staff presence marks events as staff for this long after NoteStaffPresence.
        /// </summary>
        private static readonly TimeSpan StaffWindow = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Mouse moves separated by more than this gap start a new accumulation.
        /// </summary>
        private static readonly TimeSpan MouseAccumWindow = TimeSpan.FromMilliseconds(500);
        private DispatcherTimer deadTapTimer;
        /// <summary>
        /// Incremented by NoteUiEffect; NoteTap copies it into tapEffectSnapshot, so an unchanged
        /// value when the timer fires means the tap had no visible effect.
        /// </summary>
        private int uiEffectSeq;
        private int tapEffectSnapshot;
        private string tapPage;
        private string tapZone;
        /// <summary>
        /// Tap counts keyed "page:zone", for example "fiche-produit:1x3"; emptied by
        /// FlushTapCounts.
        /// </summary>
        private Dictionary<string, int> tapsThisSession;
        private int deadTapsThisSession;
        private int rageTapsThisSession;
        private string lastDeadZone;
        /// <summary>
        /// Time and zone of the last dead tap, used to chain dead taps into a rage-tap streak.
        /// </summary>
        private DateTime lastDeadZoneAt;
        private int lastDeadZoneStreak;
        private DateTime lastInteractionAt;
        /// <summary>
        /// First wake source of the visit; NoteWakeSource keeps it until EndVisitorSession clears
        /// it.
        /// </summary>
        private string sessionWakeSource;
        private DateTime currentSessionStartedAt;
        private bool currentSessionStaff;
        /// <summary>
        /// End of the staff window; DateTime.Now at or before it makes SessionIsStaff true.
        /// </summary>
        private DateTime staffUntil;
        /// <summary>
        /// Burst state for NoteMouseDelta: distance in pixels and event count since the last gap
        /// longer than MouseAccumWindow.
        /// </summary>
        private DateTime mouseAccumStartedAt;
        private DateTime mouseAccumLastAt;
        private double mouseAccumDistance;
        private int mouseAccumEvents;

        /// <summary>
        /// Extracts a content zip over the installed files and returns true when every entry was
        /// handled; any exception returns false. The zip is deleted in the finally block whether or
        /// not the extraction succeeds.
        /// </summary>
        private bool ApplyContentArchiveSilently(string zipPath)
        {
            try
            {
                // Les medias en cours de lecture tiennent leurs fichiers verrouilles : on coupe avant
                // d'ecraser, sinon l'extraction sur les videos echoue (User Story 2, cas media lie a l'ecran actif).
                try { StopVideo(heroVideo); StopVideo(detailVideo); StopAudio(false); }
                catch (Exception stopEx) { Log("ApplyContentArchiveSilently (arret medias) : " + stopEx.Message); }
                // Counts used only for the summary log line.
                int written = 0;
                int unchanged = 0;
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries have an empty Name and produce no file.
                        if (String.IsNullOrEmpty(entry.Name)) continue;
                        string normalized = entry.FullName.Replace('\\', '/');
                        // Any entry whose path contains ".." is skipped, so nothing is written
                        // outside the resolved target folders.
                        if (normalized.Contains("..")) continue;
                        // The export manifest travels in the archive but is not content to
                        // install.
                        if (String.Equals(normalized, ExportManifestEntryName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A null target means the path has no standard destination, and the entry
                        // is skipped.
                        string targetPath = ResolveImportTargetPath(normalized, entry.Name);
                        if (targetPath == null) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        // Files that are byte-identical to the entry are left untouched, which
                        // avoids rewriting large videos that did not change.
                        if (ImportEntryMatchesExistingFile(entry, targetPath))
                        {
                            unchanged++;
                            continue;
                        }
                        ExtractEntryWithRetry(entry, targetPath);
                        written++;
                    }
                }
                Log("Maj contenu : " + written + " fichier(s) ecrit(s), " + unchanged + " identique(s) conserve(s).");
                return true;
            }
            catch (Exception ex) { Log("ApplyContentArchiveSilently : " + ex.Message); return false; }
            finally
            {
                // Deletion errors are ignored; the result was already decided in the try or catch
                // block.
                try { File.Delete(zipPath); }
                catch { }
            }
        }

        /// <summary>
        /// Sort rank for the delta update: config 0, images and fonts 1, any other path 2, audio 3,
        /// videos 4. For example, "config/a.tsv" is staged before "assets/videos/intro.mp4".
        /// Comparison ignores case and expects forward slashes.
        /// </summary>
        private static int DeltaPriorityRank(string relative)
        {
            if (relative.StartsWith("config/", StringComparison.OrdinalIgnoreCase)) return 0;
            if (relative.StartsWith("assets/images/", StringComparison.OrdinalIgnoreCase)) return 1;
            if (relative.StartsWith("assets/fonts/", StringComparison.OrdinalIgnoreCase)) return 1;
            if (relative.StartsWith("assets/audio/", StringComparison.OrdinalIgnoreCase)) return 3;
            if (relative.StartsWith("assets/videos/", StringComparison.OrdinalIgnoreCase)) return 4;
            return 2;
        }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 uppercase hex characters without dashes; callers
        /// compare it ignoring case.
        /// </summary>
        private static string FileSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        private static string JsonUnescape(string value)
        {
            if (value.IndexOf('\\') < 0) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length)
                {
                    sb.Append(c);
                    continue;
                }
                i++;
                char escaped = value[i];
                int code;
                // i + 4 < Length checks that four characters follow the 'u' before they are
                // parsed.
                if (escaped == 'u' && i + 4 < value.Length &&
                    Int32.TryParse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    // Skips the four hex digits; the loop's i++ then moves past the last one.
                    i += 4;
                }
                else if (escaped == 'n') sb.Append('\n');
                else if (escaped == 'r') sb.Append('\r');
                else if (escaped == 't') sb.Append('\t');
                else sb.Append(escaped);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds each {"path":...,"size":...,"sha256":...} object with one regex, so keys must
        /// appear in that order with no whitespace; anything else is ignored. Each result is {
        /// path, sha256, size }, with the size moved to the last position. Null input returns an
        /// empty list.
        /// </summary>
        private List<string[]> ParseContentFileEntries(string json)
        {
            List<string[]> entries = new List<string[]>();
            MatchCollection matches = Regex.Matches(json ?? "", "\\{\"path\":\"(.*?)\",\"size\":(\\d+),\"sha256\":\"([0-9A-Fa-f]+)\"\\}");
            foreach (Match match in matches)
            {
                entries.Add(new string[] { JsonUnescape(match.Groups[1].Value), match.Groups[3].Value, match.Groups[2].Value });
            }
            return entries;
        }

        /// <summary>
        /// Returns a local copy of one listed file whose hash matches expectedSha, or null when the
        /// download's hash differs. Staged files are named by their uppercase hash, so a file
        /// verified on an earlier run is reused without downloading it again. Network errors are
        /// not caught here and reach the caller.
        /// </summary>
        private string EnsureStagedEntry(string fileUrlBase, string stagingRoot, string relative, string expectedSha)
        {
            string stagedPath = Path.Combine(stagingRoot, expectedSha.ToUpperInvariant());
            if (File.Exists(stagedPath) && String.Equals(FileSha256(stagedPath), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                return stagedPath;
            }
            PostRemoteUpdateStatus("Contenu (morcelé) : " + Path.GetFileName(relative) + "…");
            // The download goes to a ".part" file, and only a verified file is moved to the hash
            // name. A staged name therefore always holds a complete, matching file.
            string partPath = stagedPath + ".part";
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                client.Headers.Add("X-Kiosk-Token", deviceToken);
                // The same list URL serves each file, selected with an escaped "entry" query
                // parameter.
                client.DownloadFile(fileUrlBase + "?entry=" + Uri.EscapeDataString(relative), partPath);
            }
            if (!String.Equals(FileSha256(partPath), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(partPath); }
                catch { }
                Log("Maj morcelee : empreinte invalide pour " + relative + ", abandon.");
                return null;
            }
            // File.Move fails if the destination exists, so any old staged copy is removed first.
            try { File.Delete(stagedPath); }
            catch { }
            File.Move(partPath, stagedPath);
            return stagedPath;
        }

        /// <summary>
        /// Copies staged files into place; each item is { relative path, staged path }. It returns
        /// true when everything was copied and false after logging any exception. An empty list
        /// returns true at once, without stopping media.
        /// </summary>
        private bool ApplyStagedContent(List<string[]> items)
        {
            try
            {
                if (items.Count == 0)
                {
                    Log("Maj contenu (morcele) : aucun fichier a ecrire (tout etait deja a jour).");
                    return true;
                }
                try { StopVideo(heroVideo); StopVideo(detailVideo); StopAudio(false); }
                catch (Exception stopEx) { Log("ApplyStagedContent (arret medias) : " + stopEx.Message); }
                foreach (string[] item in items)
                {
                    // Resolved again from the relative path, with the same rules as the zip
                    // import.
                    string targetPath = ResolveImportTargetPath(item[0], Path.GetFileName(item[0]));
                    if (targetPath == null) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    CopyFileWithRetry(item[1], targetPath);
                }
                Log("Maj contenu (morcele) : " + items.Count + " fichier(s) ecrit(s).");
                return true;
            }
            catch (Exception ex) { Log("ApplyStagedContent : " + ex.Message); return false; }
        }

        /// <summary>
        /// Per-file content update: the file list is checked against its SHA-256, files already
        /// up to date are skipped, the others are staged (config first, videos last) and applied
        /// together on the UI thread, then the application restarts. True means handled; false
        /// sends the caller back to the full zip. The staging folder survives a failure, so the
        /// next attempt reuses the files already verified.
        /// </summary>
        private bool TryDeltaContentUpdate(string contentVersion, string filesUrl, string filesSha)
        {
            // Only https list URLs are accepted; anything else sends the caller back to the full
            // zip.
            if (!filesUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Log("Maj morcelee : URL non https refusee.");
                return false;
            }
            try
            {
                PostRemoteUpdateStatus("Contenu (morcelé) : liste des fichiers…");
                ReportDeployProgress("content", contentVersion, "checking", 0, 0, 0, 0, "", true);
                // ServicePointManager.SecurityProtocol is process-wide, so this also applies to
                // every later WebClient request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                byte[] listBytes;
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                    client.Headers.Add("X-Kiosk-Token", deviceToken);
                    listBytes = client.DownloadData(filesUrl);
                }
                string listSha;
                using (SHA256 sha = SHA256.Create())
                {
                    listSha = BitConverter.ToString(sha.ComputeHash(listBytes)).Replace("-", "");
                }
                // Same comparison as DownloadAndVerify: case ignored, spaces dropped from the
                // expected value.
                if (!String.Equals(listSha, SafeTrim(filesSha).Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                {
                    Log("Maj morcelee : empreinte de la liste invalide (attendu " + filesSha + ", obtenu " + listSha + ").");
                    return false;
                }
                List<string[]> entries = ParseContentFileEntries(Encoding.UTF8.GetString(listBytes));
                if (entries.Count == 0)
                {
                    Log("Maj morcelee : liste vide ou illisible.");
                    return false;
                }
                // Priority order, ties kept in path order so each run stages in the same order.
                entries.Sort(delegate(string[] a, string[] b)
                {
                    int byRank = DeltaPriorityRank(a[0]).CompareTo(DeltaPriorityRank(b[0]));
                    return byRank != 0 ? byRank : String.CompareOrdinal(a[0], b[0]);
                });
                // Sizes that fail to parse add 0 and only affect progress figures.
                long totalBytes = 0;
                foreach (string[] entry in entries)
                {
                    long size;
                    if (Int64.TryParse(entry[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) totalBytes += size;
                }
                string stagingRoot = Path.Combine(dataDir, "update", "staging");
                Directory.CreateDirectory(stagingRoot);
                List<string[]> toApply = new List<string[]>();
                long doneBytes = 0;
                int unchanged = 0;
                // For each listed file the current target is hashed: a match counts as unchanged,
                // otherwise the file is staged. Files with no target are neither counted nor
                // staged, but their size still adds to doneBytes. Progress therefore reaches
                // totalBytes even when most files are skipped.
                for (int i = 0; i < entries.Count; i++)
                {
                    // entries[i] = { path, sha256, size } (ParseContentFileEntries order).
                    string relative = entries[i][0].Replace('\\', '/');
                    string expectedSha = entries[i][1];
                    long size;
                    if (!Int64.TryParse(entries[i][2], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) size = 0;
                    // Same path rules as the zip: no "..", and only files with a standard
                    // destination.
                    string targetPath = relative.Contains("..") ? null : ResolveImportTargetPath(relative, Path.GetFileName(relative));
                    if (targetPath != null && File.Exists(targetPath)
                        && String.Equals(FileSha256(targetPath), expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        unchanged++;
                    }
                    else if (targetPath != null)
                    {
                        string stagedPath = EnsureStagedEntry(filesUrl, stagingRoot, relative, expectedSha);
                        if (stagedPath == null)
                        {
                            // One bad file aborts the whole delta; staged files stay for the next
                            // attempt.
                            return false;
                        }
                        toApply.Add(new string[] { relative, stagedPath });
                    }
                    doneBytes += size;
                    ReportDeployProgress("content", contentVersion, "downloading", doneBytes, totalBytes, i + 1, entries.Count, "");
                }
                Log("Maj morcelee \"" + contentVersion + "\" : " + toApply.Count + " fichier(s) a ecrire, " + unchanged + " deja a jour.");
                ReportDeployProgress("content", contentVersion, "applying", doneBytes, totalBytes, entries.Count, entries.Count, "", true);
                bool applied = false;
                // Applied on the UI thread, as the zip is; the version is saved only on success.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    if (!ApplyStagedContent(toApply)) return;
                    applied = true;
                    appliedContentVersion = contentVersion;
                    SaveKioskIdentity();
                    // The staged copies are no longer needed once written in place.
                    try { Directory.Delete(stagingRoot, true); }
                    catch (Exception cleanEx) { Log("Maj morcelee : nettoyage du dossier de preparation : " + cleanEx.Message); }
                    Log("[MAJ] Contenu \"" + contentVersion + "\" APPLIQUE (morcele). Redemarrage.");
                    ReportDeployProgress("content", contentVersion, "succeeded", doneBytes, totalBytes, entries.Count, entries.Count, "", true);
                    TrackEvent("content_applied", "content", contentVersion, 0, "{\"mode\":\"delta\"}");
                    // The restart comes last, after the version, the log and the events are
                    // recorded.
                    RestartApplication();
                }));
                return applied;
            }
            catch (Exception ex)
            {
                Log("TryDeltaContentUpdate : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// UI-thread copy: between attempts it pumps the dispatcher and sleeps 250 ms, so pending
        /// UI work, such as media releasing files, can run.
        /// </summary>
        private void CopyFileWithRetry(string source, string target)
        {
            RetryFileCopy(source, target, delegate
            {
                PumpDispatcher();
                Thread.Sleep(250);
            });
        }

        /// <summary>
        /// Tries up to six copies. Only IOException and UnauthorizedAccessException are retried;
        /// after the sixth failure, or on any other exception, the exception is rethrown. The
        /// betweenAttempts action runs after each failed attempt except the last one.
        /// </summary>
        private static void RetryFileCopy(string source, string target, Action betweenAttempts)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(source, target, true);
                    return;
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                    if (attempt >= 6) throw;
                    if (betweenAttempts != null) betweenAttempts();
                }
            }
        }

        /// <summary>
        /// Returns true only when the target exists and has exactly the same length and bytes as
        /// the entry. Any read error returns false, so the entry is simply extracted again.
        /// </summary>
        private static bool ImportEntryMatchesExistingFile(ZipArchiveEntry entry, string targetPath)
        {
            try
            {
                FileInfo existing = new FileInfo(targetPath);
                if (!existing.Exists || existing.Length != entry.Length) return false;
                using (Stream entryStream = entry.Open())
                using (FileStream fileStream = File.OpenRead(targetPath))
                {
                    byte[] entryBuffer = new byte[81920];
                    byte[] fileBuffer = new byte[81920];
                    while (true)
                    {
                        // ReadFull fills both buffers fully except at the end, so both reads cover
                        // the same byte range even when the decompression stream returns short
                        // reads.
                        int entryRead = ReadFull(entryStream, entryBuffer);
                        int fileRead = ReadFull(fileStream, fileBuffer);
                        // Different counts mean one stream ended early. Both reading 0 means every
                        // byte matched.
                        if (entryRead != fileRead) return false;
                        if (entryRead == 0) return true;
                        for (int i = 0; i < entryRead; i++)
                        {
                            if (entryBuffer[i] != fileBuffer[i]) return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads until the buffer is full or the stream ends, and returns the number of bytes read;
        /// 0 means the stream was already at its end.
        /// </summary>
        private static int ReadFull(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0) break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Same six-attempt pattern as RetryFileCopy, but only IOException, the locked-file case,
        /// is retried; other exceptions propagate at once.
        /// </summary>
        private void ExtractEntryWithRetry(ZipArchiveEntry entry, string targetPath)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    entry.ExtractToFile(targetPath, true);
                    return;
                }
                catch (IOException)
                {
                    if (attempt >= 6) throw;
                    PumpDispatcher();
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Runs a nested dispatcher frame that exits when a Background-priority callback runs. All
        /// queued work of higher priority, including rendering and input, is processed first.
        /// </summary>
        private static void PumpDispatcher()
        {
            DispatcherFrame frame = new DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(delegate { frame.Continue = false; }));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        private void SetRemoteUpdateStatus(string message)
        {
            // The admin card may not exist yet; status text is then dropped.
            if (adminRemoteUpdateStatus != null) adminRemoteUpdateStatus.Text = message;
        }

        /// <summary>
        /// Takes the remote-update card's switch and publish token into the live fields and
        /// persists them where they are read back: the switch in the admin TSV, the token in the
        /// identity file. Unless silent, the result is shown in the card and as a toast.
        /// </summary>
        private void SaveRemoteUpdateSettings(bool silent)
        {
            // Nothing is read or saved until both admin controls exist.
            if (adminRemoteUpdateBox == null || adminPublishTokenBox == null) return;
            remoteUpdateEnabled = adminRemoteUpdateBox.IsChecked == true;
            publishToken = SafeTrim(adminPublishTokenBox.Text);
            SaveAdminConfig();
            SaveKioskIdentity();
            if (!silent)
            {
                SetRemoteUpdateStatus(remoteUpdateEnabled
                    ? "Recherche automatique activée (identifiant " + kioskId + ")."
                    : "Recherche automatique désactivée.");
                ShowAdminToast("Mise à jour à distance enregistrée");
            }
        }

        /// <summary>
        /// Status setter that can be called from the update worker thread: it marshals to the UI
        /// thread and ignores any failure, so status display never interrupts an update.
        /// </summary>
        private void PostRemoteUpdateStatus(string message)
        {
            try
            {
                Dispatcher.Invoke(new Action(delegate { SetRemoteUpdateStatus(message); }));
            }
            catch { }
        }

        private string GetEventsQueuePath() { return Path.Combine(dataDir, "config", "events.jsonl"); }
        /// <summary>
        /// Format "N" gives 32 hex digits without dashes.
        /// </summary>
        internal static string NewEventId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Creates the dead-tap timer. When it fires, the tap is recorded as dead only if no UI
        /// effect was noted since the tap and the tap happened on a tracked page.
        /// </summary>
        private void HookUsageProbe()
        {
            deadTapTimer = new DispatcherTimer { Interval = DeadTapDelay };
            deadTapTimer.Tick += delegate
            {
                deadTapTimer.Stop();
                if (uiEffectSeq == tapEffectSnapshot && !String.IsNullOrEmpty(tapPage))
                {
                    RecordDeadTap(tapPage, tapZone);
                }
            };
        }

        internal void NoteUiEffect() { uiEffectSeq++; }

        /// <summary>
        /// Each call extends the staff window to ten minutes from now.
        /// </summary>
        internal void NoteStaffPresence() { staffUntil = DateTime.Now + StaffWindow; }

        private bool SessionIsStaff()
        {
            return currentSessionStaff || DateTime.Now <= staffUntil;
        }

        /// <summary>
        /// Adds "staff":1 to a props object when staff is true. Null, empty or "{}" give
        /// {"staff":1}. Props that already hold a "staff": key, or that do not end with '}', are
        /// returned unchanged. For example, {"a":1} becomes {"a":1,"staff":1}.
        /// </summary>
        internal static string WithStaffFlag(string propsJson, bool staff)
        {
            if (!staff) return propsJson;
            string trimmed = (propsJson == null) ? "" : propsJson.Trim();
            if (trimmed.Length == 0 || trimmed == "{}") return "{\"staff\":1}";
            if (trimmed.IndexOf("\"staff\":", StringComparison.Ordinal) >= 0) return propsJson;
            if (!trimmed.EndsWith("}", StringComparison.Ordinal)) return propsJson;
            return trimmed.Substring(0, trimmed.Length - 1) + ",\"staff\":1}";
        }

        /// <summary>
        /// Trims and lowercases before matching, so " Nav " gives "nav"; unknown or null values
        /// give "auto".
        /// </summary>
        internal static string NormalizeOpenSource(string raw)
        {
            string trimmed = (raw == null) ? "" : raw.Trim().ToLowerInvariant();
            foreach (string src in OpenSources)
            {
                if (trimmed == src) return src;
            }
            return OpenSourceDefault;
        }

        internal static bool OpenSourceIsIntent(string source)
        {
            switch (NormalizeOpenSource(source))
            {
                case OpenSourceNav:
                case OpenSourceCarousel:
                case OpenSourceShortcut:
                case OpenSourceCategory:
                case OpenSourceReco:
                case OpenSourceSlide:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps a point to a 6 x 4 grid cell "colxrow". For example, x=500, y=1000 on 1920x1080
        /// gives col floor(1.56)=1 and row floor(3.70)=3, so "1x3". Points on or past the edges are
        /// clamped into the grid, and a non-positive size returns "".
        /// </summary>
        internal static string ZoneKey(double x, double y, double width, double height)
        {
            if (width <= 0 || height <= 0) return "";
            int col = (int)Math.Floor(x / width * 6);
            int row = (int)Math.Floor(y / height * 4);
            if (col < 0) col = 0;
            if (row < 0) row = 0;
            if (col >= 6) col = 5;
            if (row >= 4) row = 3;
            return col.ToString(CultureInfo.InvariantCulture) + "x" + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only these two states are tracked for taps; every other state returns "".
        /// </summary>
        internal static string UsagePageName(KioskState state)
        {
            switch (state)
            {
                case KioskState.CategoryHome: return "accueil-gammes";
                case KioskState.ProductBrowse: return "fiche-produit";
                default: return "";
            }
        }

        internal void NoteTap(Point position)
        {
            // The interaction time is updated even on untracked pages, because it feeds activeMs.
            lastInteractionAt = DateTime.Now;
            string page = UsagePageName(kioskState);
            if (String.IsNullOrEmpty(page)) return;
            // After 40 dead taps in a session, taps are no longer tracked.
            if (deadTapsThisSession >= 40) return;
            tapPage = page;
            tapZone = ZoneKey(position.X, position.Y, ActualWidth, ActualHeight);
            // The map is capped at 48 keys, enough for the 24 zones of both tracked pages. Once
            // full, only existing keys keep counting.
            if (tapsThisSession.Count < 48 || tapsThisSession.ContainsKey(tapPage + ":" + tapZone))
            {
                string key = tapPage + ":" + tapZone;
                tapsThisSession[key] = (tapsThisSession.ContainsKey(key) ? tapsThisSession[key] : 0) + 1;
            }
            tapEffectSnapshot = uiEffectSeq;
            // Restarting the timer means only the last tap of a quick burst is judged.
            if (deadTapTimer != null) { deadTapTimer.Stop(); deadTapTimer.Start(); }
        }

        /// <summary>
        /// Lists the distinct page prefixes of keys with a positive count, sorted ordinally. A key
        /// without ':' gives an empty page and is skipped.
        /// </summary>
        internal static List<string> TapPages(Dictionary<string, int> counts)
        {
            List<string> pages = new List<string>();
            if (counts == null) return pages;
            foreach (string key in counts.Keys)
            {
                if (counts[key] <= 0) continue;
                string page = key.Substring(0, Math.Max(0, key.IndexOf(':')));
                if (page.Length > 0 && !pages.Contains(page)) pages.Add(page);
            }
            pages.Sort(StringComparer.Ordinal);
            return pages;
        }

        /// <summary>
        /// Builds "zone=count" pairs for one page, sorted ordinally and limited to maxZones, for
        /// example "0x1=2,1x3=5". A null map or empty page returns "".
        /// </summary>
        internal static string FormatZoneCounts(Dictionary<string, int> counts, string page, int maxZones)
        {
            if (counts == null || String.IsNullOrEmpty(page)) return "";
            string prefix = page + ":";
            List<string> keys = new List<string>();
            foreach (string key in counts.Keys)
            {
                if (counts[key] > 0 && key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key);
            }
            keys.Sort(StringComparer.Ordinal);

            StringBuilder sb = new StringBuilder();
            int emitted = 0;
            foreach (string key in keys)
            {
                if (emitted >= maxZones) break;
                if (sb.Length > 0) sb.Append(",");
                sb.Append(key.Substring(prefix.Length)).Append("=").Append(counts[key].ToString(CultureInfo.InvariantCulture));
                emitted++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends one tap_counts event per page, then clears the map. The staff flag is written
        /// inline, so WithStaffFlag in TrackEvent leaves these props unchanged.
        /// </summary>
        private void FlushTapCounts()
        {
            bool staff = SessionIsStaff();
            foreach (string page in TapPages(tapsThisSession))
            {
                string csv = FormatZoneCounts(tapsThisSession, page, 48);
                if (csv.Length == 0) continue;
                TrackEvent("tap_counts", "zone", page, 0, "{\"zones\":\"" + JsonEscape(csv) + "\"" + (staff ? ",\"staff\":1" : "") + "}");
            }
            tapsThisSession.Clear();
        }

        private void RecordDeadTap(string page, string zone)
        {
            deadTapsThisSession++;
            TrackEvent("dead_tap", "zone", page + ":" + zone, 0,
                SessionIsStaff() ? "{\"staff\":1}" : null);
            DateTime now = DateTime.Now;
            // The streak grows when the same zone string comes within 3 s of the previous dead
            // tap; otherwise it restarts at 1.
            if (zone == lastDeadZone && now - lastDeadZoneAt <= RageTapWindow) lastDeadZoneStreak++;
            else lastDeadZoneStreak = 1;
            lastDeadZone = zone;
            lastDeadZoneAt = now;
            // The third dead tap of a streak emits a rage tap, at most 10 per session. Resetting
            // the streak to 0 means three more dead taps are needed for the next one.
            if (lastDeadZoneStreak >= 3 && rageTapsThisSession < 10)
            {
                rageTapsThisSession++;
                lastDeadZoneStreak = 0;
                TrackEvent("rage_tap", "zone", page + ":" + zone, 0,
                    SessionIsStaff() ? "{\"staff\":1}" : null);
            }
        }

        internal void NoteWakeSource(string source)
        {
            if (String.IsNullOrEmpty(sessionWakeSource)) sessionWakeSource = source ?? "";
        }

        internal string SessionStartProps()
        {
            int staff = SessionIsStaff() ? 1 : 0;
            return "{\"wake\":\"" + JsonEscape(sessionWakeSource) + "\",\"staff\":" + staff.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// activeMs spans from the session start to the last interaction, while the session_ended
        /// duration is wall time up to the end call.
        /// </summary>
        internal string SessionEndProps(string reason)
        {
            long active = ActiveMsSince(currentSessionStartedAt, lastInteractionAt);
            int staff = SessionIsStaff() ? 1 : 0;
            return "{\"reason\":\"" + JsonEscape(reason ?? "") + "\"" +
                   ",\"activeMs\":" + active.ToString(CultureInfo.InvariantCulture) +
                   ",\"deadTaps\":" + deadTapsThisSession.ToString(CultureInfo.InvariantCulture) +
                   ",\"staff\":" + staff.ToString(CultureInfo.InvariantCulture) + "}";
        }

        private void StartVisitorSession()
        {
            // A session already open is kept, so every action of the same visit shares one id.
            if (!String.IsNullOrEmpty(currentSessionId)) return;
            currentSessionId = NewEventId();
            currentSessionStartedAt = DateTime.Now;
            // Staff noted just before the visit (admin, staff login) marks the whole session.
            currentSessionStaff = SessionIsStaff();
            // A new visit records its first QR again, even for the product already on screen.
            lastQrProductKey = "";
            ResetUsageSession();
            TrackEvent("session_started", "session", currentSessionId, 0, SessionStartProps());
        }

        /// <summary>
        /// Closes the open visitor session with a reason ("returned_to_attract", "inactivity",
        /// "screen_sleep"). Without an open session nothing is recorded.
        /// </summary>
        private void EndVisitorSession(string reason)
        {
            if (String.IsNullOrEmpty(currentSessionId)) return;
            // Tap counts and the end event are written while the session id is still set, so they
            // carry it.
            FlushTapCounts();
            long durationMs = (long)(DateTime.Now - currentSessionStartedAt).TotalMilliseconds;
            TrackEvent("session_ended", "session", currentSessionId, durationMs, SessionEndProps(reason));
            currentSessionId = "";
            currentSessionStaff = false;
            // The next visit notes its own wake source and open source.
            sessionWakeSource = "";
            pendingOpenSource = "";
            lastQrProductKey = "";
        }

        // Début du temps passé sur la fiche suivie (dwellProductKey).
        private DateTime dwellStartedAt;

        /// <summary>
        /// Records a product_opened event for the selected product, using the pending open source,
        /// and starts its dwell clock. Because dwellProductKey and dwellStartedAt are overwritten,
        /// FlushProductDwell must run before another product opens, or the previous dwell is lost.
        /// </summary>
        private void TrackProductOpenedIfNeeded()
        {
            if (selectedIndex < 0 || selectedIndex >= products.Count) return;
            string key = ProductKey(products[selectedIndex]);
            // The product already followed is not opened twice, e.g. the same fiche selected again.
            if (String.Equals(key, dwellProductKey, StringComparison.OrdinalIgnoreCase)) return;
            string source = NormalizeOpenSource(pendingOpenSource);
            TrackEvent("product_opened", "product", key, 0,
                "{\"source\":\"" + JsonEscape(source) + "\",\"intent\":" + (OpenSourceIsIntent(source) ? "1" : "0") + "}");
            Metric("productViews");
            // The dwell clock starts with the open; the source is used once.
            dwellProductKey = key;
            dwellStartedAt = DateTime.Now;
            pendingOpenSource = "";
        }

        /// <summary>
        /// Always clears the followed product, so a later open of the same product is tracked
        /// again.
        /// </summary>
        private void FlushProductDwell()
        {
            // Dwell is only reported inside a session, for the product whose open was recorded.
            if (!String.IsNullOrEmpty(dwellProductKey) && !String.IsNullOrEmpty(currentSessionId))
            {
                long dwellMs = (long)(DateTime.Now - dwellStartedAt).TotalMilliseconds;
                TrackEvent("product_dwell", "product", dwellProductKey, dwellMs, null);
            }
            dwellProductKey = "";
        }

        /// <summary>
        /// Milliseconds from start to the last interaction. For example, 10:00:00 to 10:02:30 gives
        /// 150000. Unset times, a negative span or a span above six hours give 0.
        /// </summary>
        internal static long ActiveMsSince(DateTime start, DateTime lastInteraction)
        {
            if (start == default(DateTime) || lastInteraction == default(DateTime)) return 0;
            long ms = (long)(lastInteraction - start).TotalMilliseconds;
            if (ms < 0) return 0;
            if (ms > 6L * 60L * 60L * 1000L) return 0;
            return ms;
        }

         internal static bool ShouldTrackProductOpen(bool userInitiated, bool hasActiveSession)
        {
            return userInitiated && hasActiveSession;
        }

        internal static double RotationPauseSecondsFor(bool hasActiveSession, double idleSeconds)
        {
            return hasActiveSession ? InSessionRotationPauseSeconds : idleSeconds;
        }

        /// <summary>
        /// Deliberate means either one burst reaching DeliberateMoveDistancePx, or at least three
        /// events together reaching SustainedMoveDistancePx.
        /// </summary>
        internal static bool MouseMovementIsDeliberate(double totalDistancePx, int moveEvents)
        {
            if (totalDistancePx >= DeliberateMoveDistancePx) return true;
            return moveEvents >= 3 && totalDistancePx >= SustainedMoveDistancePx;
        }

        /// <summary>
        /// Adds the Euclidean length of a move to the current burst; dx=3, dy=4 adds 5 px. A gap
        /// longer than 500 ms since the previous move starts a new burst.
        /// </summary>
        internal bool NoteMouseDelta(double dx, double dy, DateTime now)
        {
            if (now - mouseAccumLastAt > MouseAccumWindow)
            {
                mouseAccumStartedAt = now;
                mouseAccumDistance = 0;
                mouseAccumEvents = 0;
            }
            mouseAccumLastAt = now;
            mouseAccumDistance += Math.Sqrt(dx * dx + dy * dy);
            mouseAccumEvents++;
            return MouseMovementIsDeliberate(mouseAccumDistance, mouseAccumEvents);
        }

        /// <summary>
        /// Checks are ordered: unavailable, then failed, then playing; an idle playable track gets
        /// no subtitle.
        /// </summary>
        internal static string AudioTrackSubtitle(bool available, bool failed, bool isPlaying)
        {
            if (!available) return "Indisponible sur cette borne";
            if (failed) return "Lecture impossible sur ce poste";
            return isPlaying ? "Toucher pour arrêter" : "";
        }

        internal static double AudioTrackOpacity(bool isPlaying, bool anotherIsPlaying)
        {
            if (anotherIsPlaying && !isPlaying) return DefaultSlideTransitionSeconds;
            return 1.0;
        }

        /// <summary>
        /// Minutes are not wrapped at 60, so 75 min 5 s gives "75:05"; negative values show "0:00".
        /// </summary>
        internal static string FormatAudioClock(TimeSpan value)
        {
            if (value < TimeSpan.Zero) value = TimeSpan.Zero;
            int minutes = (int)value.TotalMinutes;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" +
                   value.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows "position / total" only when a positive total is known.
        /// </summary>
        internal static string FormatAudioProgress(TimeSpan position, bool hasTotal, TimeSpan total)
        {
            if (!hasTotal || total <= TimeSpan.Zero) return FormatAudioClock(position);
            return FormatAudioClock(position) + " / " + FormatAudioClock(total);
        }

        /// <summary>
        /// Position over total, clamped to 0..1; an unknown or zero total gives 0.
        /// </summary>
        internal static double AudioProgressRatio(TimeSpan position, bool hasTotal, TimeSpan total)
        {
            if (!hasTotal || total <= TimeSpan.Zero) return 0.0;
            double ratio = position.TotalMilliseconds / total.TotalMilliseconds;
            if (ratio < 0) return 0.0;
            return ratio > 1 ? 1.0 : ratio;
        }

        /// <summary>
        /// Horizontal tap position over the bar width, clamped to 0..1; a non-positive width gives
        /// 0.
        /// </summary>
        internal static double AudioSeekRatio(double x, double width)
        {
            if (width <= 0) return 0.0;
            double ratio = x / width;
            if (ratio < 0) return 0.0;
            return ratio > 1 ? 1.0 : ratio;
        }

        /// <summary>
        /// Converts a tap on the bar into a position no later than 400 ms before the end. For
        /// example, a 60 s track tapped at the right edge seeks to 59.6 s. Totals shorter than 400
        /// ms seek to zero.
        /// </summary>
        internal static TimeSpan AudioSeekTarget(double x, double width, TimeSpan total)
        {
            if (total <= TimeSpan.Zero) return TimeSpan.Zero;
            TimeSpan target = TimeSpan.FromMilliseconds(AudioSeekRatio(x, width) * total.TotalMilliseconds);
            TimeSpan tail = total - TimeSpan.FromMilliseconds(400);
            if (tail < TimeSpan.Zero) tail = TimeSpan.Zero;
            return target > tail ? tail : target;
        }

        /// <summary>
        /// Bits per millisecond equal kilobits per second. For example, 125000 bytes in 1000 ms
        /// gives 1000 kbps. Non-positive inputs give 0.
        /// </summary>
        internal static double ThroughputKbps(long bytes, double milliseconds)
        {
            if (bytes <= 0 || milliseconds <= 0) return 0.0;
            return (bytes * 8.0) / milliseconds;
        }

        internal static string DefaultIdleCtaText(bool hasTouch)
        {
            return hasTouch
                ? "Touchez l'écran pour découvrir la gamme"
                : "Bougez la souris ou utilisez le clavier pour découvrir la gamme";
        }

        internal static string DefaultIdleCtaHint(bool hasTouch)
        {
            return hasTouch
                ? "Touchez une slide pour ouvrir sa fiche produit"
                : "Flèches ou touches 1 à 6 pour parcourir les produits";
        }

        /// <summary>
        /// Returns to the rest state only when no session is open, the screen is not asleep and the
        /// state differs from the wanted one.
        /// </summary>
        internal static bool ShouldReenterRestState(KioskState current, KioskState wanted, bool hasActiveSession)
        {
            if (hasActiveSession) return false;
            if (current == KioskState.ScreenSleep) return false;
            return current != wanted;
        }

        /// <summary>
        /// Resets the per-session dead and rage tap counters and the streak. Tap counts are cleared
        /// separately by FlushTapCounts.
        /// </summary>
        private void ResetUsageSession()
        {
            deadTapsThisSession = 0;
            rageTapsThisSession = 0;
            lastDeadZone = "";
            lastDeadZoneStreak = 0;
            lastInteractionAt = DateTime.Now;
        }

        /// <summary>
        /// Builds one event object with a fixed key order, a new event id and the UTC time to the
        /// second. Negative durations become 0. propsJson is inserted as is, so it must already be
        /// a JSON object; null or empty omits "props".
        /// </summary>
        private string BuildEventJson(string eventName, string entityType, string entityId, long durationMs, string propsJson)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"schemaVersion\":1");
            sb.Append(",\"eventId\":\"").Append(NewEventId()).Append('\"');
            sb.Append(",\"occurredAt\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\"');
            sb.Append(",\"sessionId\":\"").Append(JsonEscape(currentSessionId)).Append('\"');
            sb.Append(",\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append('\"');
            sb.Append(",\"contentVersion\":\"").Append(JsonEscape(appliedContentVersion)).Append('\"');
            sb.Append(",\"eventName\":\"").Append(JsonEscape(eventName)).Append('\"');
            sb.Append(",\"entityType\":\"").Append(JsonEscape(entityType ?? "")).Append('\"');
            sb.Append(",\"entityId\":\"").Append(JsonEscape(entityId ?? "")).Append('\"');
            sb.Append(",\"durationMs\":").Append(Math.Max(0, durationMs).ToString(CultureInfo.InvariantCulture));
            if (!String.IsNullOrEmpty(propsJson)) sb.Append(",\"props\":").Append(propsJson);
            sb.Append('}');
            return sb.ToString();
        }

        private void TrackEvent(string eventName)
        {
            TrackEvent(eventName, "", "", 0, null);
        }

        private void TrackEvent(string eventName, string entityType, string entityId)
        {
            TrackEvent(eventName, entityType, entityId, 0, null);
        }

        /// <summary>
        /// Appends one event line to config\events.jsonl (UTF-8 without BOM). The update worker
        /// thread calls it too, so it touches no UI: the file is written under eventQueueLock and a
        /// failure is only logged.
        /// </summary>
        private void TrackEvent(string eventName, string entityType, string entityId, long durationMs, string propsJson)
        {
            try
            {
                // The staff flag is added unless the caller already set one.
                string line = BuildEventJson(eventName, entityType, entityId, durationMs, WithStaffFlag(propsJson, SessionIsStaff()));
                // The lock keeps lines from different threads from interleaving in the queue file.
                lock (eventQueueLock)
                {
                    File.AppendAllText(GetEventsQueuePath(), line + "\n", new UTF8Encoding(false));
                }
            }
            catch (Exception ex) { LogLine("[BellaDex] TrackEvent " + eventName + " : " + ex.Message); }
        }

    }
}
