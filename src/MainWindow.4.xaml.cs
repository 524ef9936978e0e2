/*
 * Exchanges state between the kiosk and its hub. Policy and remote assets are applied from a
 * manifest, and each asset's hash is recorded so it is not downloaded again. Usage counters and a
 * queued event file are posted in frozen batches: each batch is written to disk before the POST,
 * resent unchanged until the hub accepts it, and only then cleared. A telemetry snapshot bundles
 * identity, network, geolocation, hardware and peripherals. USB devices are listed through
 * SetupAPI on background threads, after device-change bursts or on a timer, and an immediate
 * telemetry post goes out when devices vanish or return. Shared fields are guarded by
 * identityLock, usageLock, sentPeripheralsLock and hardwareSpecsLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Linq;
using Microsoft.Win32;
using System.Runtime;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private const int WmDeviceChange = 0x0219; // WM_DEVICECHANGE
        private const uint SpdrpFriendlyName = 0x0000000C; // SPDRP_FRIENDLYNAME
        private static readonly Guid UsbDeviceInterface = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // GUID_DEVINTERFACE_USB_DEVICE
        /// <summary>
        /// Not readonly because SetupDiGetDevicePropertyW takes the key by ref, and C# rejects
        /// passing a static readonly field by ref outside a static constructor.
        /// </summary>
        private static DevPropKey BusReportedDeviceDesc = new DevPropKey { FormatId = new Guid("540B947E-8B40-45BC-A8A2-6A0B894CBDA2"), Pid = 4 }; // DEVPKEY_Device_BusReportedDeviceDesc
        /// <summary>
        /// Maps a hub asset key to the SHA-256 hex of the file currently applied for it. A matching
        /// hash lets UpdateHubAssetsFromManifest skip the download. Writes happen under
        /// identityLock.
        /// </summary>
        private Dictionary<string, string> appliedAssets;
        /// <summary>
        /// Taken while hubPolicy and appliedAssets are rewritten from a manifest.
        /// </summary>
        private object identityLock;
        /// <summary>
        /// Guards usageCounters and the pending metrics batch inside SendUsageMetrics.
        /// </summary>
        private object usageLock;
        /// <summary>
        /// Maps a counter name such as "audioPlays" to its running total. A total goes down only
        /// when a sent batch is subtracted from it.
        /// </summary>
        private Dictionary<string, int> usageCounters;
        /// <summary>
        /// The frozen metrics batch waiting for the hub to accept it. Id and counters are set
        /// together and cleared together; a resend reuses the same id.
        /// </summary>
        private string pendingMetricsBatchId;
        private Dictionary<string, int> pendingMetricsCounters;
        /// <summary>
        /// Filled by EnsureGeoFresh and sent as-is in telemetry. geoFetchedAt, in local time, dates
        /// the last successful fetch.
        /// </summary>
        private string geoPublicIp;
        private string geoCountry;
        private string geoCity;
        private string geoRegion;
        private string geoIsp;
        private DateTime geoFetchedAt;
        /// <summary>
        /// Guards sentPeripheralIds, the VID/PID list last put into telemetry. Null means no
        /// baseline yet, so the next scan only records one.
        /// </summary>
        private object sentPeripheralsLock;
        private List<string> sentPeripheralIds;
        /// <summary>
        /// The settle timer fires once after a quiet period following device-change messages; the
        /// check timer repeats at the clamped interval. Both are created only when the window hook
        /// is installed and stay null otherwise.
        /// </summary>
        private DispatcherTimer deviceSettleTimer;
        private DispatcherTimer deviceCheckTimer;
        /// <summary>
        /// Set on the calling thread and cleared in the worker's finally block, so a scan requested
        /// while another runs is dropped rather than queued.
        /// </summary>
        private bool deviceScanRunning;
        /// <summary>
        /// Time of the last device-triggered telemetry post, used to space immediate posts at least
        /// DeviceMinPingSeconds apart.
        /// </summary>
        private DateTime lastDevicePingAt;
        /// <summary>
        /// DateTime.MinValue means nothing is reported missing; otherwise it marks when a loss was
        /// first seen. missingReference holds the baseline from that moment, and every id in it
        /// must be present again to end the state.
        /// </summary>
        private DateTime missingSince;
        private List<string> missingReference;
        /// <summary>
        /// Holds the JSON object built by CollectHardwareSpecs, or null until the background scan
        /// completes.
        /// </summary>
        private object hardwareSpecsLock;
        private string hardwareSpecsJson;

        /// <summary>
        /// Réglages pilotés par le hub : appliqués après chaque manifeste dont les valeurs diffèrent.
        /// Retourne true si quelque chose a changé.
        /// </summary>
        private bool UpdateHubPolicyFromManifest(string manifest)
        {
            // Example: current policy {a=1,b=2} against manifest {a=1,b=3} has equal counts, so
            // each entry is checked and b differing marks a change. {a=1} against {a=1,b=2} is
            // caught by the count alone.
            Dictionary<string, string> parsed = ParseHubPolicy(manifest);
            bool changed = parsed.Count != hubPolicy.Count;
            if (!changed)
            {
                foreach (KeyValuePair<string, string> entry in parsed)
                {
                    string current;
                    if (!hubPolicy.TryGetValue(entry.Key, out current) || current != entry.Value)
                    {
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed)
            {
                return false;
            }
            lock (identityLock)
            {
                // The dictionary is replaced wholesale, so a key the hub stops sending is dropped
                // rather than kept with its old value.
                hubPolicy.Clear();
                foreach (KeyValuePair<string, string> entry in parsed)
                {
                    hubPolicy[entry.Key] = entry.Value;
                }
            }
            // Overrides are applied and the identity saved only when something differed, so an
            // unchanged manifest causes no disk write.
            ApplyHubSettingsOverrides();
            SaveKioskIdentity();
            Log("[MAJ] Reglages pilotes par le hub appliques (" + hubPolicy.Count + " verrouille(s)).");
            return true;
        }

        // ---------------------------------------------------------------
        // ASSETS DISTANTS (gerés par le hub) :
        //   champ "assetKeys":"a,b" + "assetAUrl"/"assetASha256", "assetBUrl"/"assetBSha256"
        // ---------------------------------------------------------------
        private Dictionary<string, string[]> ParseHubAssets(string manifest)
        {
            // Keys are case-insensitive, so "logo" and "Logo" in assetKeys collapse into one entry
            // and the later one wins.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string assetKeys;
            if (!TryExtractJsonString(manifest, "assetKeys", out assetKeys))
            {
                return result;
            }
            foreach (string rawKey in SafeTrim(assetKeys).Split(new char[] { ',' }))
            {
                string assetKey = SafeTrim(rawKey);
                if (assetKey.Length == 0)
                {
                    continue;
                }
                // Only the first letter is upper-cased to build the field names: key "logo" looks
                // for "assetLogoUrl" and "assetLogoSha256". A key whose URL or hash is missing or
                // blank is left out, which the caller then treats as retired.
                string suffix = char.ToUpperInvariant(assetKey[0]) + assetKey.Substring(1);
                string url;
                string expected;
                if (TryExtractJsonString(manifest, "asset" + suffix + "Url", out url)
                    && TryExtractJsonString(manifest, "asset" + suffix + "Sha256", out expected))
                {
                    url = SafeTrim(url);
                    expected = SafeTrim(expected);
                    if (url.Length > 0 && expected.Length > 0)
                    {
                        result[assetKey] = new string[] { url, expected };
                    }
                }
            }
            return result;
        }

        private bool UpdateHubAssetsFromManifest(string manifest)
        {
            Dictionary<string, string[]> wanted = ParseHubAssets(manifest);
            bool applied = false;
            bool identityDirty = false;

            // Assets retires : le controle LOCAL reprend ses droits.
            List<string> retired = new List<string>();
            // Retired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its Keys throws InvalidOperationException.
            foreach (string knownKey in appliedAssets.Keys)
            {
                if (!wanted.ContainsKey(knownKey))
                {
                    retired.Add(knownKey);
                }
            }
            foreach (string key in retired)
            {
                lock (identityLock)
                {
                    appliedAssets.Remove(key);
                }
                identityDirty = true;
                Log("Asset hub \"" + key + "\" : plus gere par le hub (controle local rendu).");
            }

            foreach (KeyValuePair<string, string[]> entry in wanted)
            {
                string assetKey = entry.Key;
                string url = entry.Value[0];
                string expected = entry.Value[1];
                string already;
                // The stored hash is compared case-insensitively, so upper- and lower-case hex of
                // the same SHA-256 counts as already in place and nothing is downloaded.
                if (appliedAssets.TryGetValue(assetKey, out already)
                    && string.Equals(already, expected, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // Deja en place.
                }

                // Video assets are saved as .mp4; other assets take an extension guessed from the
                // URL. That extension also goes into the target name, e.g. key "Logo" with a .png
                // URL gives "hub-logo.png".
                string extension = AssetIsVideo(assetKey) ? ".mp4" : GuessImageExtension(url);
                // A null result means the download or the hash check failed. appliedAssets is not
                // updated, so the asset keeps its previous state and is tried again on the next
                // manifest.
                string staged = DownloadAndVerify(url, expected, extension);
                if (staged == null)
                {
                    Log("Asset hub \"" + assetKey + "\" : telechargement/empreinte refuse.");
                    continue;
                }
                try
                {
                    string fileName = "hub-" + assetKey.ToLowerInvariant() + extension;
                    string target = Path.Combine(AssetTargetDir(assetKey), fileName);
                    // The hash is recorded only after the copy and the field assignment succeed,
                    // so a failed write leaves the key absent or outdated and the next manifest
                    // retries it. The staged file is deleted on a best-effort basis.
                    CopyFileWithRetry(staged, target);
                    try { File.Delete(staged); } catch { }
                    AssignAssetField(assetKey, fileName);
                    lock (identityLock)
                    {
                        appliedAssets[assetKey] = expected;
                    }
                    applied = true;
                    identityDirty = true;
                    Log("Asset hub applique : " + assetKey + " -> " + fileName);
                }
                catch (Exception ex)
                {
                    Log("Asset hub \"" + assetKey + "\" : ecriture impossible : " + ex.Message);
                }
            }
            // The identity is saved once, after all keys are processed, covering both retirements
            // and new assets.
            if (identityDirty)
            {
                SaveKioskIdentity();
            }
            // Returns true only when a new file was written; a manifest that only retires assets
            // still saves the identity but returns false.
            return applied;
        }

        // ---------------------------------------------------------------
        // METRIQUES D'USAGE (metrics.json local, accumulateur vers le hub).
        // On conserve un accumulateur persistant + un lot en attente avant envoi.
        // ---------------------------------------------------------------
        private string GetMetricsFilePath()
        {
            // The running counters live in metrics.json; the frozen batch lives separately in
            // metrics-pending.json.
            return Path.Combine(dataDir, "config", "metrics.json");
        }

        private void LoadUsageMetrics()
        {
            try
            {
                string path = GetMetricsFilePath();
                if (!File.Exists(path))
                {
                    return;
                }
                string json = File.ReadAllText(path, Encoding.UTF8);
                // Read back with one regex per known key rather than a JSON parser. Only these
                // seven counters are restored; any other key in the file is ignored, and a value
                // too large for int is skipped.
                string[] keys = new string[] { "audioPlays", "productViews", "wakeups", "staffUnlocks", "adminUnlocks", "runMinutes", "interactMinutes" };
                foreach (string key in keys)
                {
                    Match match = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)");
                    int value;
                    if (match.Success && int.TryParse(match.Groups[1].Value, out value))
                    {
                        lock (usageLock)
                        {
                            usageCounters[key] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] LoadUsageMetrics : " + ex.Message);
            }
        }

        private void SaveUsageMetrics()
        {
            try
            {
                // Writes the whole dictionary as a flat object, e.g. {"audioPlays":3,"wakeups":1}.
                // The text is built under usageLock, and the file is written after the lock is
                // released.
                StringBuilder sb = new StringBuilder("{");
                bool firstItem = true;
                lock (usageLock)
                {
                    foreach (KeyValuePair<string, int> entry in usageCounters)
                    {
                        if (!firstItem)
                        {
                            sb.Append(",");
                        }
                        sb.Append("\"").Append(entry.Key).Append("\":").Append(entry.Value.ToString(CultureInfo.InvariantCulture));
                        firstItem = false;
                    }
                }
                sb.Append("}");
                Directory.CreateDirectory(Path.Combine(dataDir, "config"));
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(GetMetricsFilePath(), sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] SaveUsageMetrics : " + ex.Message);
            }
        }

        /// <summary>
        /// Counts one occurrence of key, starting from 0 for a new key, and rewrites metrics.json
        /// on every call.
        /// </summary>
        private void Metric(string key)
        {
            lock (usageLock)
            {
                int current;
                usageCounters[key] = (usageCounters.TryGetValue(key, out current) ? current : 0) + 1;
            }
            SaveUsageMetrics();
        }

        private string GetMetricsPendingPath()
        {
            return Path.Combine(dataDir, "config", "metrics-pending.json");
        }

        /// <summary>Sauvegarde le lot d'envoi en attente (batchId + compteurs figes).</summary>
        private void SavePendingBatch()
        {
            try
            {
                // Nothing is written when no batch is frozen, so the file keeps whatever it held
                // before.
                if (pendingMetricsBatchId == null || pendingMetricsCounters == null)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder("{\"batchId\":\"");
                sb.Append(JsonEscape(pendingMetricsBatchId)).Append("\",\"counters\":{");
                bool first = true;
                foreach (KeyValuePair<string, int> entry in pendingMetricsCounters)
                {
                    if (!first)
                    {
                        sb.Append(",");
                    }
                    sb.Append("\"").Append(entry.Key).Append("\":").Append(entry.Value.ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
                sb.Append("}}");
                Directory.CreateDirectory(Path.Combine(dataDir, "config"));
                File.WriteAllText(GetMetricsPendingPath(), sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] SavePendingBatch : " + ex.Message);
            }
        }

        /// <summary>Recharge un lot en attente s'il existe.</summary>
        private void LoadPendingBatch()
        {
            try
            {
                string path = GetMetricsPendingPath();
                if (!File.Exists(path))
                {
                    return;
                }
                string json = File.ReadAllText(path, Encoding.UTF8);
                // A file without a batchId, or with every counter zero or absent, is ignored and
                // both pending fields are left untouched, so SendUsageMetrics freezes a fresh
                // batch instead.
                Match batchMatch = Regex.Match(json, "\"batchId\"\\s*:\\s*\"([^\"]+)\"");
                if (!batchMatch.Success)
                {
                    return;
                }
                Dictionary<string, int> counters = new Dictionary<string, int>();
                string[] keys = new string[] { "audioPlays", "productViews", "wakeups", "staffUnlocks", "adminUnlocks", "runMinutes", "interactMinutes" };
                foreach (string key in keys)
                {
                    Match match = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)");
                    int value;
                    if (match.Success && int.TryParse(match.Groups[1].Value, out value) && value > 0)
                    {
                        counters[key] = value;
                    }
                }
                if (counters.Count > 0)
                {
                    pendingMetricsBatchId = batchMatch.Groups[1].Value;
                    pendingMetricsCounters = counters;
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] LoadPendingBatch : " + ex.Message);
            }
        }

        /// <summary>Supprime le lot en attente.</summary>
        private void ClearPendingBatch()
        {
            // The in-memory batch is cleared before the file is removed, so a failed delete is
            // only logged.
            pendingMetricsBatchId = null;
            pendingMetricsCounters = null;
            try
            {
                string path = GetMetricsPendingPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ClearPendingBatch : " + ex.Message);
            }
        }

        /// <summary>POST le lot d'envoi vers l'URL des métriques ; conserve un lot identique tant que l'envoi ne réussit pas.</summary>
        private void SendUsageMetrics(string metricsUrl)
        {
            Dictionary<string, int> snapshot;
            string batchId;
            lock (usageLock)
            {
                // A pending batch takes priority: its exact counters and batchId are resent, so
                // the hub can recognise a repeat of a batch it already stored.
                if (pendingMetricsBatchId != null && pendingMetricsCounters != null && pendingMetricsCounters.Count > 0)
                {
                    snapshot = new Dictionary<string, int>(pendingMetricsCounters);
                    batchId = pendingMetricsBatchId;
                }
                else
                {
                    // Otherwise only positive counters are frozen. When they sum to zero there is
                    // nothing to report, and no batch or file is created.
                    snapshot = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, int> entry in usageCounters)
                    {
                        if (entry.Value > 0)
                        {
                            snapshot[entry.Key] = entry.Value;
                        }
                    }
                    int onlyTotal = 0;
                    foreach (int v in snapshot.Values)
                    {
                        onlyTotal += v;
                    }
                    if (onlyTotal == 0)
                    {
                        return;
                    }
                    // Format "N" gives 32 hex digits without hyphens.
                    batchId = Guid.NewGuid().ToString("N");
                    pendingMetricsBatchId = batchId;
                    pendingMetricsCounters = new Dictionary<string, int>(snapshot);
                }
            }

            // The batch is on disk before the POST, so a restart after a failed or interrupted
            // send reloads and resends the same batchId.
            SavePendingBatch();

            StringBuilder sb = new StringBuilder("{");
            // Body shape: kioskId, store, appVersion, batchId and a counters object holding only
            // the frozen values.
            sb.Append("\"kioskId\":\"").Append(JsonEscape(kioskId)).Append("\",");
            sb.Append("\"store\":\"").Append(JsonEscape(storeName)).Append("\",");
            sb.Append("\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append("\",");
            sb.Append("\"batchId\":\"").Append(JsonEscape(batchId)).Append("\",");
            sb.Append("\"counters\":{");
            bool firstItem = true;
            foreach (KeyValuePair<string, int> entry in snapshot)
            {
                if (!firstItem)
                {
                    sb.Append(",");
                }
                sb.Append("\"").Append(entry.Key).Append("\":").Append(entry.Value.ToString(CultureInfo.InvariantCulture));
                firstItem = false;
            }
            sb.Append("}}");

            using (WebClient web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                web.Headers.Add("Content-Type", "application/json; charset=utf-8");
                web.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                web.Headers.Add("X-Kiosk-Token", deviceToken);
                // UploadString throws on a failed or non-2xx response. The exception leaves this
                // method before the counters are touched, which keeps the pending batch for the
                // next call.
                web.UploadString(metricsUrl, "POST", sb.ToString());
            }
            lock (usageLock)
            {
                // Only what was sent is subtracted, so increments made during the upload survive:
                // 5 audioPlays sent while the counter reached 7 leaves 2. Math.Max keeps a counter
                // at 0 if it is below the sent value.
                foreach (KeyValuePair<string, int> entry in snapshot)
                {
                    int current;
                    if (usageCounters.TryGetValue(entry.Key, out current))
                    {
                        usageCounters[entry.Key] = Math.Max(0, current - entry.Value);
                    }
                }
            }
            // Clears the batch, then persists the reduced counters.
            ClearPendingBatch();
            SaveUsageMetrics();
        }

        /// <summary>POST JSON vers le hub (TLS 1.2, User-Agent, X-Kiosk-Token) avec un délai court ;
        /// toute réponse hors 2xx lève une exception, que l'appelant journalise.</summary>
        private void PostHubJson(string url, string json, int timeoutMs)
        {
            // Sets the process-wide ServicePointManager protocol before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (TimeoutWebClient web = new TimeoutWebClient())
            {
                // Callers choose the timeout: 30 s for event batches, 8 s for telemetry.
                web.TimeoutMs = timeoutMs;
                web.Encoding = Encoding.UTF8;
                web.Headers.Add("Content-Type", "application/json; charset=utf-8");
                web.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                web.Headers.Add("X-Kiosk-Token", deviceToken);
                web.UploadString(url, "POST", json);
            }
        }

        private string GetEventsPendingPath()
        {
            return Path.Combine(dataDir, "config", "events-pending.json");
        }

        /// <summary>Envoie la file d'événements (config\events.jsonl) par lots, avec la logique de
        /// SendUsageMetrics : le lot figé (batchId + événements) est enregistré avant l'envoi, renvoyé
        /// à l'identique tant que le hub ne l'accepte pas, puis effacé.</summary>
        private void SendQueuedEvents(string eventsUrl)
        {
            if (string.IsNullOrEmpty(eventsUrl))
            {
                return;
            }
            // At most 20 batches per call: a long backlog drains over a few check-ins without
            // holding the check-in thread for long.
            for (int round = 0; round < 20; round++)
            {
                string pendingPath = GetEventsPendingPath();
                // A batch left on disk by an earlier failed POST is sent first, before any new
                // events are frozen.
                string body = File.Exists(pendingPath) ? File.ReadAllText(pendingPath, Encoding.UTF8) : "";
                if (body.Trim().Length == 0)
                {
                    // Up to 500 events per batch, so one call moves at most 20 × 500 = 10,000
                    // events.
                    body = FreezeEventBatch(500);
                    if (body == null)
                    {
                        return;
                    }
                }
                // A failed POST throws and leaves the frozen batch on disk, so the next check-in
                // resends the same batchId.
                PostHubJson(eventsUrl, body, 30000);
                // Reached only when the POST returned without throwing.
                File.Delete(pendingPath);
            }
        }

        /// <summary>Fige les premiers événements de la file dans un lot en attente (corps JSON complet)
        /// et les retire de la file ; null si la file est vide.</summary>
        private string FreezeEventBatch(int maxEvents)
        {
            // Held for the whole read-and-rewrite, so no event can be appended between reading the
            // queue and writing back its remainder.
            lock (eventQueueLock)
            {
                string queuePath = GetEventsQueuePath();
                if (!File.Exists(queuePath))
                {
                    return null;
                }
                string[] lines = File.ReadAllLines(queuePath, Encoding.UTF8);
                List<string> batch = new List<string>();
                // taken counts every line scanned, including skipped malformed ones, so those are
                // consumed too. Example: 600 lines with 2 malformed among the first 502 stop at
                // taken = 502, with 500 in the batch and 98 lines left.
                int taken = 0;
                for (; taken < lines.Length && batch.Count < maxEvents; taken++)
                {
                    string line = lines[taken].Trim();
                    // Each line is inserted raw into the array, so a line that is not a whole JSON
                    // object (a write cut short) is dropped.
                    if (line.StartsWith("{", StringComparison.Ordinal) && line.EndsWith("}", StringComparison.Ordinal))
                    {
                        batch.Add(line);
                    }
                }
                // If every scanned line was malformed or blank, body stays null but taken still
                // reaches the end. The queue file is then deleted and the caller stops.
                string body = null;
                if (batch.Count > 0)
                {
                    StringBuilder sb = new StringBuilder("{");
                    sb.Append("\"kioskId\":\"").Append(JsonEscape(kioskId)).Append("\",");
                    sb.Append("\"store\":\"").Append(JsonEscape(storeName)).Append("\",");
                    sb.Append("\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append("\",");
                    // Each newly frozen batch gets a fresh batchId, which stays with it on disk
                    // through any resends.
                    sb.Append("\"batchId\":\"").Append(Guid.NewGuid().ToString("N")).Append("\",");
                    sb.Append("\"events\":[").Append(string.Join(",", batch.ToArray())).Append("]}");
                    body = sb.ToString();
                    // The batch is on disk before the lines leave the queue: a stop in between
                    // resends them at worst, and the hub deduplicates by eventId.
                    File.WriteAllText(GetEventsPendingPath(), body, new UTF8Encoding(false));
                }
                // Events appended after the read are not in `lines`; they are only ever added at
                // the end under this lock, so the rest of the file is what remains.
                if (taken >= lines.Length)
                {
                    // Everything was consumed, so the queue file is removed instead of being left
                    // empty.
                    File.Delete(queuePath);
                }
                else
                {
                    StringBuilder rest = new StringBuilder();
                    for (int i = taken; i < lines.Length; i++)
                    {
                        rest.Append(lines[i]).Append("\n");
                    }
                    // The remainder goes to a temporary file that File.Replace swaps in, rather
                    // than rewriting the queue in place.
                    string tmp = queuePath + ".tmp";
                    File.WriteAllText(tmp, rest.ToString(), new UTF8Encoding(false));
                    File.Replace(tmp, queuePath, null);
                }
                return body;
            }
        }

        /// <summary>POST de l'instantané de la borne vers le hub : identité, réseau, matériel,
        /// périphériques, état des mises à jour et cause de la dernière sortie. Délai court (la
        /// fermeture n'attend que 3 s). Les champs à usage unique sont effacés après un 2xx ; les
        /// erreurs remontent à l'appelant, qui les journalise.</summary>
        private void SendTelemetry(string url)
        {
            // The device-scan caller does not check these itself.
            if (string.IsNullOrEmpty(url) || !remoteUpdateEnabled)
            {
                return;
            }
            // May make a network request to refresh the geolocation before the snapshot is built.
            EnsureGeoFresh();
            string exitCause;
            string exitAt;
            string exitDetail;
            // One-shot values are copied under their locks, so the body and the clearing step
            // afterwards compare against the same strings.
            lock (presenceLock)
            {
                exitCause = pendingExitCause ?? "";
                exitAt = pendingExitAt ?? "";
                exitDetail = pendingExitDetail ?? "";
            }
            string netDiag;
            lock (netDiagLock)
            {
                netDiag = pendingNetDiag ?? "";
            }
            string succeededVersion = pendingUpdateSucceededVersion ?? "";
            double p50;
            double p95;
            int perfCount;
            // Fills the values sent under productChangeMs, plus the number of samples behind them.
            GetProductChangePercentiles(out p50, out p95, out perfCount);
            string hardware = HardwareSpecsSnapshot();
            double freeGb = DataDriveFreeGb();

            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"kioskId\":\"").Append(JsonEscape(kioskId)).Append("\",");
            sb.Append("\"machine\":\"").Append(JsonEscape(Environment.MachineName)).Append("\",");
            sb.Append("\"store\":\"").Append(JsonEscape(storeName)).Append("\",");
            sb.Append("\"enseigne\":\"").Append(JsonEscape(enseigneName)).Append("\",");
            sb.Append("\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append("\",");
            sb.Append("\"contentVersion\":\"").Append(JsonEscape(appliedContentVersion)).Append("\",");
            // Formatted in UTC with the invariant culture, so the hub receives the same format on
            // any system locale.
            sb.Append("\"sentAt\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\",");
            sb.Append("\"localIp\":\"").Append(JsonEscape(LocalIPv4())).Append("\",");
            sb.Append("\"publicIp\":\"").Append(JsonEscape(geoPublicIp)).Append("\",");
            sb.Append("\"country\":\"").Append(JsonEscape(geoCountry)).Append("\",");
            sb.Append("\"city\":\"").Append(JsonEscape(geoCity)).Append("\",");
            sb.Append("\"region\":\"").Append(JsonEscape(geoRegion)).Append("\",");
            sb.Append("\"isp\":\"").Append(JsonEscape(geoIsp)).Append("\",");
            sb.Append("\"screen\":\"").Append(JsonEscape(ScreenInfo())).Append("\",");
            sb.Append("\"touch\":").Append(hasTouchScreen ? "true" : "false").Append(",");
            // The hardware snapshot is a JSON object inserted raw; null until the startup scan
            // has finished.
            sb.Append("\"hardware\":").Append(string.IsNullOrEmpty(hardware) ? "null" : hardware).Append(",");
            // PeripheralsJson enumerates USB devices now and replaces the baseline that background
            // scans compare against. This happens while the body is built, before the POST.
            sb.Append("\"peripherals\":").Append(PeripheralsJson()).Append(",");
            sb.Append("\"memoryMb\":").Append(CurrentMemoryMb().ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"uncleanRestarts\":").Append(ReadRecentUncleanRestarts().ToString(CultureInfo.InvariantCulture)).Append(",");
            // A negative free space means "could not read" and is sent as null, never as a full disk.
            sb.Append("\"diskFreeGb\":").Append(freeGb < 0 ? "null" : freeGb.ToString("0.0", CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"autostart\":\"").Append(JsonEscape(StartupTaskState())).Append("\",");
            sb.Append("\"startupMs\":").Append(startupMs.ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"staffRemoved\":\"").Append(JsonEscape(StaffRemovedSummary())).Append("\",");
            // The "0" format rounds each percentile to a whole number.
            sb.Append("\"productChangeMs\":{\"p50\":").Append(p50.ToString("0", CultureInfo.InvariantCulture))
              .Append(",\"p95\":").Append(p95.ToString("0", CultureInfo.InvariantCulture))
              .Append(",\"count\":").Append(perfCount.ToString(CultureInfo.InvariantCulture)).Append("},");
            sb.Append("\"updateSucceededVersion\":\"").Append(JsonEscape(succeededVersion)).Append("\",");
            sb.Append("\"updateFail\":{\"version\":\"").Append(JsonEscape(updateFailVersion))
              .Append("\",\"reason\":\"").Append(JsonEscape(updateFailReason))
              .Append("\",\"count\":").Append(updateFailCount.ToString(CultureInfo.InvariantCulture))
              .Append(",\"at\":\"").Append(JsonEscape(updateFailAt))
              .Append("\",\"detail\":\"").Append(JsonEscape(updateFailDetail)).Append("\"},");
            // The "0.#" format keeps at most one decimal: 1234.56 becomes 1234.6.
            sb.Append("\"netDown\":{\"kbps\":").Append(netDownKbps.ToString("0.#", CultureInfo.InvariantCulture))
              .Append(",\"bytes\":").Append(netDownBytes.ToString(CultureInfo.InvariantCulture))
              .Append(",\"at\":\"").Append(JsonEscape(netDownAt)).Append("\"},");
            sb.Append("\"netDiag\":\"").Append(JsonEscape(netDiag)).Append("\",");
            sb.Append("\"exit\":{\"cause\":\"").Append(JsonEscape(exitCause))
              .Append("\",\"at\":\"").Append(JsonEscape(exitAt))
              .Append("\",\"detail\":\"").Append(JsonEscape(exitDetail)).Append("\"}");
            sb.Append("}");

            // 8 s timeout. An exception here skips all of the clearing below, so the one-shot
            // values are sent again next time.
            PostHubJson(url, sb.ToString(), 8000);

            // Accepted (2xx): the one-shot fields are cleared, unless a newer value replaced the
            // one just sent in the meantime.
            lock (presenceLock)
            {
                // Cleared only when the pending cause and time still equal what was sent; an exit
                // recorded during the POST is kept for the next snapshot.
                if (exitCause.Length > 0 && pendingExitCause == exitCause && pendingExitAt == exitAt)
                {
                    pendingExitCause = "";
                    pendingExitAt = "";
                    pendingExitDetail = "";
                }
            }
            bool netDiagSent = false;
            lock (netDiagLock)
            {
                if (netDiag.Length > 0 && pendingNetDiag == netDiag)
                {
                    pendingNetDiag = "";
                    netDiagSent = true;
                }
            }
            // pendingNetDiag is persisted in store.json, so the cleared value is saved too.
            if (netDiagSent)
            {
                SaveKioskIdentity();
            }
            // Same rule without a lock: cleared only if no other version replaced it since the
            // snapshot.
            if (succeededVersion.Length > 0 && pendingUpdateSucceededVersion == succeededVersion)
            {
                pendingUpdateSucceededVersion = null;
            }
        }

        // ---------------------------------------------------------------
        // ENVIRONNEMENT + MATERIEL.
        // ---------------------------------------------------------------

        /// <summary>Rafraichit la geoloc si trop ancienne (IP publique + ville).</summary>
        private void EnsureGeoFresh()
        {
            // Skips the fetch while an IP is known and the last success is younger than
            // GeoRefreshHours. A failure leaves geoFetchedAt unchanged, so the next telemetry
            // retries.
            if (!string.IsNullOrEmpty(geoPublicIp) && (DateTime.Now - geoFetchedAt).TotalHours < GeoRefreshHours)
            {
                return;
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string json;
                using (WebClient web = new WebClient())
                {
                    web.Encoding = Encoding.UTF8;
                    web.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                    // Only ip, country, city, region and isp are read; a field missing from the
                    // reply keeps its previous value.
                    json = web.DownloadString("https://ipwho.is/");
                }
                string value;
                if (TryExtractJsonString(json, "ip", out value)) geoPublicIp = SafeTrim(value);
                if (TryExtractJsonString(json, "country", out value)) geoCountry = SafeTrim(value);
                if (TryExtractJsonString(json, "city", out value)) geoCity = SafeTrim(value);
                if (TryExtractJsonString(json, "region", out value)) geoRegion = SafeTrim(value);
                if (TryExtractJsonString(json, "isp", out value)) geoIsp = SafeTrim(value);
                geoFetchedAt = DateTime.Now;
                Log("Géoloc rafraîchie : " + geoCity + ", " + geoCountry + " (" + geoPublicIp + ").");
            }
            catch (Exception ex)
            {
                // Only logged; the old or empty geo fields are still sent.
                Log("EnsureGeoFresh : " + ex.Message);
            }
        }

        /// <summary>IPv4 locale (non loopback) du poste.</summary>
        private static string LocalIPv4()
        {
            try
            {
                // Returns the first non-loopback IPv4 in the order name resolution lists them.
                // Returns "" when there is none or on any error.
                IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (IPAddress address in addresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    {
                        return address.ToString();
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>"LxH" de l'ecran principal, ou "".</summary>
        private static string ScreenInfo()
        {
            try
            {
                // SystemParameters reports device-independent units, so a 1920-pixel-wide screen
                // at 150% scaling reads as 1280.
                int width = (int)Math.Round(SystemParameters.PrimaryScreenWidth);
                int height = (int)Math.Round(SystemParameters.PrimaryScreenHeight);
                if (width > 0 && height > 0)
                {
                    return width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return "";
        }

        // --- Inventaire des périphériques USB branchés (peripherals) ---
        private const int DbtDevNodesChanged = 0x0007; // DBT_DEVNODES_CHANGED

        /// <summary>Extrait "VID_xxxx&PID_xxxx" (majuscules) d'un chemin d'interface ou d'un instance id USB ; "" sinon.</summary>
        internal static string ExtractVidPid(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return "";
            }
            // Upper-casing first lets lower-case ids match. Each marker needs four characters
            // after it, checked by the +8 bound, and they must pass IsHexString:
            // "USB\vid_1a2b&pid_3c4d\x" gives "VID_1A2B&PID_3C4D", while "VID_12G4" gives "".
            string upper = deviceName.ToUpperInvariant();
            int vidAt = upper.IndexOf("VID_", StringComparison.Ordinal);
            int pidAt = upper.IndexOf("PID_", StringComparison.Ordinal);
            if (vidAt < 0 || pidAt < 0 || vidAt + 8 > upper.Length || pidAt + 8 > upper.Length)
            {
                return "";
            }
            string vid = upper.Substring(vidAt + 4, 4);
            string pid = upper.Substring(pidAt + 4, 4);
            if (!IsHexString(vid, 4) || !IsHexString(pid, 4))
            {
                return "";
            }
            return "VID_" + vid + "&PID_" + pid;
        }

        /// <summary>Détecte les concentrateurs USB (bruit : toujours branchés, sans intérêt dans l'inventaire).</summary>
        internal static bool IsUsbHub(string label)
        {
            // Substring match, so any label containing "hub" in any case is treated as a hub and
            // left out of the inventory.
            string l = (label ?? "").ToLowerInvariant();
            return l.Contains("hub") || l.Contains("concentrateur") || l.Contains("root_hub");
        }

        /// <summary>Libellé humain d'un périphérique : la description "tirée du périphérique"
        /// prime ; repli sur le nom convivial puis la description générique. Trim + 96 car. max.</summary>
        internal static string CleanDeviceLabel(string busReported, string friendly, string description)
        {
            // Example: an empty bus-reported name with friendly name " Keyboard " gives
            // "Keyboard"; a 120-character description is cut to its first 96.
            string label = SafeTrim(busReported ?? "");
            if (label.Length == 0) label = SafeTrim(friendly ?? "");
            if (label.Length == 0) label = SafeTrim(description ?? "");
            if (label.Length > 96) label = label.Substring(0, 96);
            return label;
        }

        // SetupAPI : inventaire des périphériques présents (jeu d'infos, parcours, identifiant,
        // propriétés). Les variantes W imposent CharSet.Unicode pour le StringBuilder et les
        // tampons UTF-16.
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SpDevInfoData deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData,
                                                               StringBuilder deviceInstanceId, uint deviceInstanceIdSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, uint property,
                                                                     out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

        // DEVPROPTYPE est un ULONG natif (32 bits) ; l'appelant le lit en ulong, sans l'utiliser.
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, ref DevPropKey propertyKey,
                                                             out ulong propertyType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Two-call pattern: the first call, with no buffer, only reports the byte size needed, and
        /// sizes of 0 or above 4096 give "". The second call fills the buffer, which is decoded as
        /// UTF-16 with trailing NULs trimmed. The registry data type is read but never checked.
        /// </summary>
        private static string DeviceProperty(IntPtr set, ref SpDevInfoData info, uint property)
        {
            uint type;
            uint required;
            SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out type, null, 0, out required);
            if (required == 0 || required > 4096)
            {
                return "";
            }
            byte[] buffer = new byte[required];
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out type, buffer, required, out required))
            {
                return "";
            }
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>Nom "tiré du périphérique" (BusReportedDeviceDesc) ; "" si l'interrogation échoue.</summary>
        private static string DeviceBusReportedName(IntPtr set, ref SpDevInfoData info)
        {
            // Same two-call size query as DeviceProperty, but for a DEVPKEY property. Any
            // exception thrown by the calls gives "".
            try
            {
                ulong propType;
                uint required;
                SetupDiGetDevicePropertyW(set, ref info, ref BusReportedDeviceDesc, out propType, null, 0, out required, 0);
                if (required == 0 || required > 4096)
                {
                    return "";
                }
                byte[] buffer = new byte[required];
                if (!SetupDiGetDevicePropertyW(set, ref info, ref BusReportedDeviceDesc, out propType, buffer, required, out required, 0))
                {
                    return "";
                }
                return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
            }
            catch
            {
                return "";
            }
        }

        /// <summary>("libellé", "VID_..&PID_..") des périphériques USB branchés (interfaces actuellement
        /// présentes ; les concentrateurs exclus). Lecture seule — jamais d'erreur vers l'extérieur.</summary>
        private static List<string[]> EnumerateUsbDevices()
        {
            List<string[]> devices = new List<string[]>();
            IntPtr set = IntPtr.Zero;
            try
            {
                // Copied to a local because a static readonly Guid cannot be passed by ref.
                Guid guid = UsbDeviceInterface;
                set = SetupDiGetClassDevsW(ref guid, IntPtr.Zero, IntPtr.Zero, 0x00000012); // PRESENT | DEVICEINTERFACE
                // SetupAPI signals failure with INVALID_HANDLE_VALUE, which is -1; zero is
                // rejected as well.
                if (set == IntPtr.Zero || set == new IntPtr(-1))
                {
                    return devices;
                }
                SpDevInfoData info = new SpDevInfoData();
                // The struct's size field must hold its marshalled size before enumeration, or
                // SetupAPI rejects the call. The loop ends when SetupDiEnumDeviceInfo returns
                // false past the last device.
                info.Size = (uint)Marshal.SizeOf(typeof(SpDevInfoData));
                for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
                {
                    // At most 40 devices are kept per enumeration.
                    if (devices.Count >= 40)
                    {
                        break;
                    }
                    StringBuilder path = new StringBuilder(512);
                    uint required;
                    // The instance id, read into a 512-character buffer, carries the VID/PID.
                    // Devices whose id cannot be read or holds no valid VID/PID are skipped.
                    if (!SetupDiGetDeviceInstanceIdW(set, ref info, path, 512, out required))
                    {
                        continue;
                    }
                    string ident = ExtractVidPid(path.ToString());
                    if (ident.Length == 0)
                    {
                        continue;
                    }
                    string label = CleanDeviceLabel(DeviceBusReportedName(set, ref info),
                                                    DeviceProperty(set, ref info, SpdrpFriendlyName),
                                                    DeviceProperty(set, ref info, /*SPDRP_DEVICEDESC*/ 0x00000000));
                    // The hub check runs on the final label after all fallbacks.
                    if (IsUsbHub(label))
                    {
                        continue;
                    }
                    // A device with no readable label is listed under its VID/PID.
                    if (label.Length == 0)
                    {
                        label = ident;
                    }
                    devices.Add(new string[] { label, ident });
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] EnumerateUsbDevices : " + ex.Message);
            }
            finally
            {
                // The info set is released on every path, early return and exceptions included, as
                // long as it was created.
                if (set != IntPtr.Zero && set != new IntPtr(-1))
                {
                    SetupDiDestroyDeviceInfoList(set);
                }
            }
            return devices;
        }

        /// <summary>JSON du tableau "peripherals" (libellé + id "VID_..&PID_.."), dédoublonné
        /// par id. Mémorise aussi les IDs envoyés, auxquels les scans ultérieurs sont comparés.</summary>
        private string PeripheralsJson()
        {
            // Duplicates are removed by exact id string, so two units of the same model appear
            // once.
            List<string> seen = new List<string>();
            StringBuilder sb = new StringBuilder("[");
            foreach (string[] device in EnumerateUsbDevices())
            {
                if (seen.Contains(device[1]))
                {
                    continue;
                }
                seen.Add(device[1]);
                if (sb.Length > 1)
                {
                    sb.Append(",");
                }
                sb.Append("{\"name\":\"").Append(JsonEscape(device[0])).Append("\",\"id\":\"").Append(JsonEscape(device[1])).Append("\"}");
            }
            sb.Append("]");
            // Stores this enumeration's ids as the new baseline, whether or not the telemetry post
            // that follows succeeds.
            RememberSentPeripherals(seen);
            return sb.ToString();
        }

        private void RememberSentPeripherals(List<string> ids)
        {
            lock (sentPeripheralsLock)
            {
                sentPeripheralIds = new List<string>(ids);
            }
        }

        private List<string> LastSentPeripherals()
        {
            lock (sentPeripheralsLock)
            {
                // Returns a copy so callers can compare without holding the lock; null when no
                // baseline has been recorded.
                return sentPeripheralIds == null ? null : new List<string>(sentPeripheralIds);
            }
        }

        private static bool ContainsPeripheral(List<string> list, string id)
        {
            if (list == null)
            {
                return false;
            }
            foreach (string item in list)
            {
                // Ids are compared ignoring case.
                if (string.Equals(item, id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Périphériques présents dans <paramref name="before"/> mais plus dans
        /// <paramref name="after"/> (IDs "VID_..&PID_.." dédoublonnés).</summary>
        internal static List<string> PeripheralsGone(List<string> before, List<string> after)
        {
            // Output follows the order of before, with each id once: before [A,B,B] and after [A]
            // give [B]. A null after means everything in before is gone; a null before gives an
            // empty list.
            List<string> gone = new List<string>();
            if (before == null)
            {
                return gone;
            }
            foreach (string id in before)
            {
                if (!ContainsPeripheral(after, id) && !ContainsPeripheral(gone, id))
                {
                    gone.Add(id);
                }
            }
            return gone;
        }

        /// <summary>(Re)démarre le silence court après un WM_DEVICECHANGE — un branchement
        /// réel envoie des rafales d'événements, on ne scanne qu'une fois la rafale retombée.</summary>
        private void RestartDeviceSettleTimer()
        {
            try
            {
                // Goes through the dispatcher because this is called from the scan thread, while a
                // DispatcherTimer belongs to the UI thread. Stop then Start restarts the full
                // settle interval.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (deviceSettleTimer == null)
                    {
                        return;
                    }
                    deviceSettleTimer.Stop();
                    deviceSettleTimer.Start();
                }));
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] RestartDeviceSettleTimer : " + ex.Message);
            }
        }

        /// <summary>Hook WM_DEVICECHANGE sur la fenêtre + timers de suivi.
        /// Sans fenêtre ou en cas d'exception, on se rabat sur le battement seul.</summary>
        private void HookDeviceChangeEvents()
        {
            try
            {
                // Needs the window's native handle. Without an HwndSource nothing is hooked and
                // both timers stay null, so no device-change or periodic scan starts from here.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                HwndSource source = HwndSource.FromHwnd(hwnd);
                if (source == null)
                {
                    LogLine("[BellaDex] Retrait a chaud : pas de fenetre, suivi au battement seul.");
                    return;
                }
                source.AddHook(DeviceChangeHook);
                // The settle timer is not started here; DeviceChangeHook starts it, and each tick
                // stops it, so one burst of messages leads to one scan.
                deviceSettleTimer = new DispatcherTimer();
                deviceSettleTimer.Interval = TimeSpan.FromSeconds(DeviceSettleSeconds);
                deviceSettleTimer.Tick += delegate
                {
                    deviceSettleTimer.Stop();
                    LogLine("[BellaDex] Materiel : changement detecte, relecture de l'inventaire.");
                    ScanPeripheralsInBackground();
                };
                deviceCheckTimer = new DispatcherTimer();
                deviceCheckTimer.Interval = TimeSpan.FromMinutes(GetDeviceCheckMinutes());
                deviceCheckTimer.Tick += delegate { ScanPeripheralsInBackground(); };
                deviceCheckTimer.Start();
                // If no telemetry has been sent yet, this first scan finds no baseline and only
                // records the current devices.
                ScanPeripheralsInBackground();
                LogLine("[BellaDex] Materiel : suivi a chaud actif, verification toutes les " + GetDeviceCheckMinutes() + " min.");
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] HookDeviceChangeEvents : " + ex.Message);
            }
        }

        /// <summary>
        /// A configured 0 gives 1 minute and 90 gives 60.
        /// </summary>
        private int GetDeviceCheckMinutes()
        {
            // Borné à 1..60 min.
            return Math.Max(1, Math.Min(60, deviceCheckMinutes));
        }

        private void ApplyDeviceCheckInterval()
        {
            if (deviceCheckTimer == null)
            {
                return;
            }
            // Restarting resets the countdown, so the timer is left alone when the interval is
            // unchanged.
            TimeSpan interval = TimeSpan.FromMinutes(GetDeviceCheckMinutes());
            if (deviceCheckTimer.Interval == interval)
            {
                return;
            }
            deviceCheckTimer.Stop();
            deviceCheckTimer.Interval = interval;
            deviceCheckTimer.Start();
        }

        /// <summary>
        /// A configured 3 gives 5 minutes and 200 gives 120.
        /// </summary>
        private int GetCheckinMinutes()
        {
            // Borné à 5..120 min, comme la valeur poussée par le hub.
            return Math.Max(5, Math.Min(120, checkinMinutes));
        }

        private void ApplyCheckinInterval()
        {
            if (checkinTimer == null)
            {
                return;
            }
            TimeSpan interval = TimeSpan.FromMinutes(GetCheckinMinutes());
            // As for the device timer, an unchanged interval leaves the countdown running.
            if (checkinTimer.Interval == interval)
            {
                return;
            }
            checkinTimer.Stop();
            checkinTimer.Interval = interval;
            checkinTimer.Start();
        }

        /// <summary>Vrai si un rappel d'absence répété mérite d'être renvoyé.</summary>
        internal static bool ShouldRepeatMissingReport(double minutesSinceLoss, double maxMinutes)
        {
            // The window is inclusive, from 0 to maxMinutes, and negative elapsed time returns
            // false. With maxMinutes 30, 12 gives true and 45 gives false.
            return minutesSinceLoss >= 0 && minutesSinceLoss <= maxMinutes;
        }

        /// <summary>WM_DEVICECHANGE reçu : (re)démarre le silence court pour absorber
        /// les événements en rafale liés au même branchement / débranchement.</summary>
        private IntPtr DeviceChangeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Runs on the UI thread as a window hook, so the timer is touched directly. Only
            // DBT_DEVNODES_CHANGED restarts it, and handled is never set, so normal message
            // processing continues.
            if (msg == WmDeviceChange && wParam.ToInt32() == DbtDevNodesChanged && deviceSettleTimer != null)
            {
                deviceSettleTimer.Stop();
                deviceSettleTimer.Start();
            }
            return IntPtr.Zero;
        }

        /// <summary>Énumère les périphériques USB hors thread UI ; sur changement, envoie le battement immédiat.</summary>
        private void ScanPeripheralsInBackground()
        {
            // Checked and set here, before the thread starts, and cleared by the worker when it
            // ends.
            if (deviceScanRunning)
            {
                return; // Pas de rafale de scans.
            }
            deviceScanRunning = true;
            new Thread(delegate()
            {
                try
                {
                    // A copy of the baseline, taken before enumeration.
                    List<string> sent = LastSentPeripherals();
                    List<string> currentSeen = new List<string>();
                    foreach (string[] dev in EnumerateUsbDevices())
                    {
                        if (!currentSeen.Contains(dev[1]))
                        {
                            currentSeen.Add(dev[1]);
                        }
                    }
                    // With no baseline yet, the current list becomes the baseline and nothing is
                    // sent.
                    if (sent == null)
                    {
                        RememberSentPeripherals(currentSeen);
                        return;
                    }
                    // Differences in both directions: gone holds baseline ids now absent, back
                    // holds current ids not in the baseline.
                    List<string> gone = PeripheralsGone(sent, currentSeen);
                    List<string> back = PeripheralsGone(currentSeen, sent);
                    bool changed = gone.Count > 0 || back.Count > 0;
                    // Début de l'état « disparition constatée ».
                    if (gone.Count > 0 && missingSince == DateTime.MinValue)
                    {
                        // The baseline at first loss is kept because telemetry replaces the
                        // baseline right after the post. The state ends only when every id in that
                        // reference is present again.
                        missingSince = DateTime.Now;
                        missingReference = sent;
                    }
                    else if (missingSince != DateTime.MinValue && PeripheralsGone(missingReference, currentSeen).Count == 0)
                    {
                        missingSince = DateTime.MinValue;
                        missingReference = null;
                    }
                    // A reminder goes out only on a scan with no new difference, while something
                    // is still missing and the loss is within DeviceMissingRepeatMinutes. Trace:
                    // baseline [A,B], a scan sees [A], so gone is [B] and a post is sent.
                    // Telemetry re-baselines to [A]. A later scan of [A] finds no change but B
                    // still missing, so reminders repeat until the window passes.
                    bool repeat = !changed && missingSince != DateTime.MinValue
                        && ShouldRepeatMissingReport((DateTime.Now - missingSince).TotalMinutes, DeviceMissingRepeatMinutes);
                    if (!changed && !repeat)
                    {
                        return;
                    }
                    // An empty endpoint means there is nowhere to post, and the scan ends quietly.
                    string telemetryUrl = SiblingApiUrl("telemetry");
                    if (string.IsNullOrEmpty(telemetryUrl))
                    {
                        return;
                    }
                    // Anti-rafale : un seul relevé immédiat par fenêtre DeviceMinPingSeconds ;
                    // sinon on retente plus tard.
                    if ((DateTime.Now - lastDevicePingAt).TotalSeconds < DeviceMinPingSeconds)
                    {
                        // Too soon after the previous post: the settle timer is re-armed, so the
                        // scan runs again after the quiet period instead of dropping the change.
                        RestartDeviceSettleTimer();
                        return;
                    }
                    LogLine(changed
                        ? "[BellaDex] Materiel : " + gone.Count + " retire(s), " + back.Count + " revenu(s) — releve immediat au hub."
                        : "[BellaDex] Materiel : toujours absent, rappel au hub.");
                    // Recorded before the send, so a failing post still counts against the spacing
                    // window.
                    lastDevicePingAt = DateTime.Now;
                    // Runs on this background thread. SendTelemetry returns early when remote
                    // update is disabled, and its exceptions are logged below.
                    SendTelemetry(telemetryUrl);
                }
                catch (Exception ex)
                {
                    LogLine("[BellaDex] ScanPeripheralsInBackground : " + ex.Message);
                }
                finally
                {
                    deviceScanRunning = false;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Dernier snapshot matériel collecté (JSON).</summary>
        private string HardwareSpecsSnapshot()
        {
            string result;
            lock (hardwareSpecsLock)
            {
                result = hardwareSpecsJson;
            }
            return result;
        }

        /// <summary>Collecte les specs matériel hors thread UI et mémorise le snapshot JSON.</summary>
        private void StartHardwareSpecsScan()
        {
            // Runs once on a below-normal-priority background thread, so the slow WMI queries
            // neither block the UI nor keep the process alive. An exception leaves the snapshot
            // null.
            new Thread(delegate()
            {
                try
                {
                    string json = CollectHardwareSpecs();
                    lock (hardwareSpecsLock)
                    {
                        hardwareSpecsJson = json;
                    }
                }
                catch (Exception ex)
                {
                    LogLine("[BellaDex] StartHardwareSpecsScan : " + ex.Message);
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>Première valeur non vide de la propriété pour la requête WMI, ou "".</summary>
        private static string WmiFirst(string query, string property)
        {
            // Only the first column is read, and rows with an empty value are skipped. A WMI
            // failure arrives as an empty list and gives "".
            foreach (string[] row in WmiRows(query, new string[] { property }, null))
            {
                if (row[0].Length > 0)
                {
                    return row[0];
                }
            }
            return "";
        }

        /// <summary>Une ligne par objet WMI, une case par propriété demandée (texte invariant,
        /// trimé, "" si absent). Espace de noms root\cimv2 si <paramref name="scope"/> est vide.
        /// Jamais d'exception : liste vide en cas d'échec.</summary>
        private static List<string[]> WmiRows(string query, string[] properties, string scope)
        {
            List<string[]> rows = new List<string[]>();
            try
            {
                System.Management.ManagementScope managementScope =
                    new System.Management.ManagementScope(string.IsNullOrEmpty(scope) ? @"root\cimv2" : scope);
                // A WMI provider that hangs must not block the scan thread for ever.
                System.Management.EnumerationOptions options = new System.Management.EnumerationOptions();
                options.Timeout = TimeSpan.FromSeconds(10);
                // ReturnImmediately with Rewindable false gives a forward-only result, read once
                // by the single foreach below.
                options.ReturnImmediately = true;
                options.Rewindable = false;
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                    managementScope, new System.Management.ObjectQuery(query), options))
                using (System.Management.ManagementObjectCollection results = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject item in results)
                    {
                        // Each WMI object is disposed once its row is copied.
                        using (item)
                        {
                            string[] row = new string[properties.Length];
                            for (int i = 0; i < properties.Length; i++)
                            {
                                object value = null;
                                // A property this class does not have reads as "" instead of
                                // losing the whole row.
                                try { value = item[properties[i]]; }
                                catch { }
                                // Invariant formatting keeps numbers as plain digits that the
                                // later long.TryParse calls can read.
                                row[i] = value == null ? "" : SafeTrim(Convert.ToString(value, CultureInfo.InvariantCulture));
                            }
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] WmiRows (" + query + ") : " + ex.Message);
            }
            return rows;
        }

        /// <summary>Snapshot matériel (objet JSON) : processeur, machine, mémoire, système,
        /// cartes graphiques, disques, numéro de série du BIOS. Lu une fois au démarrage.</summary>
        private static string CollectHardwareSpecs()
        {
            StringBuilder sb = new StringBuilder("{");
            // cpuCount is the number of Win32_Processor rows, while name, cores and logical
            // processors come from the first row only.
            List<string[]> cpu = WmiRows("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor",
                new string[] { "Name", "NumberOfCores", "NumberOfLogicalProcessors" }, null);
            string[] firstCpu = cpu.Count > 0 ? cpu[0] : new string[] { "", "", "" };
            sb.Append("\"cpu\":\"").Append(JsonEscape(firstCpu[0])).Append("\",");
            sb.Append("\"cpuCount\":").Append(cpu.Count.ToString(CultureInfo.InvariantCulture)).Append(",");
            sb.Append("\"cores\":").Append(WmiNumber(firstCpu[1])).Append(",");
            sb.Append("\"logicalProcessors\":").Append(WmiNumber(firstCpu[2])).Append(",");
            sb.Append("\"manufacturer\":\"").Append(JsonEscape(WmiFirst("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer"))).Append("\",");
            sb.Append("\"model\":\"").Append(JsonEscape(WmiFirst("SELECT Model FROM Win32_ComputerSystem", "Model"))).Append("\",");
            long ramBytes;
            // Bytes become MiB by integer division: 17,179,869,184 gives 16384. An unreadable or
            // zero value is sent as JSON null.
            string ramMb = long.TryParse(WmiFirst("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"),
                                         NumberStyles.Integer, CultureInfo.InvariantCulture, out ramBytes) && ramBytes > 0
                ? (ramBytes / 1048576L).ToString(CultureInfo.InvariantCulture) : "null";
            sb.Append("\"ramMb\":").Append(ramMb).Append(",");
            List<string[]> os = WmiRows("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem",
                new string[] { "Caption", "Version", "BuildNumber" }, null);
            string[] firstOs = os.Count > 0 ? os[0] : new string[] { "", "", "" };
            sb.Append("\"os\":\"").Append(JsonEscape(firstOs[0])).Append("\",");
            sb.Append("\"osVersion\":\"").Append(JsonEscape(firstOs[1])).Append("\",");
            sb.Append("\"osBuild\":\"").Append(JsonEscape(firstOs[2])).Append("\",");
            sb.Append("\"is64Bit\":").Append(Environment.Is64BitOperatingSystem ? "true" : "false").Append(",");
            sb.Append("\"gpus\":[");
            bool first = true;
            foreach (string[] gpu in WmiRows("SELECT Name, DriverVersion FROM Win32_VideoController",
                                             new string[] { "Name", "DriverVersion" }, null))
            {
                // Controllers without a name are left out.
                if (gpu[0].Length == 0)
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(",");
                }
                sb.Append("{\"name\":\"").Append(JsonEscape(gpu[0])).Append("\",\"driver\":\"").Append(JsonEscape(gpu[1])).Append("\"}");
                first = false;
            }
            sb.Append("],\"disks\":[");
            first = true;
            foreach (string[] disk in WmiRows("SELECT Model, Size FROM Win32_DiskDrive",
                                              new string[] { "Model", "Size" }, null))
            {
                long sizeBytes;
                // Bytes become GiB, truncated: 256,060,514,304 gives 238. An unreadable size is
                // sent as null.
                string sizeGb = long.TryParse(disk[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sizeBytes) && sizeBytes > 0
                    ? (sizeBytes / 1073741824L).ToString(CultureInfo.InvariantCulture) : "null";
                if (!first)
                {
                    sb.Append(",");
                }
                sb.Append("{\"model\":\"").Append(JsonEscape(disk[0])).Append("\",\"sizeGb\":").Append(sizeGb).Append("}");
                first = false;
            }
            sb.Append("],");
            sb.Append("\"biosSerial\":\"").Append(JsonEscape(WmiFirst("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"))).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }

        // Nombre WMI tel quel s'il est lisible, sinon null (JSON).
        private static string WmiNumber(string raw)
        {
            // "4" gives 4 and "" gives null, so the field stays valid JSON either way.
            long value;
            return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value.ToString(CultureInfo.InvariantCulture) : "null";
        }
    }
}
