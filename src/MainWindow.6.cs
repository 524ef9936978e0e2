/*
 * Runs two overlays of the kiosk window: a guided recommendation flow and a price-ordered
 * comparator for products of the same family. The recommendation flow records one answer per step
 * in two parallel lists, moves `recoIndex` forward or back, and redraws through `RenderRecoStep`.
 * Once the answers are in, `RenderRecoResults` passes them with the attribute weights to
 * `RecommendProducts` and shows one card per result. The comparator collects the active products
 * of the selected product's family and builds a grid with one column per product, one row per
 * feature and a product row at the bottom. A few helpers stop or build looping image animations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Passed as the source to `TrackEvent` and stored in `pendingOpenSource`, so that opening
        /// a product sheet can be tagged as coming from the recommendation flow.
        /// </summary>
        internal const string OpenSourceReco = "reco";
        private Grid comparatorLayer;
        private StackPanel comparatorContent;
        /// <summary>
        /// Index of the current question step. Back lowers it and `AnswerReco` raises it.
        /// </summary>
        private int recoIndex;
        /// <summary>
        /// Kept parallel to `recoAnswerValues`: entry i of each list forms one answer pair. Both
        /// lists are always added to or trimmed together.
        /// </summary>
        private readonly List<string> recoAnswerKeys;
        private readonly List<string> recoAnswerValues;

        /// <summary>
        /// Builds the navigation row shown under a question. It contains a Back button only after
        /// the first step, plus a Home button.
        /// </summary>
        private Panel BuildRecoNav(int total)
        {
            var nav = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };

            if (recoIndex > 0)
            {
                var back = RecoChoice("‹ Retour");
                back.FontSize = 18;
                back.Background = new SolidColorBrush(Color.FromArgb(120, 40, 22, 104));
                back.Click += delegate
                {
                    // The index is checked again because the handler runs at click time, when
                    // `recoIndex` may no longer match the value at build time.
                    if (recoIndex > 0)
                    {
                        recoIndex--;
                        // Drops the answer for the step being revisited and every later one. For
                        // example, at step 3 with 3 answers, Back sets the index to 2 and removes
                        // one entry, leaving the answers for steps 0 and 1.
                        if (recoAnswerKeys.Count > recoIndex)
                        {
                            recoAnswerKeys.RemoveRange(recoIndex, recoAnswerKeys.Count - recoIndex);
                            recoAnswerValues.RemoveRange(recoIndex, recoAnswerValues.Count - recoIndex);
                        }
                        RenderRecoStep();
                    }
                };
                nav.Children.Add(back);
            }

            var home = RecoChoice("⌂ Accueil");
            home.FontSize = 18;
            home.Background = new SolidColorBrush(Color.FromArgb(120, 40, 22, 104));
            // Home closes the overlay before showing the category home, so the two screens never
            // show at the same time.
            home.Click += delegate { HideReco(); ShowCategoryHome(); };
            nav.Children.Add(home);

            return nav;
        }

        // Choix "interne" : enregistre la paire (critère courant, valeur) et passe à la suivante
        private void AnswerReco(string key, string value)
        {
            // Adding the pair and then incrementing keeps the answer count equal to `recoIndex`,
            // as long as Back is the only code that removes answers.
            recoAnswerKeys.Add(key);
            recoAnswerValues.Add(value);
            recoIndex++;
            RenderRecoStep();
        }

        private void RenderRecoResults()
        {
            // Weights are keyed case-insensitively. If two attribute refs share a key, the later
            // one overwrites the earlier weight.
            var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var attr in attributeRefs)
            {
                weights[attr.Key] = attr.Weight;
            }

            // The answer lists, the weight map and the argument 3 go to `RecommendProducts`, whose
            // returned list drives every card below.
            var results = RecommendProducts(products, recoAnswerKeys, recoAnswerValues, weights, 3);

            recoTitle.Text = "Notre sélection";
            recoStep.Text = results.Count > 0
                ? "Classée selon vos réponses."
                : "Aucun produit ne correspond à toutes vos réponses.";
            recoContent.Children.Clear();

            // The count is formatted with the invariant culture, so the JSON payload reads, for
            // example, {"results":2} without locale-specific digits.
            TrackEvent("reco_completed", OpenSourceReco, "", 0, "{\"results\":" + results.Count.ToString(CultureInfo.InvariantCulture) + "}");

            if (results.Count == 0)
            {
                recoContent.Children.Add(new TextBlock
                {
                    Text = "Essayez avec moins de critères, ou parcourez les gammes.",
                    Foreground = Solid("#C9B8F0"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                });
            }

            // Builds one card per result: the product name, the criteria it matched, and a button
            // that opens its sheet.
            foreach (var result in results)
            {
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(150, 40, 22, 104)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(20, 16, 20, 16),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                var s = new StackPanel();
                card.Child = s;

                s.Children.Add(new TextBlock
                {
                    Text = result.Product.Name ?? "",
                    Foreground = Solid("#FFFFFF"),
                    FontSize = 26,
                    FontWeight = FontWeights.Bold
                });

                var labels = new List<string>();
                foreach (var key in result.Matched)
                {
                    var attr = FindAttributeRef(key, false);
                    // Shows the attribute's label when one is found and not blank; otherwise it
                    // falls back to the raw key.
                    labels.Add(attr != null && !string.IsNullOrWhiteSpace(attr.Label) ? attr.Label : key);
                }
                s.Children.Add(new TextBlock
                {
                    Text = labels.Count > 0 ? "Correspond à : " + String.Join(", ", labels.ToArray()) : "Proposé par défaut",
                    Foreground = Solid("#C9B8F0"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 10)
                });

                var open = RecoChoice("Voir la fiche");
                open.FontSize = 18;
                // The product is copied into a local so the click handler has its own reference.
                // The list index is looked up at click time, when the list may have changed.
                DemoProduct captured = result.Product;
                open.Click += delegate
                {
                    HideReco();
                    int idx = products.IndexOf(captured);
                    // If the product is no longer in `products`, the overlay is still hidden but
                    // no sheet opens.
                    if (idx >= 0)
                    {
                        HandleKioskEvent(KioskEvent.ProductSlideClicked);
                        // The source is set before `SelectProduct` so the sheet-opening code can
                        // read it.
                        pendingOpenSource = OpenSourceReco;
                        SelectProduct(idx, true);
                        PauseExploreRotationForInteraction();
                    }
                };
                s.Children.Add(open);

                recoContent.Children.Add(card);
            }

            var navWrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };

            var again = RecoChoice("↺ Recommencer");
            again.FontSize = 18;
            again.Background = new SolidColorBrush(Color.FromArgb(120, 40, 22, 104));
            // Restart calls `ShowReco` to begin the flow again.
            again.Click += delegate { ShowReco(); };
            navWrap.Children.Add(again);

            var home = RecoChoice("⌂ Accueil");
            home.FontSize = 18;
            home.Background = new SolidColorBrush(Color.FromArgb(120, 40, 22, 104));
            home.Click += delegate { HideReco(); ShowCategoryHome(); };
            navWrap.Children.Add(home);

            recoContent.Children.Add(navWrap);
        }

        /// <summary>
        /// Sort key by public price. A null product or a price that `TryParsePriceValue` cannot
        /// read gets `double.MaxValue`, so such products sort last.
        /// </summary>
        private double ComparePrice(DemoProduct p)
        {
            double v;
            return p != null && TryParsePriceValue(p.PublicPrice, out v) ? v : double.MaxValue;
        }

        // Produits d'une gamme, du moins cher au plus cher (Prix public).
        private List<DemoProduct> ComparableProducts(DemoProduct p)
        {
            // Family keys are compared with `==`, so the match is case-sensitive. The list holds
            // only active products and includes `p` itself when it is active.
            var key = FamilyKeyOf(p);
            var list = new List<DemoProduct>();
            foreach (int idx in GetActiveProductIndices())
            {
                var other = products[idx];
                if (FamilyKeyOf(other) == key) list.Add(other);
            }
            // `List.Sort` is not stable, so products with equal prices can come out in any order.
            // The price is parsed again on every comparison.
            list.Sort((a, b) => ComparePrice(a).CompareTo(ComparePrice(b)));
            return list;
        }

        private void UpdateComparatorButtonVisibility()
        {
            if (comparerButton == null) return;
            // The button shows only when the comparator is enabled, the kiosk is browsing
            // products, the selection is valid, neither the category nor the admin overlay is
            // visible, and the family has at least two active products.
            bool show = comparatorEnabled
                        && kioskState == KioskState.ProductBrowse
                        && selectedIndex >= 0 && selectedIndex < products.Count
                        && (categoryLayer == null || categoryLayer.Visibility != Visibility.Visible)
                        && (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
                        && ComparableProducts(products[selectedIndex]).Count >= 2;
            comparerButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowComparator()
        {
            // Does nothing without the layer or a valid selection, and also returns below when
            // fewer than two products can be compared. This matches the button's visibility rule.
            if (comparatorLayer == null || selectedIndex < 0 || selectedIndex >= products.Count) return;
            var current = products[selectedIndex];
            var items = ComparableProducts(current);
            if (items.Count < 2) return;
            comparatorTitle.Text = "Comparer — " + FamilyDisplayName(FamilyKeyOf(current));
            BuildComparatorContent(items, current);
            comparatorLayer.Visibility = Visibility.Visible;
            NoteUiEffect();
            LogLine("[BellaDex] Comparateur ouvert : gamme " + FamilyKeyOf(current) + " (" + items.Count + " produits).");
        }

        private void HideComparator()
        {
            if (comparatorLayer != null && comparatorLayer.Visibility == Visibility.Visible)
            {
                comparatorLayer.Visibility = Visibility.Collapsed;
                NoteUiEffect();
            }
        }

        // Croisement : une ligne par caractéristique du comparateur, une colonne par produit.
        // Les caractéristiques proviennent de la configuration de la gamme, avec repli sur
        // l'union des libellés si aucune métrique de comparaison n'est renseignée pour la gamme.
        private void BuildComparatorContent(List<DemoProduct> items, DemoProduct current)
        {
            comparatorContent.Children.Clear();
            int n = items.Count;

            var labels = new List<string>();
            var seenLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Feature labels come from the family's configuration when it has any. Otherwise they
            // come from the products' own metrics. In both cases labels are trimmed and
            // deduplicated without regard to case.
            var configured = ComparatorMetricsForFamily(FamilyKeyOf(current));
            if (configured.Count > 0)
            {
                foreach (string raw in configured)
                {
                    string label = SafeTrim(raw);
                    if (label.Length == 0 || seenLabels.Contains(label)) continue;
                    seenLabels.Add(label);
                    labels.Add(label);
                }
            }
            else
            {
                // Repli : union des libellés des métriques présentes sur ces produits.
                foreach (var other in items)
                {
                    foreach (string raw in other.Metrics)
                    {
                        string key, value;
                        SplitMetric(raw, out key, out value);
                        key = SafeTrim(key);
                        // A metric key is kept only if that product has a non-empty value for it,
                        // and labels keep the order in which they are first seen.
                        if (key.Length == 0 || !ProductHasFeature(other, key) || seenLabels.Contains(key)) continue;
                        seenLabels.Add(key);
                        labels.Add(key);
                    }
                }
            }

            // Caractéristiques les moins affichées d'abord : les plus présentes finissent en bas.
            var presence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts how many compared products have a value for each label. A configured label
            // that no product fills gets 0 and yields an empty row.
            foreach (string lbl in labels)
            {
                int count = 0;
                foreach (var other in items) if (ProductHasFeature(other, lbl)) count++;
                presence[lbl] = count;
            }
            // The sort replaces the configured or first-seen order. For example, a label filled on
            // 1 product goes above one filled on 3, and labels with equal counts are ordered
            // alphabetically, ignoring case.
            labels.Sort((a, b) =>
            {
                int pa; if (!presence.TryGetValue(a, out pa)) pa = 0;
                int pb; if (!presence.TryGetValue(b, out pb)) pb = 0;
                return pa == pb ? string.Compare(a, b, StringComparison.OrdinalIgnoreCase) : pa.CompareTo(pb);
            });

            var grid = new Grid();
            // Each product column is 244 wide and each feature row 62 high. One auto-sized row is
            // added after them for the product cells.
            for (int c = 0; c < n; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(244) });
            for (int r = 0; r < labels.Count; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // ligne produit (image / nom / prix)

            // Cellules de valeur, ligne par ligne (les caractéristiques les moins affichées d'abord).
            for (int r = 0; r < labels.Count; r++)
            {
                string label = labels[r];
                for (int c = 0; c < n; c++)
                {
                    // A product with no value for this label leaves its grid slot empty rather
                    // than showing a placeholder.
                    if (!ProductHasFeature(items[c], label)) continue;
                    var cell = BuildFeatureCell(label, MetricValueForLabel(items[c], label), ReferenceEquals(items[c], current));
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }

            // Produits et prix en dernière ligne (Prix public)
            int lastRow = labels.Count;
            // The product row has index `labels.Count`, the auto-sized row added last, so products
            // and prices sit below every feature.
            for (int c = 0; c < n; c++)
            {
                var cell = BuildComparatorHeaderCell(items[c], ReferenceEquals(items[c], current));
                Grid.SetRow(cell, lastRow);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }

            comparatorContent.Children.Add(grid);
        }

        // Un produit « possède » une caractéristique s'il fournit là une valeur exploitable
        private bool ProductHasFeature(DemoProduct p, string label)
        {
            // Scans every metric, so a matching key counts only when its trimmed value is
            // non-empty. Keys are compared after trimming, ignoring case.
            foreach (string raw in p.Metrics)
            {
                string key, value;
                SplitMetric(raw, out key, out value);
                if (string.Equals(SafeTrim(key), label, StringComparison.OrdinalIgnoreCase) && SafeTrim(value).Length > 0) return true;
            }
            return false;
        }

        private Border BuildFeatureCell(string label, string value, bool isCurrent)
        {
            // The current product's cells get a tinted background and a yellow border of width
            // `BorderMid`. Other cells are faint white with a 1-pixel border.
            var cell = new Border
            {
                Margin = new Thickness(4, 3, 4, 3),
                Padding = new Thickness(13, 7, 13, 7),
                CornerRadius = new CornerRadius(6),
                Background = isCurrent ? SolidWithAlpha(DefaultButtonGradientStartColor, 165) : SolidWithAlpha("#FFFFFF", 26),
                BorderBrush = isCurrent ? Solid("#FFF071") : SolidWithAlpha("#FFFFFF", 46),
                BorderThickness = new Thickness(isCurrent ? BorderMid : 1)
            };
            var stack = new StackPanel();
            cell.Child = stack;
            stack.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(),
                Foreground = Solid("#E4D7FF"),
                FontSize = GeoRefreshHours,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stack.Children.Add(new TextBlock
            {
                Text = value,
                Foreground = Solid("#FFFFFF"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            return cell;
        }

        private Border BuildComparatorHeaderCell(DemoProduct p, bool isCurrent)
        {
            // Uses the same highlighting rule as `BuildFeatureCell`, with lighter alphas and a
            // 2-pixel border for the current product.
            var cell = new Border
            {
                Padding = new Thickness(10, GeoRefreshHours, 10, GeoRefreshHours),
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(GeoRefreshHours),
                Background = isCurrent ? SolidWithAlpha(DefaultButtonGradientStartColor, 90) : SolidWithAlpha("#FFFFFF", FontBody),
                BorderBrush = isCurrent ? Solid("#FFF071") : SolidWithAlpha("#FFFFFF", 40),
                BorderThickness = new Thickness(isCurrent ? 2 : 1)
            };
            var stack = new StackPanel();
            cell.Child = stack;
            var image = new Image { Height = DeviceMissingRepeatMinutes, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 8) };
            // The image comes from `LoadProductImageOrPlaceholder`.
            image.Source = LoadProductImageOrPlaceholder(p.ImageFile);
            stack.Children.Add(image);
            stack.Children.Add(new TextBlock
            {
                Text = p.Name,
                Foreground = Solid("#FFFFFF"),
                FontSize = PriceFontSmall,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            string price = SafeTrim(p.PublicPrice);
            stack.Children.Add(new TextBlock
            {
                Text = price.Length > 0 ? price : "—",
                Foreground = Solid("#FFF071"),
                FontSize = PriceFontSmall,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });
            return cell;
        }

        private string MetricValueForLabel(DemoProduct p, string label)
        {
            // Returns the trimmed value of the first metric whose trimmed key matches the label,
            // ignoring case. It returns a dash when no key matches.
            foreach (string raw in p.Metrics)
            {
                string key, value;
                SplitMetric(raw, out key, out value);
                if (string.Equals(SafeTrim(key), label, StringComparison.OrdinalIgnoreCase)) return SafeTrim(value);
            }
            return "—";
        }

        // Première valeur numérique d'une chaîne (ex. "1.4 GHz" → 1.4). false si aucune.
        private static bool TryExtractNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // Commas become dots before matching, so "1,4 GHz" reads as 1.4 and "-3 dB" as -3.
            // Only the first number in the string is taken.
            var m = Regex.Match(s.Replace(",", "."), @"-?\d+(\.\d+)?");
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Caractéristiques du comparateur pour une gamme, dans l'ordre configuré.
        private List<string> ComparatorMetricsForFamily(string family)
        {
            var result = new List<string>();
            // Every category ref whose key matches the family, ignoring case, adds its
            // comma-separated labels, so several matching refs are concatenated. Duplicates are
            // removed later, in `BuildComparatorContent`.
            foreach (var cat in categoryRefs)
            {
                if (!string.Equals(cat.Key, family, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(cat.CompareMetrics)) continue;
                foreach (string part in cat.CompareMetrics.Split(','))
                {
                    string label = SafeTrim(part);
                    if (label.Length > 0) result.Add(label);
                }
            }
            return result;
        }

        private void StopProductImageMotion(ProductImageMotionState state)
        {
            // Passing null removes each running animation. Without this, the animated values would
            // keep overriding the local values assigned below.
            state.Translate.BeginAnimation(TranslateTransform.XProperty, null);
            state.Translate.BeginAnimation(TranslateTransform.YProperty, null);
            state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            state.Rotate.BeginAnimation(RotateTransform.AngleProperty, null);

            // Resets every transform to identity: no offset, scale 1 and angle 0.
            state.Translate.X = 0;
            state.Translate.Y = 0;
            state.Scale.ScaleX = 1;
            state.Scale.ScaleY = 1;
            state.Rotate.Angle = 0;
        }

        private DoubleAnimation BuildLoopAnimation(double from, double to, double seconds)
        {
            // Runs from `from` to `to` and back forever with a sine ease, so one full cycle lasts
            // twice the duration. The duration is clamped between `BorderMid` and `PriceFontSmall`
            // seconds.
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromSeconds(ClampDouble(seconds, BorderMid, PriceFontSmall)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
        }
    }
}
