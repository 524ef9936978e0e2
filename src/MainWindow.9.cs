/*
 * Builds the admin diagnostics section and keeps its health status current. ComputeHealthSignals
 * turns check-in state, autostart, media, free disk and the admin password into one ordered list
 * of labelled levels. RefreshAdminHealth turns that list into the coloured pill, one row per
 * signal and the action list. BuildDiagnosticSignalsText turns the same list into plain text for
 * the guided diagnostic and the exported report. The builder methods create the controls and store
 * them in fields, so RefreshAdminHealth and the diagnostic handlers must only run after
 * BuildAdminDiagnosticsSection has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Time of the last successful check-in; DateTime.MinValue means none yet, which the hub
        /// signal shows as "jamais synchronisee".
        /// </summary>
        private DateTime lastCheckinOkAt;
        /// <summary>
        /// Outcome text of the last check-in: exactly "ok" counts as success, and any other
        /// non-empty text is shown as the failure reason.
        /// </summary>
        private string lastCheckinResult;
        /// <summary>
        /// Null until BuildAdminHealthBanner runs; RefreshAdminHealth uses this null as its sign
        /// that the banner does not exist yet.
        /// </summary>
        private Border adminHealthPill;
        private TextBlock adminHealthPillText;
        private TextBlock adminHealthPillHint;
        private StackPanel adminHealthSignals;
        private TextBlock adminHealthActions;
        private Border adminHealthSessionBadge;
        private TextBlock adminHealthSessionText;
        /// <summary>
        /// Output area of the guided diagnostic; RunGuidedDiagnostic does nothing while it is null.
        /// </summary>
        private TextBlock adminGuidedDiagResult;
        private TextBlock adminDiagStateText;
        private TextBox adminDiagStoreNameBox;
        private TextBlock adminDiagUsageText;
        private TextBlock adminDiagMissingFilesText;
        private TextBox adminVisualRecapBox;
        private TextBox adminDiagLogBox;

        // Human-readable age of a timestamp ("a l'instant", "il y a 5 min", ...).
        private static string HumanAge(DateTime when)
        {
            // MinValue is the "never happened" marker used by the check-in fields, so it must not
            // be aged as a real time.
            if (when == DateTime.MinValue) return "jamais";
            TimeSpan age = DateTime.Now - when;
            // A timestamp in the future gives a negative age and also lands here, so it reads "a
            // l'instant".
            if (age.TotalSeconds < 90) return "a l'instant";
            // Casting to int truncates: 90 s gives "il y a 1 min" and 59.9 min gives "il y a 59
            // min".
            if (age.TotalMinutes < 60) return "il y a " + (int)age.TotalMinutes + " min";
            if (age.TotalHours < 24) return "il y a " + (int)age.TotalHours + " h";
            return "il y a " + (int)age.TotalDays + " j";
        }

        // Derived admin diagnostics (connectivity / media / disk / autostart /
        // security). Each signal is { name, value, level, action } and the
        // banner and the guided diagnostic are built from this one list.
        private List<HealthSignal> ComputeHealthSignals()
        {
            // Signals are added in a fixed order (hub, autostart, media, disk, security), and that
            // order is kept in the banner rows, the action list and the text report.
            List<HealthSignal> signals = new List<HealthSignal>();

            // -- Cloud connectivity ---------------------------------------
            // Standalone kiosk => always OK, never complain. Otherwise:
            // OK = last check-in succeeded; Warn = never attempted; Down = it
            // was attempted and failed (action: check the network / Tailscale).
            if (!remoteUpdateEnabled) {
                signals.Add(new HealthSignal("Connexion hub", "desactivee (borne autonome)", HealthLevel.Ok, null));
            } else if (lastCheckinResult == "ok" && lastCheckinOkAt != DateTime.MinValue) {
                // Both conditions are needed: a result of "ok" with no recorded success time falls
                // through to the later branches.
                signals.Add(new HealthSignal("Connexion hub", "en ligne, derniere synchro " + HumanAge(lastCheckinOkAt), HealthLevel.Ok, null));
            } else if (lastCheckinAttemptAt == DateTime.MinValue) {
                // lastCheckinAttemptAt still at MinValue means no check-in has been tried yet, so
                // this branch gives no action and the Warn adds no action line.
                signals.Add(new HealthSignal("Connexion hub", "premiere synchro en cours...", HealthLevel.Warn, null));
            } else {
                // An empty result falls back to "injoignable". For example, result "HTTP 500" and
                // a success 2 hours ago give "hors ligne (HTTP 500), derniere synchro il y a 2 h".
                string result = string.IsNullOrEmpty(lastCheckinResult) ? "injoignable" : lastCheckinResult;
                string ago = lastCheckinOkAt == DateTime.MinValue ? "jamais synchronisee" : ("derniere synchro " + HumanAge(lastCheckinOkAt));
                // The 5-minute retry delay is a literal in this message and is not read from any
                // setting.
                signals.Add(new HealthSignal("Connexion hub", "hors ligne (" + result + "), " + ago, HealthLevel.Down, "Verifier le reseau / Tailscale ; nouvelle tentative auto dans " + 5 + " min."));
            }

            // -- Autostart (scheduled task) -------------------------------
            // Portable / test runs (dataDir == binDir) have no task BY DESIGN,
            // so the check must not complain there. Only count as broken when a
            // real install has the task missing or disabled.
            bool perInstall = !IsSameDirectory(dataDir, binDir);
            // When dataDir and binDir are the same folder, TaskExists and IsStartupEnabled are not
            // called at all.
            if (!perInstall) {
                signals.Add(new HealthSignal("Demarrage auto", "mode portable (non applicable)", HealthLevel.Ok, null));
            } else if (!TaskExists()) {
                signals.Add(new HealthSignal("Demarrage auto", "non installe", HealthLevel.Warn, "Reinstaller la borne ou activer le demarrage automatique."));
            } else if (!IsStartupEnabled()) {
                signals.Add(new HealthSignal("Demarrage auto", "installe mais desactive", HealthLevel.Warn, "Reactiver le demarrage automatique (onglet Parametres)."));
            } else {
                signals.Add(new HealthSignal("Demarrage auto", "actif", HealthLevel.Ok, null));
            }

            // -- Media files ----------------------------------------------
            // An empty or blank summary means nothing is missing.
            string missingSummary = BuildMissingFilesWarning();
            if (string.IsNullOrWhiteSpace(missingSummary)) {
                signals.Add(new HealthSignal("Medias", "tous presents", HealthLevel.Ok, null));
            } else {
                // The count comes from parsing the same summary text, so it is only as accurate as
                // that text's format.
                int count = CountMissingMediaFiles(missingSummary);
                signals.Add(new HealthSignal("Medias", count + " fichier(s) introuvable(s)", HealthLevel.Warn, "Reimporter les medias manquants (voir la carte Fichiers references)."));
            }

            // -- Free disk on the data drive ------------------------------
            // Thresholds: < 1 Go Down, < 2 Go Warn, else OK. Unavailable => OK
            // with "indisponible" (never penalise a read failure).
            double freeGb = DataDriveFreeGb();
            // A negative value from DataDriveFreeGb is treated as "could not read", so the reading
            // cannot produce Warn or Down.
            if (freeGb < 0) {
                signals.Add(new HealthSignal("Espace disque", "indisponible", HealthLevel.Ok, null));
            } else if (freeGb < 1.0) {
                // The value is rounded for display only, so 0.96 Go shows "1.0 Go libres" but is
                // still Down. The invariant culture keeps a dot as the decimal separator whatever
                // the machine locale.
                signals.Add(new HealthSignal("Espace disque", freeGb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Go libres", HealthLevel.Down, "Liberer de l'espace : une mise a jour risque d'echouer."));
            } else if (freeGb < 2.0) {
                // For example, 1.45 Go displays as "1.5 Go libres" at Warn, and 1.97 Go displays
                // as "2.0" and is still Warn.
                signals.Add(new HealthSignal("Espace disque", freeGb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Go libres", HealthLevel.Warn, "Espace faible : surveiller avant la prochaine mise a jour."));
            } else {
                signals.Add(new HealthSignal("Espace disque", freeGb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Go libres", HealthLevel.Ok, null));
            }

            // -- Security: is an admin password set? ----------------------
            bool hasAdminPassword = false;
            // Any exception from loading the entry or reading HashHex counts as "no password set",
            // so a broken password file gives a Warn and not a crash.
            try { hasAdminPassword = !string.IsNullOrEmpty(LoadPasswordEntry("admin.sha256").HashHex); }
            catch { hasAdminPassword = false; }

            if (hasAdminPassword) {
                signals.Add(new HealthSignal("Securite", "mot de passe admin defini", HealthLevel.Ok, null));
            } else {
                signals.Add(new HealthSignal("Securite", "mot de passe admin par defaut", HealthLevel.Warn, "Definir un mot de passe admin (onglet Parametres)."));
            }

            // Each call re-reads disk, task and password state, so callers should not run it in a
            // tight loop.
            return signals;
        }

        /// Top banner: one colored pill (OK / Action requise / Hors ligne) plus
        /// one line per signal.  The pill is what the trainer reads at a glance;
        /// the lines carry the detail and the concrete actions.
        private UIElement BuildAdminHealthBanner()
        {
            // The cast below expects BuildAdminCard to return a Border whose Child is a
            // StackPanel; any other child throws InvalidCastException.
            Border pillCard = BuildAdminCard("Etat de sante", "Diagnostic consolide : synchronisation, medias, disque, demarrage et securite.");
            pillCard.Margin = new Thickness(0, 0, 16, 16);
            StackPanel pillPanel = (StackPanel)pillCard.Child;

            // These controls are built empty; their text and colours are set only by
            // RefreshAdminHealth.
            adminHealthPill = new Border();
            adminHealthPill.CornerRadius = new CornerRadius(12);
            adminHealthPill.Padding = new Thickness(16, 12, 16, 12);
            adminHealthPill.Margin = new Thickness(0, 0, 0, 12);
            StackPanel pillStack = new StackPanel();
            adminHealthPill.Child = pillStack;

            adminHealthPillText = new TextBlock();
            adminHealthPillText.FontSize = 22;
            adminHealthPillText.FontWeight = FontWeights.Bold;
            pillStack.Children.Add(adminHealthPillText);

            adminHealthPillHint = new TextBlock();
            adminHealthPillHint.FontSize = 13;
            adminHealthPillHint.TextWrapping = TextWrapping.Wrap;
            adminHealthPillHint.Margin = new Thickness(0, 2, 0, 0);
            pillStack.Children.Add(adminHealthPillHint);
            pillPanel.Children.Add(adminHealthPill);

            adminHealthSignals = new StackPanel();
            pillPanel.Children.Add(adminHealthSignals);

            adminHealthActions = new TextBlock();
            // This starting colour is replaced on every refresh by either the Down or the Warn
            // pill foreground.
            adminHealthActions.Foreground = Solid("#8A1C1C");
            adminHealthActions.FontSize = 14;
            adminHealthActions.TextWrapping = TextWrapping.Wrap;
            adminHealthActions.LineHeight = 22;
            adminHealthActions.Margin = new Thickness(0, 12, 0, 0);
            pillPanel.Children.Add(adminHealthActions);

            // -- Sync now + session badge --
            StackPanel syncRow = new StackPanel();
            syncRow.Orientation = Orientation.Horizontal;
            syncRow.Margin = new Thickness(0, 14, 0, 0);

            Button syncButton = BuildActionButton("↻ Synchroniser maintenant", "#7146FF", "#FFFFFF");
            // Starts a check-in without waiting for it, then refreshes once 4 seconds later
            // through a one-shot timer.
            syncButton.Click += delegate(object sender, RoutedEventArgs args) {
                ShowAdminToast("Synchronisation demandée…", true);
                ReportCheckInAsync();
                // A new timer is made per click and stops itself on its first tick, so each click
                // gives exactly one refresh. The refresh only re-reads state after 4 seconds; if
                // the check-in takes longer, the pill keeps showing the previous result until the
                // next refresh.
                System.Windows.Threading.DispatcherTimer dt = new System.Windows.Threading.DispatcherTimer();
                dt.Interval = TimeSpan.FromSeconds(4);
                dt.Tick += delegate { dt.Stop(); RefreshAdminHealth(); };
                dt.Start();
            };
            syncRow.Children.Add(syncButton);

            adminHealthSessionBadge = new Border();
            adminHealthSessionBadge.CornerRadius = new CornerRadius(8);
            adminHealthSessionBadge.Padding = new Thickness(12, 8, 12, 8);
            adminHealthSessionBadge.Margin = new Thickness(12, 0, 0, 0);
            adminHealthSessionBadge.VerticalAlignment = VerticalAlignment.Center;
            adminHealthSessionText = new TextBlock();
            adminHealthSessionText.FontSize = 14;
            adminHealthSessionText.FontWeight = FontWeights.SemiBold;
            adminHealthSessionBadge.Child = adminHealthSessionText;
            syncRow.Children.Add(adminHealthSessionBadge);
            pillPanel.Children.Add(syncRow);

            return pillCard;
        }

        /// Recomputes the health signals + pill. Bails only if the banner itself
        /// was never built.
        private void RefreshAdminHealth()
        {
            // Until the banner exists there are no controls to update, so calls made before
            // BuildAdminHealthBanner are ignored.
            if (adminHealthPill == null) return;

            List<HealthSignal> signals = ComputeHealthSignals();
            HealthLevel worst = HealthLevel.Ok;
            // The worst level is the highest enum value, so the order of the HealthLevel members
            // decides which signal dominates. Any Down gives the urgent pill, even if every other
            // signal is Ok.
            foreach (HealthSignal s in signals) {
                if (s.Level > worst) worst = s.Level;
            }

            // Pill state: Down => Hors ligne / Action urgente, Warn => Action
            // requise, otherwise Prete.
            string pillText; string pillHint; string pillBg; string pillFg;
            switch (worst) {
                case HealthLevel.Down:
                    pillText = "● Hors ligne / Action urgente";
                    pillHint = "Un element bloquant empeche la borne de fonctionner normalement.";
                    pillBg = "#FDEAEA";
                    pillFg = "#8A1C1C";
                    break;
                case HealthLevel.Warn:
                    pillText = "● Action requise";
                    pillHint = "La borne fonctionne mais un ou plusieurs points demandent votre attention.";
                    pillBg = "#FBF2DE";
                    pillFg = "#8A5A00";
                    break;
                default:
                    pillText = "● Prete";
                    pillHint = "Tous les indicateurs sont au vert.";
                    pillBg = "#E7F7EC";
                    pillFg = "#1B6B37";
                    break;
            }
            adminHealthPill.Background = Solid(pillBg);
            adminHealthPillText.Text = pillText;
            adminHealthPillText.Foreground = Solid(pillFg);
            adminHealthPillHint.Text = pillHint;
            adminHealthPillHint.Foreground = Solid(pillFg);

            // Session badge
            if (adminHealthSessionBadge != null) {
                // The badge shows "Session staff" when adminStaffSession is true and "Session
                // admin" otherwise.
                if (adminStaffSession) {
                    adminHealthSessionBadge.Background = Solid("#EAF1FB");
                    adminHealthSessionText.Text = "Session staff";
                    adminHealthSessionText.Foreground = Solid("#2C4B7C");
                } else {
                    adminHealthSessionBadge.Background = Solid("#F0EAFB");
                    adminHealthSessionText.Text = "Session admin";
                    adminHealthSessionText.Foreground = Solid("#5B3AA6");
                }
            }

            // One line per signal.
            adminHealthSignals.Children.Clear();
            foreach (HealthSignal signal in signals) {
                Grid row = new Grid();
                row.Margin = new Thickness(0, 3, 0, 3);
                // The fixed 150-unit label column lines up the values of all rows.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Only the label takes the level colour; the value text stays in the neutral
                // colour.
                string levelFg = signal.Level == HealthLevel.Ok ? "#1B6B37"
                    : (signal.Level == HealthLevel.Warn ? "#C98A00" : "#C0392B");

                TextBlock name = new TextBlock();
                name.Text = "●  " + signal.Label;
                name.Foreground = Solid(levelFg);
                name.FontSize = 14;
                name.FontWeight = FontWeights.SemiBold;
                Grid.SetColumn(name, 0);
                row.Children.Add(name);

                TextBlock value = new TextBlock();
                value.Text = signal.Value;
                value.Foreground = Solid("#21194D");
                value.FontSize = 14;
                value.TextWrapping = TextWrapping.Wrap;
                Grid.SetColumn(value, 1);
                row.Children.Add(value);

                adminHealthSignals.Children.Add(row);
            }

            // Action text: the actions of the non-OK signals, only when trouble.
            List<string> actions = new List<string>();
            foreach (HealthSignal signal in signals) {
                // A non-OK signal with a null action, such as the first-sync Warn, adds no line.
                // The pill can therefore say "Action requise" while this list stays hidden.
                if (signal.Level != HealthLevel.Ok && !string.IsNullOrEmpty(signal.Action))
                    actions.Add("• " + signal.Action);
            }
            if (actions.Count > 0) {
                adminHealthActions.Text = "Actions requises :\n" + string.Join("\n", actions.ToArray());
                // Uses the same colour as the Down or Warn pill, chosen by the worst level over
                // all signals.
                adminHealthActions.Foreground = Solid(worst == HealthLevel.Down ? "#8A1C1C" : "#8A5A00");
                adminHealthActions.Visibility = Visibility.Visible;
            } else {
                adminHealthActions.Text = "";
                adminHealthActions.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the card with the run and export buttons and the result area that
        /// RunGuidedDiagnostic fills.
        /// </summary>
        private UIElement BuildGuidedDiagnosticCard()
        {
            Border card = BuildAdminCard("Diagnostic guidé", "Teste réseau, médias, démarrage et disque, puis exporte un rapport (sans mot de passe ni jeton) à envoyer au support.");
            card.Margin = new Thickness(0, 0, 16, 16);
            StackPanel panel = (StackPanel)card.Child;

            StackPanel row = new StackPanel();
            row.Orientation = Orientation.Horizontal;
            Button runButton = BuildActionButton("▶ Lancer le diagnostic", "#7146FF", "#FFFFFF");
            runButton.Margin = new Thickness(0, 0, 10, 0);
            runButton.Click += delegate { RunGuidedDiagnostic(); };
            row.Children.Add(runButton);

            Button exportButton = BuildActionButton("⬇ Exporter le rapport", "#FFFFFF", "#7146FF");
            exportButton.Click += delegate { ExportDiagnosticReport(); };
            row.Children.Add(exportButton);
            panel.Children.Add(row);

            adminGuidedDiagResult = new TextBlock();
            adminGuidedDiagResult.Foreground = Solid("#21194D");
            adminGuidedDiagResult.FontSize = 14;
            adminGuidedDiagResult.TextWrapping = TextWrapping.Wrap;
            adminGuidedDiagResult.LineHeight = 22;
            // A monospaced font keeps the five-character status marks from
            // BuildDiagnosticSignalsText aligned in one column.
            adminGuidedDiagResult.FontFamily = new FontFamily("Consolas");
            adminGuidedDiagResult.Margin = new Thickness(0, 12, 0, 0);
            adminGuidedDiagResult.Text = "Cliquez sur « Lancer le diagnostic » pour vérifier la borne.";
            panel.Children.Add(adminGuidedDiagResult);
            return card;
        }

        /// <summary>
        /// Gives one line per health signal, marked "[OK] ", "[!]  " or "[X]  ". A product-change
        /// timing line is added only when at least one measurement exists.
        /// </summary>
        private string BuildDiagnosticSignalsText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (HealthSignal signal in ComputeHealthSignals()) {
                // All three marks are five characters long, so the labels start in the same
                // column.
                string mark = signal.Level == HealthLevel.Ok ? "[OK] "
                    : (signal.Level == HealthLevel.Warn ? "[!]  " : "[X]  ");
                sb.AppendLine(mark + signal.Label + " : " + signal.Value);
            }
            double p50;
            double p95;
            int count;
            GetProductChangePercentiles(out p50, out p95, out count);
            if (count > 0) {
                sb.AppendLine("[i]  Changement produit : p50 " + p50.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " ms / p95 " + p95.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " ms (" + count + " mesures)");
            }
            return sb.ToString();
        }

        // Nearest-rank percentiles of the product-change times that RecordProductChange keeps;
        // with no sample, count is 0 and both percentiles 0.
        private void GetProductChangePercentiles(out double p50, out double p95, out int count)
        {
            List<double> samples;
            lock (perfLock) {
                // The samples are copied under perfLock and sorted outside it, so the lock is held
                // briefly and the shared list is never reordered.
                samples = new List<double>(productChangeMs);
            }
            samples.Sort();
            count = samples.Count;
            if (count == 0) {
                p50 = 0;
                p95 = 0;
                return;
            }
            // Rank = ceil(p * n), 1-based, in integers so no rounding moves it.
            p50 = samples[Math.Max(1, (50 * count + 99) / 100) - 1];
            // With 10 samples the p95 rank is (950+99)/100 = 10, the maximum. With 20 samples it
            // is (1900+99)/100 = 19, which is index 18.
            p95 = samples[Math.Max(1, (95 * count + 99) / 100) - 1];
        }

        // The guided diagnostic pings the hub on a worker thread (never the UI
        // thread); the result always lands on the UI, even on error.
        private void RunGuidedDiagnostic()
        {
            // The text is set before the thread starts, so the admin sees progress while the
            // network call runs.
            if (adminGuidedDiagResult == null) return;
            adminGuidedDiagResult.Text = "Diagnostic en cours…";
            System.Threading.Thread worker = new System.Threading.Thread(delegate() {
                string hubLine;
                try {
                    // ServicePointManager is process-wide, so this TLS 1.2 setting applies to
                    // every later request in the process, not just this one.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    string hub = SafeTrim(remoteUpdateUrl);
                    if (!remoteUpdateEnabled || !hub.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                        hubLine = "[--] Reseau hub : mises a jour distantes desactivees.";
                    } else {
                        using (TimeoutWebClient client = new TimeoutWebClient()) {
                            client.Headers.Add("User-Agent", "SelriMexKioskDemo/" + CurrentAppVersion());
                            client.Headers.Add("X-Kiosk-Token", deviceToken);
                            // The manifest body is thrown away: reaching the next line without an
                            // exception is what counts as reachable and authenticated.
                            client.DownloadString(BuildCheckinManifestUrl(hub));
                        }
                        hubLine = "[OK] Reseau hub : joignable et authentifie.";
                    }
                } catch (Exception ex) {
                    // Any failure is caught, including a bad URL or a timeout, so hubLine is
                    // always set before the result is posted.
                    hubLine = "[X]  Reseau hub : injoignable (" + ClassifyNetError(ex) + ").";
                }
                try {
                    // The UI update is posted to the dispatcher because controls can only be
                    // touched on the UI thread. BuildDiagnosticSignalsText, and so
                    // ComputeHealthSignals, also runs there, not on the worker.
                    this.Dispatcher.BeginInvoke(new Action(delegate() {
                        adminGuidedDiagResult.Text = hubLine + "\n" + BuildDiagnosticSignalsText() + "(Le journal complet est dans le dossier des journaux.)";
                    }));
                } catch { }
            });
            // As a background thread, it does not keep the process alive if the window closes
            // during the request. Nothing prevents overlapping runs; each posts its own result,
            // and the last one to finish stays on screen.
            worker.IsBackground = true;
            worker.Start();
        }

        // A short French cause for a failed hub request, from the WebException status or the
        // HTTP code. Touches no UI: it runs on worker threads.
        private static string ClassifyNetError(Exception ex)
        {
            System.Net.WebException web = ex as System.Net.WebException;
            if (web == null) {
                // A null exception gives "erreur inconnue". Any other non-WebException is named by
                // its type, such as "IOException".
                return ex == null ? "erreur inconnue" : ex.GetType().Name;
            }
            switch (web.Status) {
                case System.Net.WebExceptionStatus.NameResolutionFailure:
                    return "DNS : nom du hub introuvable";
                case System.Net.WebExceptionStatus.ProxyNameResolutionFailure:
                    return "proxy introuvable";
                case System.Net.WebExceptionStatus.Timeout:
                    return "délai dépassé";
                case System.Net.WebExceptionStatus.ConnectFailure:
                    return "connexion refusée";
                case System.Net.WebExceptionStatus.TrustFailure:
                case System.Net.WebExceptionStatus.SecureChannelFailure:
                    return "TLS/certificat refusé";
                // An HTTP error status arrives as ProtocolError; its response carries the code,
                // and 401 or 403 means the device token was rejected.
                case System.Net.WebExceptionStatus.ProtocolError:
                    System.Net.HttpWebResponse response = web.Response as System.Net.HttpWebResponse;
                    if (response == null) return "erreur HTTP";
                    int code = (int)response.StatusCode;
                    if (code == 401 || code == 403) return "HTTP " + code + " : jeton refusé";
                    // Other codes are shown bare, for example "HTTP 404".
                    return "HTTP " + code;
                default:
                    // Any status not listed above is shown by its enum name, for example
                    // "ReceiveFailure".
                    return web.Status.ToString();
            }
        }

        /// <summary>
        /// Asks for a file name, writes a text report of identity, health signals and missing
        /// files, then opens Explorer on the new file.
        /// </summary>
        private void ExportDiagnosticReport()
        {
            try {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Title = "Exporter le rapport de diagnostic";
                dialog.Filter = "Rapport texte (*.txt)|*.txt";
                // The suggested name holds the local date and time as yyyyMMdd-HHmm, so exports
                // made in different minutes do not clash.
                dialog.FileName = "diagnostic-borne-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                bool? result = dialog.ShowDialog();
                // ShowDialog returns null or false when the admin cancels; nothing is written in
                // that case.
                if (result != true) return;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("RAPPORT DE DIAGNOSTIC — Borne BellaDex");
                sb.AppendLine("Genere le : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // The identity lines use storeName, kioskId, the version and the machine and user
                // names; deviceToken and the password entry are not among the values written.
                sb.AppendLine("Magasin : " + (string.IsNullOrEmpty(storeName) ? "(non defini)" : storeName));
                sb.AppendLine("Identifiant borne : " + kioskId);
                sb.AppendLine("Version : " + CurrentAppVersion());
                sb.AppendLine("Machine : " + Environment.MachineName + " / session " + Environment.UserName);
                sb.AppendLine();
                sb.AppendLine("== ETAT DE SANTE ==");
                // BuildDiagnosticSignalsText is called here again, so the report shows the state
                // at export time, not the last guided run.
                sb.Append(BuildDiagnosticSignalsText());
                sb.AppendLine();
                sb.AppendLine("== FICHIERS MANQUANTS ==");
                string missing = BuildMissingFilesWarning();
                sb.AppendLine(string.IsNullOrWhiteSpace(missing) ? "Aucun." : missing);
                sb.AppendLine();
                sb.AppendLine("(Ce rapport ne contient AUCUN mot de passe ni jeton.)");

                // UTF8Encoding(false) writes UTF-8 without a byte-order mark, and WriteAllText
                // replaces an existing file of the same name.
                File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(false));
                // The success toast comes before Explorer opens, so a failure to open the folder
                // is only logged and does not undo the reported success.
                ShowAdminToast("Rapport exporté", true);
                try {
                    // Explorer's /select switch opens the folder with the new file highlighted;
                    // the path is quoted so spaces in it are handled.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                } catch (Exception processException) {
                    LogLine("[BellaDex] ExportDiagnosticReport open : " + processException.Message);
                }
            } catch (Exception ex) {
                // Any failure while writing, such as a locked or read-only target, is logged and
                // shown as a failure toast instead of being thrown.
                LogLine("[BellaDex] ExportDiagnosticReport : " + ex.Message);
                ShowAdminToast("Échec de l'export du rapport", false);
            }
        }

    // ---- Diagnostic ------------------------------------------------------
        /// Returns the scrollable diagnostics section (health banner, guided
        /// diagnostic, machine state, usage stats, missing files, visual recap
        /// and the runtime.log journal).
        private UIElement BuildAdminDiagnosticsSection()
        {
            // Two star columns split the width in a 0.9 to 1.1 ratio, giving the log column
            // slightly more room than the cards.
            Grid sectionGrid = new Grid();
            sectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            sectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });

            // Left: health, state, usage, missing files, visual recap
            StackPanel leftStack = new StackPanel();
            Grid.SetColumn(leftStack, 0);
            sectionGrid.Children.Add(leftStack);

            // Overall health banner + guided diagnostic on top, then the machine
            // identity ("Etat de la borne") and usage stats.
            leftStack.Children.Add(BuildAdminHealthBanner());
            // The banner is built first, so adminHealthPill is set before any later refresh looks
            // at it.
            leftStack.Children.Add(BuildGuidedDiagnosticCard());

            Border stateCard = BuildAdminCard("Etat de la borne", "Identite, version, mode d'installation et emplacements des donnees.");
            stateCard.Margin = new Thickness(0, 0, 16, 16);
            leftStack.Children.Add(stateCard);
            StackPanel statePanel = (StackPanel)stateCard.Child;
            // The state, usage and missing-files text blocks are created empty here; their content
            // comes from RefreshAdminDiagnostics.
            adminDiagStateText = new TextBlock();
            adminDiagStateText.Foreground = Solid("#21194D");
            adminDiagStateText.FontSize = 14;
            adminDiagStateText.TextWrapping = TextWrapping.Wrap;
            adminDiagStateText.LineHeight = 22;
            statePanel.Children.Add(adminDiagStateText);

            // Per-kiosk store/site name shown on the kiosk, entered manually.
            adminDiagStoreNameBox = BuildAdminTextBox(38, false);
            // The box starts with the current storeName; edits take effect only through the save
            // button.
            adminDiagStoreNameBox.Text = storeName;
            statePanel.Children.Add(BuildAdminTextField("Nom / n° du magasin", false, adminDiagStoreNameBox));
            Button saveStoreNameButton = BuildActionButton("Enregistrer le nom du magasin", "#7146FF", "#FFFFFF");
            saveStoreNameButton.Margin = new Thickness(0, 8, 0, 0);
            // Trims and saves the name, logs it and refreshes the diagnostics. It then starts a
            // check-in at once instead of waiting for the next cycle.
            saveStoreNameButton.Click += delegate(object sender, RoutedEventArgs args) {
                storeName = SafeTrim(adminDiagStoreNameBox.Text);
                SaveKioskIdentity();
                Log("Nom du magasin mis a jour : \"" + storeName + "\"");
                RefreshAdminDiagnostics();
                ReportCheckInAsync();
                ShowAdminToast("Nom du magasin enregistré", true);
            };
            statePanel.Children.Add(saveStoreNameButton);

            Border usageCard = BuildAdminCard("Statistiques d'usage", "Evenements comptes localement et remontes au hub.");
            usageCard.Margin = new Thickness(0, 0, 16, 16);
            leftStack.Children.Add(usageCard);
            StackPanel usagePanel = (StackPanel)usageCard.Child;
            adminDiagUsageText = new TextBlock();
            adminDiagUsageText.Foreground = Solid("#21194D");
            adminDiagUsageText.FontSize = 14;
            adminDiagUsageText.TextWrapping = TextWrapping.Wrap;
            adminDiagUsageText.LineHeight = 22;
            usagePanel.Children.Add(adminDiagUsageText);

            Border missingCard = BuildAdminCard("Fichiers references", "Images, videos et audios introuvables sur le disque.");
            missingCard.Margin = new Thickness(0, 0, 16, 0);
            leftStack.Children.Add(missingCard);
            StackPanel missingPanel = (StackPanel)missingCard.Child;
            adminDiagMissingFilesText = new TextBlock();
            adminDiagMissingFilesText.Foreground = Solid("#21194D");
            adminDiagMissingFilesText.FontSize = 14;
            adminDiagMissingFilesText.TextWrapping = TextWrapping.Wrap;
            adminDiagMissingFilesText.LineHeight = 22;
            missingPanel.Children.Add(adminDiagMissingFilesText);

            // Visual recap: read-only list of each tile's size / position, with a copy button.
            Border recapCard = BuildAdminCard("Récap visuels (à recopier dans le hub)",
                "Position et taille du visuel de chaque fiche. Ajustez sur une borne test (onglet Visuels), puis recopiez ces valeurs dans les champs Taille / Position X / Position Y de la fiche côté hub.");
            recapCard.Margin = new Thickness(0, 16, 16, 0);
            leftStack.Children.Add(recapCard);
            StackPanel recapPanel = (StackPanel)recapCard.Child;
            // Read-only but still a TextBox, so the text can be selected as well as copied with
            // the button.
            adminVisualRecapBox = new TextBox();
            adminVisualRecapBox.IsReadOnly = true;
            adminVisualRecapBox.AcceptsReturn = true;
            adminVisualRecapBox.TextWrapping = TextWrapping.NoWrap;
            adminVisualRecapBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            adminVisualRecapBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            adminVisualRecapBox.FontFamily = new FontFamily("Consolas");
            adminVisualRecapBox.FontSize = 12;
            adminVisualRecapBox.Height = 190;
            adminVisualRecapBox.Background = Solid("#F7F4FD");
            adminVisualRecapBox.Foreground = Solid("#21194D");
            recapPanel.Children.Add(adminVisualRecapBox);
            Button copyVisualRecapButton = BuildActionButton("Copier le récap", "#7146FF", "#FFFFFF");
            copyVisualRecapButton.Margin = new Thickness(0, 8, 0, 0);
            copyVisualRecapButton.Click += delegate(object sender, RoutedEventArgs args) {
                // The "?? \"\"" guard matters because Clipboard.SetText throws on null. A
                // clipboard failure, for example when another process holds it, is only logged and
                // shows no toast.
                try { System.Windows.Clipboard.SetText(adminVisualRecapBox.Text ?? ""); ShowAdminToast("Récap copié dans le presse-papiers", true); }
                catch (Exception copyException) { LogLine("[BellaDex] Copier recap : " + copyException.Message); }
            };
            recapPanel.Children.Add(copyVisualRecapButton);

            // Right: log
            Border logCard = BuildAdminCard("Journal (runtime.log)", "Dernieres lignes du journal : crashs, erreurs media, acces securite.");
            Grid.SetColumn(logCard, 1);
            sectionGrid.Children.Add(logCard);
            StackPanel logPanel = (StackPanel)logCard.Child;
            adminDiagLogBox = new TextBox();
            adminDiagLogBox.IsReadOnly = true;
            adminDiagLogBox.AcceptsReturn = true;
            adminDiagLogBox.TextWrapping = TextWrapping.NoWrap;
            adminDiagLogBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            adminDiagLogBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            adminDiagLogBox.FontFamily = new FontFamily("Consolas");
            adminDiagLogBox.FontSize = 12;
            // The log box is taller than the recap box because it fills the whole right column on
            // its own.
            adminDiagLogBox.Height = 380;
            adminDiagLogBox.Background = Solid("#F7F4FD");
            adminDiagLogBox.Foreground = Solid("#21194D");
            adminDiagLogBox.BorderBrush = Solid("#E5D9F4");
            adminDiagLogBox.BorderThickness = new Thickness(1);
            logPanel.Children.Add(adminDiagLogBox);
            WrapPanel diagLogButtons = new WrapPanel();
            diagLogButtons.Margin = new Thickness(0, 12, 0, 0);
            logPanel.Children.Add(diagLogButtons);
            Button refreshDiagButton = BuildActionButton("Actualiser", "#7146FF", "#FFFFFF");
            refreshDiagButton.Margin = new Thickness(0, 0, 10, 0);
            // Refreshes the panels, starts a check-in, then starts an update check at once.
            refreshDiagButton.Click += delegate(object sender, RoutedEventArgs args) {
                RefreshAdminDiagnostics();
                ReportCheckInAsync();
                // Manual refresh also re-checks the update manifest right away,
                // instead of waiting for the next cycle.
                if (!remoteUpdateInProgress) {
                    lastRemoteUpdateCheck = DateTime.Now;
                    CheckForRemoteUpdate(true);
                }
            };
            diagLogButtons.Children.Add(refreshDiagButton);
            Button openLogFolderButton = BuildActionButton("Ouvrir le dossier des journaux", "#FFFFFF", "#7146FF");
            openLogFolderButton.Click += delegate(object sender, RoutedEventArgs args) {
                try {
                    // CreateDirectory does nothing if the folder exists; creating it first lets
                    // Explorer open it even before any log file has been written.
                    Directory.CreateDirectory(Path.Combine(dataDir, "logs"));
                    System.Diagnostics.Process.Start("explorer.exe", Path.Combine(dataDir, "logs"));
                } catch (Exception ex) {
                    LogLine("[BellaDex] OuvrirLogs : " + ex.Message);
                }
            };
            diagLogButtons.Children.Add(openLogFolderButton);

            // The whole grid is wrapped so the tall left column can scroll when the window is
            // short.
            return WrapScrollableSection(sectionGrid);
        }
    }
}
