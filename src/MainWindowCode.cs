/*
 * Runs the kiosk's remote update cycle against a hub over https. A timed or manual check reads a
 * JSON manifest on a background thread and applies pushed commands: password reset, launch at
 * startup, forced publication, hub policy and hub assets. It then installs a newer application
 * build or a new content archive, after downloading it to a temp file and checking its size cap
 * and SHA-256. The installer goes to a scheduled updater task through an inbox request file, or
 * runs directly when that task cannot be used and the process is elevated; a watcher thread reads
 * the updater log to classify failures. Failures per target version are kept in a tab-separated
 * file, and an attempt marker is judged at the next start, so retries are spaced from 30 minutes
 * up to a day. A separate check-in sends a probe plus telemetry, usage counters and queued events,
 * and deploy progress goes through a bounded, throttled queue that one sender thread drains.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WpfPath = System.Windows.Shapes.Path;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using WinForms = System.Windows.Forms;
using DColor = System.Drawing.Color;
using DByte = System.Byte;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Media;
using System.Net;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
                /// <summary>
                /// Smallest download, 1 MiB (1048576 bytes), whose timing updates the downstream
                /// throughput fields; a smaller file leaves the last sample as it was.
                /// </summary>
                private const long NetMinDownloadSample = 1048576L;
                /// <summary>
                /// Content version last applied. It is sent in every manifest URL, and a manifest
                /// contentVersion that differs from it, compared ordinally, starts a content
                /// download; it is set here once an archive applies, then saved with
                /// SaveKioskIdentity.
                /// </summary>
                private string appliedContentVersion;
                /// <summary>
                /// Set on the calling thread before the check thread starts and cleared in that
                /// thread's finally, so a second check, timed or manual, is dropped while one runs;
                /// the check-in also reads it to avoid sending telemetry twice.
                /// </summary>
                private bool remoteUpdateInProgress;
                /// <summary>
                /// Time of a retry after the hub refused a deploy slot; DateTime.MinValue means no
                /// retry is pending, and MaybeAutoCheckRemoteUpdate resets it to that value when it
                /// fires the check.
                /// </summary>
                private DateTime deferredUpdateRetryAt;
                /// <summary>
                /// Version whose installation was last launched, paired with updateLaunchedAt;
                /// together they form the 10-minute guard against downloading and launching the
                /// same version twice, and this code writes them under updateLaunchLock.
                /// </summary>
                private string updateLaunchedVersion;
                private DateTime updateLaunchedAt;
                /// <summary>
                /// In-memory copy of update-failure.tsv: the failed target version, how many times
                /// in a row it failed, a short reason, a readable detail and the time of the last
                /// failure as "yyyy-MM-dd HH:mm:ss". A failure of another version restarts the
                /// count at 1.
                /// </summary>
                private int updateFailCount;
                private string updateFailVersion;
                private string updateFailReason;
                private string updateFailDetail;
                private string updateFailAt;
                /// <summary>
                /// Last measured download throughput and the size of the file it was measured on,
                /// set by DownloadAndVerify only for downloads of at least NetMinDownloadSample
                /// bytes.
                /// </summary>
                private double netDownKbps;
                private long netDownBytes;
                /// <summary>
                /// Keeps check-ins from overlapping: set before the worker starts and cleared in
                /// the worker's finally, so a call arriving meanwhile returns at once.
                /// </summary>
                private bool checkinInProgress;
                /// <summary>
                /// Single retry timer for a failed check-in, created on the UI thread at the first
                /// failure; each failure restarts it, so at most one retry is ever pending.
                /// </summary>
                private DispatcherTimer checkinRetryTimer;
                /// <summary>
                /// True while a sender thread drains the deploy progress queue. It is read and
                /// written under deployProgressLock, so at most one sender runs at a time.
                /// </summary>
                private bool deployProgressSending;
                /// <summary>
                /// Time of the last logged deploy progress send failure, so such failures reach the
                /// log at most once every 5 minutes.
                /// </summary>
                private DateTime deployProgressErrorLoggedAt;

                /// <summary>
                /// Decides whether an installer can start without a UAC prompt: through the updater
                /// task, or from a process already in the Administrators role. Either flag alone is
                /// enough; with both false the callers report the update instead of launching it.
                /// </summary>
                internal static bool UacFreeInstallPossible(bool launchedViaTask, bool elevated)
                {
                    // Un lancement issu de la tache planifiee n'emet aucune invite.
                    return launchedViaTask || elevated;
                }

                /// <summary>
                /// Checks whether the current Windows identity is in the built-in Administrators
                /// role. Any exception while reading the identity gives false, which sends callers
                /// down the non-elevated path, reporting the update instead of launching it.
                /// </summary>
                private static bool IsProcessElevated()
                {
                    try
                    {
                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        {
                            return new WindowsPrincipal(identity)
                                .IsInRole(WindowsBuiltInRole.Administrator);
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                /// <summary>
                /// True when the updater scheduled task can be queried. Exit -2 (schtasks silent)
                /// counts as present, the same rule used when the task is started.
                /// </summary>
                private bool UpdaterTaskUsable()
                {
                    int schtasksExit;
                    string so, se;
                    bool taskQueryable = RunSchtasks("/Query /TN \"SelriMexKioskDemoUpdater\"",
                                                     3000, out schtasksExit, out so, out se);
                    // A successful query needs both a true return and exit 0, while exit -2 passes
                    // even when RunSchtasks returns false. EvaluatePreviousUpdateAttempt repeats
                    // this same expression, so the two must change together.
                    return (taskQueryable && schtasksExit == 0) || schtasksExit == -2;
                }

                /// <summary>
                /// No updater task and no elevation: the installer would raise a UAC prompt, so the
                /// update is reported instead of launched. The failure is recorded like any other,
                /// which lets UpdateAttemptAllowed space out the next reports for this version.
                /// </summary>
                private void ReportUnusableLauncher(string version)
                {
                    // Both flags false give the reason "task_missing", and the zero codes keep the
                    // detail to the fixed missing-task sentence.
                    string reason = ClassifyUpdateFailure(false, false, 0, 0);
                    string detail = UpdateFailureText(reason, 0, 0);
                    // Nothing was launched: an attempt marker written just before would make the
                    // next start count this same failure a second time, so it goes too.
                    lock (updateLaunchLock) RecordUpdateFailure(version, reason, detail);
                    // Count and delay come from the failure just recorded: a first refusal of this
                    // version logs attempt 1 and a next try in 30 minutes, a second one 120
                    // minutes.
                    Log("Maj distante : " + version + " NON lancee — tache updater absente et session non elevee (une invite UAC apparaitrait). "
                        + "Tentative " + updateFailCount.ToString(CultureInfo.InvariantCulture) + ", prochain essai dans "
                        + UpdateRetryDelayMinutes(updateFailCount).ToString(CultureInfo.InvariantCulture) + " min.");
                    PostRemoteUpdateStatus("Mise à jour " + version + " non installée : tâche de mise à jour absente (réinstaller la borne).");
                    // The report is forced, so the progress throttle cannot drop this final
                    // "failed" phase.
                    ReportDeployProgress("app", version, "failed", 0, 0, 0, 0, detail, true);
                    TrackEvent("update_failed", "app", version, 0, "{\"reason\":\"launcher\"}");
                }

                /// <summary>
                /// Scans the updater log for lines stamped no earlier than one minute before
                /// `since`, returning true when at least one exists. Among those lines the last
                /// nonzero broker code and the last positive installer exit win. Example: with
                /// since at 10:00:30, a line stamped 09:59:45 counts and one stamped 09:59:20 does
                /// not. A missing log gives false with both codes 0; a read error is logged and
                /// also gives false.
                /// </summary>
                private bool BrokerSpokeSince(DateTime since, out int lastCode, out int setupCode)
                {
                    lastCode = 0;   // dernier CODE d'erreur reel ecrit par le broker (hors sortie de l'installeur)
                    setupCode = 0;  // derniere sortie de l'installeur
                    bool any = false;
                    try
                    {
                        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater", "updater.log");
                        if (!File.Exists(logPath)) return false;
                        foreach (string line in File.ReadAllLines(logPath))
                        {
                            DateTime stamp;
                            // Lines shorter than the 19-character timestamp, or not starting with
                            // one in the expected layout, are skipped rather than counted as
                            // broker output.
                            if (line.Length < 19
                                || !DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                                                           CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp)
                                || stamp < since.AddMinutes(-1))
                                continue;
                            any = true;
                            int code = ExtractBrokerCode(line);
                            if (code != 0) lastCode = code;
                            int exit = ExtractSetupExitCode(line);
                            // Only a positive exit is kept, so a later "sortie=0" line cannot
                            // erase an earlier failing exit; ExtractSetupExitCode never returns a
                            // negative value.
                            if (exit > 0) setupCode = exit;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogLine("[BellaDex] BrokerSpokeSince : " + ex.Message);
                    }
                    return any;
                }

                /// <summary>
                /// Follows the broker log on a background thread for the launch window (10 min, as
                /// UpdateLaunchGuardActive). A broker error, an installer exit above 0 or a broker
                /// that stays silent is recorded as a failure; success needs nothing, since the
                /// installer restarts the application.
                /// </summary>
                private void WatchBrokerOutcome(string version, DateTime launchedAt)
                {
                    // The first read comes 15 seconds after the thread starts, and reads repeat
                    // every 15 seconds until a broker code or an installer exit above 0 appears,
                    // or until 10 minutes after launchedAt, so about 40 reads at most.
                    new Thread(delegate()
                    {
                        try
                        {
                            DateTime deadline = launchedAt.AddMinutes(10);
                            bool spoke = false;
                            int lastCode = 0, setupCode = 0;
                            while (true)
                            {
                                Thread.Sleep(15000);
                                spoke = BrokerSpokeSince(launchedAt, out lastCode, out setupCode);
                                // A clean "sortie=0" line alone does not end the wait: polling
                                // goes on until the deadline, or until the installer restarts the
                                // application and this background thread ends with the process.
                                if (spoke && (lastCode != 0 || setupCode > 0)) break;
                                if (DateTime.Now >= deadline) break;
                            }
                            // The broker spoke without error but the app was not replaced within the
                            // window: the attempt marker stays for EvaluatePreviousUpdateAttempt to
                            // judge at the next start.
                            if (spoke && lastCode == 0 && setupCode <= 0) return;
                            // Reaching this point means the broker stayed silent, giving
                            // "broker_silent", or reported a code; with the task taken as present,
                            // an installer exit above 0 gives "installer_failed", otherwise
                            // "broker_error".
                            string reason = ClassifyUpdateFailure(true, spoke, lastCode, setupCode);
                            string detail = UpdateFailureText(reason, lastCode, setupCode);
                            lock (updateLaunchLock)
                            {
                                // The failure is counted here once: the attempt marker goes, so the
                                // next start does not count it again, and the launch guard lifts.
                                RecordUpdateFailure(version, reason, detail);
                                // The guard is lifted only when it still names this version, so a
                                // newer launch started meanwhile stays protected.
                                if (string.Equals(updateLaunchedVersion, version, StringComparison.Ordinal))
                                    updateLaunchedVersion = "";
                            }
                            Log("Maj distante : ECHEC d'installation de " + version + " (" + reason + ", tentative "
                                + updateFailCount.ToString(CultureInfo.InvariantCulture) + ") — " + detail);
                            PostRemoteUpdateStatus("Échec de l'installation de la version " + version + " (voir journal).");
                            ReportDeployProgress("app", version, "failed", 0, 0, 0, 0, detail, true);
                            // The reason is one of the classifier's fixed words, escaped anyway
                            // because it is placed inside hand-built JSON.
                            TrackEvent("update_failed", "app", version, 0, "{\"reason\":\"" + JsonEscape(reason) + "\"}");
                        }
                        catch (Exception ex)
                        {
                            LogLine("[BellaDex] WatchBrokerOutcome : " + ex.Message);
                        }
                    }) { IsBackground = true }.Start();
                }

                /// <summary>
                /// Reads the decimal digits right after the first "sortie=", matched without regard
                /// to case. The digits must follow at once: "sortie=3." gives 3, while "sortie=-1"
                /// and "sortie= 3" give 0. A line without the token, or a number too large for int,
                /// also gives 0.
                /// </summary>
                internal static int ExtractSetupExitCode(string line)
                {
                    if (string.IsNullOrEmpty(line)) return 0;
                    // Le broker ecrit `... sortie=0.`
                    int at = line.IndexOf("sortie=", StringComparison.OrdinalIgnoreCase);
                    if (at < 0) return 0;
                    string digits = "";
                    string rest = line.Substring(at + "sortie=".Length);
                    for (int i = 0; i < rest.Length; i++)
                    {
                        char c = rest[i];
                        if (c < '0' || c > '9') break;
                        digits += c;
                    }
                    int value;
                    return digits.Length > 0 && int.TryParse(digits, out value) ? value : 0;
                }

                /// <summary>
                /// Tries "code ", then "exit=", then "ERR_", each at its first occurrence, and
                /// returns the first number found after one of them. Unlike ExtractSetupExitCode,
                /// characters before the number are skipped, so "code : 12" gives 12 and "exit=-5"
                /// gives 5; the digits end at the next non-digit. A token without a parsable
                /// number, whether absent or overflowing int, moves on to the next token. A result
                /// of 0 means nothing was found, so a literal code 0 looks the same.
                /// </summary>
                internal static int ExtractBrokerCode(string line)
                {
                    if (string.IsNullOrEmpty(line)) return 0;
                    // "code " / "exit=" ont la priorite ; le repli ERR_* ne sert
                    // que si aucun code exploitable n'est present.
                    string[] tokens = { "code ", "exit=", "ERR_" };
                    foreach (string t in tokens)
                    {
                        int at = line.IndexOf(t, StringComparison.OrdinalIgnoreCase);
                        if (at < 0) continue;
                        string rest = line.Substring(at + t.Length);
                        string digits = "";
                        foreach (char c in rest)
                        {
                            if (c >= '0' && c <= '9') digits += c;
                            else if (digits.Length > 0) break;
                        }
                        int value;
                        if (digits.Length > 0 && int.TryParse(digits, out value)) return value;
                    }
                    return 0;
                }

                // Une version cible atteinte n'est plus a retenter.
                internal static bool UpdateReachedTarget(string current, string attempted)
                {
                    // An empty target leaves nothing to retry, so it counts as reached.
                    if (string.IsNullOrWhiteSpace(attempted)) return true;
                    if (string.IsNullOrWhiteSpace(current)) return false;
                    return !IsNewerVersion(attempted, current);
                }

                /// <summary>
                /// Short machine reason of a failed update, from the most basic cause up: no
                /// updater task, a silent broker, an installer exit, a broker error code.
                /// </summary>
                internal static string ClassifyUpdateFailure(bool taskPresent, bool brokerSpoke, int lastCode, int setupExit)
                {
                    if (!taskPresent) return "task_missing";
                    if (!brokerSpoke) return "broker_silent";
                    // The checks run in order and the first match wins: with both an installer
                    // exit of 2 and a broker code, the result is "installer_failed", and
                    // UpdateFailureText then names both codes.
                    if (setupExit > 0) return "installer_failed";
                    if (lastCode != 0) return "broker_error";
                    return "not_applied";
                }

                // Phrase lisible (journal, hub) pour une raison d'echec, avec les codes.
                internal static string UpdateFailureText(string reason, int lastCode, int setupExit)
                {
                    // Unknown reasons, "not_applied" among them, fall to the default sentence.
                    // Example: "installer_failed" with setupExit 2 and lastCode 0 prints the
                    // installer code and ends with a plain period, with no broker part.
                    switch (reason)
                    {
                        case "task_missing":
                            return "La tâche planifiée SelriMexKioskDemoUpdater est absente : l'installeur ne peut pas être lancé sans invite.";
                        case "broker_silent":
                            return "Le service de mise à jour n'a rien écrit dans updater.log depuis le lancement.";
                        case "installer_failed":
                            return "L'installeur a renvoyé le code " + setupExit.ToString(CultureInfo.InvariantCulture)
                                + (lastCode != 0 ? " (code broker " + lastCode.ToString(CultureInfo.InvariantCulture) + ")." : ".");
                        case "broker_error":
                            return "Le service de mise à jour a signalé l'erreur " + lastCode.ToString(CultureInfo.InvariantCulture) + ".";
                        default:
                            return "L'installation a été lancée mais la version en place n'a pas changé.";
                    }
                }

                /// <summary>
                /// Judges the installation recorded in the attempt marker. The saved failure state
                /// is loaded first so that a repeat failure extends the existing count. The marker
                /// is deleted before its fields are checked, so a malformed or already judged
                /// marker is handled only once. A target already reached clears all failure state;
                /// otherwise the cause is rebuilt from a task query and the updater log since the
                /// launch time, then counted and saved the same way RecordUpdateFailure does it.
                /// </summary>
                private void EvaluatePreviousUpdateAttempt()
                {
                    try
                    {
                        LoadUpdateFailureState();
                        string attemptFile = UpdateAttemptPath();
                        if (!File.Exists(attemptFile)) return;
                        string[] fields = File.ReadAllText(attemptFile, Encoding.UTF8).Split('\t');
                        File.Delete(attemptFile);
                        // A marker without a tab has no launch time, so it is dropped without
                        // counting a failure.
                        if (fields.Length < 2) return;
                        string target = SafeTrim(fields[0]);
                        DateTime launchedAt;
                        if (!DateTime.TryParseExact(SafeTrim(fields[1]), "yyyy-MM-dd HH:mm:ss",
                                                    CultureInfo.InvariantCulture, DateTimeStyles.None, out launchedAt))
                            return;
                        // Reaching the target also resets the back-off, so a later failing version
                        // starts again from attempt 1 with a 30-minute delay.
                        if (UpdateReachedTarget(CurrentAppVersion(), target))
                        {
                            Log("Maj distante : version " + target + " installée avec succès.");
                            ClearUpdateFailureState();
                            return;
                        }

                        int schtasksExit;
                        string so, se;
                        bool taskQueryable = RunSchtasks("/Query /TN \"SelriMexKioskDemoUpdater\"",
                                                         3000, out schtasksExit, out so, out se);
                        bool taskPresent = (taskQueryable && schtasksExit == 0) || schtasksExit == -2;
                        int lastCode, setupExit;
                        bool brokerSpoke = BrokerSpokeSince(launchedAt, out lastCode, out setupExit);
                        string reason = ClassifyUpdateFailure(taskPresent, brokerSpoke, lastCode, setupExit);
                        // Same counting rule as RecordUpdateFailure: failures of one target add
                        // up, and another target restarts at 1. The marker is already gone here,
                        // so there is nothing to delete.
                        updateFailCount = string.Equals(updateFailVersion, target, StringComparison.Ordinal)
                            ? updateFailCount + 1 : 1;
                        updateFailVersion = target;
                        updateFailReason = reason;
                        updateFailDetail = UpdateFailureText(reason, lastCode, setupExit);
                        updateFailAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        SaveUpdateFailureState();
                        Log("Maj distante : ECHEC d'installation de " + target + " (" + reason + ", tentative "
                            + updateFailCount.ToString(CultureInfo.InvariantCulture) + ") — " + updateFailDetail);
                    }
                    catch (Exception ex)
                    {
                        LogLine("[BellaDex] EvaluatePreviousUpdateAttempt : " + ex.Message);
                    }
                }

                /// <summary>
                /// Restores what SaveUpdateFailureState wrote. A file with fewer than 5
                /// tab-separated fields leaves the fields as they were, an unreadable count becomes
                /// 0, which lets UpdateAttemptAllowed pass at once, and any exception is swallowed,
                /// keeping whatever was assigned before it.
                /// </summary>
                private void LoadUpdateFailureState()
                {
                    try
                    {
                        string path = UpdateFailurePath();
                        if (!File.Exists(path)) return;
                        string[] f = File.ReadAllText(path, Encoding.UTF8).Split('\t');
                        if (f.Length < 5) return;
                        updateFailVersion = SafeTrim(f[0]);
                        updateFailReason = SafeTrim(f[1]);
                        updateFailAt = SafeTrim(f[2]);
                        int count;
                        int.TryParse(SafeTrim(f[3]), out count);
                        updateFailCount = count;
                        updateFailDetail = SafeTrim(f[4]);
                    }
                    catch { }
                }

                private void SaveUpdateFailureState()
                {
                    try
                    {
                        // The field order (version, reason, time, count, detail) matches
                        // LoadUpdateFailureState. Tabs and line breaks in the detail become spaces
                        // so the free text cannot add fields, and the file is written as UTF-8
                        // without a byte order mark.
                        File.WriteAllText(UpdateFailurePath(),
                            string.Join("\t", updateFailVersion, updateFailReason, updateFailAt,
                                updateFailCount.ToString(CultureInfo.InvariantCulture),
                                updateFailDetail.Replace('\t', ' ').Replace('\n', ' ')),
                            new UTF8Encoding(false));
                    }
                    catch (Exception ex)
                    {
                        LogLine("[BellaDex] SaveUpdateFailureState : " + ex.Message);
                    }
                }

                // Counts one more failure of `version` (a different target restarts the count at 1),
                // saves it and removes the attempt marker, so the next start does not count it again.
                // Callers hold updateLaunchLock.
                private void RecordUpdateFailure(string version, string reason, string detail)
                {
                    updateFailCount = string.Equals(updateFailVersion, version, StringComparison.Ordinal)
                        ? updateFailCount + 1 : 1;
                    updateFailVersion = version;
                    updateFailReason = reason;
                    updateFailDetail = detail;
                    // Same layout that UpdateAttemptAllowed parses to time the back-off.
                    updateFailAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    SaveUpdateFailureState();
                    try { if (File.Exists(UpdateAttemptPath())) File.Delete(UpdateAttemptPath()); }
                    catch { }
                }

                private void ClearUpdateFailureState()
                {
                    // Empty strings rather than null keep the later Equals and TryParseExact calls
                    // on valid input, and a count of 0 lets UpdateAttemptAllowed pass at once.
                    updateFailVersion = updateFailReason = updateFailDetail = updateFailAt = "";
                    updateFailCount = 0;
                    try { if (File.Exists(UpdateFailurePath())) File.Delete(UpdateFailurePath()); }
                    catch { }
                }

                // Marqueur de la derniere installation lancee : "version<TAB>yyyy-MM-dd HH:mm:ss".
                private string UpdateAttemptPath()
                {
                    return Path.Combine(dataDir, "config", "update-attempt.txt");
                }

                // Etat d'echec : version, raison, date, compteur, detail (separes par des tabulations).
                private string UpdateFailurePath()
                {
                    return Path.Combine(dataDir, "config", "update-failure.tsv");
                }

                /// <summary>
                /// Writes the attempt marker just before an installation starts, so a process that
                /// is replaced or killed mid-install still leaves a record for
                /// EvaluatePreviousUpdateAttempt. A null version is written as empty, which that
                /// method then treats as a reached target. A write failure is only logged and does
                /// not stop the launch.
                /// </summary>
                private void RecordUpdateAttempt(string version)
                {
                    try
                    {
                        string path = UpdateAttemptPath();
                        // Creates the config folder if needed, since the marker may be the first
                        // file written there.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Same layout that EvaluatePreviousUpdateAttempt parses at the next start.
                        File.WriteAllText(path,
                            (version ?? "") + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            new UTF8Encoding(false));
                    }
                    catch (Exception ex)
                    {
                        LogLine("[BellaDex] RecordUpdateAttempt : " + ex.Message);
                    }
                }

                /// <summary>
                /// Back-off between attempts at a target that keeps failing: 30 min after the first
                /// failure, then 2 h, 6 h, and once a day from the fourth.
                /// </summary>
                internal static int UpdateRetryDelayMinutes(int failCount)
                {
                    // A count of zero or below means nothing is on record and there is no wait.
                    // Example: after the third failure the next try waits 360 minutes, or 6 hours;
                    // counts of 4, 5 and beyond all wait 1440 minutes.
                    if (failCount <= 0) return 0;
                    if (failCount == 1) return 30;
                    if (failCount == 2) return 120;
                    if (failCount == 3) return 360;
                    return 1440;
                }

                /// <summary>
                /// Decides whether a target may be tried now. Only repeated failures of this same
                /// version wait, while a different version or an empty record passes at once.
                /// Example: 2 failures, the last at 10:00, give a 120-minute delay, so a check at
                /// 11:59 is refused and one at 12:00 passes. An unreadable failure time lets the
                /// attempt through rather than blocking it.
                /// </summary>
                private bool UpdateAttemptAllowed(string targetVersion)
                {
                    if (updateFailCount == 0) return true;
                    if (!string.Equals(updateFailVersion, targetVersion, StringComparison.Ordinal)) return true;
                    int minutes = UpdateRetryDelayMinutes(updateFailCount);
                    if (minutes <= 0) return true;
                    DateTime last;
                    if (!DateTime.TryParseExact(updateFailAt, "yyyy-MM-dd HH:mm:ss",
                                                CultureInfo.InvariantCulture, DateTimeStyles.None, out last))
                        return true;
                    return (DateTime.Now - last).TotalMinutes >= minutes;
                }

                /// <summary>
                /// True while an installation of this version was launched less than 10 minutes
                /// ago (the window in which the installer may still be running, as
                /// CleanupPendingUpdateSetup assumes).
                /// </summary>
                private bool UpdateLaunchGuardActive(string version)
                {
                    // The lock keeps the read consistent with the launch path, which sets the
                    // version and the time together inside updateLaunchLock.
                    lock (updateLaunchLock)
                    {
                        if (string.IsNullOrEmpty(updateLaunchedVersion)) return false;
                        if (!string.Equals(updateLaunchedVersion, version, StringComparison.Ordinal)) return false;
                        // Example: after a launch at 14:00, a check at 14:09 is held back; at
                        // 14:10 the guard lifts even if the installer is still running.
                        return (DateTime.Now - updateLaunchedAt).TotalMinutes < 10d;
                    }
                }

                private void MaybeAutoCheckRemoteUpdate()
                {
                    // Does nothing while a check runs or when remote updates are off. A check is
                    // due 6 hours after the last one, or earlier once a deferred retry time has
                    // passed.
                    if (!remoteUpdateEnabled || remoteUpdateInProgress) return;
                    // Un creneau refuse par le hub (file pleine) avance le prochain
                    // essai sans attendre le cycle de 6 h.
                    bool retryDue = deferredUpdateRetryAt > DateTime.MinValue && DateTime.Now >= deferredUpdateRetryAt;
                    if (!retryDue && (DateTime.Now - lastRemoteUpdateCheck).TotalHours < 6) return;
                    deferredUpdateRetryAt = DateTime.MinValue;
                    // The check time moves forward before the call, so a check that returns early
                    // or fails still waits 6 hours for the next timed attempt.
                    lastRemoteUpdateCheck = DateTime.Now;
                    CheckForRemoteUpdate(false);
                }

                // Etalement deterministe des reprises sur la flotte : un meme
                // decalage pour ce poste a chaque redemarrage (hash de l'identifiant).
                internal static int DeferredRetryJitterSeconds(string kioskId, int span)
                {
                    // Maps a kiosk id to a fixed offset from 0 to span-1. An FNV-1a style pass
                    // over the id's UTF-16 characters is followed by xor-shift and multiply rounds
                    // that spread nearby ids apart; unchecked arithmetic wraps on overflow instead
                    // of throwing. A null id hashes like an empty one, and a span of 0 or less
                    // gives 0.
                    if (span <= 0) return 0;
                    string key = kioskId ?? "";
                    int h = unchecked((int)2166136261);
                    for (int i = 0; i < key.Length; i++)
                    {
                        h = unchecked((h ^ key[i]) * 16777619);
                    }
                    h ^= (h >> 16);
                    h = unchecked(h * 0x7feb352d);
                    h ^= (h >> 15);
                    h = unchecked(h * unchecked((int)0x846ca68b));
                    h ^= (h >> 16);
                    // The remainder of a negative hash is negative but above -span, so Math.Abs
                    // brings it into 0 to span-1; the raw hash never reaches Math.Abs, where
                    // int.MinValue would throw.
                    return Math.Abs(h % span);
                }

                // Programme la reprise d'une mise a jour (creneau refuse / file
                // pleine cote serveur), avec etalement déterministe par poste.
                private void ScheduleDeferredUpdateRetry(int seconds)
                {
                    // The jitter span is a third of the delay, at least 1, so the retry lands
                    // between the delay and about 4/3 of it. Example: 90 s gives a span of 30 and
                    // a retry 90 to 119 s away, the same offset for this kiosk every time.
                    int jitter = DeferredRetryJitterSeconds(kioskId, Math.Max(1, seconds / 3));
                    deferredUpdateRetryAt = DateTime.Now.AddSeconds(seconds + jitter);
                }

                private void CheckForRemoteUpdate(bool manual)
                {
                    // A check already running makes this call return without a message. Remote
                    // updates being off blocks timed checks only, so a manual one goes ahead; both
                    // kinds need an https URL, otherwise only the status line changes.
                    if (remoteUpdateInProgress) return;
                    string url = SafeTrim(remoteUpdateUrl);
                    if (!remoteUpdateEnabled && !manual) return;
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        SetRemoteUpdateStatus("URL invalide : une adresse https:// est requise.");
                        return;
                    }
                    // The flag is raised before the thread starts, so a second call arriving
                    // meanwhile is dropped; the finally clears it whether the check succeeds,
                    // throws or returns early.
                    remoteUpdateInProgress = true;
                    SetRemoteUpdateStatus("Vérification en cours…");
                    new Thread(delegate()
                    {
                        try { RunRemoteUpdateCheck(url, manual); }
                        catch (Exception ex)
                        {
                            Log("CheckForRemoteUpdate : " + ex.Message);
                            PostRemoteUpdateStatus("Échec de la vérification : " + ex.Message);
                        }
                        finally { remoteUpdateInProgress = false; }
                    }) { IsBackground = true }.Start();
                }

                /// <summary>
                /// Check-in with the hub on a background thread, never two at once: the
                /// "probe=checkin" manifest request (it carries the store name), then the telemetry
                /// snapshot, the usage counters and the event queue. Its result feeds the hub line
                /// of the health banner; a failure is retried once 5 minutes later, as the banner
                /// announces.
                /// </summary>
                private void ReportCheckInAsync()
                {
                    string hub = SafeTrim(remoteUpdateUrl);
                    // Borne autonome ou URL non https : aucun envoi, la banniere affiche
                    // "desactivee (borne autonome)".
                    if (!remoteUpdateEnabled || !hub.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                    if (checkinInProgress) return;
                    // Set on the calling thread, like remoteUpdateInProgress, and cleared by the
                    // worker's finally.
                    checkinInProgress = true;
                    new Thread(delegate()
                    {
                        try
                        {
                            // The attempt time is stored before the request, and the ok time and
                            // the "ok" result only after a reply; these fields feed the hub line
                            // of the health banner.
                            lastCheckinAttemptAt = DateTime.Now;
                            try
                            {
                                // The TLS setting is process-wide, so it also covers the uploads
                                // that follow on this thread.
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                using (TimeoutWebClient client = new TimeoutWebClient())
                                {
                                    client.TimeoutMs = 15000;
                                    client.Encoding = Encoding.UTF8;
                                    client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                                    client.Headers.Add("X-Kiosk-Token", deviceToken);
                                    // The body is the manifest, acted on by CheckForRemoteUpdate; a
                                    // reply without exception is what counts here.
                                    client.DownloadString(BuildCheckinManifestUrl(hub));
                                }
                                lastCheckinOkAt = DateTime.Now;
                                lastCheckinResult = "ok";
                            }
                            catch (Exception ex)
                            {
                                // ClassifyNetError turns the exception into the short label stored
                                // as the check-in result and logged.
                                lastCheckinResult = ClassifyNetError(ex);
                                Log("Check-in hub : echec (" + lastCheckinResult + "), nouvelle tentative dans 5 min.");
                                // One retry timer only, restarted by each failure, so failed ticks
                                // never pile up retries.
                                try
                                {
                                    // A DispatcherTimer belongs to the UI thread, so it is created
                                    // and restarted there through BeginInvoke; any exception from
                                    // this hand-off is swallowed and no retry is scheduled.
                                    this.Dispatcher.BeginInvoke(new Action(delegate
                                    {
                                        if (checkinRetryTimer == null)
                                        {
                                            checkinRetryTimer = new DispatcherTimer();
                                            checkinRetryTimer.Interval = TimeSpan.FromMinutes(5);
                                            // The tick stops the timer before calling
                                            // ReportCheckInAsync, so a success leaves it stopped
                                            // and a new failure starts it again.
                                            checkinRetryTimer.Tick += delegate { checkinRetryTimer.Stop(); ReportCheckInAsync(); };
                                        }
                                        checkinRetryTimer.Stop();
                                        checkinRetryTimer.Start();
                                    }));
                                }
                                catch { }
                                // Hub unreachable: the other uploads would only wait for the same
                                // timeout, and their data stays queued for the next check-in.
                                return;
                            }
                            // A manifest check running alongside (the timer tick, "Actualiser") sends
                            // the same snapshot itself, so it is not sent twice.
                            if (!remoteUpdateInProgress)
                            {
                                try { SendTelemetry(SiblingApiUrl("telemetry")); }
                                catch (Exception teleEx) { Log("SendTelemetry (check-in) : " + teleEx.Message); }
                            }
                            // The batch logic of SendUsageMetrics keeps an unaccepted batch under its
                            // batchId for the next check-in.
                            string metricsUrl = SiblingApiUrl("metrics");
                            // Usage counters are sent only when an https hub URL yields a sibling
                            // endpoint.
                            if (metricsUrl != null)
                            {
                                try { SendUsageMetrics(metricsUrl); }
                                catch (Exception metricsEx) { Log("SendUsageMetrics : " + metricsEx.Message); }
                            }
                            try { SendQueuedEvents(SiblingApiUrl("events")); }
                            catch (Exception eventsEx) { Log("SendQueuedEvents : " + eventsEx.Message); }
                        }
                        catch (Exception ex)
                        {
                            LogLine("[BellaDex] ReportCheckInAsync : " + ex.Message);
                        }
                        finally { checkinInProgress = false; }
                    }) { IsBackground = true }.Start();
                }

                private static string CurrentAppVersion()
                {
                    try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
                    catch { return ""; }
                }

                /// <summary>
                /// Appends the kiosk identity and the installed versions as query parameters, each
                /// escaped with Uri.EscapeDataString. The separator depends on the base: one ending
                /// in "/api/manifest" gets "?kioskId=", one ending in "/api/manifest?x=1" gets
                /// "&amp;kioskId=".
                /// </summary>
                private string BuildManifestUrl(string baseUrl)
                {
                    string sep = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
                    return baseUrl + sep + "kioskId=" + Uri.EscapeDataString(kioskId)
                        + "&store=" + Uri.EscapeDataString(storeName)
                        + "&enseigne=" + Uri.EscapeDataString(enseigneName)
                        + "&appVersion=" + Uri.EscapeDataString(CurrentAppVersion())
                        + "&contentVersion=" + Uri.EscapeDataString(appliedContentVersion);
                }

                private string BuildCheckinManifestUrl(string baseUrl)
                {
                    // BuildManifestUrl always leaves a query behind, so "&" is the right separator
                    // for the probe flag.
                    return BuildManifestUrl(baseUrl) + "&probe=checkin";
                }

                /// <summary>
                /// URL of a sibling hub endpoint: the manifest URL without query or fragment, its
                /// last path segment replaced by the endpoint ("…/api/manifest" gives
                /// "…/api/telemetry"). Null when no URL is set, or it is invalid or not https, so
                /// no token ever leaves over plain http.
                /// </summary>
                private string SiblingApiUrl(string endpoint)
                {
                    string manifestUrl = SafeTrim(remoteUpdateUrl);
                    Uri uri;
                    if (manifestUrl.Length == 0 || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri)) return null;
                    if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
                    // Example: for "…/api/manifest?x=1#top" the AbsolutePath is "/api/manifest",
                    // the folder "/api/", and the result is the scheme, host and port followed by
                    // "/api/telemetry". A path of "/manifest" gives "/telemetry" at the root.
                    string path = uri.AbsolutePath;
                    int slash = path.LastIndexOf('/');
                    string folder = slash >= 0 ? path.Substring(0, slash + 1) : "/";
                    return uri.GetLeftPart(UriPartial.Authority) + folder + endpoint;
                }

                /// <summary>
                /// Runs one manifest pass on the check thread, in this order: fetch, telemetry,
                /// password reset, launch-at-startup command, forced publication, hub policy, hub
                /// assets, refused slot, application update, then content update. Applied hub
                /// assets and a refused slot end the pass early, and so does any newer application
                /// build, so content waits for the next pass. UI work goes through
                /// Dispatcher.Invoke. An exception from the fetch reaches CheckForRemoteUpdate,
                /// which posts it as the status.
                /// </summary>
                private void RunRemoteUpdateCheck(string baseUrl, bool manual)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string currentAppVersion = CurrentAppVersion();
                    string url = BuildManifestUrl(baseUrl);
                    string json;
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + currentAppVersion);
                        client.Headers.Add("X-Kiosk-Token", deviceToken);
                        // The body is kept as text, and each field is then picked out separately
                        // with TryExtractJsonString.
                        json = client.DownloadString(url);
                    }
                    // Télémétrie : envoyée à chaque consultation du manifeste.
                    try { SendTelemetry(SiblingApiUrl("telemetry")); }
                    catch (Exception teleEx) { Log("SendTelemetry (maj) : " + teleEx.Message); }
                    string latestVersion, appUpdateUrl, appUpdateSha;
                    TryExtractJsonString(json, "appVersion", out latestVersion);
                    TryExtractJsonString(json, "appUpdateUrl", out appUpdateUrl);
                    TryExtractJsonString(json, "appUpdateSha256", out appUpdateSha);
                    string contentVersion, contentUrl, contentSha;
                    TryExtractJsonString(json, "contentVersion", out contentVersion);
                    TryExtractJsonString(json, "contentUrl", out contentUrl);
                    TryExtractJsonString(json, "contentSha256", out contentSha);
                    // Réinitialisation à distance du mot de passe.
                    string pushedAdmin, pushedStaff, resetCommandId;
                    TryExtractJsonString(json, "resetAdminPassword", out pushedAdmin);
                    TryExtractJsonString(json, "resetStaffPassword", out pushedStaff);
                    TryExtractJsonString(json, "resetCommandId", out resetCommandId);
                    // A blank value means no reset was asked for that account, and the
                    // short-circuit runs ApplyPushedPasswordEntry only for requested accounts.
                    bool pushedAdminWanted = !string.IsNullOrWhiteSpace(pushedAdmin);
                    bool pushedStaffWanted = !string.IsNullOrWhiteSpace(pushedStaff);
                    bool pushedAdminApplied = pushedAdminWanted && ApplyPushedPasswordEntry("admin.sha256", pushedAdmin);
                    bool pushedStaffApplied = pushedStaffWanted && ApplyPushedPasswordEntry("staff.sha256", pushedStaff);
                    if (pushedAdminWanted || pushedStaffWanted)
                    {
                        // Complete means every requested account applied. Example: admin asked and
                        // applied but staff asked and failed gives "failed_retryable", and the hub
                        // offers the command again. With no command id, AckRemoteCommand sends
                        // nothing.
                        bool passwordResetComplete = (!pushedAdminWanted || pushedAdminApplied)
                            && (!pushedStaffWanted || pushedStaffApplied);
                        AckRemoteCommand(resetCommandId, passwordResetComplete
                            ? "succeeded" : "failed_retryable");
                        if (passwordResetComplete)
                            PostRemoteUpdateStatus("Mot de passe réinitialisé depuis le serveur.");
                        else
                            Log("Reset mot de passe : application partielle -> failed_retryable (le hub reproposera la commande).");
                    }

                    // Lancement au démarrage contrôlé depuis la console.
                    string autoEnabled, autoCmdId;
                    TryExtractJsonString(json, "autostartEnabled", out autoEnabled);
                    TryExtractJsonString(json, "autostartCommandId", out autoCmdId);
                    // Both a command id and a value are needed, and any value other than "1" turns
                    // launch at startup off. The choice is saved with the kiosk identity before
                    // the scheduled task changes, and the admin checkbox is set through the
                    // dispatcher because this runs on the check thread.
                    if (!string.IsNullOrWhiteSpace(autoCmdId) && !string.IsNullOrWhiteSpace(autoEnabled))
                    {
                        bool enable = autoEnabled == "1";
                        autostartOverride = enable ? "1" : "0";
                        launchAtStartup = enable;
                        SaveKioskIdentity();
                        bool autostartApplied = ApplyStartupSetting(enable);
                        this.Dispatcher.Invoke(new Action(delegate
                        {
                            if (adminStartupBox != null) adminStartupBox.IsChecked = enable;
                        }));
                        Log("Commande distante : lancement au demarrage " + (enable ? "ACTIVE" : "DESACTIVE")
                            + (autostartApplied ? " (tache planifiee confirmee)." : " demande, NON confirme (voir journal) — etat reel remonte a la console.")
                            + " Etat tache : " + StartupTaskState() + ".");
                        // The acknowledgment follows what ApplyStartupSetting confirmed, so an
                        // unconfirmed change is offered again by the hub.
                        AckRemoteCommand(autoCmdId, autostartApplied ? "succeeded" : "failed_retryable");
                    }

                    // Publication forcée : dès que la valeur contentForce du
                    // manifeste change, les retraits locaux du magasin sont
                    // effacés AVANT la vérification de version.
                    string contentForce;
                    TryExtractJsonString(json, "contentForce", out contentForce);
                    contentForce = SafeTrim(contentForce);
                    // Only a non-empty value that differs from the last one seen acts; the same
                    // value on later passes changes nothing. The removal list and the new value
                    // are saved together under identityLock.
                    if (!string.IsNullOrEmpty(contentForce) && !string.Equals(contentForce, lastContentForce, StringComparison.Ordinal))
                    {
                        lock (identityLock)
                        {
                            lastContentForce = contentForce;
                            if (staffRemovedKeys.Count > 0)
                            {
                                staffRemovedKeys.Clear();
                                Log("Maj distante : publication FORCEE — retraits magasin effaces.");
                            }
                            SaveKioskIdentity();
                        }
                    }
                    // Politique de droits du hub : un changement déclenche
                    // aussitôt un rafraîchissement côté interface.
                    if (UpdateHubPolicyFromManifest(json))
                    {
                        try { this.Dispatcher.Invoke(new Action(delegate { RefreshAfterHubPolicyChange(); })); }
                        catch (Exception policyRefreshEx) { LogLine("[BellaDex] RefreshAfterHubPolicyChange : " + policyRefreshEx.Message); }
                    }
                    // Mise à jour des assets du hub : redémarre l'application
                    // pour prendre en compte les nouveaux fichiers.
                    try
                    {
                        // True means new hub assets were written: the pass stops and the
                        // application restarts on the UI thread, so any application or content
                        // update waits for the next check.
                        if (UpdateHubAssetsFromManifest(json))
                        {
                            Log("[MAJ] Assets hub appliques : redemarrage pour prise en compte.");
                            this.Dispatcher.Invoke(new Action(delegate { RestartApplication(); }));
                            return;
                        }
                    }
                    catch (Exception hubUpdEx) { LogLine("[BellaDex] UpdateHubAssetsFromManifest : " + hubUpdEx.Message); }
                    // Créneau de déploiement refusé par le hub (file pleine) :
                    // le manifeste revient avec updateDeferred.
                    string deferredFlag, busyFlag, retryAfterRaw;
                    TryExtractJsonString(json, "updateDeferred", out deferredFlag);
                    TryExtractJsonString(json, "updateBusy", out busyFlag);
                    TryExtractJsonString(json, "retryAfterSeconds", out retryAfterRaw);
                    // Any non-blank updateDeferred value marks the slot as refused; its text names
                    // in the log what was deferred.
                    if (SafeTrim(deferredFlag).Length > 0)
                    {
                        int retryAfter;
                        // Example: a missing value or "0" gives 90 s, "2" is raised to 5 s, and a
                        // large value is cut to MaxAudioIdleGuardSeconds.
                        if (!int.TryParse(SafeTrim(retryAfterRaw), NumberStyles.Integer,
                                          CultureInfo.InvariantCulture, out retryAfter) || retryAfter <= 0)
                            retryAfter = 90;
                        retryAfter = Math.Max(5, Math.Min(MaxAudioIdleGuardSeconds, retryAfter));
                        Log("[MAJ] Creneau refuse par le hub pour " + SafeTrim(deferredFlag)
                            + " (" + (SafeTrim(busyFlag).Length > 0 ? SafeTrim(busyFlag) : "file pleine")
                            + ") : nouvelle tentative dans ~" + retryAfter + " s.");
                        PostRemoteUpdateStatus("Mise à jour en file d'attente (le serveur régule les téléchargements)…");
                        ScheduleDeferredUpdateRetry(retryAfter);
                        // The refused slot ends this pass: nothing is downloaded and the queued
                        // status stands until the retry.
                        return;
                    }

                    // An application update needs a version, a URL and a version strictly newer
                    // than the installed one; otherwise the pass moves on to content.
                    if (!string.IsNullOrWhiteSpace(latestVersion)
                        && !string.IsNullOrWhiteSpace(appUpdateUrl)
                        && IsNewerVersion(latestVersion, currentAppVersion))
                    {
                        // Three gates run before any download: the back-off for a version that
                        // keeps failing, a launch of the same version still running, and a
                        // launcher that would raise a UAC prompt; each one ends the pass.
                        if (!UpdateAttemptAllowed(latestVersion))
                        {
                            Log("[MAJ] " + latestVersion + " a deja echoue " + updateFailCount + " fois sur ce poste ("
                                + updateFailReason + ") : prochaine tentative dans "
                                + UpdateRetryDelayMinutes(updateFailCount) + " min.");
                            return;
                        }
                        // Une installation de cette version est déjà en cours :
                        // on ne retélécharge ni ne relance l'installeur.
                        if (UpdateLaunchGuardActive(latestVersion))
                        {
                            Log("[MAJ] " + latestVersion + " : installation deja lancee, on laisse faire.");
                            return;
                        }
                        // Sans tache updater ET sans elevation, l'installation
                        // declencherait une invite UAC : on signale au lieu de lancer.
                        if (!UpdaterTaskUsable() && !IsProcessElevated())
                        {
                            ReportUnusableLauncher(latestVersion);
                            return;
                        }
                        Log("[MAJ] Mise a jour application " + latestVersion + " disponible : telechargement...");
                        PostRemoteUpdateStatus("Téléchargement de la version " + latestVersion + "…");
                        ReportDeployProgress("app", latestVersion, "checking", 0, 0, 0, 0, "", true);
                        TrackEvent("update_started", "app", latestVersion, 0, null);
                        // Null stands for every refusal: a non-https URL, a missing hash, a size
                        // out of bounds, a network error or a hash mismatch.
                        string installerPath = DownloadAndVerify(appUpdateUrl, appUpdateSha, ".exe", "app", latestVersion);
                        if (installerPath == null)
                        {
                            PostRemoteUpdateStatus("Mise à jour logicielle refusée (empreinte SHA-256 invalide).");
                            ReportDeployProgress("app", latestVersion, "failed", 0, 0, 0, 0, "téléchargement ou empreinte SHA-256 invalide", true);
                            TrackEvent("update_failed", "app", latestVersion, 0, "{\"reason\":\"sha256\"}");
                            return;
                        }
                        Log("[MAJ] Mise a jour application " + latestVersion + " EN COURS (installation silencieuse).");
                        ReportDeployProgress("app", latestVersion, "applying", 0, 0, 0, 0, "", true);
                        // The guard is checked again inside the lock because another pass may have
                        // launched this version while the download ran; the check and the setting
                        // of updateLaunchedVersion then happen as one step.
                        lock (updateLaunchLock)
                        {
                            // Lancement "sans invite" : une demande est deposee dans
                            // \inbox\ puis la tache planifiee SelriMexKioskDemoUpdater
                            // est demarree. Si la tache est indisponible, repli :
                            // /VERYSILENT direct via Process.Start.
                            if (UpdateLaunchGuardActive(latestVersion))
                            {
                                Log("[MAJ] " + latestVersion + " : installation deja lancee, on laisse faire.");
                                return;
                            }
                            // The marker is written before either launch path, so a launch that
                            // replaces this process still leaves a record for the next start.
                            RecordUpdateAttempt(latestVersion);
                            bool viaTask = false;
                            try
                            {
                                string inboxDir = Path.Combine(dataDir, "update", "inbox");
                                Directory.CreateDirectory(inboxDir);
                                string inboxInstaller = Path.Combine(inboxDir, "pending-setup.exe");
                                // The installer is copied into the inbox under a fixed name, with
                                // a 400 ms pause between tries, and the size comes from the copy,
                                // so the request describes the file actually placed there.
                                RetryFileCopy(installerPath, inboxInstaller,
                                    delegate { System.Threading.Thread.Sleep(400); });
                                long size = new FileInfo(inboxInstaller).Length;
                                string nonce = Guid.NewGuid().ToString("N");
                                // The request carries the expected hash without spaces, the
                                // version, the copy's size, a random nonce and the UTC creation
                                // time in round-trip format.
                                StringBuilder rb = new StringBuilder("{");
                                rb.Append("\"sha256\":\"").Append(JsonEscape(SafeTrim(appUpdateSha).Replace(" ", ""))).Append("\",");
                                rb.Append("\"version\":\"").Append(JsonEscape(latestVersion)).Append("\",");
                                rb.Append("\"size\":").Append(size.ToString(CultureInfo.InvariantCulture)).Append(",");
                                rb.Append("\"nonce\":\"").Append(JsonEscape(nonce)).Append("\",");
                                rb.Append("\"createdUtc\":\"").Append(JsonEscape(DateTime.UtcNow.ToString("o"))).Append("\"}");
                                string requestPath = Path.Combine(inboxDir, "request.json");
                                string requestTmp = requestPath + ".tmp";
                                // The request is written to a .tmp file and then moved onto
                                // request.json, so the file never appears half-written; an old
                                // request is deleted first because File.Move does not overwrite.
                                File.WriteAllText(requestTmp, rb.ToString(), new UTF8Encoding(false));
                                if (File.Exists(requestPath)) File.Delete(requestPath);
                                File.Move(requestTmp, requestPath);

                                DateTime updaterLaunchTime = DateTime.Now;
                                int schtasksExit;
                                string so, se;
                                bool taskStarted = RunSchtasks("/Run /TN \"SelriMexKioskDemoUpdater\"", 30000,
                                                out schtasksExit, out so, out se) && schtasksExit == 0;
                                // Exit -2 is taken as started with no fallback, the same rule
                                // UpdaterTaskUsable applies.
                                if (taskStarted || schtasksExit == -2)
                                {
                                    viaTask = true;
                                    updateLaunchedVersion = latestVersion;
                                    updateLaunchedAt = DateTime.Now;
                                    Log(taskStarted
                                        ? "Maj distante : broker declenche via la tache updater (aucune invite UAC)."
                                        : "Maj distante : schtasks /Run sans reponse — tache supposee partie, pas de repli.");
                                    // L'installeur a ete copie dans \inbox\ :
                                    // l'original est inutile.
                                    try { File.Delete(installerPath); } catch { }
                                    // Suivi du resultat reel ecrit par le broker.
                                    WatchBrokerOutcome(latestVersion, updaterLaunchTime);
                                }
                                else
                                {
                                    Log("Maj distante : tache updater indisponible (exit " + schtasksExit + ") — lancement direct (une invite Windows peut apparaitre).");
                                }
                            }
                            catch (Exception taskEx)
                            {
                                Log("Maj distante : preparation de la tache updater : " + taskEx.Message);
                            }
                            // Reached when the task did not start or preparing the inbox threw, so
                            // the installer may still be launched directly.
                            if (!viaTask)
                            {
                                // viaTask is false here, so this passes only for an elevated
                                // process.
                                if (!UacFreeInstallPossible(viaTask, IsProcessElevated()))
                                {
                                    // Tache absente/inutilisable et session non
                                    // elevee : ce Process.Start declencherait une
                                    // invite UAC a chaque mise a jour.
                                    ReportUnusableLauncher(latestVersion);
                                    return;
                                }
                                // Direct launch with silent installer switches and no shell. No
                                // watcher runs on this path, so the marker leaves the outcome to
                                // EvaluatePreviousUpdateAttempt. If Process.Start throws, the
                                // guard stays unset, the marker stays, and the exception ends the
                                // pass in CheckForRemoteUpdate.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = installerPath,
                                    Arguments = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES",
                                    UseShellExecute = false,
                                });
                                updateLaunchedVersion = latestVersion;
                                updateLaunchedAt = DateTime.Now;
                            }
                        }
                        return; // le nouvel installeur redemarre l'application
                    }
                    // Content is considered only when no newer application build was found. Its
                    // version is compared for difference, not for being newer, so a manifest that
                    // names an older content version is applied too.
                    if (!string.IsNullOrWhiteSpace(contentVersion)
                        && !string.IsNullOrWhiteSpace(contentUrl)
                        && !string.Equals(contentVersion, appliedContentVersion, StringComparison.Ordinal))
                    {
                        Log("[MAJ] Nouveau contenu \"" + contentVersion + "\" disponible : application...");
                        string filesUrl, filesSha;
                        TryExtractJsonString(json, "contentFilesUrl", out filesUrl);
                        TryExtractJsonString(json, "contentFilesSha256", out filesSha);
                        // The per-file update is tried first when both a files URL and its hash
                        // are given, and its success ends the pass.
                        if (!string.IsNullOrWhiteSpace(filesUrl) && !string.IsNullOrWhiteSpace(filesSha)
                            && TryDeltaContentUpdate(contentVersion, filesUrl, filesSha))
                            return;
                        if (!string.IsNullOrWhiteSpace(filesUrl) && !string.IsNullOrWhiteSpace(filesSha))
                            Log("Maj morcelee indisponible ou interrompue : repli sur le zip complet.");
                        PostRemoteUpdateStatus("Téléchargement du contenu…");
                        // Full archive fallback, verified the same way as the installer before
                        // anything is applied.
                        string zipPath = DownloadAndVerify(contentUrl, contentSha, ".zip", "content", contentVersion);
                        if (zipPath == null)
                        {
                            PostRemoteUpdateStatus("Contenu refusé (empreinte SHA-256 invalide).");
                            ReportDeployProgress("content", contentVersion, "failed", 0, 0, 0, 0, "téléchargement ou empreinte SHA-256 invalide", true);
                            return;
                        }
                        ReportDeployProgress("content", contentVersion, "applying", 0, 0, 0, 0, "", true);
                        // The archive is applied on the UI thread. On success the version is saved
                        // before RestartApplication, so the restarted process does not fetch it
                        // again; on failure appliedContentVersion stays unchanged and the next
                        // check retries.
                        this.Dispatcher.Invoke(new Action(delegate
                        {
                            if (ApplyContentArchiveSilently(zipPath))
                            {
                                appliedContentVersion = contentVersion;
                                SaveKioskIdentity();
                                Log("[MAJ] Contenu \"" + contentVersion + "\" APPLIQUE. Redemarrage.");
                                ReportDeployProgress("content", contentVersion, "succeeded", 0, 0, 0, 0, "", true);
                                TrackEvent("content_applied", "content", contentVersion, 0, null);
                                RestartApplication();
                            }
                            else
                            {
                                SetRemoteUpdateStatus("Échec de l'application du contenu (voir journal).");
                                ReportDeployProgress("content", contentVersion, "failed", 0, 0, 0, 0, "échec de l'application du contenu", true);
                            }
                        }));
                        return;
                    }
                    // Reached only when nothing above acted; the time uses day/month local format
                    // for the status line.
                    PostRemoteUpdateStatus("À jour (vérifié le " + DateTime.Now.ToString("dd/MM HH:mm") + ").");
                    if (manual) Log("Maj distante : aucune mise a jour disponible (verification manuelle).");
                }

                /// <summary>
                /// Acknowledges a remote command to the hub: "succeeded", or "failed_retryable" so
                /// the hub offers it again. A manifest without a command id has nothing to
                /// acknowledge. A failed send is only logged; the hub then re-offers the command.
                /// </summary>
                private void AckRemoteCommand(string commandId, string status)
                {
                    if (string.IsNullOrWhiteSpace(commandId)) return;
                    string url = SiblingApiUrl("command-ack");
                    if (url == null)
                    {
                        Log("AckRemoteCommand : URL du hub absente ou non https, accuse non envoye.");
                        return;
                    }
                    // The JSON is built by hand, with each string value passed through JsonEscape
                    // and the time written in UTC with a Z suffix.
                    StringBuilder sb = new StringBuilder("{");
                    sb.Append("\"kioskId\":\"").Append(JsonEscape(kioskId)).Append("\",");
                    sb.Append("\"commandId\":\"").Append(JsonEscape(SafeTrim(commandId))).Append("\",");
                    sb.Append("\"status\":\"").Append(JsonEscape(status)).Append("\",");
                    sb.Append("\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append("\",");
                    sb.Append("\"at\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\"}");
                    try
                    {
                        // A 15-second limit keeps a slow hub from holding the manifest pass for
                        // long.
                        PostHubJson(url, sb.ToString(), 15000);
                        Log("Commande distante " + SafeTrim(commandId) + " : accuse \"" + status + "\" transmis au hub.");
                    }
                    catch (Exception ex)
                    {
                        Log("AckRemoteCommand : " + ClassifyNetError(ex) + " (" + ex.Message + ")");
                    }
                }

                /// <summary>
                /// Queues a deploy progress report for the hub. It is called for every downloaded
                /// chunk, so it stays cheap: apart from forced reports, only a new phase, a step of
                /// 5 points in the percentage or 10 s without a report gets through. A background
                /// thread sends the queue.
                /// </summary>
                private void ReportDeployProgress(string channel, string version, string phase, long bytesDone, long bytesTotal,
                                                  int filesDone, int filesTotal, string error, bool force = false)
                {
                    // Percentage by bytes, else by files; -1 when no total is known.
                    int percent = bytesTotal > 0
                        ? (int)Math.Max(0L, Math.Min(100L, bytesDone * 100L / bytesTotal))
                        : (filesTotal > 0 ? Math.Max(0, Math.Min(100, filesDone * 100 / filesTotal)) : -1);
                    bool startSender = false;
                    lock (deployProgressLock)
                    {
                        // The throttle lets a report through on a new phase, a move of 5 points or
                        // more, or 10 s of silence. Example: at 42% three seconds after a 40%
                        // report in the same phase, nothing is queued; at 45% it is. A percent of
                        // -1 never counts as a step, so downloads of unknown size report on phase
                        // changes and every 10 s.
                        bool newPhase = !string.Equals(phase ?? "", lastDeployProgressPhase, StringComparison.Ordinal);
                        bool stepped = percent >= 0 && Math.Abs(percent - lastDeployProgressPercent) >= 5;
                        bool quiet = (DateTime.Now - lastDeployProgressAt).TotalSeconds >= 10;
                        if (!force && !newPhase && !stepped && !quiet) return;
                        // The throttle state also moves on forced reports, so later checks count
                        // from the last report queued.
                        lastDeployProgressPhase = phase ?? "";
                        lastDeployProgressPercent = percent;
                        lastDeployProgressAt = DateTime.Now;
                        // Bounded queue: while the hub cannot be reached, the oldest reports give way
                        // to the newest.
                        while (deployProgressQueue.Count >= 50) deployProgressQueue.Dequeue();
                        // Values are stored as strings, the numbers already in invariant form, and
                        // the time is stamped when queued, so the hub sees when a step happened
                        // rather than when it was sent.
                        deployProgressQueue.Enqueue(new string[]
                        {
                            channel ?? "", version ?? "", phase ?? "",
                            bytesDone.ToString(CultureInfo.InvariantCulture), bytesTotal.ToString(CultureInfo.InvariantCulture),
                            filesDone.ToString(CultureInfo.InvariantCulture), filesTotal.ToString(CultureInfo.InvariantCulture),
                            error ?? "", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                        });
                        // Only the first report after the queue went idle starts a thread; later
                        // reports simply join the queue that thread is draining.
                        if (!deployProgressSending)
                        {
                            deployProgressSending = true;
                            startSender = true;
                        }
                    }
                    if (startSender) new Thread(SendDeployProgressQueue) { IsBackground = true }.Start();
                }

                // Envoie la file des progressions au hub, dans l'ordre ; s'arrete au premier echec
                // (la progression suivante relance l'envoi).
                private void SendDeployProgressQueue()
                {
                    // Drains the queue oldest first and posts outside the lock, so callers queuing
                    // reports during a download are not held up by the HTTP post.
                    try
                    {
                        while (true)
                        {
                            string[] item;
                            lock (deployProgressLock)
                            {
                                if (deployProgressQueue.Count == 0)
                                {
                                    deployProgressSending = false;
                                    return;
                                }
                                // Peek rather than Dequeue keeps the report at the head if the
                                // post throws, so the next sender sends it again.
                                item = deployProgressQueue.Peek();
                            }
                            string url = SiblingApiUrl("deploy-progress");
                            // Without an https hub URL the whole queue is dropped, since none of
                            // it could be sent.
                            if (url == null)
                            {
                                lock (deployProgressLock)
                                {
                                    deployProgressQueue.Clear();
                                    deployProgressSending = false;
                                }
                                return;
                            }
                            StringBuilder sb = new StringBuilder("{");
                            sb.Append("\"kioskId\":\"").Append(JsonEscape(kioskId)).Append("\",");
                            sb.Append("\"channel\":\"").Append(JsonEscape(item[0])).Append("\",");
                            sb.Append("\"version\":\"").Append(JsonEscape(item[1])).Append("\",");
                            sb.Append("\"phase\":\"").Append(JsonEscape(item[2])).Append("\",");
                            // The numeric fields go in unquoted because they were formatted with
                            // the invariant culture when queued.
                            sb.Append("\"bytesDone\":").Append(item[3]).Append(",");
                            sb.Append("\"bytesTotal\":").Append(item[4]).Append(",");
                            sb.Append("\"filesDone\":").Append(item[5]).Append(",");
                            sb.Append("\"filesTotal\":").Append(item[6]).Append(",");
                            sb.Append("\"error\":\"").Append(JsonEscape(item[7])).Append("\",");
                            sb.Append("\"appVersion\":\"").Append(JsonEscape(CurrentAppVersion())).Append("\",");
                            sb.Append("\"at\":\"").Append(item[8]).Append("\"}");
                            PostHubJson(url, sb.ToString(), 10000);
                            lock (deployProgressLock)
                            {
                                // Only the report just sent leaves the queue, even if the bound
                                // dropped older ones meanwhile.
                                if (deployProgressQueue.Count > 0 && ReferenceEquals(deployProgressQueue.Peek(), item))
                                    deployProgressQueue.Dequeue();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The flag is cleared so the next ReportDeployProgress starts a new
                        // sender; the failed report stays at the head of the queue.
                        bool logNow;
                        lock (deployProgressLock)
                        {
                            deployProgressSending = false;
                            // One line every 5 minutes at most: during a download a report is due
                            // every few seconds.
                            logNow = (DateTime.Now - deployProgressErrorLoggedAt).TotalMinutes >= 5;
                            if (logNow) deployProgressErrorLoggedAt = DateTime.Now;
                        }
                        if (logNow) LogLine("[BellaDex] ReportDeployProgress : " + ClassifyNetError(ex) + " (" + ex.Message + ")");
                    }
                }

                /// <summary>
                /// Overload without progress: the empty channel turns off every progress report in
                /// the main method.
                /// </summary>
                private string DownloadAndVerify(string url, string expectedSha, string extension)
                {
                    return DownloadAndVerify(url, expectedSha, extension, "", "");
                }

                /// <summary>
                /// Downloads an https URL to a new temp file and returns its path only once the
                /// 629145600-byte cap (600 MiB) and the SHA-256 from the manifest both pass;
                /// otherwise it returns null and deletes the temp file. The caller owns the
                /// returned file. A non-empty channel sends progress reports to the hub.
                /// </summary>
                private string DownloadAndVerify(string url, string expectedSha, string extension, string progressChannel, string progressVersion)
                {
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("DownloadAndVerify : URL non https refusee.");
                        return null;
                    }
                    if (string.IsNullOrWhiteSpace(expectedSha))
                    {
                        Log("DownloadAndVerify : empreinte SHA-256 absente du manifeste, telechargement refuse.");
                        return null;
                    }
                    // A GUID in the name keeps concurrent downloads apart, and the extension is
                    // kept so an installer stays an .exe.
                    string tempFile = Path.Combine(Path.GetTempPath(), "welrivik-" + Guid.NewGuid().ToString("N") + extension);
                    try
                    {
                        // Mesure du debit d'aval : de la requete a la fin du
                        // telechargement.
                        Stopwatch netSw = Stopwatch.StartNew();
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.UserAgent = "SelriMexKioskDemo/" + CurrentAppVersion();
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 60000;
                        long expectedLength = 0;
                        long written = 0;
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            expectedLength = response.ContentLength;
                            // The announced length is checked before any byte is written. An
                            // unknown length (-1) passes, and the check while streaming applies
                            // instead.
                            if (expectedLength > 629145600L)
                            {
                                Log("DownloadAndVerify : taille annoncee hors bornes (" + expectedLength + " octets), refus.");
                                return null;
                            }
                            using (Stream input = response.GetResponseStream())
                            using (FileStream output = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                            {
                                byte[] buffer = new byte[65536];
                                int read;
                                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    output.Write(buffer, 0, read);
                                    written += read;
                                    // The cap also holds while streaming, so an unannounced or
                                    // wrong length cannot grow the file past the cap plus one 64
                                    // KiB buffer.
                                    if (written > 629145600L)
                                    {
                                        Log("DownloadAndVerify : flux au-dela du plafond (" + written + " octets), refus.");
                                        try { output.Close(); File.Delete(tempFile); } catch { }
                                        return null;
                                    }
                                    if (progressChannel.Length > 0)
                                    {
                                        // One unforced report per 64 KiB chunk;
                                        // ReportDeployProgress lets through only those that pass
                                        // its throttle.
                                        ReportDeployProgress(progressChannel, progressVersion, "downloading", written, expectedLength, 0, 0, "");
                                    }
                                }
                            }
                        }
                        long downloaded = new FileInfo(tempFile).Length;
                        netSw.Stop();
                        // Debit d'aval : uniquement sur un vrai telechargement
                        // (>= 1 Mo) pour exclure les mesures non significatives.
                        if (downloaded >= NetMinDownloadSample && netSw.Elapsed.TotalMilliseconds > 0)
                        {
                            netDownKbps = ThroughputKbps(downloaded, netSw.Elapsed.TotalMilliseconds);
                            netDownBytes = downloaded;
                            netDownAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        // An empty body is refused along with an oversized one.
                        if (downloaded <= 0 || downloaded > 629145600L)
                        {
                            Log("DownloadAndVerify : taille hors bornes (" + downloaded + " octets), refus.");
                            try { File.Delete(tempFile); } catch { }
                            return null;
                        }
                        if (progressChannel.Length > 0)
                        {
                            ReportDeployProgress(progressChannel, progressVersion, "verifying", downloaded, downloaded, 0, 0, "", true);
                        }
                        string actualSha;
                        using (FileStream stream = File.OpenRead(tempFile))
                        using (SHA256 sha = SHA256.Create())
                        {
                            // BitConverter gives uppercase hex pairs joined by dashes; with the
                            // dashes removed, the comparison ignores case and the spaces in the
                            // expected value, so a lowercase or spaced hash from the manifest
                            // still matches.
                            actualSha = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                        }
                        if (!string.Equals(actualSha, SafeTrim(expectedSha).Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                        {
                            Log("DownloadAndVerify : empreinte invalide (attendu " + expectedSha + ", obtenu " + actualSha + ").");
                            try { File.Delete(tempFile); } catch { }
                            return null;
                        }
                        return tempFile;
                    }
                    catch (Exception ex)
                    {
                        Log("DownloadAndVerify : " + ex.Message);
                        try { File.Delete(tempFile); } catch { }
                        return null;
                    }
                }

                private static bool IsNewerVersion(string candidate, string current)
                {
                    string token = ExtractVersionToken(candidate);
                    Version latest;
                    if (!Version.TryParse(token, out latest))
                    {
                        // Aucune version exploitable dans la version annoncee : on ne
                        // telecharge RIEN.
                        LogLine("[BellaDex] Maj distante : version annoncee illisible \"" + candidate + "\" -> comparaison impossible, aucune maj.");
                        return false;
                    }
                    Version installed;
                    if (!Version.TryParse(SafeTrim(current), out installed)) return false;
                    return latest > installed;
                }

                private static string ExtractVersionToken(string value)
                {
                    if (string.IsNullOrEmpty(value)) return "";
                    // "0.22 (CinnamoRoll)" -> "0.22"
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(value, @"\d+(\.\d+){1,3}");
                    return m.Success ? m.Value : SafeTrim(value);
                }
    }
}
