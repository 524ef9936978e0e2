/*
 * Drives the kiosk's visitor journey across its attract slide, category home and product pages,
 * and builds the category home page. HandleKioskEvent is the state machine: each event checks
 * kioskState and isIdle, then switches screens through ShowIdle, ShowCategoryHome, ShowExplore or
 * EnterRestState. RestStateFor settles which screen counts as rest, and it is the one place that
 * weighs the main-page setting against the enabled features. The category page groups products
 * into families through FamilyKeyOf, which admin CategoryRef entries can rename, illustrate or
 * hide. Its title, subtitle and cards move between a centred StackPanel and a Canvas placed by
 * fractions, according to catLayoutManaged.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Media = System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;

namespace BellaDex
{
    /// <summary>
    /// Orchestration page d'accueil / attract / visite guidée (état machine, repos idle vs exploration).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown by ApplyCategoryPageTexts whenever the configured catHomeTitle is null, empty or
        /// whitespace.
        /// </summary>
        private const string DefaultCatHomeTitle = "Choisissez votre gamme";
        private string catHomeTitle;
        private string catHomeSubtitle;
        /// <summary>
        /// When true, the title, subtitle and cards live on categoryCanvas and are placed from the
        /// fractional cat*X/Y/W fields below. When false, they stack in the centred categoryStack.
        /// </summary>
        private bool catLayoutManaged;
        /// <summary>
        /// Fractions of the canvas size, not pixels: PlaceOnCanvas multiplies them by ActualWidth
        /// and ActualHeight on every resize.
        /// </summary>
        private double catTitleX;
        private double catTitleY;
        private double catTitleW;
        private double catSubtitleX;
        private double catSubtitleY;
        private double catSubtitleW;
        private double catCardsX;
        private double catCardsY;
        private double catCardsW;
        /// <summary>
        /// Admin overrides per family key. The lookups below take the first entry whose Key matches
        /// the family key, ignoring case.
        /// </summary>
        private List<CategoryRef> categoryRefs;
        private StackPanel categoryStack;
        private Canvas categoryCanvas;
        private TextBlock categoryTitleBlock;
        private TextBlock categorySubtitleBlock;
        private WrapPanel categoryCardsPanel;
        private string currentSessionId;
        /// <summary>
        /// Attract slide on screen. ShowIdle keeps it when it is still valid, so returning from
        /// explore resumes the same slide.
        /// </summary>
        private int slideIndex;
        /// <summary>
        /// Reset to zero on every entry into the attract loop.
        /// </summary>
        private int secondsOnSlide;

        // ==================== CATALOGUE ====================

        private static List<DemoProduct> CreateProducts()
        {
            // Demo catalogue built in code. In each product, the feature strings pair a heading
            // and a text around '|', and the spec strings pair a label and a value the same way.
            // Products without audio demos get an empty AudioDemo array, not null. One product
            // passes null for its video file. Several products share a video file name.
            return new List<DemoProduct>
            {
                new DemoProduct(
                    "Stealth Pro II Headset", "Casque gaming PC",
                    "Un son sans fil haute resolution, une isolation active et deux batteries pour garder le rythme.",
                    "Compatible PC Windows 10 et plus, Xbox, PlayStation, Bluetooth",
                    "stealth-pro-ii.png", "stealth-pro-ii.mp4",
                    new[] {
                        new AudioDemo("The Kids Are Coming", "the-kids-are-coming.flac", "FLAC - Musique"),
                        new AudioDemo("Dance Monkey", "dance-monkey.flac", "FLAC - Musique"),
                        new AudioDemo("Dolby Atmos", "dolby-atmos-demo", "Fichier demo Atmos")
                    },
                    new[] {
                        "Audio Hi-Res|Sans fil et filaire avec latence ultra basse.",
                        "CrossPlay 2.0|Bascule rapide entre plusieurs sources audio.",
                        "ANC + Dolby Atmos|Reduction active du bruit et immersion spatiale.",
                        "80 h d'autonomie|Deux batteries interchangeables avec dock de charge.",
                        "Micro IA|Micro 9 mm flip-to-mute avec reduction du bruit."
                    },
                    new[] {
                        "Transducteurs|60 mm",
                        "Reduction bruit|ANC",
                        "Autonomie|80 h",
                        "Audio spatial|Dolby Atmos"
                    }),
                new DemoProduct(
                    "Stealth 700 Gen3 PC", "Casque gaming PC sans fil",
                    "Un casque multiplateforme premium avec audio PC haute fidelite, Bluetooth simultane et autonomie 80 h.",
                    "Compatible PC, PlayStation, Steam Deck et appareils Bluetooth",
                    "stealth-700-gen3-pc.png", null,
                    new[] {
                        new AudioDemo("The Kids Are Coming", "the-kids-are-coming.flac", "FLAC - Musique"),
                        new AudioDemo("Dance Monkey", "dance-monkey.flac", "FLAC - Musique"),
                        new AudioDemo("Dolby Atmos", "dolby-atmos-demo", "Fichier demo Atmos")
                    },
                    new[] {
                        "Audio PC 24 bits|Transmission sans fil haute fidelite jusqu'a 96 kHz sur PC.",
                        "CrossPlay sans fil|Deux transmetteurs USB pour basculer vite entre PC et PlayStation.",
                        "2,4 GHz + Bluetooth 5.2|Discord, mobile et son du jeu en simultane.",
                        "Micro large bande|Micro flip-to-mute 16 bits / 32 kHz pour une voix plus claire.",
                        "Confort longue session|Coussinets memoire de forme compatibles lunettes et batterie jusqu'a 80 h."
                    },
                    new[] {
                        "Transducteurs|60 mm",
                        "Audio PC|24 bits / 96 kHz",
                        "Autonomie|80 h",
                        "Sans fil|2,4 GHz + BT"
                    }),
                new DemoProduct(
                    "Command Series KB7", "Clavier gaming",
                    "Un clavier TKL premium avec ecran tactile, switches Hall Effect et reponse 8K.",
                    "Compatible Windows 10 et 11",
                    "command-kb7.png", "command-series-kb7.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Ecran tactile 4,3 pouces|Profils, macros, stats et controles d'apps.",
                        "Switches Hall Effect|Rapid Trigger et actuation reglable.",
                        "Polling 8K|Latence 0,125 ms pour une reponse instantanee.",
                        "Confort premium|Keycaps PBT, WASD textures et repose-poignet.",
                        "Extension modulaire|Rails pour connecter le keypad KP7."
                    },
                    new[] {
                        "Ecran tactile|4,3 pouces",
                        "Polling rate|8K",
                        "Latence|0,125 ms",
                        "Eclairage|RGB"
                    }),
                new DemoProduct(
                    "Command Series MC7", "Souris gaming",
                    "Une souris sans fil 8K avec ecran tactile, capteur 30K et batteries hot-swap.",
                    "Compatible Windows 10 et 11",
                    "command-mc7.png", "FR_Command Series Preorder Video_16x9.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Ecran tactile 2,25 pouces|DPI, profils, macros et controle OBS.",
                        "True 8K Wireless|Latence 0,125 ms en sans-fil.",
                        "Capteur Owl-Eye 30K|Tracking precis sur presque toute surface.",
                        "Molette 4D|Crans tactiles ou defilement libre.",
                        "Systeme 24/7|Deux batteries et dock hot-swap."
                    },
                    new[] {
                        "Ecran tactile|2,25 pouces",
                        "Capteur|30K DPI",
                        "Polling sans fil|8K",
                        "Batteries|Hot-swap"
                    }),
                new DemoProduct(
                    "Command Series KP7", "Keypad gaming",
                    "Un keypad compact qui se docke au KB7 ou fonctionne en standalone.",
                    "Compatible Windows 10 et 11",
                    "command-kp7.png", "FR_Command Series Preorder Video_16x9.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Format compact|Libere l'espace souris en FPS et MOBA.",
                        "Connexion modulaire|Dock au KB7 ou usage autonome plug-and-play.",
                        "Hall Effect|Actuation reglable jusqu'a 0,1 mm.",
                        "True 8K wired|Reponse ultra basse latence.",
                        "Commandes avancees|Thumb bar, molette programmable et RGB par touche."
                    },
                    new[] {
                        "Polling cable|8K",
                        "Actuation mini|0,1 mm",
                        "Keycaps|PBT",
                        "Connexion|Modulaire"
                    }),
                new DemoProduct(
                    "Vulcan II TKL", "Clavier gaming mecanique",
                    "Un clavier TKL mecanique compact, silencieux et durable pour liberer l'espace souris.",
                    "Compatible PC Windows 10 et plus, USB 2.0 ou plus",
                    "vulcan-ii-tkl.png", "French_Vulcan II TKL_Product Video_33s_16x9.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Format TKL compact|Libere l'espace souris pour les jeux FPS et MOBA.",
                        "Switches TITAN HS|Interrupteurs lineaires pre-lubrifies, actionnement 1,8 mm et 50 M de frappes.",
                        "Hot-swap 3/5 broches|Remplacements et upgrades faciles sans soudure.",
                        "ReacTap SOCD|Priorise la derniere direction pour des mouvements fluides et reactifs.",
                        "RGB + Swarm II|Eclairage par touche, AIMO et cinq profils embarques."
                    },
                    new[] {
                        "Format|TKL",
                        "Switches|TITAN HS",
                        "Actionnement|1,8 mm",
                        "Polling|1000 Hz"
                    }),
                new DemoProduct(
                    "Kone II", "Souris gaming filaire",
                    "Une souris ergonomique filaire avec 23 fonctions, capteur Owl-Eye 26K et molette 4D.",
                    "Compatible PC Windows 10 et plus, USB 2.0 ou plus",
                    "kone-ii.png", "French TB Kone II Kone II Air Product Video 43s 16x9.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Ergonomie Kone|Forme adaptee aux mains moyennes a grandes et a toutes les prises en main.",
                        "23 fonctions programmables|Easy-Shift[+] et 7 boutons pour garder les commandes sous le pouce.",
                        "Capteur Owl-Eye 26K|650 IPS et 50 g pour un tracking precis.",
                        "Molette 4D|Defilement tactile, clic molette et inclinaison gauche/droite.",
                        "TITAN Optical|Clics optiques pre-tensionnes avec duree de vie 100 M de clics."
                    },
                    new[] {
                        "Capteur|26K DPI",
                        "Fonctions|23",
                        "Poids|90 g",
                        "Connexion|USB-A"
                    }),
                new DemoProduct(
                    "Kone II Air", "Souris gaming sans fil",
                    "La Kone ergonomique en version sans fil, jusqu'a 350 h d'autonomie et 21 fonctions programmables.",
                    "Compatible PC Windows 10 et plus, 2,4 GHz, Bluetooth, USB",
                    "kone-ii-air.png", "French TB Kone II Kone II Air Product Video 43s 16x9.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Sans fil longue duree|Jusqu'a 350 h en Bluetooth ou 130 h en 2,4 GHz.",
                        "21 fonctions programmables|Easy-Shift[+] et 7 boutons pour multiplier les commandes.",
                        "Capteur Owl-Eye 26K|650 IPS, 50 g et distance de soulevement ajustable.",
                        "Molette 4D|Defilement libre ou tactile avec inclinaison configurable.",
                        "PhantomFlex USB-C|Recharge souple tout en continuant a jouer."
                    },
                    new[] {
                        "Autonomie|350 h",
                        "Sans fil|2,4 GHz + BT",
                        "Capteur|26K DPI",
                        "Poids|110 g"
                    }),
                new DemoProduct(
                    "VelocityOne Flightstick", "Simulation de vol",
                    "Un flightstick ambidextre pour piloter avions, jets et simulations spatiales.",
                    "Compatible PC Windows 10 et 11, Xbox",
                    "velocity-one-flight-stick.png", "SelriMex VelocityOne Flightstick Product Video French 10.14.22.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Axes sans contact|Precision durable pour le pilotage.",
                        "27 boutons programmables|8 axes, POV hat et trigger rapid-fire.",
                        "Ecran OLED|Flight Management Display pour les reglages.",
                        "Commandes de vol|Throttle et flaps multifonctions personnalisables.",
                        "Navigation tactile|Capteur pour controler les curseurs."
                    },
                    new[] {
                        "Commandes|27 boutons",
                        "Axes|8 axes",
                        "Affichage|OLED",
                        "Connexion|USB-C"
                    }),
                new DemoProduct(
                    "Stealth Ultra Controller", "Manette gaming",
                    "Une manette smart sans fil avec ecran de controle, dock de charge et sticks AntiDrift.",
                    "Compatible PC Windows 10 et 11, Xbox, Android, TV Bluetooth",
                    "stealth-ultra-controller.png", "SelriMex Stealth Ultra Controller Product Video French 16x9 70s.mp4",
                    new AudioDemo[] { },
                    new[] {
                        "Sans fil 2,4 GHz|Connexion lag-free et Bluetooth integre.",
                        "30 h d'autonomie|Modes d'alimentation reglables.",
                        "Command Display|Profils et reglages directement en jeu.",
                        "AntiDrift|Thumbsticks durables et boutons microswitch tactiles.",
                        "Controle pro|Quatre boutons arriere mappables et dock de charge."
                    },
                    new[] {
                        "Autonomie|30 h",
                        "Sticks|AntiDrift",
                        "Sans fil|2,4 GHz",
                        "Recharge|Dock"
                    })
            };
        }

        // Fil d'Ariane accueil produit (visiteur) : Gammes > Gamme > Produit

        private void UpdateBreadcrumb()
        {
            // The breadcrumb only exists on the product page with category navigation on; in every
            // other state or configuration it is collapsed rather than left with stale text.
            if (breadcrumbBlock == null) return;
            if (kioskState != KioskState.ProductBrowse || !homeCategoriesEnabled) {
                breadcrumbBlock.Visibility = Visibility.Collapsed;
                return;
            }
            // Built up as "Gammes", then "Gammes  ›  <gamme>" when a family filter is set, then
            // "Gammes  ›  <gamme>  ›  <produit>" when selectedIndex points to a non-null product
            // inside the list bounds.
            string crumb = "Gammes"; // fil d'Ariane sobre
            if (!string.IsNullOrEmpty(currentCategoryFilter))
                crumb += "  ›  " + FamilyDisplayName(currentCategoryFilter);
            if (selectedIndex >= 0 && selectedIndex < products.Count && products[selectedIndex] != null)
                crumb += "  ›  " + products[selectedIndex].Name;
            breadcrumbBlock.Text = crumb;
            breadcrumbBlock.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Shared return path for the back button, the home button without categories, browse
        /// inactivity and the end of screen sleep. Tour, simulator and overlays are closed first so
        /// that none stays over the rest screen.
        /// </summary>
        private void EnterRestState()
        {
            HideSwarmTour();
            HideSwarmSim();
            CloseVisitorOverlays();

            // The rest target depends on four settings together. AttractLoop and CategoryHome each
            // have their own screen, and every other result falls back to the explore view. The
            // breadcrumb then follows the screen shown, whoever called.
            KioskState rest = RestStateFor(mainPage, homeCategoriesEnabled, idleReturnEnabled, attentionSlideEnabled);
            // Only three results are possible, so the final else covers ProductBrowse.
            if (rest == KioskState.AttractLoop) ShowIdle();
            else if (rest == KioskState.CategoryHome) ShowCategoryHome();
            else ShowExplore();
            UpdateBreadcrumb();
        }

        /// <summary>
        /// Rest screen of the journey. An explicit main page wins when its screen is available;
        /// otherwise (or with no main page) the attract loop comes first, then the category home,
        /// then the product page. Only AttractLoop, CategoryHome or ProductBrowse is returned.
        /// </summary>
        private static KioskState RestStateFor(string mainPage, bool homeCategoriesEnabled, bool idleReturnEnabled, bool attentionSlideEnabled)
        {
            // The attract loop needs both the return to rest and the attract slide.
            bool attractAvailable = idleReturnEnabled && attentionSlideEnabled;
            // The main page value is normalized before matching. An unknown value matches no case
            // and falls through to the derived order below, as does an unavailable one.
            switch (NormalizeMainPage(mainPage))
            {
                // Example: "accroche" with idle return on but the attract slide off leaves
                // attractAvailable false, so the switch breaks. The fallback then yields
                // CategoryHome if categories are on, else ProductBrowse.
                case "accroche":
                    if (attractAvailable) return KioskState.AttractLoop;
                    break;
                case "accueil-gammes":
                    if (homeCategoriesEnabled) return KioskState.CategoryHome;
                    break;
                // The product page needs no feature flag, so this choice is returned
                // unconditionally.
                case "fiche-produit":
                    return KioskState.ProductBrowse;
            }
            // Page derivee (aucune page imposee, ou page indisponible).
            if (attractAvailable) return KioskState.AttractLoop;
            // Reached with no main page, an unknown one, or one whose screen is off: attract
            // first, then categories, then the product page.
            if (homeCategoriesEnabled) return KioskState.CategoryHome;
            return KioskState.ProductBrowse;
        }

        /// <summary>
        /// The visitor state machine. Each event only acts in the states where it means something,
        /// so a late duplicate (a button click after the window's preview handler already woke the
        /// kiosk) changes nothing.
        /// </summary>
        private void HandleKioskEvent(KioskEvent evt)
        {
            // Every case that returns early skips the breadcrumb and progress refresh at the
            // bottom. Only cases that fall through with break reach them.
            switch (evt)
            {
                // Leaves isIdle as it is; only the attract loop's own substate changes.
                case KioskEvent.MouseMove:
                    // Mode "any" du hub : un mouvement de souris reveille comme un toucher.
                    if (legacyWakeAny && isIdle) { HandleKioskEvent(KioskEvent.TouchOrClick); return; }
                    // A deliberate move only pauses the attract loop and shows the cursor; the
                    // pause is timed from lastMouseMoveActivity, which the caller has just set.
                    if (kioskState == KioskState.AttractLoop)
                    {
                        // The paused substate is what makes AttractPauseElapsed act later; from
                        // any other state that event is ignored.
                        kioskState = KioskState.AttractPaused;
                        Cursor = Cursors.Arrow;
                    }
                    break;
                // Resumes the loop only when no other event has moved the kiosk out of
                // AttractPaused in the meantime.
                case KioskEvent.AttractPauseElapsed:
                    if (kioskState != KioskState.AttractPaused) return;
                    kioskState = KioskState.AttractLoop;
                    Cursor = Cursors.None;
                    break;
                // Touches and CTA clicks share one path, so a touch followed by the click it also
                // produces counts as one wake-up.
                case KioskEvent.TouchOrClick:
                case KioskEvent.CtaActivated:
                    // Only a wake from the attract loop acts. The CTA click that follows the
                    // window's own preview handler arrives when the kiosk is already awake. A CTA
                    // clicked in the admin's preview of the slide does not wake the kiosk behind.
                    if (!isIdle) return;
                    // The admin layer being visible means the touch came from the admin's slide
                    // preview.
                    if (adminLayer != null && adminLayer.Visibility == Visibility.Visible) return;
                    // Counted only after both guards, so a wake-up metric means a real wake from
                    // the idle screen.
                    Metric("wakeups");
                    // The CTA reads "Ouvrir le catalogue par gammes": the category home when it
                    // exists, the product page otherwise.
                    if (homeCategoriesEnabled) ShowCategoryHome(); else ShowExplore();
                    // The session starts after the target screen is shown, so kioskState already
                    // tells which screen the visit opened on.
                    StartVisitorSession();
                    // Woken straight onto a product page, the fiche on screen is opened from the
                    // attract slide.
                    if (kioskState == KioskState.ProductBrowse)
                    {
                        // The open source is set just for this call. Resetting it to "" right
                        // after keeps a later product open from inheriting the slide source if
                        // nothing was tracked here.
                        pendingOpenSource = OpenSourceSlide;
                        TrackProductOpenedIfNeeded();
                        // Not left over for a later open when nothing was recorded.
                        pendingOpenSource = "";
                    }
                    break;
                // Counts a wake-up when the click comes from the idle screen, but leaves the
                // session start and the product selection to the caller.
                case KioskEvent.ProductSlideClicked:
                    // The caller then sets the open source and selects the product.
                    if (isIdle) Metric("wakeups");
                    // Already on the product page, the view is left alone so that the caller's
                    // selection can replace the current fiche.
                    if (kioskState != KioskState.ProductBrowse) ShowExplore();
                    break;
                case KioskEvent.HomeClicked:
                    if (isIdle) Metric("wakeups");
                    // Without categories the home button has no home page to show, so it falls
                    // back to the configured rest screen.
                    if (homeCategoriesEnabled) ShowCategoryHome(); else EnterRestState();
                    break;
                case KioskEvent.CategoryChosen:
                    // The family filter is already set by the caller.
                    if (kioskState == KioskState.CategoryHome) ShowExplore();
                    break;
                case KioskEvent.BrowseInactivityElapsed:
                    // The attract loop, its paused substate and screen sleep are already rest
                    // states, so the timeout is ignored there.
                    if (kioskState != KioskState.CategoryHome && kioskState != KioskState.ProductBrowse) return;
                    LogLine("[Parcours] Inactivite visiteur -> retour a la page de repos.");
                    // The visit ends here whatever the rest screen, so a category or product rest
                    // page also closes it. The family filter is cleared so the rest page starts
                    // again from the main loop.
                    FlushProductDwell();
                    // Dwell is flushed before the session ends here, the same order used by screen
                    // sleep and ShowIdle.
                    EndVisitorSession("inactivity");
                    // Cleared before EnterRestState, so a product rest page shows the full
                    // catalogue and not the last family browsed.
                    currentCategoryFilter = "";
                    EnterRestState();
                    break;
                case KioskEvent.ScreenSleepStart:
                    // A repeated sleep start returns at once, so the visit is closed and the media
                    // stopped only once.
                    if (kioskState == KioskState.ScreenSleep) return;
                    // Ecran noir : fin de visite, plus de son, de video ni d'animation.
                    FlushProductDwell();
                    EndVisitorSession("screen_sleep");
                    HideSwarmTour();
                    HideSwarmSim();
                    CloseVisitorOverlays();
                    StopAudio();
                    // Media elements are paused only when they have a source; a product without
                    // video leaves detailVideo empty.
                    if (heroVideo != null && heroVideo.Source != null) heroVideo.Pause();
                    if (detailVideo != null && detailVideo.Source != null) detailVideo.Pause();
                    // Stop(this) only takes effect because ShowIdle begins this storyboard as
                    // controllable.
                    if (idleInvitePulseStoryboard != null) idleInvitePulseStoryboard.Stop(this);
                    kioskState = KioskState.ScreenSleep;
                    // The explore rotation pause is dropped so that no pause window outlives the
                    // sleep.
                    ClearExploreRotationPause();
                    // All three content layers and both floating buttons are hidden, and the
                    // background is set to black.
                    idleLayer.Visibility = Visibility.Collapsed;
                    exploreLayer.Visibility = Visibility.Collapsed;
                    if (categoryLayer != null) categoryLayer.Visibility = Visibility.Collapsed;
                    if (homeButton != null) homeButton.Visibility = Visibility.Collapsed;
                    if (comparerButton != null) comparerButton.Visibility = Visibility.Collapsed;
                    root.Background = Brushes.Black;
                    Cursor = Cursors.None;
                    LogLine("[BellaDex] Veille ecran : ecran noir.");
                    break;
                case KioskEvent.ScreenSleepEnd:
                    if (kioskState != KioskState.ScreenSleep) return;
                    // The background set to black at sleep is replaced again by the gradient
                    // before the rest screen comes back.
                    root.Background = SeriouslyGradient();
                    LogLine("[BellaDex] Fin de veille ecran : retour a la page de repos.");
                    // lastActivity restarts here, so the inactivity delay counts from the wake.
                    lastActivity = DateTime.Now;
                    // Through EnterRestState, the woken kiosk follows the same rest choice as a
                    // timeout, not the screen seen before sleep.
                    EnterRestState();
                    break;
            }
            // Runs after every state change that did not return early, so the breadcrumb and the
            // idle-return progress match the new state.
            UpdateBreadcrumb();
            UpdateIdleReturnProgress();
        }

        // Ferme les overlays visiteur (recommandation et comparateur).
        private void CloseVisitorOverlays() { HideReco(); HideComparator(); }

        // Un overlay visiteur (comparateur, guide, visite ou simulateur Swarm) couvre la fiche.
        private bool IsVisitorOverlayOpen()
        {
            // True as soon as any one of the four layers is visible. A layer still null, not yet
            // built, counts as closed.
            return (comparatorLayer != null && comparatorLayer.Visibility == Visibility.Visible)
                   || (recoLayer != null && recoLayer.Visibility == Visibility.Visible)
                   || (swarmTourLayer != null && swarmTourLayer.Visibility == Visibility.Visible)
                   || (swarmSimLayer != null && swarmSimLayer.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Entering the attract loop is the end of a visit. It closes any open session, resets the
        /// browsing state, and restarts the slide and hero video.
        /// </summary>
        private void ShowIdle()
        {
            // Retour au repos = fin de visite : cloture la session (l'acc. est la source de verite de « qui regarde »),
            // sans marquer inactif (le ping de l'appareil signale vie + attribution reelle).
            if (!string.IsNullOrEmpty(currentSessionId)) { FlushProductDwell(); EndVisitorSession("returned_to_attract"); }
            // Filet univoque : aucun overlay de capture visiteur ne survit a la fin de test. Couvre les
            // chemins de fin (idle auto, home, relance booth) qui contournent ResetToIdle.
            CloseVisitorOverlays();
            NoteUiEffect();
            kioskState = KioskState.AttractLoop;
            // The family filter is cleared, so the next visit starts from the whole catalogue.
            currentCategoryFilter = "";
            Cursor = Cursors.None;
            StopAudio();
            // Unlike the sleep path, detailVideo is used here without a null check, so this method
            // needs the layers to be built already.
            if (detailVideo.Source != null) detailVideo.Pause();
            idleLayer.Visibility = Visibility.Visible;
            exploreLayer.Visibility = Visibility.Collapsed;
            if (categoryLayer != null) categoryLayer.Visibility = Visibility.Collapsed;
            UpdateHomeButtonVisibility();
            // The slide, explore-product and rotation timers all restart from zero, so a fresh
            // attract cycle does not inherit time spent in explore.
            secondsOnSlide = 0;
            secondsOnExploreProduct = 0;
            exploreRotationStartedAt = DateTime.Now;
            ClearExploreRotationPause();

            // Keep the same slide alive when returning from explore mode.
            slideIndex = IsValidIdleSlideIndex(slideIndex) ? slideIndex : GetFirstIdleSlideIndex();
            RenderIdleSlide(slideIndex);

            if (heroVideo.Source != null) heroVideo.Play();
            // The invite pulse is skipped in reduced-motion mode. It begins as controllable (true)
            // so the sleep path can stop it.
            if (idleInvitePulseStoryboard != null && !reduceMotion)
                idleInvitePulseStoryboard.Begin(this, true);
            UpdateComparatorButtonVisibility();
        }

        // ==================== PAGE D'ACCUEIL : CATÉGORIES (par « famille ») ====================
        // Objectif : le visiteur choisit d'abord une gamme de produits avant de parcourir — au lieu d'enchaîner
        // directement sur le catalogue complet. Les gammes sont construites a partir du champ Category des produits ;
        // libellé, visuel et masquage peuvent être configurés côté admin.

        // Famille = categorie metier normalisee a partir du champ Category du produit (non localisee).
        // Sert de cle stable pour filtrer, jamais pour l'affichage.
        private static string CategoryFamily(DemoProduct p)
        {
            // The category and the name are joined and lowercased, and the first matching rule
            // wins. For example, "Clavier gaming" gives "claviers", and a keypad also lands in
            // "claviers". A null product or one matching no rule gives "autres".
            string combined = ((p == null ? "" : p.Category) + " " + (p == null ? "" : p.Name)).ToLowerInvariant();
            if (combined.Contains("casque") || combined.Contains("headset") || combined.Contains("ecouteur")) return "casques";
            if (combined.Contains("clavier") || combined.Contains("keyboard") || combined.Contains("keypad")) return "claviers";
            if (combined.Contains("souris") || combined.Contains("mouse")) return "souris";
            if (combined.Contains("manette") || combined.Contains("controller") || combined.Contains("gamepad") || combined.Contains("rematch")) return "manettes";
            // Substrings are tested, so "vol" also matches inside longer words. Earlier families
            // win, as their checks come first.
            if (combined.Contains("simulation") || combined.Contains("vol") || combined.Contains("flight") || combined.Contains("joystick") || combined.Contains("volant") || combined.Contains("throttle")) return "simulation";
            return "autres";
        }

        // Gamme d'un produit : la gamme choisie cote admin (CategoryKey) si renseignee, sinon la
        // famille automatique. Toujours en minuscules, jamais vide.
        private static string FamilyKeyOf(DemoProduct p)
        {
            // Example: CategoryKey " Audio " becomes "audio". A null, empty or all-space key gives
            // an empty string, which sends the product to CategoryFamily.
            string key = p == null ? "" : (p.CategoryKey ?? "").Trim().ToLowerInvariant();
            return key.Length > 0 ? key : CategoryFamily(p);
        }

        /// <summary>
        /// Maps the five automatic family keys to their display labels, ignoring case. Any other
        /// key, including an admin-defined one without a configured name, shows as "Autres".
        /// </summary>
        private static string DefaultFamilyDisplay(string key)
        {
            switch ((key ?? "").ToLowerInvariant()) {
                case "casques": return "Casques";
                case "claviers": return "Claviers";
                case "souris": return "Souris";
                case "manettes": return "Manettes";
                case "simulation": return "Simulation";
                default: return "Autres";
            }
        }

        // Nom d'affichage d'une gamme : libellé configuré côté admin si présent, défaut sinon (renommable)
        private string FamilyDisplayName(string key)
        {
            // A matching entry with a blank name is skipped, so a later matching entry's name, or
            // else the default label, can still apply.
            foreach (CategoryRef r in categoryRefs)
                if (string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.Name)) return r.Name;
            return DefaultFamilyDisplay(key);
        }

        // Visuel d'une gamme : image configurée côté admin si présente, sinon aucun (le produit-fiche n'a pas de visuel de gamme dédié)
        private string FamilyRefImage(string key)
        {
            // The first matching entry decides even when its image is blank. The card then falls
            // back to a product image because the returned value is empty.
            foreach (CategoryRef r in categoryRefs) if (string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)) return r.ImageFile ?? "";
            return "";
        }

        // Gamme masquee par l'admin : absente de la page d'accueil ET bloquee a l'entree (defense en profondeur,
        // meme si la gamme reste dans allIndices hors categorie).
        private bool IsFamilyDisabledByRef(string key)
        {
            // Only an entry whose Enabled equals false hides a family; a family with no matching
            // entry counts as enabled.
            foreach (CategoryRef r in categoryRefs) if (string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)) return r.Enabled == false;
            return false;
        }

        private Grid BuildCategoryLayer()
        {
            Grid cl = new Grid();
            // Static 30-degree gradient background of the category page.
            cl.Background = new LinearGradientBrush(Color.FromRgb(0x48, 0x2C, 0xBE), Color.FromRgb(0xE2, 0x41, 0x98), 30);

            // Layout par défaut : StackPanel centré
            StackPanel stack = new StackPanel();
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Center;
            stack.Margin = new Thickness(0, 0, 0, 0);
            // Kept in a field so that ApplyCategoryLayoutMode can move the three content elements
            // between this stack and the canvas.
            categoryStack = stack;
            
            categoryTitleBlock = new TextBlock();
            // Set straight from catHomeTitle here; the fallback to the default title is applied in
            // ApplyCategoryPageTexts.
            categoryTitleBlock.Text = catHomeTitle;
            categoryTitleBlock.Foreground = Solid("#FFF071");
            categoryTitleBlock.FontSize = 54;
            categoryTitleBlock.FontWeight = FontWeights.Bold;
            categoryTitleBlock.HorizontalAlignment = HorizontalAlignment.Center;
            categoryTitleBlock.TextAlignment = TextAlignment.Center;
            categoryTitleBlock.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(categoryTitleBlock);

            categorySubtitleBlock = new TextBlock();
            categorySubtitleBlock.Text = catHomeSubtitle;
            categorySubtitleBlock.Foreground = Solid("#F4EEFF");
            categorySubtitleBlock.FontSize = 24;
            categorySubtitleBlock.HorizontalAlignment = HorizontalAlignment.Center;
            categorySubtitleBlock.TextAlignment = TextAlignment.Center;
            categorySubtitleBlock.Margin = new Thickness(0, 0, 0, 48);
            // The subtitle is collapsed when blank, so its 48-pixel bottom margin does not leave
            // an empty gap above the cards.
            categorySubtitleBlock.Visibility = string.IsNullOrWhiteSpace(catHomeSubtitle) ? Visibility.Collapsed : Visibility.Visible;
            stack.Children.Add(categorySubtitleBlock);

            categoryCardsPanel = new WrapPanel();
            categoryCardsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            // The fixed 1680 width makes the WrapPanel break cards into rows.
            // ApplyCategoryLayoutMode lifts the limit in managed layout and restores it when
            // leaving it.
            categoryCardsPanel.Width = 1680;
            categoryCardsPanel.MaxWidth = 1680;
            stack.Children.Add(categoryCardsPanel);

            // The stack goes in first, then the back button, then the canvas, so later children
            // sit above earlier ones in the Grid.
            cl.Children.Add(stack);

            // Bouton retour accueil
            Border back = new Border();
            back.Background = Solid("#3A2B86");
            back.CornerRadius = new CornerRadius(6);
            back.Padding = new Thickness(18, 10, 20, 10);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.VerticalAlignment = VerticalAlignment.Top;
            back.Margin = new Thickness(36, 36, 0, 0);
            back.Cursor = Cursors.Hand;
            TextBlock backText = new TextBlock();
            backText.Text = "\u2039  Retour";
            backText.Foreground = Brushes.White;
            backText.FontSize = 20;
            backText.FontWeight = FontWeights.Bold;
            back.Child = backText;
            // The back button returns to the configured rest screen through EnterRestState, not
            // always to the attract loop.
            back.MouseLeftButtonUp += delegate { LogLine("[BellaDex] Accueil gammes : retour a la page principale."); EnterRestState(); };
            // The touch is marked handled, so the same tap is not processed again as a promoted
            // mouse click, which would run EnterRestState a second time.
            back.TouchUp += delegate(object s, TouchEventArgs e) { LogLine("[BellaDex] Accueil gammes : retour a la page principale (tactile)."); EnterRestState(); e.Handled = true; }; // tactile
            cl.Children.Add(back);

            // Canvas du layout managé, caché par défaut
            categoryCanvas = new Canvas();
            categoryCanvas.Visibility = Visibility.Collapsed;
            // The canvas positions are fractions of its size, so every resize places the elements
            // again.
            categoryCanvas.SizeChanged += delegate { LayoutCategoryPage(); };
            cl.Children.Add(categoryCanvas);

            return cl;
        }

        // Bascule entre le layout managé (Canvas avec coordonnées) ou par défaut (StackPanel centré)
        private void ApplyCategoryLayoutMode()
        {
            // Does nothing until BuildCategoryLayer has created both panels.
            if (categoryStack == null || categoryCanvas == null) return;

            Panel newParent = catLayoutManaged ? (Panel)categoryCanvas : (Panel)categoryStack;

            // Ne pas déplacer les éléments s'ils sont déjà dans le bon panel
            if (categoryTitleBlock != null && object.ReferenceEquals(categoryTitleBlock.Parent, newParent)) { LayoutCategoryPage(); return; }

            UIElement el;
            UIElement[] allChildren = new UIElement[] { categoryTitleBlock, categorySubtitleBlock, categoryCardsPanel };
            for (int i = 0; i < allChildren.Length; i++) {
                el = allChildren[i];
                if (el == null) continue;
                // Each element is removed from both panels before being added: a WPF element can
                // have only one parent, and adding it while still attached elsewhere throws.
                categoryStack.Children.Remove(el);
                categoryCanvas.Children.Remove(el);
                newParent.Children.Add(el);
            }

            // Only the panel holding the content is visible.
            categoryStack.Visibility = catLayoutManaged ? Visibility.Collapsed : Visibility.Visible;
            categoryCanvas.Visibility = catLayoutManaged ? Visibility.Visible : Visibility.Collapsed;

            // Restore width constraints when leaving the managed layout
            if (categoryCardsPanel != null) {
                // NaN lets WPF size the panel automatically, while PlaceOnCanvas sets its width
                // from the canvas. Back in the stack, the 1680 limit is restored.
                categoryCardsPanel.Width = catLayoutManaged ? double.NaN : 1680;
                categoryCardsPanel.MaxWidth = catLayoutManaged ? double.PositiveInfinity : 1680;
            }

            LayoutCategoryPage();
        }

        private void LayoutCategoryPage()
        {
            // In the stack layout WPF centres everything, so there is nothing to place.
            if (!catLayoutManaged || categoryCanvas == null) return;
            double w = categoryCanvas.ActualWidth;
            double h = categoryCanvas.ActualHeight;
            // Before the first layout pass the canvas has zero size. Nothing is placed then, and
            // the SizeChanged handler runs the method again once sizes are known.
            if (w <= 0 || h <= 0) return;
            PlaceOnCanvas(categoryTitleBlock, w, h, catTitleX, catTitleY, catTitleW);
            PlaceOnCanvas(categorySubtitleBlock, w, h, catSubtitleX, catSubtitleY, catSubtitleW);
            PlaceOnCanvas(categoryCardsPanel, w, h, catCardsX, catCardsY, catCardsW);
        }

        private static void PlaceOnCanvas(FrameworkElement el, double w, double h, double x, double y, double width)
        {
            if (el == null) return;
            // Example on a 1920 x 1080 canvas with x 0.1, y 0.2 and width 0.5: Width 960, Left
            // 192, Top 216. The width fraction is bounded to [0.05, 1], and x and y to [0, 0.98]
            // so the element always starts inside the canvas.
            el.Width = ClampDouble(width, 0.05, 1) * w;
            Canvas.SetLeft(el, ClampDouble(x, 0, 0.98) * w);
            Canvas.SetTop(el, ClampDouble(y, 0, 0.98) * h);
        }

        private void ApplyCategoryPageTexts()
        {
            // Can be called again after the admin settings change. A blank title falls back to the
            // default text, and the subtitle's visibility follows its text as at build time.
            if (categoryTitleBlock != null) categoryTitleBlock.Text = string.IsNullOrWhiteSpace(catHomeTitle) ? DefaultCatHomeTitle : catHomeTitle;
            if (categorySubtitleBlock != null) {
                categorySubtitleBlock.Text = catHomeSubtitle ?? "";
                categorySubtitleBlock.Visibility = string.IsNullOrWhiteSpace(catHomeSubtitle) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one clickable card for a family: a picture, the family label and the product
        /// count. Clicking it calls EnterCategory with the family key.
        /// </summary>
        private Border BuildCategoryCard(string family, List<int> productIndices)
        {
            Border card = new Border();
            card.Width = 380;
            // The height follows the admin preview's product base height, so cards and preview
            // share one height.
            card.Height = AdminPreviewProductBaseHeight;
            card.Margin = new Thickness(18);
            card.CornerRadius = new CornerRadius(18);
            card.Background = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
            card.BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255));
            card.BorderThickness = new Thickness(BorderMid);
            card.Cursor = Cursors.Hand;

            StackPanel inner = new StackPanel();
            inner.Margin = new Thickness(20);

            Image img = new Image();
            img.Height = 280;
            img.Stretch = Media.Stretch.Uniform;
            img.HorizontalAlignment = HorizontalAlignment.Center;
            string famRefImg = FamilyRefImage(family);
            // The picture comes first from the family's configured image, then from the first
            // product of the family. With neither, the Image keeps no source.
            if (!string.IsNullOrWhiteSpace(famRefImg)) img.Source = LoadProductImageOrPlaceholder(famRefImg); // visuel de gamme configure
            else if (productIndices.Count > 0) img.Source = LoadProductImageOrPlaceholder(products[productIndices[0]].ImageFile);
            inner.Children.Add(img);

            TextBlock title = new TextBlock();
            title.Text = FamilyDisplayName(family);
            title.Foreground = Solid("#FFFFFF");
            title.FontSize = 28;
            title.FontWeight = FontWeights.Bold;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 14, 0, 2);
            inner.Children.Add(title);

            TextBlock count = new TextBlock();
            // Plural only above one: 1 gives "1 produit", 3 give "3 produits", and 0 gives "0
            // produit".
            count.Text = productIndices.Count > 1 ? productIndices.Count + " produits" : productIndices.Count + " produit";
            count.Foreground = Solid("#FFF071");
            count.FontSize = 18;
            count.HorizontalAlignment = HorizontalAlignment.Center;
            inner.Children.Add(count);

            card.Child = inner;

            // Unlike the back button, the card only handles the mouse release; the family key
            // captured here is what EnterCategory receives.
            card.MouseLeftButtonUp += delegate { EnterCategory(family); };
            // On hover the background goes from alpha 46 to 86 and back on leave, the same white
            // at two levels of transparency.
            card.MouseEnter += delegate { card.Background = new SolidColorBrush(Color.FromArgb(86, 255, 255, 255)); };
            card.MouseLeave += delegate { card.Background = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)); };

            return card;
        }

    }
}
