using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Compression;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private const double DefaultAttentionBulletsY = 0.52;
        private const double DefaultAttentionCtaFxSpread = 0.5;
        private const string DefaultAttentionCtaTextColor = "#1A1320";
        private const double DefaultAttentionCtaY = 0.78;
        private const double DefaultAttentionLogoOpacity = 0.36;
        private const double DefaultAttentionLogoX = 0.6;
        private const int DefaultAudioIdleGuardSeconds = 120;
        private const int DefaultBrowseInactivitySeconds = 60;
        private const string DefaultCatHomeSubtitle = "Touchez une gamme pour découvrir nos produits";
        private const string DefaultMainHeadline = "Trouvez l'équipement gaming qui vous ressemble";
        private const double DefaultMainHeadlineWidth = 0.46875;
        private const double DefaultMainHeadlineX = 0.140625;
        private const double DefaultPricePopoutY = 0.35;
        private const string DefaultRemoteUpdateUrl = "";
        private const string ExitCauseAppClosed = "app_closed";
        private const string ExitCauseCrash = "crash";
        private const string ExitCausePowerLoss = "power_loss";
        // Sentinelle "session en cours" : si elle reste au démarrage suivant, la session s'est
        // terminée sans passer par la fermeture.
        private const string ExitCauseRunning = "running";
        private const string ExitCauseShutdown = "os_shutdown";
        private const string ExitCauseSuspend = "os_suspend";
        private const string ExitCauseUnexpected = "unexpected_exit";
        private RoutedEventHandler _detailEndedHandler;
        private RoutedEventHandler _heroEndedHandler;
        private List<Button> adminExitButtons;
        private Grid adminLayer;
        private bool allowClose;
        private DateTime appStartTime;
        private double attentionBgFade;
        private double attentionLogoOpacity;
        private string autostartOverride;
        private string binDir;
        private TextBlock breadcrumbBlock;
        private string cachedSsid;
        private DateTime cachedSsidAt;
        private int carouselSelectedIndex;
        private Grid categoryLayer;
        private DispatcherTimer checkinTimer;
        private DispatcherTimer clock;
        private Button comparerButton;
        private DateTime deepSleepOverrideUntil;
        private object deployProgressLock;
        private Queue<string[]> deployProgressQueue;
        private bool detailAudioLinked;
        private string dwellProductKey;
        private object eventQueueLock;
        private Grid exploreLayer;
        private double exploreRotationPausedElapsedSeconds;
        private DateTime exploreRotationPausedUntil;
        private bool hasTouchScreen;
        private Button homeButton;
        private Grid idleLayer;
        private DateTime lastCheckinAttemptAt;
        private DateTime lastDeployProgressAt;
        private int lastDeployProgressPercent;
        private string lastDeployProgressPhase;
        private DateTime lastMachineSuspendAt;
        private DateTime lastMouseMoveActivity;
        private DateTime lastRemoteUpdateCheck;
        private string lastRunVersion;
        private DateTime lastSuspendRefusalLogAt;
        private DateTime lastWakePrepareFailedAt;
        private object netDiagLock;
        private string netDownAt;
        private object netFlapLock;
        private List<DateTime> netFlapTimes;
        private string pendingExitAt;
        private string pendingExitCause;
        private string pendingExitDetail;
        private string pendingUpdateSucceededVersion;
        private object perfLock;
        private object presenceLock;
        private List<double> productChangeMs;
        private DispatcherTimer progressClock;
        private bool remoteUpdateEnabled;
        private Grid root;
        private int startupMs;
        private double swarmActuation;
        private string swarmHallDetail;
        private string swarmHallRapidTab;
        private string swarmMacroGroup;
        private DateTime swarmMatchesAt;
        private string swarmSettingsTab;
        private object updateLaunchLock;
        private IntPtr wakeTimerHandle;

        public MainWindow()
        {
            failedAudioPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            turtleLogoVisible = true;
            seriouslyLogoVisible = true;
            headlineVisible = true;
            mainPage = "";
            categoryOpens = "fiche";
            slideGammesButtonPolicy = -1;
            slideGammesLabel = "Toutes les gammes";
            slideGammesX = 0.5;
            slideGammesY = 0.88;
            slideGammesWidth = 0.26;
            attractPauseSeconds = 9;
            browseInactivitySeconds = DefaultBrowseInactivitySeconds;
            audioIdleGuardSeconds = DefaultAudioIdleGuardSeconds;
            checkinMinutes = 30;
            homeCategoriesEnabled = true;
            catTitleX = MinSlideTransitionSeconds; catTitleY = 0.14; catTitleW = 0.6;
            catSubtitleX = MinSlideTransitionSeconds; catSubtitleY = VideoOpacityDetail; catSubtitleW = 0.6;
            catCardsX = 0.06; catCardsY = DefaultAttentionLogoWidth; catCardsW = 0.88;
            // The comparator frame is a fraction of the 2560×1440 design: 0.0234375 × 2560 = 60
            // px, 0.0416… × 1440 = 60 px, 0.953125 × 2560 = 2440 px and 0.9166… × 1440 = 1320 px.
            // This leaves a 60 px margin on every side. The reco frame below uses the same values.
            cmpFrameX = 0.0234375; cmpFrameY = 0.0416666666666666644; cmpFrameW = 0.953125; cmpFrameH = 0.9166666666666666;
            recoFrameX = 0.0234375; recoFrameY = 0.0416666666666666644; recoFrameW = 0.953125; recoFrameH = 0.9166666666666666;
            catHomeTitle = DefaultCatHomeTitle;
            catHomeSubtitle = DefaultCatHomeSubtitle;
            categoryRefs = new List<CategoryRef>();
            currentCategoryFilter = "";
            globalBackgroundFile = "";
            globalVideoFade = -1.0;
            attentionLogoOpacity = DefaultAttentionLogoOpacity;
            attentionBgFade = 0.32;
            attentionTitleFont = "";
            attentionTitleAnim = AttentionAnimNone;
            attentionTitleAnimColor = "";
            attentionTitleFx = AttentionFxNone;
            attentionTitleAlign = AttentionAlignLeft;
            attentionCtaFx = AttentionFxNone;
            attentionCtaFxColor = "";
            attentionCtaFxSpread = DefaultAttentionCtaFxSpread;
            attentionCtaBgColor = "#FFFFFF";
            attentionCtaTextColor = DefaultAttentionCtaTextColor;
            detailQrX = 0.045;
            detailQrY = 0.62;
            detailQrW = 0.14;
            detailAudioLinked = true;
            hubVisualX = -1;
            hubVisualY = -1;
            hubVisualW = -1;
            maxAudioVolume = 0.85;
            adminLoginLockedUntil = DateTime.MinValue;
            lastCheckinOkAt = DateTime.MinValue;
            lastCheckinAttemptAt = DateTime.MinValue;
            lastCheckinResult = "";
            adminLastSavedAt = DateTime.MinValue;
            adminStepChips = new List<Border>();
            adminStepChipTexts = new List<TextBlock>();
            adminWizardMode = true;
            adminProductStep = 1;
            productUndoStack = new List<Dictionary<string, string>>();
            productRedoStack = new List<Dictionary<string, string>>();
            adminExitButtons = new List<Button>();
            // Store hours are minutes since midnight: 540 = 09:00 and 1200 = 20:00.
            storeOpenMinutes = 540;
            storeCloseMinutes = 1200;
            wakeAtHhMm = "";
            deepSleepOverrideUntil = DateTime.MinValue;
            // Remote update is on by default only when a built-in update URL exists. An empty
            // default URL leaves it off until the admin config turns it on.
            remoteUpdateEnabled = DefaultRemoteUpdateUrl.Length > 0;
            remoteUpdateUrl = DefaultRemoteUpdateUrl;
            appliedContentVersion = "";
            geoPublicIp = "";
            geoCountry = "";
            geoCity = "";
            geoRegion = "";
            geoIsp = "";
            geoFetchedAt = DateTime.MinValue;
            appStartTime = DateTime.Now;
            publishToken = "";
            lastRemoteUpdateCheck = DateTime.MinValue;
            deferredUpdateRetryAt = DateTime.MinValue;
            usageCounters = new Dictionary<string, int>();
            usageLock = new object();
            kioskMinimizedSince = DateTime.MinValue;
            reactivateIdleMinutes = 30;
            exploreRotationPausedUntil = DateTime.MinValue;
            exploreRotationPausedElapsedSeconds = -1.0;
            carouselSelectedIndex = -1;
            lastQrProductKey = "";
            recoAnswerKeys = new List<string>();
            recoAnswerValues = new List<string>();
            wakeTimerHandle = IntPtr.Zero;
            lastMachineSuspendAt = DateTime.MinValue;
            lastSuspendRefusalLogAt = DateTime.MinValue;
            lastWakePrepareFailedAt = DateTime.MinValue;
            productChangeMs = new List<double>();
            perfLock = new object();
            swarmMatchesAt = DateTime.MinValue;
            attributeRefs = new List<AttributeRef>();
            kioskId = "";
            storeName = "";
            enseigneName = "";
            autostartOverride = "";
            staffRemovedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lastContentForce = "";
            deviceToken = "";
            identityLock = new object();
            hubPolicy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            appliedAssets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            netDownAt = "";
            sentPeripheralsLock = new object();
            lastDevicePingAt = DateTime.MinValue;
            deviceCheckMinutes = 5;
            missingSince = DateTime.MinValue;
            hardwareSpecsJson = "";
            hardwareSpecsLock = new object();
            deployProgressLock = new object();
            lastDeployProgressAt = DateTime.MinValue;
            lastDeployProgressPercent = -1;
            lastDeployProgressPhase = "";
            deployProgressQueue = new Queue<string[]>();
            pendingNetDiag = "";
            netDiagLock = new object();
            lastRunVersion = "";
            presenceLock = new object();
            pendingExitCause = "";
            pendingExitAt = "";
            pendingExitDetail = "";
            cachedSsid = "";
            cachedSsidAt = DateTime.MinValue;
            netFlapLock = new object();
            netFlapTimes = new List<DateTime>();
            swarmSimSection = "";
            swarmEqValues = new double[10];
            swarmLightEffect = "PLEIN ÉCLAIRAGE";
            swarmLightLevel = 0.80;
            swarmLightOn = true;
            swarmDolbyOn = true;
            swarmSimGlobal = "";
            swarmSettingsTab = "maj";
            swarmMacroGroup = "";
            swarmActuation = BorderMid;
            lastSwarmScreenTracked = "";
            swarmSubTab = "";
            swarmHallDetail = "";
            swarmHallRapidTab = "frappe";
            swarmLightKeys = new List<SwarmKeyCap>();
            updateLaunchedVersion = "";
            updateLaunchedAt = DateTime.MinValue;
            updateLaunchLock = new object();
            updateFailVersion = "";
            updateFailReason = "";
            updateFailDetail = "";
            updateFailAt = "";
            tapZone = "";
            tapPage = "";
            lastDeadZone = "";
            sessionWakeSource = "";
            pendingOpenSource = "";
            tapsThisSession = new Dictionary<string, int>(StringComparer.Ordinal);
            mouseAccumStartedAt = DateTime.MinValue;
            mouseAccumLastAt = DateTime.MinValue;
            eventQueueLock = new object();
            currentSessionId = "";
            dwellProductKey = "";
            // Order matters here. The data directory is resolved first because every path below,
            // including the log file, is built from it. The directories are created before the
            // bootstrap and identity files are read from them.
            binDir = AppDomain.CurrentDomain.BaseDirectory;
            dataDir = ResolveDataDir(binDir);
            logFile = Path.Combine(dataDir, @"logs\runtime.log");
            staticLogFile = logFile;
            imageDir = Path.Combine(dataDir, @"assets\images");
            videoDir = Path.Combine(dataDir, @"assets\videos");
            audioDir = Path.Combine(dataDir, @"assets\audio");
            fontDir = Path.Combine(dataDir, @"assets\fonts");
            swarmAssetDir = Path.Combine(dataDir, @"assets\swarm");
            EnsureLocalDirectories();
            ProcessBootstrapIfPresent();
            LoadKioskIdentity();
            string exeVersion = CurrentAppVersion();
            // An update is reported as finished only when an earlier version was recorded and
            // differs from the running one. On a first run lastRunVersion is empty, so nothing is
            // claimed.
            if (!string.IsNullOrEmpty(lastRunVersion) && lastRunVersion != exeVersion)
            {
                Log("[MAJ] Mise a jour application TERMINEE : " + lastRunVersion + " -> " + exeVersion + ".");
                pendingUpdateSucceededVersion = exeVersion;
            }
            // The identity file is rewritten only when the version changed, so a normal restart
            // does not write it.
            if (lastRunVersion != exeVersion)
            {
                lastRunVersion = exeVersion;
                SaveKioskIdentity();
            }
            LoadUsageMetrics();
            LoadPendingBatch();
            turtleLogoImages = new List<Image>();
            seriouslyLogoImages = new List<Image>();
            typographyFontCache = new Dictionary<string, TypographyFontOption>(StringComparer.OrdinalIgnoreCase);
            adminAudioTracks = new List<AudioDemo>();
            adminPlaceholderLabels = new Dictionary<TextBox, TextBlock>();
            adminRequiredWarnings = new Dictionary<TextBox, TextBlock>();
            adminSliderBindings = new Dictionary<string, AdminSliderBinding>(StringComparer.OrdinalIgnoreCase);
            adminColorFieldRefreshers = new List<Action>();
            adminProductPickerBox = null;
            adminVisualSelectedProductText = null;
            // Products are created and keyed before the display defaults below, which are then set
            // in code.
            products = CreateProducts();
            EnsureProductKeys();
            rotationSeconds = 15; productMotionEnabled = true; productMotionMode = DefaultProductMotionMode; productMotionIntensity = 8; productMotionSeconds = 6;
            turtleLogoFile = DefaultTurtleLogoFile; seriouslyLogoFile = DefaultSeriouslyLogoFile; secondaryLogoFile = "";
            turtleLogoX = 0.78; turtleLogoY = 0.04; turtleLogoWidth = DefaultAttentionLogoY;
            seriouslyLogoX = 0.31; seriouslyLogoY = 0.02; seriouslyLogoWidth = 0.38;
            secondaryLogoX = 0.04; secondaryLogoY = 0.06; secondaryLogoWidth = 0.14;
            buttonBackgroundColor = "#FFF071"; buttonTextColor = "#1A1320";
            buttonActiveBackgroundColor = "#1A1320"; buttonActiveTextColor = "#FFF071";
            buttonGradientStartColor = DefaultButtonGradientStartColor; buttonGradientEndColor = DefaultButtonGradientEndColor; buttonStyle = "solid";
            mainHeadline = DefaultMainHeadline; mainHeadlineX = DefaultMainHeadlineX; mainHeadlineY = DefaultMainHeadlineY; mainHeadlineWidth = DefaultMainHeadlineWidth; mainHeadlineFontSize = DefaultMainHeadlineFontSize; mainHeadlineFontFamily = DefaultMainHeadlineFontFamily; idleReturnEnabled = true;
            attentionSlideEnabled = true; attentionSlideTitle = DefaultAttentionSlideTitle; attentionSlideTagline = DefaultAttentionSlideTagline; attentionSlideBullets = DefaultAttentionSlideBullets; attentionCtaText = DefaultAttentionCtaText; attentionLogoFile = ""; attentionBackgroundFile = ""; attentionVideoFile = "";
            attentionTitleVisible = true; attentionTaglineVisible = true; attentionBulletsVisible = true; attentionLogoVisible = true; attentionCtaVisible = true;
            attentionTitleX = 0.057; attentionTitleY = 0.245; attentionTitleWidth = 0.44;
            attentionTaglineX = 0.057; attentionTaglineY = DefaultAttentionTaglineY; attentionTaglineWidth = 0.44;
            attentionBulletsX = 0.057; attentionBulletsY = DefaultAttentionBulletsY; attentionBulletsWidth = DefaultAttentionBulletsWidth;
            attentionLogoX = DefaultAttentionLogoX; attentionLogoY = DefaultAttentionLogoY; attentionLogoWidth = DefaultAttentionLogoWidth; attentionLogoOpacity = DefaultAttentionLogoOpacity;
            attentionBgFade = 0.32;
            attentionCtaBgColor = "#FFFFFF"; attentionCtaTextColor = DefaultAttentionCtaTextColor;
            attentionCtaX = 0.057; attentionCtaY = DefaultAttentionCtaY; attentionCtaWidth = 0.32;
            detailCategoryX = 0.476; detailCategoryY = 0.305; detailCategoryW = 0.48;
            detailTitleX = 0.476; detailTitleY = DefaultPricePopoutY; detailTitleW = 0.48;
            detailTaglineX = 0.476; detailTaglineY = 0.435; detailTaglineW = 0.48;
            detailPlatformX = 0.476; detailPlatformY = 0.515; detailPlatformW = 0.48;
            detailMetricsX = 0.476; detailMetricsY = 0.565; detailMetricsW = 0.48;
            detailBulletsX = 0.476; detailBulletsY = 0.645; detailBulletsW = 0.48;
            detailAudioX = 0.476; detailAudioY = 0.8; detailAudioW = 0.48; detailAudioLinked = true;
            slideTransitionStyle = "fade"; slideTransitionSeconds = DefaultSlideTransitionSeconds;
            priceDisplayStyle = "banner"; pricePopoutX = DefaultPricePopoutX; pricePopoutY = DefaultPricePopoutY; priceBannerX = 0; priceBannerY = 0;
            pricePopoutPositionCustomized = false; priceBannerPositionCustomized = false;
            pricePopoutPassiveAnimationEnabled = false; pricePopoutHoverZoomEnabled = true;
            priceTypographyStyle = "heavy"; titleTypographyStyle = "sans";
            // The real autostart state is read before LoadAdminConfig, so it stands when no admin
            // override is stored.
            launchAtStartup = IsStartupEnabled();
            // The persisted admin settings load after all the defaults above, so any stored value
            // replaces its default.
            LoadAdminConfig();
            // La case "Lancer au démarrage" de l'admin est maîtresse : l'intention
            // stockée en AdminSettings prévaut sur l'état réel, afin qu'un
            // décochage soit mémorisé. Sans entrée persistée, l'état
            // réel fait foi (premier démarrage).
            if (autostartOverride == "1" || autostartOverride == "0")
            {
                launchAtStartup = autostartOverride == "1";
            }
            // Autostart is applied only after the admin override is settled. A failure is logged
            // and does not stop the window from starting.
            ApplyBootstrapHubUrlIfPending();
            ApplyPasswordFileAcls();
            try { ApplyStartupSetting(launchAtStartup); }
            catch (Exception ex) { LogLine("[BellaDex] MainWindow : " + ex.Message); }
            // Idle and inactivity timing count from launch, not from an unset time.
            lastActivity = DateTime.Now;
            lastMouseMoveActivity = lastActivity;
            kioskState = KioskState.AttractLoop;
            audioPlayer = new System.Windows.Media.MediaPlayer();
            adminDraftProductX = 0.08; adminDraftProductY = DefaultAttentionLogoWidth;
            // At the end of a track, the completion is counted before the player is stopped.
            audioPlayer.MediaEnded += delegate { TrackEvent("audio_completed"); StopAudio(true); SetAudioStatus("Lecture terminée."); };
            audioPlayer.MediaFailed += delegate(object sender, System.Windows.Media.ExceptionEventArgs e)
            {
                // A track that failed is remembered by path, compared case-insensitively. Nothing
                // is added when no current path is set.
                if (!string.IsNullOrEmpty(currentAudioPath)) { failedAudioPaths.Add(currentAudioPath); }
                StopAudio(true);
                SetAudioStatus("Lecture impossible sur ce poste.");
            };
            audioProgressTimer = new DispatcherTimer();
            // The audio progress display refreshes four times a second.
            audioProgressTimer.Interval = TimeSpan.FromMilliseconds(250);
            audioProgressTimer.Tick += delegate { UpdateAudioProgress(); };
            // Tactile detecte une seule fois au demarrage : un ecran tactile branche
            // a chaud n'est reconnu qu'au prochain demarrage.
            try { hasTouchScreen = System.Windows.Input.Tablet.TabletDevices.Count > 0; }
            catch { hasTouchScreen = false; }
            StartHardwareSpecsScan();
            EvaluatePreviousUpdateAttempt();
            PurgeStaleTempFiles();
            KeepSystemAwake();
            // The window is configured before the UI is built. This settles windowed test mode and
            // the event hooks before any layer exists.
            ConfigureWindow();
            Deactivated += delegate { CancelAdminPasswordReveal(false); };
            BuildUi();
            // The first product and the first idle slide are chosen only after BuildUi, since
            // rendering needs the layers it creates. EnterRestState comes last so the kiosk starts
            // in its rest state.
            selectedIndex = GetFirstActiveIndex();
            slideIndex = GetFirstIdleSlideIndex();
            RenderProduct(selectedIndex);
            RenderIdleSlide(slideIndex);
            EnterRestState();
            clock = new DispatcherTimer(); clock.Interval = TimeSpan.FromSeconds(1); clock.Tick += OnClockTick; clock.Start();
            // 33 ms gives about 30 progress updates a second.
            progressClock = new DispatcherTimer(); progressClock.Interval = TimeSpan.FromMilliseconds(33); progressClock.Tick += OnProgressTick; progressClock.Start();
            // Compteurs de temps : minutes de fonctionnement et d'interaction.
            DispatcherTimer usageTimer = new DispatcherTimer();
            usageTimer.Interval = TimeSpan.FromMinutes(1);
            // Run minutes are counted every minute. Interaction minutes are counted only for the
            // minutes that end while the kiosk is not idle, nor on the black screen of the sleep.
            usageTimer.Tick += delegate
            {
                Metric("runMinutes");
                if (!isIdle && kioskState != KioskState.ScreenSleep) { Metric("interactMinutes"); }
            };
            usageTimer.Start();
            DispatcherTimer checkinTimer = new DispatcherTimer();
            // Pulse du kiosk : check-in + contrôle de mise à jour, toutes les N minutes
            // (configurable).
            checkinTimer.Interval = TimeSpan.FromMinutes(GetCheckinMinutes());
            // The timer is kept in a field so it stays reachable after the constructor returns.
            this.checkinTimer = checkinTimer;
            checkinTimer.Tick += delegate
            {
                CleanupPendingUpdateSetup();
                ReportCheckInAsync();
                // No new update check starts while one is still running. The time of the check is
                // noted before it begins.
                if (remoteUpdateEnabled && !remoteUpdateInProgress)
                {
                    lastRemoteUpdateCheck = DateTime.Now;
                    CheckForRemoteUpdate(false);
                }
            };
            checkinTimer.Start();
            // Leftover update setup is cleaned up and the startup duration measured before the
            // first check-in, so that check-in runs with startupMs already set.
            CleanupPendingUpdateSetup();
            startupMs = ComputeStartupMs(appStartTime, DateTime.Now);
            ReportCheckInAsync();
            // Premier contrôle de mise à jour, 4 s après le démarrage.
            DispatcherTimer startupUpdateTimer = new DispatcherTimer();
            startupUpdateTimer.Interval = TimeSpan.FromSeconds(4);
            startupUpdateTimer.Tick += delegate
            {
                // The timer stops itself on its first tick, which makes it a one-shot delay.
                startupUpdateTimer.Stop();
                if (remoteUpdateEnabled && !remoteUpdateInProgress)
                {
                    lastRemoteUpdateCheck = DateTime.Now;
                    CheckForRemoteUpdate(false);
                }
            };
            startupUpdateTimer.Start();
        }

        // Mode fenetre de test : --window=LxH ou --window LxH.
        private System.Windows.Size ParseWindowedTestSize()
        {
            try
            {
                // Index 0 is the executable path, so scanning starts at 1.
                string[] args = Environment.GetCommandLineArgs();
                // The first argument that yields a valid size wins. Invalid sizes are skipped and
                // the scan continues.
                for (int i = 1; i < args.Length; i++)
                {
                    string a = args[i] ?? "";
                    string s = null;
                    if (a.StartsWith("--window=", StringComparison.OrdinalIgnoreCase))
                        s = a.Substring("--window=".Length);
                    else if (a.Equals("--window", StringComparison.OrdinalIgnoreCase)
                             && i + 1 < args.Length)
                        s = args[i + 1];
                    if (s == null) continue;
                    // The separator is matched without regard to case. For example,
                    // "--window=1280X720" gives 1280×720.
                    string[] xy = s.ToLowerInvariant().Split('x');
                    int w, h;
                    if (xy.Length == 2
                        && int.TryParse(xy[0].Trim(), out w)
                        && int.TryParse(xy[1].Trim(), out h)
                        && w >= 640 && h >= 480 && w <= 8192 && h <= 8192)
                    {
                        return new System.Windows.Size(w, h);
                    }
                }
            }
            catch (Exception ex) { LogLine("[BellaDex] ParseWindowedTestSize : " + ex.Message); }
            // Size.Empty has negative-infinity dimensions, so the ">= 1" test in ConfigureWindow
            // fails and the kiosk goes full-screen.
            return System.Windows.Size.Empty;
        }

        private void ConfigureWindow()
        {
            Title = "BellaDex";
            Background = Solid("#05070A");
            System.Windows.Size windowedSize = ParseWindowedTestSize();
            // Any valid test size switches to an ordinary resizable window that is not topmost. It
            // shows in the taskbar and has a visible cursor.
            if (windowedSize.Width >= 1 && windowedSize.Height >= 1)
            {
                windowedTestMode = true;
                WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                ResizeMode = System.Windows.ResizeMode.CanResize;
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                WindowState = System.Windows.WindowState.Normal;
                Width = windowedSize.Width;
                Height = windowedSize.Height;
                Topmost = false;
                ShowInTaskbar = true;
                Cursor = System.Windows.Input.Cursors.Arrow;
                Title = "BellaDex - Test "
                    + ((int)windowedSize.Width) + "x" + ((int)windowedSize.Height);
            }
            else
            {
                // In kiosk mode the window is borderless, maximised and kept on top. It is hidden
                // from the taskbar and the cursor is hidden.
                WindowStyle = System.Windows.WindowStyle.None;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                WindowState = System.Windows.WindowState.Maximized;
                Topmost = true;
                ShowInTaskbar = false;
                Cursor = System.Windows.Input.Cursors.None;
            }
            // The previous session's exit cause is read before new presence events are hooked and
            // can record a new one.
            LoadExitCauseAtStartup(); // cause de la session precedente
            HookPresenceEvents();
            // Device-change hooks wait for SourceInitialized because they need the window's native
            // handle.
            SourceInitialized += delegate { HookDeviceChangeEvents(); };
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Unless closing has been allowed, or the window is in test mode, a close request
                // is cancelled and the admin opens instead. For example, Alt+F4 lands in the
                // admin.
                if (!allowClose && !windowedTestMode)
                {
                    e.Cancel = true;
                    OpenAdmin();
                    return;
                }
                // Fermeture volontaire.
                RecordExitCause(ExitCauseAppClosed, "Fermeture de l'application.", true);
            };
            // Arrêt ou déconnexion Windows imminent : à enregistrer avant que l'OS
            // ne termine le process.
            Microsoft.Win32.SystemEvents.SessionEnding += delegate(object sender, Microsoft.Win32.SessionEndingEventArgs e)
            {
                // allowClose is set so the Closing handler above does not cancel the close while
                // Windows is ending the session.
                allowClose = true; // laisse la fermeture aboutir
                RecordExitCause(ExitCauseShutdown, "Fin de session Windows : " + e.Reason, true);
            };
            HookUsageProbe();
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewMouseDown += OnUserInteraction;
            // The release of a mouse press that woke the kiosk does not act on the screen it shows.
            PreviewMouseUp += delegate(object sender, MouseButtonEventArgs e)
            {
                if (wakeMouseReleasePending && !IsPromotedFromTouch(e)) { wakeMouseReleasePending = false; e.Handled = true; }
            };
            PreviewMouseMove += OnUserMouseMove;
            PreviewTouchDown += delegate(object sender, TouchEventArgs e)
            {
                // Taps are logged as usage only while the admin layer is hidden. Any touch still
                // reactivates the kiosk; a touch that woke it is handled, so WPF promotes no mouse
                // press or release from it onto the screen it shows.
                if (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
                {
                    NoteTap(e.GetTouchPoint(this).Position);
                    NoteWakeSource(isIdle ? OpenSourceSlide : "page");
                }
                if (ActivateFromInteraction()) e.Handled = true;
            };
        }

        private const string ExitCauseTimeFormat = "yyyy-MM-dd HH:mm:ss";
        // Derniere cause ecrite par cette session ("running" au demarrage et a la reprise).
        private string sessionExitCause;

        private string ExitCausePath()
        {
            return Path.Combine(dataDir, "config", "exit-cause.txt");
        }

        /// <summary>
        /// Reads the cause the previous session left in config\exit-cause.txt (cause, time and
        /// detail, tab separated) into pendingExitCause/At/Detail for the next telemetry. A
        /// "running" sentinel still there means that session ended without a close: it is
        /// classified as a crash, a power loss or an unexpected end. This session then writes its
        /// own sentinel. With no file (first run) nothing is reported.
        /// </summary>
        private void LoadExitCauseAtStartup()
        {
            lock (presenceLock)
            {
                try
                {
                    string path = ExitCausePath();
                    if (File.Exists(path))
                    {
                        string[] f = File.ReadAllText(path, System.Text.Encoding.UTF8).Split('\t');
                        string cause = SafeTrim(f[0]);
                        string at = f.Length > 1 ? SafeTrim(f[1]) : "";
                        string detail = f.Length > 2 ? SafeTrim(f[2]) : "";
                        if (cause == ExitCauseRunning)
                        {
                            ClassifyUncleanExit(at, out cause, out at, out detail);
                        }
                        if (cause.Length > 0)
                        {
                            pendingExitCause = cause;
                            pendingExitAt = at;
                            pendingExitDetail = detail;
                            Log("[Presence] Session precedente terminee : " + cause + " (" + at + ") " + detail);
                        }
                    }
                }
                catch (Exception ex) { LogLine("[BellaDex] LoadExitCauseAtStartup : " + ex.Message); }
                WriteRunningSentinel();
            }
        }

        /// <summary>
        /// Classifies a session that left its "running" sentinel: a [CRASH] line logged after it
        /// started is a crash; otherwise a Windows power-loss event (Kernel-Power 41, EventLog
        /// 6008) is a power loss; anything else (process killed) is an unexpected end. The time is
        /// the crash line, or else the session's last log line.
        /// </summary>
        private void ClassifyUncleanExit(string startedAt, out string cause, out string at, out string detail)
        {
            DateTime since;
            if (!DateTime.TryParseExact(startedAt, ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out since))
            {
                since = DateTime.MinValue;
            }
            DateTime crashAt, lastLineAt;
            string crashText;
            ScanPreviousSessionLog(since, appStartTime, out crashAt, out crashText, out lastLineAt);
            if (crashAt != DateTime.MinValue)
            {
                cause = ExitCauseCrash;
                at = crashAt.ToString(ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                int restarts = ReadRecentUncleanRestarts();
                detail = "Plantage : " + crashText + (restarts > 0 ? " (relances automatiques en 10 min : " + restarts + ")" : "");
                return;
            }
            DateTime powerAt;
            string powerText;
            bool powerLoss = FindPowerLossSince(since, out powerAt, out powerText);
            cause = powerLoss ? ExitCausePowerLoss : ExitCauseUnexpected;
            DateTime end = lastLineAt != DateTime.MinValue ? lastLineAt : (powerLoss ? powerAt : since);
            at = end == DateTime.MinValue ? "" : end.ToString(ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
            detail = powerLoss ? powerText : "Arret inattendu : processus termine sans fermeture ni plantage journalise.";
        }

        /// <summary>
        /// Reads the end of runtime.log (the data directory's and the crash directory's) between
        /// the previous session's start and this process's start: the first [CRASH] line and the
        /// time of the last line. Continuation lines (stack traces) have no time and are skipped.
        /// </summary>
        private void ScanPreviousSessionLog(DateTime since, DateTime until, out DateTime crashAt, out string crashText, out DateTime lastLineAt)
        {
            crashAt = DateTime.MinValue;
            crashText = "";
            lastLineAt = DateTime.MinValue;
            List<string> paths = new List<string>();
            if (!string.IsNullOrEmpty(logFile)) paths.Add(logFile);
            string crashLog = Path.Combine(AppEntry.GetCrashDataDir(), "logs", "runtime.log");
            if (!paths.Exists(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(crashLog), StringComparison.OrdinalIgnoreCase))) paths.Add(crashLog);
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    string text;
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // Only the last 512 KB are read; the session's end is there.
                        fs.Seek(Math.Max(0, fs.Length - 512 * 1024), SeekOrigin.Begin);
                        using (StreamReader reader = new StreamReader(fs, System.Text.Encoding.UTF8)) { text = reader.ReadToEnd(); }
                    }
                    foreach (string raw in text.Split('\n'))
                    {
                        string line = raw.TrimEnd('\r');
                        DateTime stamp;
                        if (line.Length < 19 || !DateTime.TryParseExact(line.Substring(0, 19), ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture,
                                                                          System.Globalization.DateTimeStyles.None, out stamp)) continue;
                        if (stamp < since || stamp >= until) continue;
                        if (stamp > lastLineAt) lastLineAt = stamp;
                        int mark = line.IndexOf("[CRASH]", StringComparison.Ordinal);
                        if (mark >= 0 && (crashAt == DateTime.MinValue || stamp < crashAt))
                        {
                            crashAt = stamp;
                            crashText = line.Substring(mark + 7).Trim();
                        }
                    }
                }
                catch (Exception ex) { LogLine("[BellaDex] ScanPreviousSessionLog : " + ex.Message); }
            }
            if (crashText.Length > 300) crashText = crashText.Substring(0, 300);
        }

        /// <summary>
        /// First Windows power-loss event since the given time: Kernel-Power 41 (power cut or
        /// forced stop) or EventLog 6008 (unexpected shutdown), both logged at the next boot.
        /// </summary>
        private static bool FindPowerLossSince(DateTime since, out DateTime at, out string detail)
        {
            at = DateTime.MinValue;
            detail = "";
            // Without the session's start, no event can be tied to it.
            if (since == DateTime.MinValue) return false;
            try
            {
                string query = "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41)) or (Provider[@Name='EventLog'] and (EventID=6008)))"
                    + " and TimeCreated[@SystemTime>='" + since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) + "']]]";
                System.Diagnostics.Eventing.Reader.EventLogQuery q = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName, query);
                using (System.Diagnostics.Eventing.Reader.EventLogReader reader = new System.Diagnostics.Eventing.Reader.EventLogReader(q))
                using (System.Diagnostics.Eventing.Reader.EventRecord record = reader.ReadEvent())
                {
                    if (record == null) return false;
                    at = record.TimeCreated ?? since;
                    detail = record.Id == 41
                        ? "Coupure d'alimentation ou arret force de Windows (Kernel-Power 41)."
                        : "Arret inattendu de Windows (EventLog 6008).";
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] FindPowerLossSince : " + ex.Message);
                return false;
            }
        }

        // Appelant sous presenceLock.
        private void WriteRunningSentinel()
        {
            WriteExitCauseFile(ExitCauseRunning, DateTime.Now.ToString(ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture),
                               "v" + CurrentAppVersion() + " pid " + System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        // Appelant sous presenceLock. Ecrit et vide sur disque : le processus peut s'arreter juste apres.
        private void WriteExitCauseFile(string cause, string at, string detail)
        {
            try
            {
                string path = ExitCausePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string line = string.Join("\t", cause, at, (detail ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(line);
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                sessionExitCause = cause;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] WriteExitCauseFile : " + ex.Message);
            }
        }

        /// <summary>
        /// Records why this session ends, for the next start's telemetry. persistNow writes it at
        /// once, because the process is ending; otherwise it is written off the calling thread.
        /// A Windows shutdown already recorded stands when the window then closes.
        /// </summary>
        private void RecordExitCause(string cause, string detail, bool persistNow)
        {
            string at = DateTime.Now.ToString(ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
            System.Threading.WaitCallback write = delegate
            {
                lock (presenceLock)
                {
                    // La fermeture qui suit la fin de session Windows garde la cause "arret".
                    if (cause == ExitCauseAppClosed && sessionExitCause == ExitCauseShutdown) return;
                    WriteExitCauseFile(cause, at, detail);
                }
                LogLine("[Presence] Cause de sortie enregistree : " + cause + " - " + detail);
            };
            if (persistNow) write(null);
            else System.Threading.ThreadPool.QueueUserWorkItem(write);
        }

        /// <summary>
        /// Windows events that record a cause or bring the kiosk back: sleep and resume, session
        /// lock and unlock (logged), and network availability (flaps, confirmed losses for the
        /// hub). The SystemEvents session end is hooked in ConfigureWindow.
        /// SystemEvents and NetworkChange hold their handlers statically, so they are removed
        /// when the window closes.
        /// </summary>
        private void HookPresenceEvents()
        {
            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                Closed += delegate
                {
                    Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                    Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
                    System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                };
            }
            catch (Exception ex) { LogLine("[BellaDex] HookPresenceEvents : " + ex.Message); }
            // Le Wi-Fi courant est releve une premiere fois hors thread UI.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { RefreshCachedSsid(); });
        }

        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                // Une coupure pendant la veille laissera cette cause au demarrage suivant.
                lastMachineSuspendAt = DateTime.Now;
                RecordExitCause(ExitCauseSuspend, "Mise en veille de Windows.", true);
            }
            else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                Dispatcher.BeginInvoke(new Action(ResumeAfterSystemSleep));
            }
        }

        /// <summary>
        /// Back from Windows sleep (wake timer, power button): the session is running again, the
        /// screen is held again unless the store is still closed, and the hub hears from the
        /// kiosk at once.
        /// </summary>
        private void ResumeAfterSystemSleep()
        {
            Log("[Presence] Reprise apres la veille de Windows.");
            lock (presenceLock) { WriteRunningSentinel(); }
            if (deepSleepActive) SetThreadExecutionState(EsContinuous | EsSystemRequired);
            else KeepSystemAwake();
            // Apres une reprise, pas de nouvelle veille machine avant MachineSuspendRetryMinutes.
            lastMachineSuspendAt = DateTime.Now;
            UpdateDeepSleepState();
            ReportCheckInAsync();
        }

        private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            LogLine("[Presence] Session Windows : " + e.Reason + ".");
        }

        /// <summary>
        /// Network availability changed (thread pool). Each change counts as a flap over the last
        /// hour. A loss still there after NetworkLossConfirmSeconds becomes pendingNetDiag, kept in
        /// store.json until the telemetry delivers it. A return refreshes the Wi-Fi name.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            DateTime now = DateTime.Now;
            lock (netFlapLock)
            {
                netFlapTimes.Add(now);
                netFlapTimes.RemoveAll(t => (now - t).TotalHours > 1);
            }
            if (e.IsAvailable)
            {
                LogLine("[Reseau] Reseau de nouveau disponible.");
                RefreshCachedSsid();
                return;
            }
            LogLine("[Reseau] Reseau indisponible, confirmation dans " + NetworkLossConfirmSeconds + " s.");
            string ssid = cachedSsid ?? "";
            new System.Threading.Thread(delegate()
            {
                System.Threading.Thread.Sleep(NetworkLossConfirmSeconds * 1000);
                // Une coupure breve n'est que comptee.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return;
                int flaps;
                lock (netFlapLock) { flaps = netFlapTimes.Count; }
                string diag = "Perte reseau " + now.ToString(ExitCauseTimeFormat, System.Globalization.CultureInfo.InvariantCulture)
                    + " confirmee apres " + NetworkLossConfirmSeconds + " s ; changements sur 1 h : " + flaps
                    + " ; Wi-Fi : " + (ssid.Length > 0 ? ssid : "aucun (filaire ou inconnu)");
                lock (netDiagLock) { pendingNetDiag = diag; }
                SaveKioskIdentity();
                LogLine("[Reseau] " + diag);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Nom du Wi-Fi connecte (netsh wlan), memorise dans cachedSsid ; "" en filaire.</summary>
        private void RefreshCachedSsid()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "netsh.exe",
                    Arguments = "wlan show interfaces",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                };
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(5000))
                    {
                        try { p.Kill(); } catch { }
                        return;
                    }
                    string ssid = "";
                    foreach (string raw in outTask.Result.Split('\n'))
                    {
                        // "SSID : nom" ; la ligne "BSSID" est une autre cle.
                        string line = raw.Trim();
                        int colon = line.IndexOf(':');
                        if (colon > 0 && line.Substring(0, colon).Trim() == "SSID")
                        {
                            ssid = line.Substring(colon + 1).Trim();
                            break;
                        }
                    }
                    cachedSsid = ssid;
                    cachedSsidAt = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] RefreshCachedSsid : " + ex.Message);
            }
        }

        private void OnUserInteraction(object sender, MouseButtonEventArgs e)
        {
            // A touch is already handled by the PreviewTouchDown handler above. The mouse press
            // WPF promotes from it is skipped, so the tap is not counted twice.
            if (IsPromotedFromTouch(e)) return;
            if (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
            {
                NoteTap(e.GetPosition(this));
                NoteWakeSource(isIdle ? OpenSourceSlide : "page");
            }
            wakeMouseReleasePending = ActivateFromInteraction();
        }

        // Derniere position de la souris, pour mesurer chaque deplacement.
        private Point? lastMousePosition;
        // L'appui souris courant a reveille la borne : son relachement est ignore.
        private bool wakeMouseReleasePending;

        // Evenement souris synthetise par WPF a partir d'un toucher (deja traite par PreviewTouchDown).
        private static bool IsPromotedFromTouch(MouseEventArgs e)
        {
            return e.StylusDevice != null && e.StylusDevice.TabletDevice != null
                   && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch;
        }

        private void OnUserMouseMove(object sender, MouseEventArgs e)
        {
            // A finger dragging is not a mouse: only real mouse moves pause the attract loop.
            if (IsPromotedFromTouch(e)) return;
            Point position = e.GetPosition(this);
            Point? previous = lastMousePosition;
            lastMousePosition = position;
            if (!previous.HasValue) return;
            double dx = position.X - previous.Value.X;
            double dy = position.Y - previous.Value.Y;
            // WPF also raises a move when the content changes under a still cursor; only a real
            // displacement is measured.
            if (dx == 0 && dy == 0) return;
            DateTime now = DateTime.Now;
            // Small jitters (a bumped table, a loose mouse) are not deliberate and change nothing.
            if (!NoteMouseDelta(dx, dy, now)) return;
            lastMouseMoveActivity = now;
            if (kioskState == KioskState.ScreenSleep) { ActivateFromInteraction(); return; }
            // On the attract loop a move only pauses the loop; elsewhere it keeps the visit alive.
            if (isIdle && (adminLayer == null || adminLayer.Visibility != Visibility.Visible)) HandleKioskEvent(KioskEvent.MouseMove);
            else lastActivity = now;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (adminLayer != null && adminLayer.Visibility == Visibility.Visible)
            {
                // The admin keeps its keys (text boxes, lists). Only its full-screen preview
                // answers: Escape closes it, the arrows page it, as its buttons say.
                if (adminFullscreenPreview != null && adminFullscreenPreview.Visibility == Visibility.Visible)
                {
                    if (e.Key == Key.Escape) { CloseAdminFullscreenPreview(); e.Handled = true; }
                    else if (e.Key == Key.Left) { NavigateAdminFullscreenPreview(-1); e.Handled = true; }
                    else if (e.Key == Key.Right) { NavigateAdminFullscreenPreview(1); e.Handled = true; }
                }
                ActivateFromInteraction();
                return;
            }
            // "Flèches ou touches 1 à 6 pour parcourir les produits" : the arrows step through the
            // loop, the digits open the nth product of the loop.
            int target = -1;
            string source = OpenSourceNav;
            if (e.Key == Key.Left) target = GetPreviousActiveIndex(selectedIndex);
            else if (e.Key == Key.Right) target = GetNextActiveIndex(selectedIndex);
            else
            {
                int shortcut = -1;
                if (e.Key >= Key.D1 && e.Key <= Key.D6) shortcut = e.Key - Key.D1;
                else if (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad6) shortcut = e.Key - Key.NumPad1;
                if (shortcut >= 0)
                {
                    List<int> indices = GetActiveProductIndices();
                    // A digit beyond the loop length only wakes the kiosk.
                    if (shortcut < indices.Count) target = indices[shortcut];
                    source = OpenSourceShortcut;
                }
            }
            // A sleeping screen is only woken by the key, and an open overlay (comparator, guide,
            // Swarm) keeps the product behind it. Any other key wakes the attract loop or keeps
            // the visit alive.
            if (target < 0 || kioskState == KioskState.ScreenSleep || IsVisitorOverlayOpen())
            {
                ActivateFromInteraction();
                return;
            }
            e.Handled = true;
            lastActivity = DateTime.Now;
            lastInteractionAt = DateTime.Now;
            NoteWakeSource(isIdle ? OpenSourceShortcut : "page");
            // From the attract loop or the category home the key goes straight to the product
            // page; there, as on the product page, it holds the rotation like a tap.
            if (kioskState != KioskState.ProductBrowse) HandleKioskEvent(KioskEvent.ProductSlideClicked);
            pendingOpenSource = source;
            SelectProduct(target, true);
            PauseExploreRotationForInteraction();
        }

        /// <summary>
        /// Any visitor input (touch, click, key, deliberate mouse move): it restarts the inactivity
        /// delay, wakes a sleeping screen or the attract loop, and holds the product rotation.
        /// Returns true when the input woke the kiosk.
        /// </summary>
        private bool ActivateFromInteraction()
        {
            DateTime now = DateTime.Now;
            lastActivity = now;
            lastInteractionAt = now;
            if (kioskState == KioskState.ScreenSleep)
            {
                // "Une interaction (souris, tactile) réveille la borne 10 minutes."
                deepSleepOverrideUntil = now.AddMinutes(DeepSleepWakeMinutes);
                HandleKioskEvent(KioskEvent.ScreenSleepEnd);
                return true;
            }
            if (adminLayer != null && adminLayer.Visibility == Visibility.Visible) return false;
            bool woke = isIdle;
            if (woke) HandleKioskEvent(KioskEvent.TouchOrClick);
            if (kioskState == KioskState.ProductBrowse) PauseExploreRotationForInteraction();
            return woke;
        }

        /// <summary>
        /// The 1 s clock: store hours, the deferred update retry, the re-show of a minimized
        /// kiosk, the admin counters, then the visitor timers (attract pause, inactivity return,
        /// product rotation).
        /// </summary>
        private void OnClockTick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            UpdateDeepSleepState();
            // Un creneau de mise a jour refuse par le hub est repris ici des qu'il est echu. Before
            // any check has run, the first one stays the start-up timer's, 4 s after launch.
            if (lastRemoteUpdateCheck != DateTime.MinValue) MaybeAutoCheckRemoteUpdate();
            if (kioskMinimized)
            {
                // "L'app ... se réaffiche après inactivité" : once the PC has had no input for
                // reactivateIdleMinutes (0 = never), the kiosk comes back full screen.
                if (reactivateIdleMinutes > 0 && SystemIdleSeconds() >= reactivateIdleMinutes * 60.0) ActivateKiosk();
                return;
            }
            if (adminLayer != null && adminLayer.Visibility == Visibility.Visible)
            {
                // The visitor timers wait while the admin is open. The login lockout countdown
                // ends by itself and the "Enregistré il y a Ns" counter keeps counting.
                if (adminLoginLockedUntil != DateTime.MinValue) UpdateAdminLoginLockState();
                if (adminEditorPanel != null && adminEditorPanel.Visibility == Visibility.Visible) UpdateAdminDirtyIndicator();
                return;
            }
            if (kioskState == KioskState.ScreenSleep) return;
            if (isIdle)
            {
                // The paused attract loop resumes attractPauseSeconds after the last mouse move.
                if (kioskState == KioskState.AttractPaused && (now - lastMouseMoveActivity).TotalSeconds >= attractPauseSeconds)
                    HandleKioskEvent(KioskEvent.AttractPauseElapsed);
                secondsOnSlide++;
                return;
            }
            // Retour automatique : un titre audio en cours allonge le delai (audioIdleGuardSeconds).
            double idleLimit = browseInactivitySeconds;
            if (isAudioPlaying) idleLimit = Math.Max(idleLimit, audioIdleGuardSeconds);
            // Without a visit on the rest page itself there is nothing to return from, so the
            // event does not fire again every second.
            if ((now - lastActivity).TotalSeconds >= idleLimit
                && (!string.IsNullOrEmpty(currentSessionId) || kioskState != RestStateFor(mainPage, homeCategoriesEnabled, idleReturnEnabled, attentionSlideEnabled)))
            {
                HandleKioskEvent(KioskEvent.BrowseInactivityElapsed);
                return;
            }
            if (kioskState != KioskState.ProductBrowse) return;
            // A playing demo or an open overlay (comparator, guide, Swarm) holds the rotation, as a
            // tap does, so the product does not change under the visitor.
            if (isAudioPlaying || IsVisitorOverlayOpen())
            {
                PauseExploreRotationForInteraction();
                return;
            }
            if (exploreRotationPausedUntil != DateTime.MinValue)
            {
                if (now < exploreRotationPausedUntil) return;
                // The pause is over: the rotation resumes from where the progress froze.
                double frozen = Math.Max(0.0, exploreRotationPausedElapsedSeconds);
                exploreRotationStartedAt = now.AddSeconds(-frozen);
                secondsOnExploreProduct = (int)frozen;
                ClearExploreRotationPause();
            }
            secondsOnExploreProduct++;
            if (selectedIndex < 0 || selectedIndex >= products.Count) return;
            DemoProduct p = products[selectedIndex];
            int displaySeconds = p.DisplaySeconds > 0 ? p.DisplaySeconds : rotationSeconds;
            if (secondsOnExploreProduct < displaySeconds) return;
            int next = GetNextActiveIndex(selectedIndex);
            if (next == selectedIndex)
            {
                // A single product has nothing to rotate to; its cycle simply starts again.
                secondsOnExploreProduct = 0;
                exploreRotationStartedAt = now;
                return;
            }
            SelectProduct(next, false);
        }

        // 33 ms : les deux barres de progression (rotation des fiches, retour automatique).
        private void OnProgressTick(object sender, EventArgs e)
        {
            UpdateExploreRotationProgress();
            UpdateIdleReturnProgress();
        }

        private void BuildUi()
        {
            root = new Grid();
            root.Background = SeriouslyGradient();
            Content = root;

            // Each video-ended handler is created only once, so a later BuildUi reuses the same
            // delegate rather than making a new one. Each handler reads the video field at the
            // moment the event fires.
            if (_heroEndedHandler == null)
            {
                _heroEndedHandler = delegate { heroVideo.Position = TimeSpan.Zero; heroVideo.Play(); };
            }
            if (_detailEndedHandler == null)
            {
                _detailEndedHandler = delegate { detailVideo.Position = TimeSpan.Zero; detailVideo.Play(); };
            }

            idleLayer = BuildIdleLayer();
            exploreLayer = BuildExploreLayer();
            categoryLayer = BuildCategoryLayer();
            adminLayer = BuildAdminLayer();

            // The three main layers have a fixed 2560×1440 design size. Uniform scaling keeps the
            // aspect ratio and letterboxes other screen shapes.
            idleLayer.Width = 2560; idleLayer.Height = 1440;
            exploreLayer.Width = 2560; exploreLayer.Height = 1440;
            categoryLayer.Width = 2560; categoryLayer.Height = 1440;

            // Chaque couche est dessinée en 2560×1440 puis mise à l'échelle de l'écran.
            root.Children.Add(WrapInDesignViewbox(idleLayer));
            // Children added later draw on top: explore over category over idle, then the buttons,
            // comparator, reco and finally admin above everything.
            root.Children.Add(WrapInDesignViewbox(categoryLayer));
            root.Children.Add(WrapInDesignViewbox(exploreLayer));
            categoryLayer.Visibility = Visibility.Collapsed;

            homeButton = new Button();
            homeButton.Content = "‹ Accueil"; homeButton.FontSize = DeviceMinPingSeconds; homeButton.FontWeight = FontWeights.Bold;
            homeButton.Foreground = Solid("#FFFFFF");
            homeButton.Background = new SolidColorBrush(Color.FromArgb(150, 40, 22, 104));
            homeButton.BorderBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
            homeButton.BorderThickness = new Thickness(BorderMid);
            homeButton.Padding = new Thickness(18, 8, 18, 8); homeButton.Cursor = Cursors.Hand;
            homeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; homeButton.VerticalAlignment = VerticalAlignment.Top;
            homeButton.Margin = new Thickness(28, DefaultMainHeadlineFontSize, 0, 0); homeButton.Visibility = Visibility.Collapsed;
            homeButton.Click += delegate { HandleKioskEvent(KioskEvent.HomeClicked); };
            // PreviewTouchDown : on capte au touchdown et on marque Handled pour
            // empêcher la synthèse souris.
            homeButton.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; HandleKioskEvent(KioskEvent.HomeClicked); };
            root.Children.Add(homeButton);
            breadcrumbBlock = new TextBlock();
            breadcrumbBlock.FontSize = PriceFontSmall; breadcrumbBlock.FontWeight = FontWeights.SemiBold;
            breadcrumbBlock.Foreground = Solid("#F4D7FF");
            breadcrumbBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; breadcrumbBlock.VerticalAlignment = VerticalAlignment.Top;
            breadcrumbBlock.Margin = new Thickness(32, 78, 0, 0); breadcrumbBlock.Visibility = Visibility.Collapsed;
            // The breadcrumb ignores hit testing, so taps on it reach the elements underneath.
            breadcrumbBlock.IsHitTestVisible = false;
            root.Children.Add(breadcrumbBlock);
            // Compte a rebours du retour automatique : fine barre en bas de l'ecran, qui se vide
            // jusqu'au retour a la page de repos. It ignores hit testing, like the breadcrumb.
            idleReturnProgressBar = new Border();
            idleReturnProgressBar.Height = 6;
            idleReturnProgressBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; idleReturnProgressBar.VerticalAlignment = VerticalAlignment.Bottom;
            idleReturnProgressBar.Background = new SolidColorBrush(Color.FromArgb(72, 255, 255, 255));
            idleReturnProgressBar.IsHitTestVisible = false; idleReturnProgressBar.Visibility = Visibility.Collapsed;
            idleReturnProgressFill = new Border();
            idleReturnProgressFill.Background = Solid("#FFF071");
            idleReturnProgressFill.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            idleReturnProgressBar.Child = idleReturnProgressFill;
            root.Children.Add(idleReturnProgressBar);

            // Bouton "Comparer" : même style que le bouton Accueil.
            comparerButton = new Button();
            comparerButton.Content = "⇄ Comparer"; comparerButton.FontSize = DeviceMinPingSeconds; comparerButton.FontWeight = FontWeights.Bold;
            comparerButton.Foreground = Solid("#FFFFFF");
            comparerButton.Background = new SolidColorBrush(Color.FromArgb(150, 40, 22, 104));
            comparerButton.BorderBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
            comparerButton.BorderThickness = new Thickness(BorderMid);
            comparerButton.Padding = new Thickness(18, 8, 18, 8); comparerButton.Cursor = Cursors.Hand;
            comparerButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; comparerButton.VerticalAlignment = VerticalAlignment.Top;
            comparerButton.Margin = new Thickness(0, DefaultMainHeadlineFontSize, 28, 0); comparerButton.Visibility = Visibility.Collapsed;
            comparerButton.Click += delegate { ShowComparator(); };
            comparerButton.PreviewMouseLeftButtonUp += delegate { ShowComparator(); };
            root.Children.Add(comparerButton);

            comparatorLayer = BuildComparatorLayer();
            root.Children.Add(comparatorLayer);
            comparatorLayer.Visibility = Visibility.Collapsed;

            recoLayer = BuildRecoLayer();
            root.Children.Add(recoLayer);
            recoLayer.Visibility = Visibility.Collapsed;

            // The admin layer is added last so that, when shown, it covers every other layer and
            // button.
            root.Children.Add(adminLayer);
            adminLayer.Visibility = Visibility.Collapsed;
        }

        // Bouton « Toutes les gammes » de la slide d'appel (placé par UpdateSlideGammesButtonVisibility).
        private Button slideGammesButton;
        // Navigation produit de l'écran Hors Jeu : flèches + pastilles.
        private Grid productNavHost;
        private StackPanel productNavDots;

        /// <summary>
        /// Fond commun des couches d'accroche et Hors Jeu : still image, then a muted video, both
        /// hidden until a render picks one. The ended handler rewinds and plays again, so the
        /// video loops; a failure shows the fallback image instead.
        /// </summary>
        private MediaElement AddLayerBackground(Grid layer, out Image backgroundImage, RoutedEventHandler ended, EventHandler<ExceptionRoutedEventArgs> failed)
        {
            backgroundImage = new Image();
            backgroundImage.Stretch = Stretch.UniformToFill;
            backgroundImage.IsHitTestVisible = false;
            backgroundImage.Visibility = Visibility.Collapsed;
            layer.Children.Add(backgroundImage);

            MediaElement video = new MediaElement();
            // Manual behaviour, otherwise Play, Pause and Stop called from code throw.
            video.LoadedBehavior = MediaState.Manual;
            video.UnloadedBehavior = MediaState.Manual;
            video.Stretch = Stretch.UniformToFill;
            video.Volume = 0;
            video.IsHitTestVisible = false;
            video.Visibility = Visibility.Collapsed;
            video.MediaEnded += ended;
            video.MediaFailed += failed;
            layer.Children.Add(video);
            return video;
        }

        /// <summary>
        /// Couche d'accroche : fond (image, vidéo, voile), slide d'appel, ancien contenu de slide et
        /// bouton « Toutes les gammes ».
        /// </summary>
        private Grid BuildIdleLayer()
        {
            Grid layer = new Grid();
            layer.ClipToBounds = true;

            // The background stack is the one the attention preview draws: still image, then
            // video, then the tinted shade. RenderAttentionIdleSlide picks the image or the video
            // and sets the shared opacity.
            heroVideo = AddLayerBackground(layer, out heroBackgroundImage, _heroEndedHandler, OnHeroVideoMediaFailed);

            Border shade = new Border();
            // Same gradient as the shade of the attention preview, so the live slide matches it.
            shade.Background = new LinearGradientBrush(Color.FromArgb(188, 42, 22, 104), Color.FromArgb(132, 31, 192, 184), 24);
            shade.IsHitTestVisible = false;
            attentionShade = shade;
            layer.Children.Add(shade);

            // Ancien contenu de slide (marque, titre, visuel produit, invitation). The attention
            // slide collapses it on every render, but it stays the fallback target of the slide
            // transition.
            Grid legacy = new Grid();
            legacy.Visibility = Visibility.Collapsed;
            idleBrandImage = new Image();
            idleBrandImage.Stretch = Stretch.Uniform;
            idleBrandImage.Width = 320;
            idleBrandImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; idleBrandImage.VerticalAlignment = VerticalAlignment.Top;
            idleBrandImage.Margin = new Thickness(146, 96, 0, 0);
            idleBrandImage.IsHitTestVisible = false;
            legacy.Children.Add(idleBrandImage);
            idleTitle = new TextBlock();
            idleTitle.Foreground = Brushes.White;
            idleTitle.FontSize = 58; idleTitle.FontWeight = FontWeights.Bold;
            idleTitle.LineHeight = 66;
            idleTitle.TextWrapping = TextWrapping.Wrap;
            idleTitle.Width = 1126;
            idleTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; idleTitle.VerticalAlignment = VerticalAlignment.Top;
            idleTitle.Margin = new Thickness(146, 353, 0, 0);
            ApplyProductTitleTypography(idleTitle);
            legacy.Children.Add(idleTitle);
            idleProductImage = new Image();
            idleProductImage.Stretch = Stretch.Uniform;
            idleProductImage.Width = AdminPreviewProductBaseWidth; idleProductImage.Height = AdminPreviewProductBaseHeight;
            idleProductImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; idleProductImage.VerticalAlignment = VerticalAlignment.Center;
            idleProductImage.Margin = new Thickness(0, 0, 180, 0);
            idleProductImage.IsHitTestVisible = false;
            // Prepared once here, so the motion settings can animate it later.
            PrepareProductMotionImage(idleProductImage);
            legacy.Children.Add(idleProductImage);
            StackPanel invite = new StackPanel();
            invite.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; invite.VerticalAlignment = VerticalAlignment.Bottom;
            invite.Margin = new Thickness(0, 0, 0, 96);
            invite.IsHitTestVisible = false;
            // The invitation depends on the input detected at start-up: touch, or mouse and keyboard.
            invite.Children.Add(new TextBlock { Text = DefaultIdleCtaText(hasTouchScreen), Foreground = Solid("#FFF071"), FontSize = 30, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            invite.Children.Add(new TextBlock { Text = DefaultIdleCtaHint(hasTouchScreen), Foreground = Solid("#F4D7FF"), FontSize = 20, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            legacy.Children.Add(invite);
            idleSlideContent = legacy;
            layer.Children.Add(legacy);

            // The invitation pulses while the attract loop runs. ShowIdle begins the storyboard
            // with the window as its containing object, so the target is set here directly.
            System.Windows.Media.Animation.DoubleAnimation pulse = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.45, new Duration(TimeSpan.FromSeconds(1.2)));
            pulse.AutoReverse = true;
            pulse.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            pulse.EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
            System.Windows.Media.Animation.Storyboard.SetTarget(pulse, invite);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(pulse, new PropertyPath(UIElement.OpacityProperty));
            System.Windows.Media.Animation.Storyboard pulseStoryboard = new System.Windows.Media.Animation.Storyboard();
            pulseStoryboard.Children.Add(pulse);
            idleInvitePulseStoryboard = pulseStoryboard;

            // Slide d'appel : RenderAttentionCanvas clears and redraws it on every idle render.
            attentionSlideCanvas = new Canvas();
            attentionSlideCanvas.Width = 2560; attentionSlideCanvas.Height = 1440;
            attentionSlideCanvas.ClipToBounds = true;
            layer.Children.Add(attentionSlideCanvas);

            // The gammes button sits outside the slide canvas, which is cleared on every render.
            // UpdateSlideGammesButtonVisibility shows, labels and places it.
            slideGammesButton = BuildActionButton(slideGammesLabel, buttonBackgroundColor, buttonTextColor);
            slideGammesButton.FontSize = 26;
            slideGammesButton.MinHeight = 64;
            slideGammesButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; slideGammesButton.VerticalAlignment = VerticalAlignment.Top;
            slideGammesButton.Visibility = Visibility.Collapsed;
            slideGammesButton.Click += delegate { HandleKioskEvent(KioskEvent.HomeClicked); };
            // The touch is marked handled so it does not also produce a promoted click.
            slideGammesButton.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; HandleKioskEvent(KioskEvent.HomeClicked); };
            layer.Children.Add(slideGammesButton);
            return layer;
        }

        /// <summary>
        /// Couche Hors Jeu (fiche produit) : fond vidéo/image, visuel produit, fiche détail, QR,
        /// logos, accroche, prix, navigation et barre de rotation. RenderProduct la remplit.
        /// </summary>
        private Grid BuildExploreLayer()
        {
            Grid layer = new Grid();
            layer.ClipToBounds = true;

            detailVideo = AddLayerBackground(layer, out detailBackgroundImage, _detailEndedHandler, OnDetailVideoMediaFailed);

            // Visuel produit : ApplyProductVisualSize places it on this canvas from the product's
            // fractions, and the motion needs the transforms prepared here.
            exploreProductCanvas = new Canvas();
            detailImage = new Image();
            detailImage.Stretch = Stretch.Uniform;
            detailImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x23, 0x10, 0x5B),
                BlurRadius = 24,
                ShadowDepth = 12,
                Opacity = 0.52
            };
            PrepareProductMotionImage(detailImage);
            exploreProductCanvas.Children.Add(detailImage);
            layer.Children.Add(exploreProductCanvas);

            // Fiche détail : the same shell as the admin preview, so both lay out the texts alike.
            // PositionExploreDetail places them again after each render.
            detailCategory = new TextBlock();
            detailTitle = new TextBlock();
            detailTagline = BuildReadOnlyRichText(22, "#FFF1FC");
            detailPlatform = new TextBlock();
            metricRail = new StackPanel();
            detailBullets = new StackPanel();
            audioPanel = new StackPanel();
            audioPanel.Visibility = Visibility.Collapsed;
            exploreDetailCanvas = BuildProductDetailLayoutShell(2560, 1440, detailCategory, detailTitle, detailTagline, detailPlatform, metricRail, detailBullets, audioPanel);

            // QR vers la fiche web : UpdateDetailQr shows it only when the product has a QR asset.
            detailQrImage = new Image();
            detailQrImage.Stretch = Stretch.Uniform;
            Border qrFrame = new Border();
            qrFrame.Background = Brushes.White;
            qrFrame.CornerRadius = new CornerRadius(6);
            qrFrame.Padding = new Thickness(10);
            qrFrame.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            qrFrame.Child = detailQrImage;
            StackPanel qrStack = new StackPanel();
            qrStack.Children.Add(qrFrame);
            qrStack.Children.Add(new TextBlock { Text = "Scannez pour en savoir plus", Foreground = Solid("#F4D7FF"), FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0) });
            detailQrPanel = new Border();
            detailQrPanel.Child = qrStack;
            detailQrPanel.IsHitTestVisible = false;
            detailQrPanel.Visibility = Visibility.Collapsed;
            exploreDetailCanvas.Children.Add(detailQrPanel);
            layer.Children.Add(exploreDetailCanvas);

            // Logos flottants, accroche et prix : all placed from fractions of the scene on this
            // canvas. It has no background, so its empty parts let taps through.
            exploreLogoCanvas = new Canvas();
            exploreTurtleLogo = BuildFloatingLogoImage();
            exploreSeriouslyLogo = BuildFloatingLogoImage();
            exploreSecondaryLogo = BuildFloatingLogoImage();
            exploreLogoCanvas.Children.Add(exploreTurtleLogo);
            exploreLogoCanvas.Children.Add(exploreSeriouslyLogo);
            exploreLogoCanvas.Children.Add(exploreSecondaryLogo);
            exploreHeadline = new TextBlock();
            exploreHeadline.Foreground = Brushes.White;
            exploreHeadline.FontWeight = FontWeights.Bold;
            exploreHeadline.TextAlignment = TextAlignment.Center;
            exploreHeadline.TextWrapping = TextWrapping.Wrap;
            exploreHeadline.IsHitTestVisible = false;
            exploreLogoCanvas.Children.Add(exploreHeadline);
            explorePriceStack = new StackPanel();
            explorePricePanel = new Border();
            explorePricePanel.Child = explorePriceStack;
            explorePricePanel.Visibility = Visibility.Collapsed;
            // Hover zoom of the pop-out price card.
            explorePricePanel.MouseEnter += OnExplorePriceMouseEnter;
            explorePricePanel.MouseLeave += OnExplorePriceMouseLeave;
            // The price stays above the logos and the headline, as in the admin preview.
            Panel.SetZIndex(explorePricePanel, 20);
            exploreLogoCanvas.Children.Add(explorePricePanel);
            layer.Children.Add(exploreLogoCanvas);

            // Navigation : previous/next arrows and one dot per active product (BuildProductNav).
            productNavHost = new Grid();
            Button previous = BuildProductNavArrow("‹");
            previous.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            previous.Margin = new Thickness(59, 0, 0, 0);
            previous.Click += delegate { OpenProductFromNav(GetPreviousActiveIndex(selectedIndex), OpenSourceNav); };
            previous.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; OpenProductFromNav(GetPreviousActiveIndex(selectedIndex), OpenSourceNav); };
            productNavHost.Children.Add(previous);
            Button next = BuildProductNavArrow("›");
            next.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            next.Margin = new Thickness(0, 0, 59, 0);
            next.Click += delegate { OpenProductFromNav(GetNextActiveIndex(selectedIndex), OpenSourceNav); };
            next.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; OpenProductFromNav(GetNextActiveIndex(selectedIndex), OpenSourceNav); };
            productNavHost.Children.Add(next);
            productNavDots = new StackPanel();
            productNavDots.Orientation = Orientation.Horizontal;
            // Right-aligned, so a longer list grows towards the left and stays on screen.
            productNavDots.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; productNavDots.VerticalAlignment = VerticalAlignment.Top;
            productNavDots.Margin = new Thickness(0, 1317, 32, 0);
            productNavHost.Children.Add(productNavDots);
            layer.Children.Add(productNavHost);

            // Barre de rotation : the fill width shows the time spent on the product against its
            // display time (UpdateExploreRotationProgress).
            exploreRotationProgressFill = new Border();
            exploreRotationProgressFill.Background = Solid("#FFF071");
            exploreRotationProgressFill.CornerRadius = new CornerRadius(3);
            exploreRotationProgressFill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            exploreRotationProgressFill.Width = 0;
            exploreRotationProgressTrack = new Border();
            exploreRotationProgressTrack.Width = 2368; exploreRotationProgressTrack.Height = 6;
            exploreRotationProgressTrack.Background = SolidWithAlpha("#FFFFFF", 72);
            exploreRotationProgressTrack.CornerRadius = new CornerRadius(3);
            exploreRotationProgressTrack.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; exploreRotationProgressTrack.VerticalAlignment = VerticalAlignment.Top;
            exploreRotationProgressTrack.Margin = new Thickness(48, 1365, 0, 0);
            exploreRotationProgressTrack.IsHitTestVisible = false;
            exploreRotationProgressTrack.Child = exploreRotationProgressFill;
            layer.Children.Add(exploreRotationProgressTrack);

            // The canvases only know their size after the first layout pass; until then the
            // placements fall back to other sizes. Everything is placed again once it is known.
            layer.SizeChanged += delegate
            {
                PositionExploreDetail();
                UpdateExploreLogos();
                PositionExplorePricePanel();
                if (selectedIndex >= 0 && selectedIndex < products.Count)
                {
                    ApplyProductVisualSize(detailImage, products[selectedIndex], AdminPreviewProductBaseWidth, AdminPreviewProductBaseHeight);
                }
            };
            return layer;
        }

        /// <summary>Flèche ronde de navigation produit, au style de l'aperçu admin.</summary>
        private Button BuildProductNavArrow(string glyph)
        {
            Button arrow = new Button();
            arrow.Content = glyph;
            arrow.Width = 56; arrow.Height = 56;
            arrow.FontSize = 30; arrow.FontWeight = FontWeights.Bold;
            arrow.Padding = new Thickness(0, 0, 0, 4);
            arrow.Foreground = Solid(DefaultButtonGradientStartColor);
            arrow.Background = SolidWithAlpha("#FFFFFF", 130);
            arrow.BorderBrush = SolidWithAlpha("#FFFFFF", 180);
            arrow.BorderThickness = new Thickness(1);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            arrow.Cursor = Cursors.Hand;
            ApplyRoundedButtonTemplate(arrow, 28);
            return arrow;
        }

        /// <summary>
        /// Ouvre un produit depuis la navigation (flèche ou pastille) : la source est notée avant
        /// la sélection, puis la rotation marque une pause comme après toute interaction.
        /// </summary>
        private void OpenProductFromNav(int index, string source)
        {
            pendingOpenSource = source;
            SelectProduct(index, true);
            PauseExploreRotationForInteraction();
        }

        /// <summary>
        /// Une pastille par produit actif, dans l'ordre du catalogue. The dots are rebuilt only when
        /// the filter or the ordered product keys change (callers clear carouselSignature to
        /// force it); the navigation is hidden with fewer than two products.
        /// </summary>
        private void BuildProductNav()
        {
            if (productNavHost == null || productNavDots == null) return;
            List<int> active = GetActiveProductIndices();
            List<string> keys = new List<string>();
            foreach (int index in active) keys.Add(ProductKey(products[index]));
            string signature = (currentCategoryFilter ?? "") + "|" + string.Join("|", keys);
            if (signature == carouselSignature) return;
            carouselSignature = signature;
            productNavDots.Children.Clear();
            foreach (int index in active)
            {
                int target = index;
                Border dot = new Border();
                dot.Width = 11; dot.Height = 11;
                dot.CornerRadius = new CornerRadius(5.5);
                dot.Background = SolidWithAlpha("#FFFFFF", 120);
                // The transparent cell around the small dot gives a finger a usable target.
                Border cell = new Border();
                cell.Background = Brushes.Transparent;
                cell.Padding = new Thickness(8, 16, 8, 16);
                cell.Cursor = Cursors.Hand;
                cell.Tag = target;
                cell.Child = dot;
                cell.MouseLeftButtonUp += delegate { OpenProductFromNav(target, OpenSourceCarousel); };
                cell.PreviewTouchDown += delegate(object s, TouchEventArgs te) { te.Handled = true; OpenProductFromNav(target, OpenSourceCarousel); };
                productNavDots.Children.Add(cell);
            }
            productNavHost.Visibility = active.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
            // New dots carry no highlight yet, so the next indicator update must paint them.
            carouselSelectedIndex = -1;
        }

        /// <summary>
        /// The dot of the selected product becomes the wide yellow pill, the others small
        /// translucent dots.
        /// </summary>
        private void UpdateCarouselIndicators()
        {
            if (productNavDots == null || carouselSelectedIndex == selectedIndex) return;
            foreach (UIElement child in productNavDots.Children)
            {
                Border cell = child as Border;
                Border dot = cell == null ? null : cell.Child as Border;
                if (dot == null) continue;
                bool current = cell.Tag is int && (int)cell.Tag == selectedIndex;
                dot.Width = current ? 35 : 11;
                dot.Background = current ? Solid("#FFF071") : SolidWithAlpha("#FFFFFF", 120);
            }
            carouselSelectedIndex = selectedIndex;
        }

        private System.Windows.Controls.Viewbox WrapInDesignViewbox(UIElement child)
        {
            return new System.Windows.Controls.Viewbox
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = child
            };
        }
    }
}
