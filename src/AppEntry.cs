using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace BellaDex
{
    public class AppEntry
    {
        [STAThread]
        public static void Main()
        {
            // Filets de securite anti-gel : une exception non geree en environnement
            // kiosque sans surveillance doit etre journalisee ET declencher une
            // relance, plutot que de figer silencieusement l'ecran.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                Exception crash = e.ExceptionObject as Exception;
                WriteCrashLog("AppDomain.UnhandledException", crash);
                // A restart is tried only when the runtime is about to end the process. For a
                // non-terminating exception, it is only logged.
                if (e.IsTerminating)
                {
                    TryRestartAfterCrash();
                }
            };

            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                WriteCrashLog("DispatcherUnhandledException", e.Exception);
                // On relance le processus proprement sans attendre la fermeture
                // du dispatcher en cours d'echec.
                e.Handled = true;
                // The old instance shuts down only after a new one was started. If the restart is
                // refused or fails, the current window keeps running.
                if (TryRestartAfterCrash())
                {
                    // A failure during shutdown is swallowed, because the handler runs while the
                    // app is already failing.
                    try { Application.Current.Shutdown(); } catch { }
                }
            };
            app.Run(new MainWindow());
        }

        // Dossier de donnees commun, avec repli sur le dossier de l'application s'il
        // n'existe pas encore, pour que les crashs precoces ne soient pas perdus.
        internal static string GetCrashDataDir()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriMex", "KioskDemo");
            // The fallback is used when the shared folder does not exist. This method never
            // creates it.
            if (!Directory.Exists(dataDir))
            {
                dataDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            return dataDir;
        }

        private static void WriteCrashLog(string origin, Exception ex)
        {
            // Logging must never throw from inside a crash handler, so every failure here is
            // ignored.
            try
            {
                string logDir = Path.Combine(GetCrashDataDir(), "logs");
                Directory.CreateDirectory(logDir);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[CRASH] " + origin + " : " + (ex == null ? "(exception inconnue)" : ex.ToString()) + Environment.NewLine;
                File.AppendAllText(Path.Combine(logDir, "runtime.log"), line, Encoding.UTF8);
            }
            catch
            {
            }
        }

        // Anti-boucle d'echec : apres 3 relances en 10 minutes, on s'abstient
        // afin de ne pas relancer la machine indefiniment.
        private static bool TryRestartAfterCrash()
        {
            try
            {
                string logDir = Path.Combine(GetCrashDataDir(), "logs");
                Directory.CreateDirectory(logDir);
                string markerFile = Path.Combine(logDir, "restart-marker.txt");
                DateTime now = DateTime.Now;
                // Each line of the marker file is one earlier restart time.
                List<string> existing = File.Exists(markerFile) ? new List<string>(File.ReadAllLines(markerFile)) : new List<string>();
                List<DateTime> recent = MainWindow.ParseRestartMarks(existing, now, 10);
                // Three restarts already within the last 10 minutes block a fourth. For example,
                // restarts at 10:00, 10:03 and 10:07 block one at 10:08.
                if (recent.Count >= 3)
                {
                    WriteCrashLog("Watchdog", new InvalidOperationException("3 relances en moins de 10 minutes : abandon de la relance automatique."));
                    return false;
                }
                // Only recent marks are written back, so older entries are dropped from the file.
                recent.Add(now);
                string[] serialized = new string[recent.Count];
                for (int i = 0; i < recent.Count; i++)
                {
                    // Round-trip "o" format with the invariant culture, so the marks parse back
                    // the same whatever the machine locale.
                    serialized[i] = recent[i].ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                }
                // The mark is saved before the new process starts, so a crash loop is still
                // counted if the launch fails.
                File.WriteAllLines(markerFile, serialized, Encoding.UTF8);
                string processPath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(processPath);
                return true;
            }
            catch
            {
                // Any failure here counts as "not restarted", so the caller leaves the current
                // process running.
                return false;
            }
        }
    }
}
