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
            // minutes that end while the kiosk is not idle.
            usageTimer.Tick += delegate
            {
                Metric("runMinutes");
                if (!isIdle) { Metric("interactMinutes"); }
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
            PreviewMouseMove += OnUserMouseMove;
            PreviewTouchDown += delegate(object sender, TouchEventArgs e)
            {
                // Taps are logged as usage only while the admin layer is hidden. Any touch still
                // reactivates the kiosk.
                if (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
                {
                    NoteTap(e.GetTouchPoint(this).Position);
                    NoteWakeSource(isIdle ? OpenSourceSlide : "page");
                }
                ActivateFromInteraction();
            };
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
