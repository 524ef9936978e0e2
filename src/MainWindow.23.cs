/*
 * Drives a kiosk's screens and applies the settings a hub serves to it. ShowCategoryHome groups
 * the active, non-hidden products by family into cards, and tapping one goes through
 * EnterCategory. EnterCategory sets currentCategoryFilter before showing the product page, so
 * GetActiveProductIndices, the next/previous lookups, the rotation progress bar and image
 * preloading all work on that family's loop, or on the featured products when the filter is empty.
 * SelectProduct stops audio, renders through RenderProduct, times the render and rebuilds the
 * navigation. The rotation pause is shared state made of a start time, a pause end and a frozen
 * elapsed value, where DateTime.MinValue and -1 mean no pause. ParseHubPolicy builds the hubPolicy
 * map that ApplyHubSettingsOverrides then reads key by key, leaving each setting whose key is
 * absent or unparsable as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Windows.Input;
using System.Media;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Default order of the home cards. It is appended after any hub order, so these families
        /// still get a place when the hub omits them; a family key found in neither list never gets
        /// a card.
        /// </summary>
        private static readonly string[] CategoryFamilyOrder = { "casques", "claviers", "souris", "manettes", "simulation", "autres" };
        private const double DefaultMainHeadlineY = 0.1;
        /// <summary>
        /// Upper bound for audioIdleGuardSeconds: a hub value is clamped to 60..600, so "900"
        /// becomes 600.
        /// </summary>
        private const int MaxAudioIdleGuardSeconds = 600;
        /// <summary>
        /// Value put in pendingOpenSource when a product page is reached by tapping a category
        /// card.
        /// </summary>
        private const string OpenSourceCategory = "category";
        /// <summary>
        /// Hub-served setting values by key. When built by ParseHubPolicy the lookup ignores case,
        /// and IsHubLocked treats a key's mere presence as a lock, whatever its value.
        /// </summary>
        private Dictionary<string, string> hubPolicy;
        private KioskState kioskState;
        /// <summary>
        /// Normalized by NormalizeMainPage to "accroche", "accueil-gammes", "fiche-produit", or ""
        /// when the rest page is derived from the other settings.
        /// </summary>
        private string mainPage;
        /// <summary>
        /// "comparateur" or "fiche", as NormalizeCategoryOpens returns them.
        /// </summary>
        private string categoryOpens;
        /// <summary>
        /// Empty means the main loop of featured products; otherwise a family key, compared
        /// case-insensitively with FamilyKeyOf.
        /// </summary>
        private string currentCategoryFilter;
        private string pendingOpenSource;
        private bool categoryRefFromHub;
        private bool homeCategoriesEnabled;
        private bool comparatorEnabled;
        private bool idleReturnEnabled;
        private bool attentionSlideEnabled;
        private bool legacyWakeAny;
        private bool nightSleepEnabled;
        private string wakeAtHhMm;
        /// <summary>
        /// Set to 0 or 1 by the hub; ShouldShowGammesButton shows the button for any non-zero
        /// value.
        /// </summary>
        private int slideGammesButtonPolicy;
        private string slideGammesLabel;
        private double slideGammesX;
        private double slideGammesY;
        private double slideGammesWidth;
        /// <summary>
        /// Hub range is 3..30 seconds.
        /// </summary>
        private int attractPauseSeconds;
        /// <summary>
        /// Inactivity delay before the return to the rest page, with a hub range of 15 up to
        /// MaxBrowseInactivitySeconds; it also feeds the rotation pause length.
        /// </summary>
        private int browseInactivitySeconds;
        private int audioIdleGuardSeconds;
        /// <summary>
        /// Hub ranges are 5..120 minutes for check-ins and 1..60 for device checks;
        /// reactivateIdleMinutes accepts 0..720 and ignores other values instead of clamping them.
        /// </summary>
        private int checkinMinutes;
        private int deviceCheckMinutes;
        private int reactivateIdleMinutes;
        /// <summary>
        /// Clamped to 0..1 when the hub serves it.
        /// </summary>
        private double maxAudioVolume;
        private string attentionTitleFont;
        private string attentionTitleAnimColor;
        private string attentionCtaFxColor;
        /// <summary>
        /// Detail-page placements as fractions of the page. Hub values clamp X to 0..0.95, Y to
        /// 0..0.92 and widths to 0.05..1, except the QR width, which is capped at 0.5.
        /// </summary>
        private double detailCategoryX;
        private double detailCategoryY;
        private double detailCategoryW;
        private double detailTitleX;
        private double detailTitleY;
        private double detailTitleW;
        private double detailTaglineX;
        private double detailTaglineY;
        private double detailTaglineW;
        private double detailPlatformX;
        private double detailPlatformY;
        private double detailPlatformW;
        private double detailMetricsX;
        private double detailMetricsY;
        private double detailMetricsW;
        private double detailAudioX;
        private double detailAudioY;
        private double detailAudioW;
        private double detailQrW;
        /// <summary>
        /// True only when the hub serves cmpFrameX. A publication with only the other frame keys
        /// still updates the fields below but leaves this false.
        /// </summary>
        private bool cmpFrameManaged;
        private double cmpFrameX;
        private double cmpFrameY;
        private double cmpFrameW;
        private double cmpFrameH;
        /// <summary>
        /// Same rule as the comparator frame, keyed on recoFrameX.
        /// </summary>
        private bool recoFrameManaged;
        private double recoFrameX;
        private double recoFrameY;
        private double recoFrameW;
        private double recoFrameH;
        private MediaElement detailVideo;
        private Storyboard idleInvitePulseStoryboard;
        /// <summary>
        /// Start of the current product's display time; the progress bar and the pause measure
        /// elapsed time from here. ShowExplore and SelectProduct reset it.
        /// </summary>
        private DateTime exploreRotationStartedAt;
        private int secondsOnExploreProduct;

        /// <summary>
        /// Builds and shows the category home: one card per family with at least one active,
        /// non-hidden product, in hub order then CategoryFamilyOrder, plus an optional guidance
        /// button. It resets the filter, stops audio, closes the comparator and pauses both videos,
        /// so nothing from the product page keeps running behind the cards.
        /// </summary>
        private void ShowCategoryHome()
        {
            // Without the cards panel the home cannot be built, so the product page is shown
            // instead.
            if (categoryCardsPanel == null)
            {
                ShowExplore();
                return;
            }
            // Dwell is flushed before the state and filter change.
            FlushProductDwell();
            NoteUiEffect();
            // The state is set before the layers switch, so methods that read kioskState already
            // see the home.
            kioskState = KioskState.CategoryHome;
            currentCategoryFilter = "";
            this.Cursor = Cursors.Arrow;
            StopAudio();
            HideComparator();
            if (comparerButton != null) comparerButton.Visibility = Visibility.Collapsed;
            // Product indices grouped by family key, in catalogue order; inactive and hidden
            // products are left out, so a family with none of its products shown gets no card.
            Dictionary<string, List<int>> families = new Dictionary<string, List<int>>();
            for (int pi = 0; pi < products.Count; pi++)
            {
                if (!products[pi].IsActive || IsHiddenProduct(products[pi])) continue;
                string familleKey = FamilyKeyOf(products[pi]);
                if (!families.ContainsKey(familleKey)) families[familleKey] = new List<int>();
                families[familleKey].Add(pi);
            }
            ApplyCategoryPageTexts();
            ApplyCategoryLayoutMode();
            categoryCardsPanel.Children.Clear();
            List<string> orderedFamilies = new List<string>();
            if (categoryRefFromHub)
            {
                // L'ordre de l'accueil vient des référentiels gamme du hub : on le respecte.
                List<CategoryRef> sorted = new List<CategoryRef>(categoryRefs);
                // Sorted by Order; List.Sort is not stable, so refs with equal Order may come out
                // in either relative order.
                sorted.Sort(delegate(CategoryRef a, CategoryRef b) { return a.Order.CompareTo(b.Order); });
                foreach (CategoryRef r in sorted)
                {
                    // Disabled refs are not placed here, but the same key can still arrive from
                    // CategoryFamilyOrder below; the card loop then skips keys for which
                    // IsFamilyDisabledByRef holds.
                    if (!r.Enabled) continue;
                    if (!orderedFamilies.Contains(r.Key)) orderedFamilies.Add(r.Key);
                }
            }
            // Example: hub refs souris (Order 1) and manettes (Order 2) give souris, manettes,
            // casques, claviers, simulation, autres.
            foreach (string extra in CategoryFamilyOrder)
            {
                if (!orderedFamilies.Contains(extra)) orderedFamilies.Add(extra);
            }
            foreach (string fk in orderedFamilies)
            {
                if (categoryRefFromHub && IsFamilyDisabledByRef(fk)) continue;
                // A listed family with no shown product gets no card; each key appears once in the
                // list, so no card is built twice.
                if (!families.ContainsKey(fk) || families[fk].Count == 0) continue;
                categoryCardsPanel.Children.Add(BuildCategoryCard(fk, families[fk]));
            }
            // The guidance button goes after all cards, and only when the reco layer exists and
            // RecoQuestions returns at least one question.
            if (recoLayer != null && RecoQuestions().Count > 0)
            {
                var recoBtn = new Button
                {
                    Content = "✨ Aidez-moi à choisir",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = Solid("#FFFFFF"),
                    Background = new SolidColorBrush(Color.FromArgb((byte)RadiusPill, 113, 70, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                    BorderThickness = new Thickness(BorderMid),
                    Padding = new Thickness(26, PriceFontSmall, 26, PriceFontSmall),
                    MinHeight = 64,
                    Margin = new Thickness(10),
                    Cursor = Cursors.Hand
                };
                recoBtn.Click += delegate { ShowReco(); };
                categoryCardsPanel.Children.Add(recoBtn);
            }
            // The idle invite animation stops and the videos pause before the layers swap, so no
            // hidden layer keeps playing.
            if (idleInvitePulseStoryboard != null) idleInvitePulseStoryboard.Stop(this);
            if (heroVideo.Source != null) heroVideo.Pause();
            if (detailVideo.Source != null) detailVideo.Pause();
            idleLayer.Visibility = Visibility.Collapsed;
            exploreLayer.Visibility = Visibility.Collapsed;
            categoryLayer.Visibility = Visibility.Visible;
            UpdateHomeButtonVisibility();
        }

        /// <summary>
        /// Opens a family from its card. It sets the filter, starts a visit and shows the product
        /// page on the family's first product. When categoryOpens asks for it and at least two
        /// products compare, it then opens the comparator on top.
        /// </summary>
        private void EnterCategory(string familyKey)
        {
            // The filter must be set before ShowExplore and SelectProduct, because both go through
            // GetActiveProductIndices and would otherwise pick from the previous loop. Null
            // becomes "", which is the featured loop.
            currentCategoryFilter = familyKey ?? "";
            // The visit starts with this tap, so its first event already carries the session id.
            StartVisitorSession();
            TrackEvent("category_opened", "category", currentCategoryFilter, 0, null);
            categoryLayer.Visibility = Visibility.Collapsed;
            // If the current selection lies outside the new family, ShowExplore already selects
            // the family's first product as a non-user change. The call below then reselects it as
            // a visitor action; since the index is unchanged, it neither stops audio nor flushes
            // dwell.
            ShowExplore();
            // Set just before the user-initiated selection that follows.
            pendingOpenSource = OpenSourceCategory;
            SelectProduct(GetFirstActiveIndex());
            BuildProductNav();
            UpdateCarouselIndicators();
            // Holds the rotation so the family's first product is not replaced while the visitor
            // is looking at it.
            PauseExploreRotationForInteraction();
            // Example: categoryOpens "comparateur" with one comparable product gives false. The
            // product page stays, and the log records the fallback with the comparator state and a
            // count of 1.
            bool comparerSwitch = categoryOpens == "comparateur" && CanOpenComparatorForCurrentCategory();
            LogLine("[Parcours] gamme " + currentCategoryFilter + " -> " + (comparerSwitch ? "comparateur" : (categoryOpens == "comparateur" ? "fiche (repli : comparateur " + (comparatorEnabled ? "actif" : "desactive") + ", " + ComparableCountForCurrent() + " produit(s) comparable(s))" : "fiche")));
            if (comparerSwitch) ShowComparator();
        }

        /// <summary>
        /// Count of products ComparableProducts returns for the selection, or 0 when no valid
        /// product is selected; the fallback log above reads it.
        /// </summary>
        private int ComparableCountForCurrent()
        {
            if (selectedIndex < 0 || selectedIndex >= products.Count) return 0;
            return ComparableProducts(products[selectedIndex]).Count;
        }

        private bool CanOpenComparatorForCurrentCategory()
        {
            // Two comparable products is the minimum for a comparison, and the comparator must be
            // enabled with its layer built.
            return comparatorEnabled && comparatorLayer != null && selectedIndex >= 0 && selectedIndex < products.Count && ComparableProducts(products[selectedIndex]).Count >= 2;
        }

        private void UpdateHomeButtonVisibility()
        {
            if (homeButton == null) return;
            // Shown only on a visible product page, outside the idle state and the category home,
            // and only when the category home is enabled.
            homeButton.Visibility = homeCategoriesEnabled && !inCategoryHome && !isIdle && exploreLayer.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            homeButton.Content = "‹ " + slideGammesLabel;
        }

        /// <summary>
        /// Switches to the product page and restarts its rotation. The timer starts now, any pause
        /// is cleared, and a selection outside the current loop is replaced by the loop's first
        /// product.
        /// </summary>
        private void ShowExplore()
        {
            NoteUiEffect();
            kioskState = KioskState.ProductBrowse;
            if (categoryLayer != null) categoryLayer.Visibility = Visibility.Collapsed;
            secondsOnExploreProduct = 0;
            exploreRotationStartedAt = DateTime.Now;
            ClearExploreRotationPause();
            this.Cursor = Cursors.Arrow;
            if (!IsActiveProductIndex(selectedIndex))
            {
                // Passed as not user-initiated, so this forced selection starts no visitor
                // session.
                SelectProduct(GetFirstActiveIndex(), false);
            }

            if (idleInvitePulseStoryboard != null) idleInvitePulseStoryboard.Stop(this);
            idleLayer.Visibility = Visibility.Collapsed; exploreLayer.Visibility = Visibility.Visible;
            if (heroVideo.Source != null) heroVideo.Pause();
            // The hero video pauses and the detail video resumes, since only the product page is
            // visible now.
            if (detailVideo.Source != null) detailVideo.Play();
            BuildProductNav();
            UpdateCarouselIndicators();
            UpdateExploreRotationProgress();
            UpdateHomeButtonVisibility();
            UpdateComparatorButtonVisibility();
        }

        /// <summary>
        /// Central selection path for taps and for changes the code makes itself; userInitiated
        /// false marks the latter. An index out of range, including -1 from GetFirstActiveIndex
        /// with no products, changes nothing.
        /// </summary>
        private void SelectProduct(int index, bool userInitiated = true)
        {
            if (index < 0 || index >= products.Count) return;
            // Audio and dwell end only on a real change, so reselecting the same product keeps its
            // demo track playing. FlushProductDwell runs while selectedIndex still holds the
            // previous product.
            if (index != selectedIndex)
            {
                StopAudio();
                FlushProductDwell();
            }
            selectedIndex = index;
            // A visit starts only from a visitor's action on the category or product page. It
            // starts before the tracking check below, so the open can see the new session id.
            if (userInitiated && (kioskState == KioskState.ProductBrowse || kioskState == KioskState.CategoryHome)) StartVisitorSession();
            if (ShouldTrackProductOpen(userInitiated, !string.IsNullOrEmpty(currentSessionId))) TrackProductOpenedIfNeeded();
            UpdateBreadcrumb();
            // Every selection restarts the product's display time, and a running pause restarts at
            // zero for the new product.
            secondsOnExploreProduct = 0; exploreRotationStartedAt = DateTime.Now; RestartExploreRotationPauseAfterSelection();
            // Only RenderProduct is timed, not the navigation rebuild, so the figures reflect the
            // product page render.
            var sw = Stopwatch.StartNew();
            RenderProduct(index);
            sw.Stop();
            RecordProductChange(sw.Elapsed.TotalMilliseconds);
            BuildProductNav();
            UpdateCarouselIndicators();
            UpdateExploreRotationProgress();
            // Runs last, after the current product is drawn.
            PrechargeNextImage(index);
        }

        // Temps de rendu des changements de fiche (p50/p95 du diagnostic) : fenetre glissante.
        private void RecordProductChange(double milliseconds)
        {
            // The list is shared under perfLock, so adding and trimming happen inside the same
            // lock.
            lock (perfLock)
            {
                // Example: the 201st entry makes RemoveRange(0, 1) drop the oldest one.
                productChangeMs.Add(milliseconds);
                // Only the 200 latest changes are kept, so the percentiles follow recent behaviour.
                if (productChangeMs.Count > 200) productChangeMs.RemoveRange(0, productChangeMs.Count - 200);
            }
        }

        /// <summary>
        /// Products of the current loop, in catalogue order: active, not hidden, and either of the
        /// chosen family (category filter set) or placed "featured" (main loop).
        /// </summary>
        private List<int> GetActiveProductIndices()
        {
            // Example: with filter "souris", products 0 (souris, active), 1 (souris, hidden) and 2
            // (Souris, active) give [0, 2]; with no filter, only featured products enter.
            List<int> indices = new List<int>();
            bool filtered = !string.IsNullOrEmpty(currentCategoryFilter);
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct p = products[i];
                // Null entries are skipped, so a null product never joins a loop.
                if (p == null || !p.IsActive || IsHiddenProduct(p)) continue;
                if (filtered ? string.Equals(FamilyKeyOf(p), currentCategoryFilter, StringComparison.OrdinalIgnoreCase) : IsFeaturedProduct(p))
                    indices.Add(i);
            }
            return indices;
        }

        /// <summary>
        /// First product of the loop. With an empty loop it falls back to the first active product,
        /// then to 0, so callers get a valid index whenever products is not empty; -1 only when
        /// there is no product at all.
        /// </summary>
        private int GetFirstActiveIndex()
        {
            if (products.Count == 0) return -1;
            List<int> indices = GetActiveProductIndices();
            if (indices.Count > 0) return indices[0];
            for (int i = 0; i < products.Count; i++)
                if (products[i] != null && products[i].IsActive && !IsHiddenProduct(products[i])) return i;
            // Index 0 comes back even when that product is inactive, hidden or null; RenderProduct
            // draws nothing for a null entry.
            return 0;
        }

        // Produit suivant de la boucle, en bouclant ; hors boucle, le premier.
        private int GetNextActiveIndex(int currentIndex)
        {
            // Example with loop [2, 5, 9]: 9 gives 2, 5 gives 9, and 4 (outside the loop) gives 2.
            // An empty loop returns currentIndex, so callers see no change.
            List<int> indices = GetActiveProductIndices();
            if (indices.Count == 0) return currentIndex;
            int position = indices.IndexOf(currentIndex);
            if (position < 0) return indices[0];
            return indices[(position + 1) % indices.Count];
        }

        // Produit precedent de la boucle, en bouclant ; hors boucle, le dernier.
        private int GetPreviousActiveIndex(int currentIndex)
        {
            // With the same loop, 2 gives 9 and an outside 4 gives 9. Adding indices.Count keeps
            // the modulo non-negative, because C# % keeps the sign of its left operand.
            List<int> indices = GetActiveProductIndices();
            if (indices.Count == 0) return currentIndex;
            int position = indices.IndexOf(currentIndex);
            if (position < 0) return indices[indices.Count - 1];
            return indices[(position - 1 + indices.Count) % indices.Count];
        }

        private bool IsActiveProductIndex(int index)
        {
            // The loop is rebuilt on each call, so the cost grows linearly with the product list.
            return index >= 0 && index < products.Count && GetActiveProductIndices().Contains(index);
        }

        private void ClearExploreRotationPause()
        {
            // MinValue and -1 are the no-pause markers that the pause, restart and progress
            // methods test.
            exploreRotationPausedUntil = DateTime.MinValue;
            exploreRotationPausedElapsedSeconds = -1.0;
        }

        /// <summary>
        /// A visitor action holds the product rotation: the progress freezes where it was and the
        /// next product waits until the pause ends (longer outside a session).
        /// </summary>
        private void PauseExploreRotationForInteraction()
        {
            DateTime now = DateTime.Now;
            // The elapsed time is frozen only by the first action, so repeated taps keep the
            // position reached before the pause.
            if (exploreRotationPausedUntil == DateTime.MinValue)
                exploreRotationPausedElapsedSeconds = Math.Max(0.0, (now - exploreRotationStartedAt).TotalSeconds);
            // Each action pushes the end forward from now. RotationPauseSecondsFor picks the
            // length from whether a session id is set and from browseInactivitySeconds.
            exploreRotationPausedUntil = now.AddSeconds(RotationPauseSecondsFor(!string.IsNullOrEmpty(currentSessionId), browseInactivitySeconds));
        }

        // Une selection pendant une pause la relance de zero pour la nouvelle fiche.
        private void RestartExploreRotationPauseAfterSelection()
        {
            // Without a running pause there is nothing to restart; SelectProduct has already
            // restarted the rotation from now.
            if (exploreRotationPausedUntil == DateTime.MinValue) return;
            // Reset to zero rather than kept, since the frozen value belonged to the previous
            // product.
            exploreRotationPausedElapsedSeconds = 0.0;
            exploreRotationPausedUntil = DateTime.Now.AddSeconds(RotationPauseSecondsFor(!string.IsNullOrEmpty(currentSessionId), browseInactivitySeconds));
        }

        // Barre de progression de la rotation (creee par BuildExploreLayer) : piste + remplissage.
        private Border exploreRotationProgressTrack;
        private Border exploreRotationProgressFill;

        private void UpdateExploreRotationProgress()
        {
            // Both parts are created by BuildExploreLayer, and nothing is drawn before they exist.
            if (exploreRotationProgressTrack == null || exploreRotationProgressFill == null) return;
            // The bar only means something on the product page with at least two products to
            // rotate through.
            bool show = kioskState == KioskState.ProductBrowse
                        && selectedIndex >= 0 && selectedIndex < products.Count
                        && GetActiveProductIndices().Count >= 2;
            Visibility visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (exploreRotationProgressTrack.Visibility != visibility) exploreRotationProgressTrack.Visibility = visibility;
            if (exploreRotationProgressFill.Visibility != visibility) exploreRotationProgressFill.Visibility = visibility;
            if (!show) return;
            DemoProduct p = products[selectedIndex];
            // The product's own DisplaySeconds wins, and 0 or less falls back to rotationSeconds.
            double displaySeconds = p.DisplaySeconds > 0 ? p.DisplaySeconds : rotationSeconds;
            // While paused the bar stays where the pause froze it.
            double elapsed = exploreRotationPausedElapsedSeconds >= 0 && exploreRotationPausedUntil != DateTime.MinValue
                ? exploreRotationPausedElapsedSeconds
                : (DateTime.Now - exploreRotationStartedAt).TotalSeconds;
            // Example: 6 s elapsed of 12 gives 0.5, and 15 s gives 1. A display time of 0 keeps
            // the bar empty instead of dividing by zero.
            double ratio = displaySeconds > 0 ? Math.Max(0.0, Math.Min(1.0, elapsed / displaySeconds)) : 0.0;
            // A WPF Width left unset is NaN, so the laid-out ActualWidth is used then. Example: a
            // 400-wide track at ratio 0.5 gives a 200-wide fill.
            double trackWidth = double.IsNaN(exploreRotationProgressTrack.Width) ? exploreRotationProgressTrack.ActualWidth : exploreRotationProgressTrack.Width;
            exploreRotationProgressFill.Width = Math.Max(0.0, trackWidth * ratio);
        }

        // Compte a rebours avant le retour automatique a la page de repos (bas de l'ecran).
        private Border idleReturnProgressBar;
        private Border idleReturnProgressFill;

        /// <summary>
        /// Shows the time left before the inactivity return as a bar that empties. It is shown
        /// only when a return is pending: on the category or product page, with the admin closed,
        /// and with a visit open or a rest page different from the current one.
        /// </summary>
        private void UpdateIdleReturnProgress()
        {
            if (idleReturnProgressBar == null || idleReturnProgressFill == null) return;
            bool browsing = kioskState == KioskState.CategoryHome || kioskState == KioskState.ProductBrowse;
            bool adminOpen = adminLayer != null && adminLayer.Visibility == Visibility.Visible;
            // With no visit open, a return only matters when the current page differs from the
            // rest page RestStateFor derives from the settings.
            bool pending = browsing && !adminOpen
                           && (!string.IsNullOrEmpty(currentSessionId) || kioskState != RestStateFor(mainPage, homeCategoriesEnabled, idleReturnEnabled, attentionSlideEnabled));
            Visibility visibility = pending ? Visibility.Visible : Visibility.Collapsed;
            if (idleReturnProgressBar.Visibility != visibility) idleReturnProgressBar.Visibility = visibility;
            if (!pending) return;
            // Same delay as the clock: longer while a demo track plays.
            double limit = browseInactivitySeconds;
            if (isAudioPlaying) limit = Math.Max(limit, audioIdleGuardSeconds);
            double elapsed = (DateTime.Now - lastActivity).TotalSeconds;
            // Example: a limit of 60 with 15 s since lastActivity gives 0.75, and 60 s or more
            // gives 0. A limit of 0 shows an empty bar.
            double remaining = limit > 0 ? Math.Max(0.0, Math.Min(1.0, 1.0 - elapsed / limit)) : 0.0;
            ScaleTransform scale = idleReturnProgressFill.RenderTransform as ScaleTransform;
            // The transform is created once and then reused; its origin on the left edge makes the
            // fill shrink towards the left.
            if (scale == null)
            {
                scale = new ScaleTransform(1, 1);
                idleReturnProgressFill.RenderTransformOrigin = new Point(0, 0.5);
                idleReturnProgressFill.RenderTransform = scale;
            }
            scale.ScaleX = remaining;
        }

        /// <summary>
        /// Remplit la fiche produit pour un produit : textes, métriques, points forts, audio,
        /// visuel, fond, prix, QR, logos, puis la transition. An index outside the list (-1 at
        /// start-up with no active product) leaves the page as it is.
        /// </summary>
        private void RenderProduct(int index)
        {
            if (index < 0 || index >= products.Count || products[index] == null) return;
            DemoProduct p = products[index];
            // Upper-cased with invariant rules, so the result does not depend on the machine
            // culture.
            detailCategory.Text = (p.Category ?? "").ToUpperInvariant();
            detailTitle.Text = p.Name ?? "";
            ApplyProductTitleTypography(detailTitle);
            SetRichTextContent(detailTagline, p.Tagline, 22, "#FFF1FC");
            detailPlatform.Text = p.Platform ?? "";
            // Metrics and highlights may be null on a product; they then show nothing.
            metricRail.Children.Clear();
            foreach (string metric in p.Metrics ?? new string[0]) metricRail.Children.Add(BuildMetric(metric));
            detailBullets.Children.Clear();
            foreach (string highlight in p.Highlights ?? new string[0]) detailBullets.Children.Add(BuildBullet(highlight, 17));
            // The bullets are rebuilt before the audio panel: without audio demos, RenderAudioPanel
            // appends the Swarm buttons under the bullets.
            RenderAudioPanel(p);
            // Same base size as the admin preview, so the product keeps the size staff gave it.
            detailImage.Source = LoadProductImageOrPlaceholder(p.ImageFile);
            ApplyProductVisualSize(detailImage, p, AdminPreviewProductBaseWidth, AdminPreviewProductBaseHeight);
            ApplyProductImageMotion(detailImage, p);
            RenderProductVideo(p);
            RefreshDetailPrice(p);
            UpdateDetailQr(p);
            // Placement and logos run once every block has its content, and the slide transition
            // comes after them.
            PositionExploreDetail();
            UpdateExploreLogos();
            ApplyExploreSlideTransition();
            // The new product may belong to another family, with more or fewer comparable products.
            UpdateComparatorButtonVisibility();
            // A product change is a visible effect, so the tap that caused it is not a dead tap.
            NoteUiEffect();
        }

        /// <summary>
        /// Charge à l'avance le visuel du produit actif suivant dans le cache de LoadImage, at
        /// background priority so the current render is not delayed.
        /// </summary>
        private void PrechargeNextImage(int index)
        {
            // With a loop of one product or none, next equals index and nothing is loaded.
            int next = GetNextActiveIndex(index);
            if (next == index || next < 0 || next >= products.Count || products[next] == null) return;
            // The file name is read now, and the deferred load uses that string even if the list
            // changes before it runs.
            string imageFile = products[next].ImageFile;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { LoadImage(imageFile); }));
        }

        /// <summary>
        /// A key counts as locked as soon as the hub served it, whatever its value.
        /// </summary>
        private bool IsHubLocked(string key)
        {
            return hubPolicy.ContainsKey(key);
        }

        /// <summary>
        /// Same rule for assets: a key is locked once it is in appliedAssets.
        /// </summary>
        private bool IsAssetLocked(string key)
        {
            return appliedAssets.ContainsKey(key);
        }

        private void AssignAssetField(string key, string fileName)
        {
            // A key not listed here leaves every field untouched.
            if (key == "turtleLogo") turtleLogoFile = fileName;
            else if (key == "seriouslyLogo") seriouslyLogoFile = fileName;
            else if (key == "enseigneLogo") secondaryLogoFile = fileName;
            else if (key == "background") globalBackgroundFile = fileName;
            else if (key == "attentionLogo") attentionLogoFile = fileName;
            else if (key == "attentionBackground") attentionBackgroundFile = fileName;
            else if (key == "attentionVideo") attentionVideoFile = fileName;
        }

        private static bool AssetIsVideo(string key)
        {
            return key == "attentionVideo";
        }

        private string AssetTargetDir(string key)
        {
            // Example: "attentionVideo" is looked up in videoDir, and every other key in imageDir.
            return AssetIsVideo(key) ? videoDir : imageDir;
        }

        private void ApplyAppliedAssetFields()
        {
            if (appliedAssets.Count == 0) return;
            foreach (string key in new List<string>(appliedAssets.Keys))
            {
                try
                {
                    // Example: "attentionBackground" searches imageDir for
                    // "hub-attentionbackground.*" and the first file found becomes
                    // attentionBackgroundFile. Directory.GetFiles gives no guaranteed order when
                    // several files match.
                    string[] matches = Directory.GetFiles(AssetTargetDir(key), "hub-" + key.ToLowerInvariant() + ".*");
                    if (matches.Length > 0) AssignAssetField(key, Path.GetFileName(matches[0]));
                }
                catch (Exception ex)
                {
                    // A failure on one key is logged while the other keys still run; that key's
                    // field keeps its previous value.
                    LogLine("[BellaDex] ApplyAppliedAssetFields : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: "photo.JPEG" gives ".jpg". Anything not ending in .jpg, .jpeg or .webp,
        /// including a null url or one ending in a query string, gives ".png".
        /// </summary>
        private static string GuessImageExtension(string url)
        {
            string lower = (url ?? "").ToLowerInvariant();
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return ".jpg";
            if (lower.EndsWith(".webp")) return ".webp";
            return ".png";
        }

        /// <summary>
        /// Copies the served hub values into the kiosk settings; a key that is not served leaves
        /// its setting as it was. Booleans are true only for exactly "1", so "true" or "yes" turn a
        /// setting off. Numbers parse with the invariant culture, and most are clamped to a range;
        /// an unparsable value changes nothing. The method ends by logging the resulting
        /// navigation.
        /// </summary>
        private void ApplyHubSettingsOverrides()
        {
            string raw;
            if (hubPolicy.TryGetValue("homeCategories", out raw)) homeCategoriesEnabled = raw == "1";
            if (hubPolicy.TryGetValue("catHomeTitle", out raw)) catHomeTitle = raw;
            if (hubPolicy.TryGetValue("catHomeSubtitle", out raw)) catHomeSubtitle = raw;
            if (hubPolicy.TryGetValue("reduceMotion", out raw)) reduceMotion = raw == "1";
            double parsedVolume;
            // Example: "1.5" gives 1.0, while "0,5" fails the invariant parse and leaves the
            // volume unchanged.
            if (hubPolicy.TryGetValue("maxAudioVolume", out raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedVolume)) maxAudioVolume = Math.Min(1.0, Math.Max(0.0, parsedVolume));
            if (hubPolicy.TryGetValue("comparator", out raw)) comparatorEnabled = raw == "1";
            if (hubPolicy.TryGetValue("idleReturn", out raw)) idleReturnEnabled = raw == "1";
            // Alias d'entrée (clé latine v2) : écrase si les deux sont servies.
            if (hubPolicy.TryGetValue("attractLoopEnabled", out raw)) idleReturnEnabled = raw == "1";
            if (hubPolicy.TryGetValue("mainPage", out raw)) mainPage = NormalizeMainPage(raw);
            if (hubPolicy.TryGetValue("categoryOpens", out raw)) categoryOpens = NormalizeCategoryOpens(raw);
            if (hubPolicy.TryGetValue("slideGammesButton", out raw)) slideGammesButtonPolicy = raw == "1" ? 1 : 0;
            string labelText;
            // A label that is empty after trimming keeps the previous one.
            if (hubPolicy.TryGetValue("slideGammesLabel", out raw)) { labelText = SafeTrim(raw); if (labelText.Length > 0) slideGammesLabel = labelText; }
            int parsedAttractPause;
            // Example: "45" gives 30, and "1" gives 3.
            if (hubPolicy.TryGetValue("attractPauseSeconds", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedAttractPause)) attractPauseSeconds = Math.Max(3, Math.Min(30, parsedAttractPause));
            int parsedIdleSeconds;
            if (hubPolicy.TryGetValue("browseInactivitySeconds", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIdleSeconds)) browseInactivitySeconds = Math.Max(15, Math.Min(MaxBrowseInactivitySeconds, parsedIdleSeconds));
            int parsedCheckin;
            if (hubPolicy.TryGetValue("checkinMinutes", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedCheckin))
            {
                checkinMinutes = Math.Max(5, Math.Min(120, parsedCheckin));
                // The new interval is applied later through the dispatcher. A failure to queue it
                // is ignored, and only the stored minutes change.
                try { this.Dispatcher.BeginInvoke(new Action(ApplyCheckinInterval)); } catch { }
            }
            int parsedDeviceCheck;
            if (hubPolicy.TryGetValue("deviceCheckMinutes", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDeviceCheck))
            {
                deviceCheckMinutes = Math.Max(1, Math.Min(60, parsedDeviceCheck));
                // Same deferred pattern as the check-in interval.
                try { this.Dispatcher.BeginInvoke(new Action(ApplyDeviceCheckInterval)); } catch { }
            }
            int parsedAudioGuard;
            // Example: "30" becomes 60, the lower bound.
            if (hubPolicy.TryGetValue("audioIdleGuardSeconds", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedAudioGuard)) audioIdleGuardSeconds = Math.Max(60, Math.Min(MaxAudioIdleGuardSeconds, parsedAudioGuard));
            // Only "any", in any case and with surrounding spaces, sets the legacy wake mode; any
            // other value clears it.
            if (hubPolicy.TryGetValue("wakeInteractionMode", out raw)) legacyWakeAny = string.Equals((raw ?? "").Trim(), "any", StringComparison.OrdinalIgnoreCase);
            if (hubPolicy.TryGetValue("attentionSlide", out raw)) attentionSlideEnabled = raw == "1";
            int parsedReactivate;
            // Unlike the other numbers, a value outside 0..720 is dropped rather than clamped, so
            // "800" keeps the previous setting.
            if (hubPolicy.TryGetValue("reactivateIdleMinutes", out raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedReactivate) && parsedReactivate >= 0 && parsedReactivate <= 720) reactivateIdleMinutes = parsedReactivate;
            if (hubPolicy.TryGetValue("nightSleep", out raw)) nightSleepEnabled = raw == "1";
            string wakeNormalized;
            // A null from NormalizeWakeTime keeps the previous wake time.
            if (hubPolicy.TryGetValue("wakeAt", out raw)) { wakeNormalized = NormalizeWakeTime(raw); if (wakeNormalized != null) wakeAtHhMm = wakeNormalized; }
            // Each colour passes its own current value to ValidateHexColor as the fallback.
            if (hubPolicy.TryGetValue("buttonBg", out raw)) buttonBackgroundColor = ValidateHexColor(raw, buttonBackgroundColor);
            if (hubPolicy.TryGetValue("buttonText", out raw)) buttonTextColor = ValidateHexColor(raw, buttonTextColor);
            if (hubPolicy.TryGetValue("buttonActiveBg", out raw)) buttonActiveBackgroundColor = ValidateHexColor(raw, buttonActiveBackgroundColor);
            if (hubPolicy.TryGetValue("buttonActiveText", out raw)) buttonActiveTextColor = ValidateHexColor(raw, buttonActiveTextColor);
            if (hubPolicy.TryGetValue("brandTurtle", out raw)) turtleLogoVisible = raw == "1";
            if (hubPolicy.TryGetValue("brandSeriously", out raw)) seriouslyLogoVisible = raw == "1";
            if (hubPolicy.TryGetValue("brandHeadline", out raw)) headlineVisible = raw == "1";
            if (hubPolicy.TryGetValue("slideTransition", out raw)) slideTransitionStyle = NormalizeSlideTransitionStyle(raw);
            double parsedTransition;
            // Parsed with TryParseFlexibleDouble and clamped to the transition bounds.
            if (hubPolicy.TryGetValue("slideTransitionSeconds", out raw) && TryParseFlexibleDouble(raw, out parsedTransition)) slideTransitionSeconds = ClampDouble(parsedTransition, MinSlideTransitionSeconds, MaxSlideTransitionSeconds);
            if (hubPolicy.TryGetValue("priceDisplay", out raw)) priceDisplayStyle = NormalizePriceDisplayStyle(raw);
            if (hubPolicy.TryGetValue("pricePopoutPassive", out raw)) pricePopoutPassiveAnimationEnabled = raw == "1";
            if (hubPolicy.TryGetValue("pricePopoutHover", out raw)) pricePopoutHoverZoomEnabled = raw == "1";
            if (hubPolicy.TryGetValue("titleTypography", out raw)) titleTypographyStyle = NormalizeTypographyStyle(raw);
            if (hubPolicy.TryGetValue("priceTypography", out raw)) priceTypographyStyle = NormalizeTypographyStyle(raw);
            if (hubPolicy.TryGetValue("headlineFont", out raw)) mainHeadlineFontFamily = NormalizeHeadlineTypographyStyle(raw);
            if (hubPolicy.TryGetValue("attTitleVisible", out raw)) attentionTitleVisible = raw == "1";
            if (hubPolicy.TryGetValue("attTaglineVisible", out raw)) attentionTaglineVisible = raw == "1";
            if (hubPolicy.TryGetValue("attBulletsVisible", out raw)) attentionBulletsVisible = raw == "1";
            if (hubPolicy.TryGetValue("attLogoVisible", out raw)) attentionLogoVisible = raw == "1";
            if (hubPolicy.TryGetValue("attCtaVisible", out raw)) attentionCtaVisible = raw == "1";
            // Texts are stored as served, untrimmed and possibly empty.
            if (hubPolicy.TryGetValue("headlineText", out raw)) mainHeadline = raw;
            if (hubPolicy.TryGetValue("attTitle", out raw)) attentionSlideTitle = raw;
            if (hubPolicy.TryGetValue("attTagline", out raw)) attentionSlideTagline = raw;
            if (hubPolicy.TryGetValue("attBullets", out raw)) attentionSlideBullets = raw;
            if (hubPolicy.TryGetValue("attCta", out raw)) attentionCtaText = raw;
            double parsedFade;
            if (hubPolicy.TryGetValue("videoFade", out raw) && TryParseFlexibleDouble(raw, out parsedFade)) globalVideoFade = ClampDouble(parsedFade, 0.0, 1.0);
            double parsedOpacity;
            if (hubPolicy.TryGetValue("attLogoOpacity", out raw) && TryParseFlexibleDouble(raw, out parsedOpacity)) attentionLogoOpacity = ClampDouble(parsedOpacity, 0.05, 1.0);
            double parsedBgFade;
            if (hubPolicy.TryGetValue("attBgFade", out raw) && TryParseFlexibleDouble(raw, out parsedBgFade)) attentionBgFade = ClampDouble(parsedBgFade, 0.0, 1.0);
            if (hubPolicy.TryGetValue("attTitleFont", out raw)) attentionTitleFont = SafeTrim(raw);
            if (hubPolicy.TryGetValue("attTitleAnim", out raw)) attentionTitleAnim = NormalizeAttentionTitleAnim(raw);
            if (hubPolicy.TryGetValue("attTitleAnimColor", out raw)) attentionTitleAnimColor = ValidateHexColor(raw, attentionTitleAnimColor);
            if (hubPolicy.TryGetValue("attTitleFx", out raw)) attentionTitleFx = NormalizeAttentionTitleFx(raw);
            if (hubPolicy.TryGetValue("attTitleAlign", out raw)) attentionTitleAlign = NormalizeAttentionAlign(raw);
            if (hubPolicy.TryGetValue("attCtaFx", out raw)) attentionCtaFx = NormalizeAttentionTitleFx(raw);
            if (hubPolicy.TryGetValue("attCtaFxColor", out raw)) attentionCtaFxColor = ValidateHexColor(raw, attentionCtaFxColor);
            double parsedSpread;
            if (hubPolicy.TryGetValue("attCtaFxSpread", out raw) && TryParseFlexibleDouble(raw, out parsedSpread)) attentionCtaFxSpread = ClampDouble(parsedSpread, 0.0, 1.0);
            if (hubPolicy.TryGetValue("attCtaBg", out raw)) attentionCtaBgColor = ValidateHexColor(raw, attentionCtaBgColor);
            if (hubPolicy.TryGetValue("attCtaText", out raw)) attentionCtaTextColor = ValidateHexColor(raw, attentionCtaTextColor);
            // ApplyAttentionLayoutOverride serves every placement, on the attention slide and
            // elsewhere. Here X clamps to 0..0.95, Y to 0..0.90 and widths to 0.05..1.
            ApplyAttentionLayoutOverride("attTitleX", ref attentionTitleX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("attTitleY", ref attentionTitleY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("attTitleW", ref attentionTitleWidth, 0.05, 1.0);
            ApplyAttentionLayoutOverride("attTaglineX", ref attentionTaglineX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("attTaglineY", ref attentionTaglineY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("attTaglineW", ref attentionTaglineWidth, 0.05, 1.0);
            ApplyAttentionLayoutOverride("attBulletsX", ref attentionBulletsX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("attBulletsY", ref attentionBulletsY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("attBulletsW", ref attentionBulletsWidth, 0.05, 1.0);
            ApplyAttentionLayoutOverride("attLogoX", ref attentionLogoX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("attLogoY", ref attentionLogoY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("attLogoW", ref attentionLogoWidth, 0.05, 1.0);
            ApplyAttentionLayoutOverride("attCtaX", ref attentionCtaX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("attCtaY", ref attentionCtaY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("attCtaW", ref attentionCtaWidth, 0.05, 1.0);
            // Detail-page blocks allow Y up to 0.92.
            ApplyAttentionLayoutOverride("detCategoryX", ref detailCategoryX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detCategoryY", ref detailCategoryY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detCategoryW", ref detailCategoryW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detTitleX", ref detailTitleX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detTitleY", ref detailTitleY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detTitleW", ref detailTitleW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detTaglineX", ref detailTaglineX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detTaglineY", ref detailTaglineY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detTaglineW", ref detailTaglineW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detPlatformX", ref detailPlatformX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detPlatformY", ref detailPlatformY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detPlatformW", ref detailPlatformW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detMetricsX", ref detailMetricsX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detMetricsY", ref detailMetricsY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detMetricsW", ref detailMetricsW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detBulletsX", ref detailBulletsX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detBulletsY", ref detailBulletsY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detBulletsW", ref detailBulletsW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detAudioX", ref detailAudioX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detAudioY", ref detailAudioY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("detAudioW", ref detailAudioW, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detQrX", ref detailQrX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detQrY", ref detailQrY, 0.0, 0.92);
            // The QR width is capped at half the page.
            ApplyAttentionLayoutOverride("detQrW", ref detailQrW, 0.05, 0.50);
            if (hubPolicy.TryGetValue("detAudioLinked", out raw)) detailAudioLinked = raw == "1";
            ApplyAttentionLayoutOverride("detHeadlineX", ref mainHeadlineX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detHeadlineY", ref mainHeadlineY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("detHeadlineW", ref mainHeadlineWidth, 0.05, 1.0);
            ApplyAttentionLayoutOverride("detTurtleX", ref turtleLogoX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detTurtleY", ref turtleLogoY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("detTurtleW", ref turtleLogoWidth, DefaultMainHeadlineY, 0.60);
            ApplyAttentionLayoutOverride("detSeriouslyX", ref seriouslyLogoX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detSeriouslyY", ref seriouslyLogoY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("detSeriouslyW", ref seriouslyLogoWidth, DefaultMainHeadlineY, 0.90);
            // Planis Catégories (lead v3) : placement libre piloté par le hub. Layout étagé
            // conservé à l'identique tant qu'aucune clé n'est servie par la publication.
            catLayoutManaged = hubPolicy.ContainsKey("catTitleX") || hubPolicy.ContainsKey("catSubtitleX") || hubPolicy.ContainsKey("catCardsX");
            // catLayoutManaged is recomputed on every call from the presence of the three keys, so
            // a later publication without any of them turns it back off. The Y and W keys alone
            // never turn it on.
            ApplyAttentionLayoutOverride("catTitleX", ref catTitleX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("catTitleY", ref catTitleY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("catTitleW", ref catTitleW, 0.08, 1.0);
            ApplyAttentionLayoutOverride("catSubtitleX", ref catSubtitleX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("catSubtitleY", ref catSubtitleY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("catSubtitleW", ref catSubtitleW, 0.08, 1.0);
            ApplyAttentionLayoutOverride("catCardsX", ref catCardsX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("catCardsY", ref catCardsY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("catCardsW", ref catCardsW, 0.15, 1.0);
            // Planis Comparateur (lead v3) : le cadre suit cmpFrameX/Y/W/H
            cmpFrameManaged = hubPolicy.ContainsKey("cmpFrameX");
            // Only cmpFrameX decides the managed flag; the other frame keys update their fields
            // even while it stays false.
            ApplyAttentionLayoutOverride("cmpFrameX", ref cmpFrameX, 0.0, 0.90);
            ApplyAttentionLayoutOverride("cmpFrameY", ref cmpFrameY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("cmpFrameW", ref cmpFrameW, MinSlideTransitionSeconds, 1.0);
            ApplyAttentionLayoutOverride("cmpFrameH", ref cmpFrameH, MinSlideTransitionSeconds, 1.0);
            // Planis Recommandation (lead v3) : le cadre suit recoFrameX/Y/W/H
            recoFrameManaged = hubPolicy.ContainsKey("recoFrameX");
            // Same pattern for the recommendation frame, keyed on recoFrameX.
            ApplyAttentionLayoutOverride("recoFrameX", ref recoFrameX, 0.0, 0.90);
            ApplyAttentionLayoutOverride("recoFrameY", ref recoFrameY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("recoFrameW", ref recoFrameW, MinSlideTransitionSeconds, 1.0);
            ApplyAttentionLayoutOverride("recoFrameH", ref recoFrameH, MinSlideTransitionSeconds, 1.0);
            ApplyAttentionLayoutOverride("slideGammesX", ref slideGammesX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("slideGammesY", ref slideGammesY, 0.0, 0.92);
            ApplyAttentionLayoutOverride("slideGammesW", ref slideGammesWidth, 0.08, 0.90);
            ApplyAttentionLayoutOverride("detVisualX", ref hubVisualX, 0.0, 0.95);
            ApplyAttentionLayoutOverride("detVisualY", ref hubVisualY, 0.0, 0.90);
            ApplyAttentionLayoutOverride("detVisualW", ref hubVisualW, 0.05, 1.0);
            // Either price coordinate marks the position as customized. The flag is never cleared
            // here, so a later publication without these keys keeps it set.
            bool parsedPricePosition = false;
            double parsedPriceX, parsedPriceY;
            if (hubPolicy.TryGetValue("detPriceX", out raw) && TryParseFlexibleDouble(raw, out parsedPriceX)) { pricePopoutX = ClampDouble(parsedPriceX, 0.0, 0.95); parsedPricePosition = true; }
            if (hubPolicy.TryGetValue("detPriceY", out raw) && TryParseFlexibleDouble(raw, out parsedPriceY)) { pricePopoutY = ClampDouble(parsedPriceY, 0.0, 0.90); parsedPricePosition = true; }
            if (parsedPricePosition) pricePopoutPositionCustomized = true;
            // Logs the resolved main page ("(derivee)" when empty), the rest state, the category
            // click target and whether the gammes button shows.
            LogLine("[Parcours] page principale=" + (NormalizeMainPage(mainPage).Length > 0 ? NormalizeMainPage(mainPage) : "(derivee)") + " -> " + RestStateFor(mainPage, homeCategoriesEnabled, idleReturnEnabled, attentionSlideEnabled) + " ; clic gamme=" + categoryOpens + " ; bouton gammes=" + (ShouldShowGammesButton(slideGammesButtonPolicy, homeCategoriesEnabled, attentionSlideEnabled) ? "oui" : "non") + " (accueil gammes=" + (homeCategoriesEnabled ? "oui" : "non") + ", page d'accroche=" + (attentionSlideEnabled ? "oui" : "non") + ")");
        }

        /// <summary>
        /// Page principale servie par le hub : "accroche" (slide d'appel), "accueil-gammes" ou
        /// "fiche-produit", with English and short aliases. Anything else gives "", meaning the
        /// rest page is derived from the other settings. Normalizing twice gives the same value.
        /// </summary>
        private static string NormalizeMainPage(string raw)
        {
            // Example: " Category_Home " becomes "category-home" and maps to "accueil-gammes", and
            // "Attract Loop" becomes "attract-loop" and maps to "accroche".
            string v = (raw ?? "").Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
            switch (v)
            {
                case "accroche":
                case "page-accroche":
                case "attract":
                case "attractloop":
                case "attract-loop":
                case "slide":
                case "idle":
                    return "accroche";
                case "accueil-gammes":
                case "gammes":
                case "accueil":
                case "categories":
                case "category":
                case "categoryhome":
                case "category-home":
                    return "accueil-gammes";
                case "fiche-produit":
                case "fiche":
                case "produit":
                case "product":
                case "productbrowse":
                case "product-browse":
                    return "fiche-produit";
                default:
                    return "";
            }
        }

        // Clic sur une gamme : "comparateur" ou "fiche" (defaut, y compris valeur inconnue).
        private static string NormalizeCategoryOpens(string raw)
        {
            // Unlike NormalizeMainPage, underscores and spaces are not replaced. Example: "
            // Comparator " gives "comparateur", and "" gives "fiche".
            switch ((raw ?? "").Trim().ToLowerInvariant())
            {
                case "comparateur":
                case "comparer":
                case "comparaison":
                case "comparator":
                case "compare":
                    return "comparateur";
                default:
                    return "fiche";
            }
        }

        /// <summary>
        /// The "gammes" button lives on the attract slide and leads to the category home, so it
        /// needs both. Policy 0 hides it, 1 shows it, -1 (auto, the default) shows it.
        /// </summary>
        private static bool ShouldShowGammesButton(int policy, bool homeCategoriesEnabled, bool attentionSlideEnabled)
        {
            // Example: category home and attract slide both on with policy 0 gives false, and with
            // either one off the policy does not matter.
            if (!homeCategoriesEnabled || !attentionSlideEnabled) return false;
            return policy != 0;
        }

        /// <summary>
        /// Shared parse-and-clamp helper for every placement key. An absent or unparsable value
        /// leaves the field, and so the caller's default, unchanged.
        /// </summary>
        private void ApplyAttentionLayoutOverride(string key, ref double field, double lo, double hi)
        {
            string raw;
            double parsed;
            if (hubPolicy.TryGetValue(key, out raw) && TryParseFlexibleDouble(raw, out parsed)) field = ClampDouble(parsed, lo, hi);
        }

        private Dictionary<string, string> ParseHubPolicy(string manifest)
        {
            // Case-insensitive, so a key listed as "MainPage" is also found by a lookup for
            // "mainPage".
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string keysStr;
            // Without a policyKeys entry the map stays empty and no setting is overridden.
            if (!TryExtractJsonString(manifest, "policyKeys", out keysStr)) return result;
            string keys = SafeTrim(keysStr);
            foreach (string rawKey in keys.Split(','))
            {
                string k = SafeTrim(rawKey);
                if (k.Length == 0) continue;
                // Example: policyKeys "comparator, mainPage" leads to lookups of
                // "policyComparator" and "policyMainPage", stored under "comparator" and
                // "mainPage". Only the first letter is upper-cased, and the rest keeps its case.
                string camelKey = "policy" + char.ToUpperInvariant(k[0]) + k.Substring(1);
                string value;
                // A listed key with no value in the manifest is not added, so it neither overrides
                // nor locks; a key listed twice keeps the last value read.
                if (TryExtractJsonString(manifest, camelKey, out value)) result[k] = SafeTrim(value);
            }
            return result;
        }
    }
}
