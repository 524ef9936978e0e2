/*
 * Decodes and encodes the product attribute blob, and ranks active, non-hidden products against
 * quiz answers by weighted attribute matches. A placement value ("featured", "catalog" or
 * "hidden") decides whether a product is proposed and which of its video files the detail page
 * uses. Background rendering runs from RenderBackgroundMedia through ResolveVideoPath and
 * SetVideo, then fades the video in with FadeInVideoWhenReady once the media opens; without a
 * video file it shows a background image instead. Small builders turn "label|value" and
 * "title|body" strings into metric chips and bullet rows. The style helpers map the French labels
 * shown in the UI to lowercase canonical values and back, and keep typographyFontCache, which
 * RefreshTypographyFontCache rebuilds from the font folder and which TypographyOptions and
 * ResolveTypographyFontOption read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decode a serialised attribute blob back into a dictionary.
        /// Inverse of <see cref="EncodeAttributes"/>.
        /// </summary>
        internal static Dictionary<string, List<string>> DecodeAttributes(string blob)
        {
            // Keys compare case-insensitively, so "Color=Red|color=Blue" keeps only the later
            // pair, with the single value Blue.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(blob)) return map;
            // The key ends at the first '=' of each pair, so a value may itself contain '='.
            foreach (var pair in blob.Split('|'))
            {
                int eq = pair.IndexOf('=');
                // An eq of -1 (no '=') or 0 (the pair starts with '=') skips the pair, because it
                // has no key.
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                var vals = new List<string>();
                foreach (var v in pair.Substring(eq + 1).Split(','))
                {
                    string trimmed = v.Trim();
                    // Blank values are dropped. The duplicate check is case-sensitive, so "Red,
                    // red ,Red" gives [Red, red].
                    if (trimmed.Length > 0 && !vals.Contains(trimmed)) vals.Add(trimmed);
                }
                // A key whose values are all blank, as in "Size=", is left out rather than stored
                // with an empty list.
                if (vals.Count > 0) map[key] = vals;
            }
            return map;
        }
        internal static string EncodeAttributes(Dictionary<string, List<string>> map)
        {
            // A null or empty map encodes to "", which DecodeAttributes turns back into an empty
            // map.
            if (map == null || map.Count == 0) return "";
            var keys = new List<string>(map.Keys);
            // Sorting the keys makes the output independent of dictionary order: keys "size" and
            // "Color" are written Color first.
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            foreach (var k in keys)
            {
                var vals = map[k];
                if (vals == null || vals.Count == 0) continue;
                var cleaned = new List<string>();
                foreach (var v in vals)
                {
                    // Separators inside a value become spaces so they cannot split the blob on
                    // decode, e.g. "a|b" becomes "a b". Null entries become "" and are dropped.
                    string trimmed = (v ?? "").Replace('|', ' ').Replace(',', ' ').Trim();
                    if (trimmed.Length > 0 && !cleaned.Contains(trimmed)) cleaned.Add(trimmed);
                }
                if (cleaned.Count == 0) continue;
                // '|' and '=' in a key become spaces, so the key ends at the '=' added here. A key
                // that trims to nothing yields "=..." and DecodeAttributes skips it.
                parts.Add(k.Replace('|', ' ').Replace('=', ' ').Trim() + "=" + string.Join(",", cleaned.ToArray()));
            }
            // Example: {"Size": ["M", "L"], "color": ["a|b"]} encodes to "color=a b|Size=M,L".
            return string.Join("|", parts.ToArray());
        }

        /// <summary>Does this product carry value v on attribute key? OrdinalIgnoreCase on both.</summary>
        internal static bool ProductHasAttribute(DemoProduct p, string key, string value)
        {
            // A null product, a missing attribute map or an empty key never matches.
            if (p == null || p.Attributes == null || string.IsNullOrEmpty(key)) return false;
            List<string> vals;
            if (!p.Attributes.TryGetValue(key, out vals) || vals == null) return false;
            // Values compare ignoring case, so the answer "red" matches a stored "Red".
            for (int i = 0; i < vals.Count; i++) if (string.Equals(vals[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Rank active products against quiz answers; a hidden one (placement "hidden") is never
        /// proposed. For each active product count the answered
        /// attributes it matches; score = sum of weights (or 1 per match). When weights is null or missing
        /// a key, every match counts 1. Sort by score desc, then name asc, then keep the first limit
        /// entries when limit is positive. Products with zero matches are dropped.
        /// </summary>
        internal static List<RecoResult> RecommendProducts(IList<DemoProduct> items, IList<string> answerKeys, IList<string> answerValues, IDictionary<string, double> weights, int limit)
        {
            List<RecoResult> results = new List<RecoResult>();
            // Null inputs give an empty list, not an exception.
            if (items == null || answerKeys == null || answerValues == null) return results;
            // Keys and values pair by index, and only up to the shorter list; extra entries in the
            // longer one are ignored.
            int n = Math.Min(answerKeys.Count, answerValues.Count);
            for (int i = 0; i < items.Count; i++)
            {
                DemoProduct p = items[i];
                // Inactive and hidden products are never scored, whatever their attributes.
                if (p == null || !p.IsActive || IsHiddenProduct(p)) continue;
                RecoResult r = new RecoResult();
                r.Product = p;
                r.Score = 0.0;
                for (int k = 0; k < n; k++)
                {
                    string ak = answerKeys[k];
                    string av = answerValues[k];
                    // An empty answer means the question was skipped. A key repeated in answerKeys
                    // is tested, and can be counted, once per occurrence.
                    if (string.IsNullOrEmpty(av)) continue;
                    if (!ProductHasAttribute(p, ak, av)) continue;
                    r.Matched.Add(ak);
                    double w;
                    // Example: answers color=red and size=M, weights {color: 2.5}, and a product
                    // with both values scores 2.5 + 1.0 = 3.5 with Matched [color, size].
                    r.Score += (weights != null && weights.TryGetValue(ak, out w)) ? w : 1.0;
                }
                // Products with no matching answer are left out of the results entirely.
                if (r.Matched.Count > 0) results.Add(r);
            }
            // Higher scores come first, and ties order by product name ignoring case. List.Sort is
            // not stable, so the order of entries with the same score and name is not fixed.
            results.Sort(new Comparison<RecoResult>(delegate (RecoResult x, RecoResult y)
            {
                int cmp = y.Score.CompareTo(x.Score);
                if (cmp != 0) return cmp;
                return string.Compare(x.Product.Name ?? "", y.Product.Name ?? "", StringComparison.OrdinalIgnoreCase);
            }));
            // A limit of zero or less keeps every result. A limit of 3 on 5 results removes the
            // last 2.
            if (limit > 0 && results.Count > limit) results.RemoveRange(limit, results.Count - limit);
            return results;
        }

        /// <summary>
        /// The video to check for a product: empty for a hidden product, otherwise the
        /// video its detail page shows (see <see cref="EffectiveDetailVideo"/>).
        /// </summary>
        internal static string VideoToVerify(DemoProduct p)
        {
            // A hidden product has no video to check, even if its video fields are filled.
            if (p == null || NormalizePlacement(p.Placement) == "hidden") return "";
            return EffectiveDetailVideo(p);
        }

        /// <summary>
        /// The video a product shows on its detail page: its range video when placed in
        /// the catalog, otherwise its own video file. Never null.
        /// </summary>
        internal static string EffectiveDetailVideo(DemoProduct p)
        {
            if (p == null) return "";
            // A catalog product uses its range video. A featured product, including one whose
            // placement is blank or unknown, uses its own file.
            if (NormalizePlacement(p.Placement) == "catalog")
            {
                return p.VideoGammeFile ?? "";
            }
            return p.VideoFile ?? "";
        }

        /// <summary>
        /// Placement of a product: "featured" (main loop, also written "home"), "catalog" (only in
        /// its range) or "hidden". Blank or unknown values are "featured", the product default.
        /// </summary>
        internal static string NormalizePlacement(string placement)
        {
            // Trimming and invariant lowercasing let " Caché " and "CATALOGUE" match, giving
            // "hidden" and "catalog".
            switch ((placement ?? "").Trim().ToLowerInvariant())
            {
                case "catalog":
                case "catalogue":
                    return "catalog";
                case "hidden":
                case "masque":
                case "masqué":
                case "cache":
                case "caché":
                    return "hidden";
                default:
                    return "featured";
            }
        }

        internal static bool IsFeaturedProduct(DemoProduct p)
        {
            // Any placement that NormalizePlacement does not recognise counts as featured here.
            return p != null && NormalizePlacement(p.Placement) == "featured";
        }

        internal static bool IsHiddenProduct(DemoProduct p)
        {
            return p != null && NormalizePlacement(p.Placement) == "hidden";
        }
        /// <summary>
        /// videoDir is the folder that ResolveVideoPath combines with each requested video file
        /// name.
        /// </summary>
        private readonly string videoDir;
        /// <summary>
        /// NormalizeSlideTransitionStyle also accepts these two "none" words as the "none"
        /// transition.
        /// </summary>
        internal const string AttentionAnimNone = "aucune";
        internal const string AttentionFxNone = "aucun";
        private readonly string fontDir;
        /// <summary>
        /// Maps a display label to a font face from the font folder. RefreshTypographyFontCache
        /// clears and refills it.
        /// </summary>
        private readonly Dictionary<string, TypographyFontOption> typographyFontCache;
        private string buttonStyle;
        private string globalBackgroundFile;
        /// <summary>
        /// A value of zero or more overrides every product's VideoOpacity; a negative value lets
        /// each product use its own.
        /// </summary>
        private double globalVideoFade;
        // --- Vidéo + fond (live or off-screen) ---

        private void RenderBackgroundMedia(MediaElement video, Image fallbackImage, DemoProduct product, string videoFile, bool playVideo)
        {
            // With globalVideoFade negative, a product VideoOpacity of -1 becomes 0.32 and 1.4
            // goes to ClampDouble with bounds 0 and 1. The product must not be null on this path
            // or on the image path below.
            double videoFadeOpacity = globalVideoFade >= 0
                ? ClampDouble(globalVideoFade, 0.0, 1.0)
                : ClampDouble(product.VideoOpacity < 0 ? 0.32 : product.VideoOpacity, 0.0, 1.0);
            // Removing any running opacity animation first lets the local Opacity set next take
            // effect, since an active animation would override it.
            video.BeginAnimation(OpacityProperty, null);
            video.Opacity = videoFadeOpacity;
            if (fallbackImage != null) fallbackImage.Opacity = videoFadeOpacity;

            // A null path means the name was blank or the file is not in videoDir.
            string videoPath = ResolveVideoPath(videoFile);
            if (videoPath != null)
            {

                // The fallback image is cleared while a video is shown, so the two are not
                // displayed together.
                if (fallbackImage != null)
                {
                    fallbackImage.Source = null;
                    fallbackImage.Visibility = Visibility.Collapsed;
                }

                string currentVideoPath = video.Source != null && video.Source.IsFile ? video.Source.LocalPath : null;
                // If the same file (by full path, ignoring case) is already visible and should
                // play, returning here leaves playback running instead of restarting it.
                if (playVideo && currentVideoPath != null &&
                    string.Equals(Path.GetFullPath(currentVideoPath), Path.GetFullPath(videoPath), StringComparison.OrdinalIgnoreCase) &&
                    video.Visibility == Visibility.Visible)
                {
                    return;
                }

                // The video starts transparent, and FadeInVideoWhenReady raises it to the target
                // opacity after MediaOpened.
                video.Opacity = 0.0;
                SetVideo(video, videoPath, playVideo);
                FadeInVideoWhenReady(video, videoFadeOpacity);
                return;
            }

            // The log line appears only when a file name was given but could not be found, not
            // when no video was set.
            if (!string.IsNullOrWhiteSpace(videoFile))
            {
                LogLine("[BellaDex] RenderBackgroundMedia : video introuvable " + videoFile);
            }
            // With no usable video, the element is stopped and collapsed. The background image
            // uses the product's file, with globalBackgroundFile passed to DefaultIfBlank as the
            // fallback.
            SetVideo(video, null, false);
            SetBackgroundImage(fallbackImage, DefaultIfBlank(product.BackgroundFile, globalBackgroundFile));
        }

        private void FadeInVideoWhenReady(MediaElement video, double targetOpacity)
        {
            // The handler removes itself on its first run, so each call fades in only the next
            // opened media, not later source changes.
            RoutedEventHandler onOpened = null;
            onOpened = delegate
            {
                video.MediaOpened -= onOpened;
                DoubleAnimation fade = new DoubleAnimation(0.0, targetOpacity, new Duration(TimeSpan.FromMilliseconds(320)));
                fade.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                // With FillBehavior.Stop the animated value is released at the end. Completed then
                // clears the animation and sets the final Opacity as a local value, so later
                // direct assignments work.
                fade.FillBehavior = FillBehavior.Stop;
                fade.Completed += delegate
                {
                    video.BeginAnimation(OpacityProperty, null);
                    video.Opacity = targetOpacity;
                };
                video.BeginAnimation(OpacityProperty, fade);
            };
            video.MediaOpened += onOpened;
        }

        private void SetBackgroundImage(Image image, string fileName)
        {
            // A null image does nothing, which lets callers pass no fallback image.
            if (image == null) return;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                return;
            }

            image.Source = LoadImage(fileName);
            // The image is shown only if LoadImage returned a source.
            image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetVideo(MediaElement element, string path, bool play)
        {
            // Stopping first ends the old playback before the source is replaced or cleared.
            element.Stop();
            if (string.IsNullOrEmpty(path))
            {
                element.Source = null;
                element.Visibility = Visibility.Collapsed;
                return;
            }

            // This check repeats the one in ResolveVideoPath because SetVideo can be called with
            // any path. A missing file is logged and the element is hidden.
            if (!File.Exists(path))
            {
                LogLine("[BellaDex] SetVideo : video introuvable " + path);
                element.Source = null;
                element.Visibility = Visibility.Collapsed;
                return;
            }

            element.Source = new Uri(path);
            // Rewinding makes a reused element start the new file from its beginning.
            element.Position = TimeSpan.Zero;
            element.Visibility = Visibility.Visible;
            if (play) element.Play();
        }

        private string ResolveVideoPath(string fileName)
        {
            // null si le fichier demandé est absent, jamais de fallback silencieux.
            if (string.IsNullOrEmpty(fileName)) return null;
            // Path.Combine returns fileName unchanged when it is rooted, so an absolute path is
            // checked as given rather than under videoDir.
            string requested = Path.Combine(videoDir, fileName);
            if (!File.Exists(requested)) return null;
            return requested;
        }

        // --- Helpers UI ---

        private Border BuildMetric(string text)
        {
            string label;
            string value;
            // Example: "Battery|12 h" becomes the label "BATTERY" over the value "12 h".
            SplitMetric(text, out label, out value);

            Border border = new Border();
            border.Background = SolidWithAlpha("#FFFFFF", 44);
            border.BorderBrush = Solid("#F7E9FF");
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(6);
            border.Padding = new Thickness(13, 8, 13, 9);
            border.Margin = new Thickness(0, 0, 10, 0);

            StackPanel panel = new StackPanel();
            border.Child = panel;

            TextBlock labelText = new TextBlock();
            labelText.Text = label.ToUpperInvariant();
            labelText.Foreground = Solid("#F3D9FF");
            labelText.FontSize = 12;
            labelText.FontWeight = FontWeights.Bold;
            panel.Children.Add(labelText);

            TextBlock valueText = new TextBlock();
            valueText.Text = value;
            valueText.Foreground = Brushes.White;
            valueText.FontSize = 16;
            valueText.FontWeight = FontWeights.Bold;
            valueText.Margin = new Thickness(0, 2, 0, 0);
            panel.Children.Add(valueText);
            return border;
        }

        private void SplitMetric(string text, out string label, out string value)
        {
            // The count of 2 splits only at the first '|': "A|B|C" gives label "A" and value
            // "B|C". The text must not be null.
            string[] parts = text.Split(new char[] { '|' }, 2);
            if (parts.Length == 2)
            {
                label = parts[0].Trim();
                value = parts[1].Trim();
            }
            else
            {
                // Text without '|' gets the generic label "Feature", with the whole text as its
                // value.
                label = "Feature";
                value = text;
            }
        }

        private void SplitFeature(string text, out string title, out string body)
        {
            // An explicit '|' wins over the colon and word rules below.
            string[] parts = text.Split(new char[] { '|' }, 2);
            if (parts.Length == 2)
            {
                title = parts[0].Trim();
                body = parts[1].Trim();
                return;
            }

            int colon = text.IndexOf(':');
            // The colon counts only if it is not the first character and falls in the first 36
            // characters: "Battery: 12 h" gives title "Battery" and body "12 h".
            if (colon > 0 && colon < 36)
            {
                title = text.Substring(0, colon).Trim();
                body = text.Substring(colon + 1).Trim();
                return;
            }

            // Otherwise the title is up to the first three words with trailing dots removed, and
            // the body keeps the full text: "Very light." gives title "Very light" and body "Very
            // light.".
            string[] words = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int titleWords = Math.Min(3, words.Length);
            title = string.Join(" ", SubArray(words, 0, titleWords)).TrimEnd('.');
            body = text;
        }

        private string[] SubArray(string[] source, int index, int length)
        {
            // Callers must keep index + length within source; SplitFeature passes at most
            // words.Length.
            string[] result = new string[length];
            Array.Copy(source, index, result, 0, length);
            return result;
        }

        private UIElement BuildBullet(string text, int fontSize)
        {
            string title;
            string body;
            // The title and body come from the same '|', colon or first-words rule as
            // SplitFeature.
            SplitFeature(text, out title, out body);

            Grid row = new Grid();
            row.Margin = new Thickness(0, 0, 0, 11);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border dot = new Border();
            dot.Width = 9;
            dot.Height = 9;
            // A corner radius of half the 9-pixel size makes the dot a circle.
            dot.CornerRadius = new CornerRadius(4.5);
            dot.Background = Solid("#FFF071");
            dot.VerticalAlignment = VerticalAlignment.Top;
            // The top margin of 8 lines the dot up with the first text line instead of the row's
            // top edge.
            dot.Margin = new Thickness(0, 8, 13, 0);
            Grid.SetColumn(dot, 0);
            row.Children.Add(dot);

            TextBlock textBlock = new TextBlock();
            textBlock.Foreground = Brushes.White;
            textBlock.FontSize = fontSize;
            textBlock.TextWrapping = TextWrapping.Wrap;
            // The line height follows the font size plus 7 px, so wrapped lines keep even spacing
            // at any size.
            textBlock.LineHeight = fontSize + 7;
            textBlock.Inlines.Add(new Run(title + " ") { FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            // The row reads "Title - body". With the first-words rule, those title words appear
            // again in the body.
            textBlock.Inlines.Add(new Run("- " + body) { Foreground = Solid("#FFF1FC") });
            Grid.SetColumn(textBlock, 1);
            row.Children.Add(textBlock);
            return row;
        }

        // --- Style helpers (display) ---

        private static string[] ButtonStyleOptions()
        {
            // Display labels; NormalizeButtonStyle lowercases them, so "Degrade" maps to gradient
            // and "Plein" falls through to solid.
            return new string[] { "Plein", "Doux", "Contour", "Degrade" };
        }

        private static string[] SlideTransitionOptions()
        {
            // After lowercasing, "Aucune" matches AttentionAnimNone and maps to none, and "Fondu"
            // is not matched and maps to the default fade.
            return new string[] { "Fondu", "Morph", "Glissement", "Balayage", "Aucune" };
        }

        private static string[] PriceDisplayOptions()
        {
            // "Prix pop-out" lowercases to a recognised pop-out alias, and "Banniere prix" falls
            // through to banner.
            return new string[] { "Banniere prix", "Prix pop-out" };
        }

        private const string DefaultMainHeadlineFontFamily = "Segoe UI";

        private static string[] HeadlineFontOptions()
        {
            return new string[]
            {
                DefaultMainHeadlineFontFamily,
                "Bahnschrift",
                "Arial",
                "Calibri",
                "Verdana"
            };
        }

        private static string NormalizeHeadlineFontFamily(string value)
        {
            // Matching ignores case and returns the list's own spelling: "arial" gives "Arial",
            // and any font not listed gives "Segoe UI".
            string cleaned = DefaultIfBlank(value, DefaultMainHeadlineFontFamily);
            string[] options = HeadlineFontOptions();
            for (int i = 0; i < options.Length; i++)
            {
                if (string.Equals(options[i], cleaned, StringComparison.OrdinalIgnoreCase))
                {
                    return options[i];
                }
            }
            return DefaultMainHeadlineFontFamily;
        }

        private static string NormalizeHeadlineTypographyStyle(string value)
        {
            string cleaned = SafeTrim(value);
            string lower = cleaned.ToLowerInvariant();
            // Headline font names map to typography styles: the four plain families give sans, and
            // Bahnschrift gives modern.
            if (string.IsNullOrWhiteSpace(cleaned) || lower == "segoe ui" || lower == "arial" || lower == "calibri" || lower == "verdana")
            {
                return "sans";
            }
            if (lower == "arial black")
            {
                return "heavy";
            }
            if (lower == "bahnschrift")
            {
                return TypographyModern;
            }
            if (lower == "bahnschrift condensed")
            {
                return TypographyCondensed;
            }
            if (lower == "segoe script")
            {
                return TypographyManuscript;
            }
            // Any other name goes through NormalizeTypographyStyle, so an unknown family becomes
            // "font:<name>".
            return NormalizeTypographyStyle(cleaned);
        }

        private string[] TypographyOptions()
        {
            // The font folder is scanned again on each call, so fonts added while running appear
            // in the list.
            RefreshTypographyFontCache();

            List<string> options = new List<string>();
            options.Add("Manuscrite");
            options.Add("Epaisse");
            options.Add("Sans serif");
            options.Add("Moderne");
            options.Add("Condensee");

            List<string> extras = new List<string>();
            foreach (KeyValuePair<string, TypographyFontOption> entry in typographyFontCache)
            {
                // Font labels equal to a built-in label or to one already listed, ignoring case,
                // are skipped.
                if (ContainsText(options, entry.Key)) continue;
                if (ContainsText(extras, entry.Key)) continue;
                extras.Add(entry.Key);
            }

            // The five built-in labels stay first in fixed order, and the font labels follow in
            // alphabetical order.
            extras.Sort(delegate (string left, string right)
            {
                return string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
            });

            options.AddRange(extras);
            return options.ToArray();
        }

        private void RefreshTypographyFontCache()
        {
            // Clearing first means a missing or unset font folder leaves the cache empty.
            typographyFontCache.Clear();
            if (string.IsNullOrWhiteSpace(fontDir) || !Directory.Exists(fontDir)) return;

            // Scan order matters: the first face to claim a label keeps it, and later faces with
            // the same name get a suffix from AddTypographyFontOption.
            AddTypographyFontsFromFiles("*.ttf");
            AddTypographyFontsFromFiles("*.otf");
            AddTypographyFontsFromFiles("*.ttc");
        }

        private void AddTypographyFontsFromFiles(string pattern)
        {
            string[] files;
            try
            {
                // If the folder cannot be listed, the error is logged and this pattern adds
                // nothing.
                files = Directory.GetFiles(fontDir, pattern, SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] AddTypographyFontsFromFiles : " + ex.Message);
                return;
            }

            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    // One file may hold several faces (a .ttc collection in particular), and each
                    // becomes its own option. An error in one file is logged and the next file is
                    // still read.
                    foreach (Typeface face in Fonts.GetTypefaces(files[i]))
                    {
                        string familyLabel = GetFontFamilyDisplayName(face.FontFamily);
                        string faceLabel = GetTypefaceFaceDisplayName(face);
                        string label = BuildTypographyFaceLabel(familyLabel, faceLabel, files[i]);
                        // Faces that yield no label are skipped.
                        if (string.IsNullOrWhiteSpace(label)) continue;
                        AddTypographyFontOption(label, files[i], face);
                    }
                }
                catch (Exception ex)
                {
                    LogLine("[BellaDex] AddTypographyFontsFromFiles : " + ex.Message);
                }
            }
        }

        private void AddTypographyFontOption(string label, string sourcePath, Typeface typeface)
        {
            if (typeface == null) return;
            // A blank label falls back to the font file name without extension.
            string safeLabel = SafeTrim(label);
            if (string.IsNullOrWhiteSpace(safeLabel))
            {
                safeLabel = Path.GetFileNameWithoutExtension(sourcePath);
            }

            // A label that collides gets the file name appended: a face called "Bold" in
            // MyFont.ttf normalizes to heavy, so it counts as built-in and becomes "Bold -
            // MyFont".
            if (IsBuiltInTypographyLabel(safeLabel) || typographyFontCache.ContainsKey(safeLabel))
            {
                string suffix = Path.GetFileNameWithoutExtension(sourcePath);
                if (!string.IsNullOrWhiteSpace(suffix) && safeLabel.IndexOf(suffix, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    safeLabel = safeLabel + " - " + suffix;
                }
            }

            string finalLabel = safeLabel;
            int suffixIndex = 2;
            // If the label is still taken, a counter starting at 2 is appended: "Bold - MyFont 2",
            // then "... 3".
            while (IsBuiltInTypographyLabel(finalLabel) || typographyFontCache.ContainsKey(finalLabel))
            {
                finalLabel = safeLabel + " " + suffixIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                suffixIndex++;
            }

            typographyFontCache.Add(finalLabel, new TypographyFontOption
            {
                Label = finalLabel,
                Family = typeface.FontFamily,
                Weight = typeface.Weight,
                Style = typeface.Style,
                Stretch = typeface.Stretch
            });
        }

        private static string BuildTypographyFaceLabel(string familyLabel, string faceLabel, string sourcePath)
        {
            // Example: family "Inter" with face "Bold" gives "Inter Bold". Face "Regular" gives
            // "Inter", and face "Inter Display" stays "Inter Display".
            familyLabel = SafeTrim(familyLabel);
            faceLabel = SafeTrim(faceLabel);
            if (string.IsNullOrWhiteSpace(familyLabel))
            {
                familyLabel = Path.GetFileNameWithoutExtension(sourcePath);
            }
            if (string.IsNullOrWhiteSpace(faceLabel) || IsRegularFaceName(faceLabel))
            {
                return familyLabel;
            }
            if (faceLabel.IndexOf(familyLabel, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                return faceLabel;
            }
            return familyLabel + " " + faceLabel;
        }

        private static bool IsRegularFaceName(string faceLabel)
        {
            string lower = SafeTrim(faceLabel).ToLowerInvariant();
            // The empty string counts as regular, so a face with no name adds nothing to the
            // family label.
            return lower == "" || lower == "regular" || lower == "normal" || lower == "roman" || lower == "standard";
        }

        private static string GetTypefaceFaceDisplayName(Typeface typeface)
        {
            if (typeface == null) return "";
            string face;
            // French names are preferred, then US English, then British English.
            if (typeface.FaceNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("fr-fr"), out face) ||
                typeface.FaceNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out face) ||
                typeface.FaceNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-gb"), out face))
            {
                return SafeTrim(face);
            }

            // With none of those languages, the first name in the dictionary's enumeration is
            // used.
            foreach (KeyValuePair<System.Windows.Markup.XmlLanguage, string> entry in typeface.FaceNames)
            {
                return SafeTrim(entry.Value);
            }

            return "";
        }

        private static string GetFontFamilyDisplayName(FontFamily family)
        {
            if (family == null) return "";
            string name;
            if (family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("fr-fr"), out name) ||
                family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out name) ||
                family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-gb"), out name))
            {
                return SafeTrim(name);
            }

            foreach (KeyValuePair<System.Windows.Markup.XmlLanguage, string> entry in family.FamilyNames)
            {
                return SafeTrim(entry.Value);
            }

            // With no family names at all, the text after the last '#' of Source is used, e.g.
            // "fonts/#Brand Sans" gives "Brand Sans". The whole Source is returned when there is
            // no '#' or nothing follows it.
            string source = SafeTrim(family.Source);
            int hash = source.LastIndexOf('#');
            if (hash >= 0 && hash + 1 < source.Length)
            {
                return SafeTrim(source.Substring(hash + 1));
            }
            return source;
        }

        private static bool ContainsText(List<string> values, string text)
        {
            for (int i = 0; i < values.Count; i++)
            {
                // This comparison ignores case under the current culture, unlike the ordinal and
                // invariant comparisons used elsewhere in this code.
                if (string.Equals(values[i], text, StringComparison.CurrentCultureIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsBuiltInTypographyLabel(string value)
        {
            // Only labels that normalize to one of the five fixed styles count. A blank label
            // normalizes to sans and so counts as built-in.
            string normalized = NormalizeTypographyStyle(value);
            return normalized == TypographyManuscript || normalized == "heavy" || normalized == "sans" || normalized == TypographyModern || normalized == TypographyCondensed;
        }

        private static bool IsCustomTypographyStyle(string style)
        {
            // The prefix check ignores case, so "FONT:Inter" is custom too.
            return SafeTrim(style).StartsWith("font:", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCustomTypographyLabel(string style)
        {
            string cleaned = SafeTrim(style);
            if (!IsCustomTypographyStyle(cleaned)) return cleaned;
            // The first five characters are the "font:" prefix: "font: Inter" gives "Inter".
            return SafeTrim(cleaned.Substring(5));
        }

        private static string NormalizeTypographyStyle(string style)
        {
            string cleaned = SafeTrim(style);
            string lower = cleaned.ToLowerInvariant();
            // The result is always one of manuscript, heavy, sans, modern, condensed, or "font:"
            // followed by a label.
            if (lower == TypographyManuscript || lower == "manuscrite" || lower == "script") return TypographyManuscript;
            if (lower == "heavy" || lower == "epaisse" || lower == "gras" || lower == "bold") return "heavy";
            if (lower == "sans" || lower == "sans serif" || lower == "sans-serif" || lower == "sans") return "sans";
            if (lower == TypographyModern || lower == "moderne") return TypographyModern;
            if (lower == TypographyCondensed || lower == "condensee" || lower == TypographyCondensed || lower == "compacte") return TypographyCondensed;
            // An existing custom style is rebuilt with a lowercase prefix and a trimmed label. Any
            // other text becomes custom: "Inter" gives "font:Inter".
            if (IsCustomTypographyStyle(cleaned)) return "font:" + GetCustomTypographyLabel(cleaned);
            if (cleaned.Length > 0) return "font:" + cleaned;
            // Blank input falls back to sans.
            return "sans";
        }

        private static string TypographyLabel(string style)
        {
            // This is the inverse of TypographyOptions: "Manuscrite" normalizes to manuscript and
            // maps back to "Manuscrite", and "font:Inter" gives "Inter".
            style = NormalizeTypographyStyle(style);
            if (style == TypographyManuscript) return "Manuscrite";
            if (style == "heavy") return "Epaisse";
            if (style == TypographyModern) return "Moderne";
            if (style == TypographyCondensed) return "Condensee";
            if (IsCustomTypographyStyle(style)) return GetCustomTypographyLabel(style);
            return "Sans serif";
        }

        private TypographyFontOption ResolveTypographyFontOption(string style)
        {
            string label = TypographyLabel(style);
            TypographyFontOption option;
            // The exact display label is tried first against the cache as it stands.
            if (typographyFontCache.TryGetValue(label, out option)) return option;

            if (IsCustomTypographyStyle(style))
            {
                // For a custom style the folder is rescanned before giving up, so a font copied in
                // after the last scan can still be found.
                RefreshTypographyFontCache();
                if (typographyFontCache.TryGetValue(label, out option)) return option;

                // Labels are then compared loosely: "font:inter-bold" has key "INTERBOLD" and
                // matches a cached "Inter Bold".
                string key = TypographyLabelKey(label);
                if (key.Length > 0)
                {
                    foreach (KeyValuePair<string, TypographyFontOption> entry in typographyFontCache)
                    {
                        if (TypographyLabelKey(entry.Key) == key) return entry.Value;
                    }
                }
            }

            // A label that counts as built-in is never stored in the cache, so built-in styles get
            // null here, as do fonts that cannot be found.
            return null;
        }

        internal static string TypographyLabelKey(string raw)
        {
            StringBuilder keyBuilder = new StringBuilder();
            string upper = (raw ?? "").ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                // Only ASCII letters and digits remain after uppercasing, so spaces, dashes and
                // accented letters drop out; "Écriture" gives "CRITURE".
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) keyBuilder.Append(c);
            }
            return keyBuilder.ToString();
        }

        private static string ResolveTypographyFallbackFontFamily(string style)
        {
            style = NormalizeTypographyStyle(style);
            // Each built-in style maps to a system family. Sans and custom "font:" styles get
            // Segoe UI.
            if (style == TypographyManuscript) return "Segoe Script";
            if (style == "heavy") return "Arial Black";
            if (style == TypographyModern) return "Bahnschrift";
            if (style == TypographyCondensed) return "Bahnschrift Condensed";
            return DefaultMainHeadlineFontFamily;
        }

        private static FontWeight ResolveTypographyFontWeight(string style)
        {
            style = NormalizeTypographyStyle(style);
            // Heavy maps to Black and manuscript to SemiBold; every other style, custom ones
            // included, is Bold.
            if (style == "heavy") return FontWeights.Black;
            if (style == TypographyManuscript) return FontWeights.SemiBold;
            return FontWeights.Bold;
        }

        private static FontStyle ResolveTypographyFontStyle(string style)
        {
            style = NormalizeTypographyStyle(style);
            // Only manuscript is italic.
            if (style == TypographyManuscript) return FontStyles.Italic;
            return FontStyles.Normal;
        }

        private static FontStretch ResolveTypographyFontStretch(string style)
        {
            style = NormalizeTypographyStyle(style);
            // Condensed narrows the face, and heavy widens it.
            if (style == TypographyCondensed) return FontStretches.Condensed;
            if (style == "heavy") return FontStretches.Expanded;
            return FontStretches.Normal;
        }

        private static string NormalizeSlideTransitionStyle(string style)
        {
            string cleaned = SafeTrim(style).ToLowerInvariant();
            // Input is lowercased and compared with lowercase constants, so "Glissement" and
            // "PUSH" both give push.
            if (cleaned == SlideTransitionPush || cleaned == "glissement" || cleaned == SlideTransitionPush) return SlideTransitionPush;
            if (cleaned == SlideTransitionMorph || cleaned == SlideTransitionMorph) return SlideTransitionMorph;
            if (cleaned == SlideTransitionWipe || cleaned == "balayage" || cleaned == SlideTransitionWipe) return SlideTransitionWipe;
            // "aucune" and "aucun" count as none, like the none constant itself.
            if (cleaned == SlideTransitionNone || cleaned == AttentionAnimNone || cleaned == AttentionFxNone || cleaned == SlideTransitionNone) return SlideTransitionNone;
            // Anything unrecognised, including "Fondu" and blank input, becomes fade.
            return "fade";
        }

        private static string SlideTransitionLabel(string style)
        {
            style = NormalizeSlideTransitionStyle(style);
            if (style == SlideTransitionPush) return "Glissement";
            if (style == SlideTransitionMorph) return "Morph";
            if (style == SlideTransitionWipe) return "Balayage";
            if (style == SlideTransitionNone) return "Aucune";
            return "Fondu";
        }

        private static string NormalizePriceDisplayStyle(string style)
        {
            string cleaned = SafeTrim(style).ToLowerInvariant();
            // Only the pop-out spellings, including "flottant", are recognised; every other value,
            // blank included, is the banner.
            if (cleaned == PriceDisplayPopout || cleaned == "prix pop-out" || cleaned == "pop-out" || cleaned == PriceDisplayPopout || cleaned == "flottant") return PriceDisplayPopout;
            return "banner";
        }

        private static string PriceDisplayLabel(string style)
        {
            style = NormalizePriceDisplayStyle(style);
            if (style == PriceDisplayPopout) return "Prix pop-out";
            return "Banniere prix";
        }

        private static string NormalizePricePerFicheStyle(string style)
        {
            string cleaned = SafeTrim(style).ToLowerInvariant();
            // Per-product styles accept the same pop-out spellings as the global style.
            if (cleaned == PriceDisplayPopout || cleaned == "prix pop-out" || cleaned == "pop-out" || cleaned == PriceDisplayPopout || cleaned == "flottant") return PriceDisplayPopout;
            // Banner has to be named explicitly here, because a per-product value can also mean
            // "use the global style".
            if (cleaned == "banner" || cleaned == "banniere" || cleaned == "banniere prix" || cleaned == "banner" || cleaned == "banniere-prix") return "banner";
            // Blank or unknown per-product values inherit the global style.
            return PriceStyleInherit;
        }

        private string EffectivePriceStyle(DemoProduct product)
        {
            if (product != null)
            {
                // Example: a product with PriceStyle "flottant" uses pop-out whatever the global
                // setting; one with "" falls back to priceDisplayStyle.
                string perFiche = NormalizePricePerFicheStyle(product.PriceStyle);
                if (perFiche != PriceStyleInherit) return perFiche;
            }
            // The global value is normalized with the two-way rule, so the result is never the
            // inherit value.
            return NormalizePriceDisplayStyle(priceDisplayStyle);
        }

        private static string PricePerFicheLabel(string style)
        {
            style = NormalizePricePerFicheStyle(style);
            if (style == PriceDisplayPopout) return "Prix pop-out";
            if (style == "banner") return "Banniere prix";
            return "Heriter du global";
        }

        private static string[] PricePerFicheOptions()
        {
            return new string[] { "Heriter du global", "Banniere prix", "Prix pop-out" };
        }

        private static string PricePerFicheOptionToValue(string label)
        {
            string clean = SafeTrim(label).ToLowerInvariant();
            // This maps the PricePerFicheOptions labels back to stored values; "Heriter du global"
            // and unknown labels become inherit.
            if (clean == "prix pop-out" || clean == PriceDisplayPopout || clean == "pop-out") return PriceDisplayPopout;
            if (clean == "banniere prix" || clean == "banner" || clean == "banniere") return "banner";
            return PriceStyleInherit;
        }

        private static string NormalizeButtonStyle(string style)
        {
            string cleaned = SafeTrim(style).ToLowerInvariant();
            // Blank or unknown styles, "Plein" among them, are solid.
            if (cleaned == ButtonStyleSoft || cleaned == "doux") return ButtonStyleSoft;
            if (cleaned == ButtonStyleOutline || cleaned == "contour") return ButtonStyleOutline;
            if (cleaned == ButtonStyleGradient || cleaned == "degrade" || cleaned == "degradé") return ButtonStyleGradient;
            return "solid";
        }

        private static string ButtonStyleLabel(string style)
        {
            style = NormalizeButtonStyle(style);
            if (style == ButtonStyleSoft) return "Doux";
            if (style == ButtonStyleOutline) return "Contour";
            if (style == ButtonStyleGradient) return "Degrade";
            return "Plein";
        }

        private double GetButtonCornerRadius()
        {
            // Soft buttons get rounder corners (18) than the other styles (14).
            return NormalizeButtonStyle(buttonStyle) == ButtonStyleSoft ? 18.0 : 14.0;
        }

        /// <summary>
        /// Inputs are lowercased before they are compared with these values, so they must stay
        /// lowercase or their branches will never match.
        /// </summary>
        private const string ButtonStyleSoft = "soft";
        private const string ButtonStyleOutline = "outline";
        private const string ButtonStyleGradient = "gradient";
        private const string SlideTransitionNone = "none";
        private const string SlideTransitionMorph = "morph";
        private const string SlideTransitionPush = "push";
        private const string SlideTransitionWipe = "wipe";
        private const string TypographyManuscript = "manuscript";
        private const string TypographyModern = "modern";
        private const string TypographyCondensed = "condensed";

    }
}
