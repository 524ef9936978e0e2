/*
 * Persists the kiosk's admin settings and keeps the admin panel in step with them and with hub
 * policy. SaveAdminConfig writes global settings, every product, category references and attribute
 * references as tab-separated records; it writes a temporary file first and then swaps it in.
 * ReorderProductsByKeys and ApplyStaffRemovedOverrides rearrange or deactivate entries in the
 * shared products list, which the save and the missing-media scan both read.
 * BuildMissingFilesWarning checks active, non-hidden products for absent media;
 * RefreshMissingFilesWarning stores that text, and ShowMissingFilesWarningOnce displays it once.
 * Hub locks reach the UI through ApplyHubLocksToAdminControls and RefreshAfterHubPolicyChange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using F = System.Windows.Forms;
using D = System.Drawing;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to 300. StaffRemovedSummary also uses this value as its character cap when it
        /// truncates the joined list of names.
        /// </summary>
        private const int MaxBrowseInactivitySeconds = 300;
        /// <summary>
        /// Keys, as produced by ProductKey, of products that staff have removed.
        /// ApplyStaffRemovedOverrides and StaffRemovedSummary read Count without a null check, so
        /// the set must exist before either is called.
        /// </summary>
        private HashSet<string> staffRemovedKeys;
        /// <summary>
        /// Saved in the brandVisibility record. When the hub locks "brandTurtle", this value is
        /// pushed into the admin checkbox.
        /// </summary>
        private bool turtleLogoVisible;
        /// <summary>
        /// Saved in the brandVisibility record. When the hub locks "brandSeriously", this value is
        /// pushed into the admin checkbox.
        /// </summary>
        private bool seriouslyLogoVisible;
        /// <summary>
        /// Saved in the brandVisibility record. When the hub locks "brandHeadline", this value is
        /// pushed into the admin checkbox.
        /// </summary>
        private bool headlineVisible;
        /// <summary>
        /// Backing field for the lastActivity property. Writing to this field directly does not
        /// update lastVisitorInputAt.
        /// </summary>
        private DateTime lastActivityRaw;
        /// <summary>
        /// Only assigned through the lastActivity setter, so it always matches the last value
        /// written through that property.
        /// </summary>
        private DateTime lastVisitorInputAt;
        /// <summary>
        /// Text built by BuildMissingFilesWarning. It is empty when nothing is missing. If a
        /// refresh throws, it keeps its previous value.
        /// </summary>
        private string pendingMissingFilesWarning;
        /// <summary>
        /// Set the first time a non-empty warning is shown, so that ShowMissingFilesWarningOnce
        /// does nothing on later calls.
        /// </summary>
        private bool missingFilesWarningShown;

        private void ApplyStaffRemovedOverrides()
        {
            // Produits retires par le personnel : on les desactive localement et on force la
            // premiere fiche active si tout est masque, pour ne pas casser le carrousel.
            if (staffRemovedKeys.Count == 0)
            {
                // With an empty set there is nothing to deactivate, and the fallback below is
                // skipped as well.
                return;
            }

            // This loop only switches products off. A product whose key has left the set is not
            // reactivated here.
            for (int i = 0; i < products.Count; i++)
            {
                if (products[i].IsActive && staffRemovedKeys.Contains(ProductKey(products[i]))) products[i].IsActive = false;
            }

            // If every product is inactive, the first one is forced active even when its own key
            // is in the removed set. For example, with three products that are all removed,
            // products[0] ends up active and the other two stay inactive.
            bool any = false;
            for (int i = 0; i < products.Count; i++) any = any || products[i].IsActive;
            if (!any && products.Count > 0) products[0].IsActive = true;
        }

        /// <summary>
        /// Lists the removed products by name, falling back to the key when the name is blank. Keys
        /// in the set that match no loaded product are not listed.
        /// </summary>
        private string StaffRemovedSummary()
        {
            if (staffRemovedKeys.Count == 0) return "";
            List<string> names = new List<string>();
            for (int i = 0; i < products.Count; i++)
            {
                if (staffRemovedKeys.Contains(ProductKey(products[i]))) names.Add(string.IsNullOrWhiteSpace(products[i].Name) ? ProductKey(products[i]) : products[i].Name);
            }
            string joined = string.Join(", ", names.ToArray());
            // The joined text is capped at 300 characters. For example, a 350-character join
            // becomes its first 300 characters plus "…", giving 301 characters in all.
            return joined.Length <= MaxBrowseInactivitySeconds ? joined : joined.Substring(0, MaxBrowseInactivitySeconds) + "…";
        }

        /// <summary>
        /// Recomputes the pending warning and logs a status line. An exception is only logged, so
        /// the earlier warning text survives because the assignment never runs.
        /// </summary>
        private void RefreshMissingFilesWarning()
        {
            try
            {
                pendingMissingFilesWarning = BuildMissingFilesWarning();
                LogLine("[BellaDex] " + MissingMediaStatusLine(pendingMissingFilesWarning));
            }
            catch (Exception ex) { LogLine("[BellaDex] RefreshMissingFilesWarning : " + ex.Message); }
        }

        /// <summary>
        /// Returns "" when every active, non-hidden product has all its media. Otherwise it returns
        /// a header followed by one line per product, such as "Name (2) : image: a.png, fond:
        /// b.jpg". It also logs one line per affected product.
        /// </summary>
        private string BuildMissingFilesWarning()
        {
            List<string> blocks = new List<string>();

            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct product = products[i];
                // Hidden and inactive products are skipped, so their missing files never show up
                // in the warning.
                if (NormalizePlacement(product.Placement) == "hidden") continue;
                if (!product.IsActive) continue;

                List<string> missing = new List<string>();
                // Image and background files are checked as paths under imageDir. Video and audio
                // go through their own resolvers, which return null when no file is found.
                if (!string.IsNullOrWhiteSpace(product.ImageFile) && !File.Exists(Path.Combine(imageDir, product.ImageFile)))
                {
                    missing.Add("image: " + product.ImageFile);
                }

                // VideoToVerify chooses which video name to check for this product. The label
                // below says "video gamme" only for catalog placement.
                string videoName = VideoToVerify(product);
                if (!string.IsNullOrWhiteSpace(videoName) && ResolveVideoPath(videoName) == null)
                {
                    missing.Add((NormalizePlacement(product.Placement) == "catalog" ? "video gamme: " : "video: ") + videoName);
                }

                if (!string.IsNullOrWhiteSpace(product.BackgroundFile) && !File.Exists(Path.Combine(imageDir, product.BackgroundFile)))
                {
                    missing.Add("fond: " + product.BackgroundFile);
                }

                // Demos audio : on verifie aussi chaque FileName.
                if (product.AudioDemos != null)
                {
                    for (int ai = 0; ai < product.AudioDemos.Length; ai++)
                    {
                        AudioDemo ad = product.AudioDemos[ai];
                        // Null entries and entries without a file name are skipped rather than
                        // reported.
                        if (ad == null || string.IsNullOrWhiteSpace(ad.FileName)) continue;
                        if (ResolveAudioPath(ad.FileName) == null) missing.Add("audio: " + ad.FileName);
                    }
                }

                if (missing.Count > 0)
                {
                    string block = product.Name + " (" + missing.Count.ToString(CultureInfo.InvariantCulture) + ") : " + string.Join(", ", missing.ToArray());
                    blocks.Add(block);
                    LogLine("[BellaDex] LoadAdminConfig : " + missing.Count.ToString(CultureInfo.InvariantCulture) + " fichiers manquants pour le produit " + product.Name + " : " + string.Join(", ", missing.ToArray()));
                }
            }

            if (blocks.Count == 0) return "";
            return "Fichiers manquants:\n" + string.Join("\n", blocks.ToArray());
        }

        /// <summary>
        /// Marks the warning as shown before displaying it, so that re-entry cannot show it twice.
        /// When nothing is pending, the flag stays false so a later warning can still appear.
        /// </summary>
        private void ShowMissingFilesWarningOnce()
        {
            if (missingFilesWarningShown || string.IsNullOrWhiteSpace(pendingMissingFilesWarning)) return;
            missingFilesWarningShown = true;
            // When the admin toast area exists, only a short pointer to the admin panel is shown.
            // Otherwise a modal box shows the full list.
            if (adminToastContainer != null) ShowAdminToast("Fichiers manquants dans la configuration. Consultez le panneau admin.", false);
            else MessageBox.Show(this, pendingMissingFilesWarning, "Fichiers manquants", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds one tab-separated record per setting group, each led by a tag. Then come the
        /// active list, one product9 record per product, category records, and attribute records
        /// each followed by its value records. Free text goes through Enc, and doubles go through
        /// FormatAdminDouble or invariant "0.###".
        /// </summary>
        private void SaveAdminConfig()
        {
            string path = GetAdminConfigPath();
            // Creates the config folder when it is absent. An existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            List<string> lines = new List<string>();
            lines.Add("# BellaDex admin config");
            lines.Add("rotation\t" + rotationSeconds);
            lines.Add("startup\t" + (launchAtStartup ? "1" : "0"));
            lines.Add("headline\t" + Enc(mainHeadline));
            // Headline position, width, font size and normalized font family share one record, in
            // that field order.
            lines.Add(string.Join("\t", new string[] { "headlineLayout", FormatAdminDouble(mainHeadlineX), FormatAdminDouble(mainHeadlineY), FormatAdminDouble(mainHeadlineWidth), FormatAdminDouble(mainHeadlineFontSize), Enc(NormalizeHeadlineTypographyStyle(mainHeadlineFontFamily)) }));

            lines.Add(string.Join("\t", new string[] {
                "motion",
                productMotionEnabled ? "1" : "0",
                NormalizeMotionMode(productMotionMode),
                FormatAdminDouble(productMotionIntensity),
                FormatAdminDouble(productMotionSeconds)
            }));

            lines.Add(string.Join("\t", new string[] {
                "layout",
                Enc(turtleLogoFile),
                FormatAdminDouble(turtleLogoX),
                FormatAdminDouble(turtleLogoY),
                FormatAdminDouble(turtleLogoWidth),
                Enc(seriouslyLogoFile),
                FormatAdminDouble(seriouslyLogoX),
                FormatAdminDouble(seriouslyLogoY),
                FormatAdminDouble(seriouslyLogoWidth),
                Enc(secondaryLogoFile),
                FormatAdminDouble(secondaryLogoX),
                FormatAdminDouble(secondaryLogoY),
                FormatAdminDouble(secondaryLogoWidth)
            }));

            lines.Add(string.Join("\t", new string[] {
                "buttonColors",
                buttonBackgroundColor,
                buttonTextColor,
                buttonActiveBackgroundColor,
                buttonActiveTextColor
            }));

            lines.Add(string.Join("\t", new string[] {
                "buttonGradient",
                buttonGradientStartColor,
                buttonGradientEndColor
            }));
            lines.Add(string.Join("\t", new string[] {
                "experience",
                idleReturnEnabled ? "1" : "0",
                attentionSlideEnabled ? "1" : "0",
                NormalizeButtonStyle(buttonStyle)
            }));
            lines.Add(string.Join("\t", new string[] {
                "brandVisibility",
                turtleLogoVisible ? "1" : "0",
                seriouslyLogoVisible ? "1" : "0",
                headlineVisible ? "1" : "0"
            }));
            lines.Add(string.Join("\t", new string[] {
                "globalBackground",
                Enc(globalBackgroundFile)
            }));
            // Invariant "0.###" keeps a dot as the decimal separator and rounds to three places.
            // For example, 0.12345 is written as "0.123" and 0.5 as "0.5", even on a French
            // locale.
            lines.Add(string.Join("\t", new string[] {
                "globalVideoFade",
                globalVideoFade.ToString("0.###", CultureInfo.InvariantCulture)
            }));
            // Opacite du logo sur le slide ATTENTE.
            lines.Add(string.Join("\t", new string[] {
                "attentionLogoOpacity",
                attentionLogoOpacity.ToString("0.###", CultureInfo.InvariantCulture)
            }));
            lines.Add(string.Join("\t", new string[] {
                "categoryPage",
                Enc(catHomeTitle ?? ""),
                Enc(catHomeSubtitle ?? "")
            }));
            // The field order here must stay fixed, because each value is identified only by its
            // position after the tag. The title effect and the CTA effect are both normalized with
            // NormalizeAttentionTitleFx.
            lines.Add(string.Join("\t", new string[] {
                "attentionExtras",
                attentionBgFade.ToString("0.###", CultureInfo.InvariantCulture),
                attentionCtaBgColor,
                attentionCtaTextColor,
                Enc(attentionTitleFont),
                NormalizeAttentionTitleAnim(attentionTitleAnim),
                attentionTitleAnimColor,
                NormalizeAttentionTitleFx(attentionTitleFx),
                NormalizeAttentionAlign(attentionTitleAlign),
                NormalizeAttentionTitleFx(attentionCtaFx),
                attentionCtaFxColor,
                attentionCtaFxSpread.ToString("0.###", CultureInfo.InvariantCulture)
            }));
            lines.Add(string.Join("\t", new string[] {
                "storeHours",
                storeHoursEnabled ? "1" : "0",
                storeOpenMinutes.ToString(CultureInfo.InvariantCulture),
                storeCloseMinutes.ToString(CultureInfo.InvariantCulture)
            }));
            lines.Add(string.Join("\t", new string[] {
                "remoteUpdate",
                remoteUpdateEnabled ? "1" : "0",
                Enc(remoteUpdateUrl)
            }));
            lines.Add(string.Join("\t", new string[] {
                "attentionSlide",
                Enc(attentionSlideTitle),
                Enc(attentionSlideTagline),
                Enc(attentionSlideBullets),
                Enc(attentionLogoFile),
                Enc(attentionBackgroundFile),
                Enc(attentionVideoFile),
                Enc(attentionCtaText)
            }));
            // Five visibility flags come first, followed by X/Y/width triples for title, tagline,
            // bullets, logo and CTA, in that order.
            lines.Add(string.Join("\t", new string[] {
                "attentionLayout",
                attentionTitleVisible ? "1" : "0",
                attentionTaglineVisible ? "1" : "0",
                attentionBulletsVisible ? "1" : "0",
                attentionLogoVisible ? "1" : "0",
                attentionCtaVisible ? "1" : "0",
                FormatAdminDouble(attentionTitleX),
                FormatAdminDouble(attentionTitleY),
                FormatAdminDouble(attentionTitleWidth),
                FormatAdminDouble(attentionTaglineX),
                FormatAdminDouble(attentionTaglineY),
                FormatAdminDouble(attentionTaglineWidth),
                FormatAdminDouble(attentionBulletsX),
                FormatAdminDouble(attentionBulletsY),
                FormatAdminDouble(attentionBulletsWidth),
                FormatAdminDouble(attentionLogoX),
                FormatAdminDouble(attentionLogoY),
                FormatAdminDouble(attentionLogoWidth),
                FormatAdminDouble(attentionCtaX),
                FormatAdminDouble(attentionCtaY),
                FormatAdminDouble(attentionCtaWidth)
            }));

            // Layout de la fiche DETAIL (page de présentation produit, distincte de l'accueil).
            lines.Add(string.Join("\t", new string[] {
                "detailLayout",
                FormatAdminDouble(detailCategoryX), FormatAdminDouble(detailCategoryY), FormatAdminDouble(detailCategoryW),
                FormatAdminDouble(detailTitleX),    FormatAdminDouble(detailTitleY),    FormatAdminDouble(detailTitleW),
                FormatAdminDouble(detailTaglineX),  FormatAdminDouble(detailTaglineY),  FormatAdminDouble(detailTaglineW),
                FormatAdminDouble(detailPlatformX), FormatAdminDouble(detailPlatformY), FormatAdminDouble(detailPlatformW),
                FormatAdminDouble(detailMetricsX),  FormatAdminDouble(detailMetricsY),  FormatAdminDouble(detailMetricsW),
                FormatAdminDouble(detailBulletsX),  FormatAdminDouble(detailBulletsY),  FormatAdminDouble(detailBulletsW),
                FormatAdminDouble(detailAudioX),    FormatAdminDouble(detailAudioY),    FormatAdminDouble(detailAudioW),
                detailAudioLinked ? "1" : "0",
                FormatAdminDouble(detailQrX),       FormatAdminDouble(detailQrY),       FormatAdminDouble(detailQrW)
            }));

            // Effet de transition entre fiches produit.
            lines.Add(string.Join("\t", new string[] {
                "slideTransition",
                NormalizeSlideTransitionStyle(slideTransitionStyle),
                FormatAdminDouble(slideTransitionSeconds)
            }));

            // Style d'affichage des prix et typographies.
            lines.Add(string.Join("\t", new string[] {
                "priceDisplay",
                NormalizePriceDisplayStyle(priceDisplayStyle)
            }));

            // Price typography is written before title typography, both normalized by the same
            // function.
            lines.Add(string.Join("\t", new string[] {
                "typography",
                NormalizeTypographyStyle(priceTypographyStyle),
                NormalizeTypographyStyle(titleTypographyStyle)
            }));
            lines.Add(string.Join("\t", new string[] {
                "pricePopoutMotion",
                pricePopoutPassiveAnimationEnabled ? "1" : "0",
                pricePopoutHoverZoomEnabled ? "1" : "0"
            }));
            // This record is written only after a custom position has been set, so an uncustomized
            // popout leaves no position in the file.
            if (pricePopoutPositionCustomized)
            {
                lines.Add(string.Join("\t", new string[] { "pricePopoutLayout", FormatAdminDouble(pricePopoutX), FormatAdminDouble(pricePopoutY) }));
            }
            // This record is likewise omitted unless the banner position has been customized.
            if (priceBannerPositionCustomized)
            {
                lines.Add(string.Join("\t", new string[] { "priceBannerLayout", FormatAdminDouble(priceBannerX), FormatAdminDouble(priceBannerY) }));
            }

            // Records the keys of active products in list order, comma-joined on a single "active"
            // record.
            List<string> activeKeys = new List<string>();
            for (int i = 0; i < products.Count; i++)
            {
                if (products[i].IsActive) activeKeys.Add(ProductKey(products[i]));
            }
            lines.Add("active\t" + string.Join(",", activeKeys.ToArray()));

            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct product = products[i];
                // The field layout of a product9 record is positional. Unset numbers are replaced
                // on write: a scale of 0 or less becomes 1.0, a negative video opacity becomes
                // 0.32, and motion intensity or seconds of 0 or less take the global values.
                // DisplaySeconds of 0 or less is written as "0"; other values are clamped by
                // ClampRotationSeconds.
                lines.Add(string.Join("\t", new string[] {
                    "product9",
                    ProductKey(product),
                    Enc(product.Name),
                    Enc(product.Category),
                    Enc(product.Tagline),
                    Enc(product.Platform),
                    Enc(product.ImageFile),
                    Enc(product.VideoFile),
                    Enc(product.BackgroundFile),
                    Enc(SerializeAudioDemos(product.AudioDemos)),
                    Enc(string.Join("\n", product.Highlights)),
                    Enc(string.Join("\n", product.Metrics)),
                    product.IsActive ? "1" : "0",
                    product.IsCustom ? "1" : "0",
                    FormatAdminDouble(product.ProductScale <= 0 ? 1.0 : product.ProductScale),
                    FormatAdminDouble(product.ProductX),
                    FormatAdminDouble(product.ProductY),
                    FormatAdminDouble(product.VideoOpacity < 0 ? 0.32 : product.VideoOpacity),
                    product.MotionEnabled ? "1" : "0",
                    NormalizeMotionMode(product.MotionMode),
                    FormatAdminDouble(product.MotionIntensity <= 0 ? productMotionIntensity : product.MotionIntensity),
                    FormatAdminDouble(product.MotionSeconds <= 0 ? productMotionSeconds : product.MotionSeconds),
                    product.DisplaySeconds <= 0 ? "0" : ClampRotationSeconds(product.DisplaySeconds).ToString(),
                    product.PriceEnabled ? "1" : "0",
                    Enc(product.PublicPrice),
                    Enc(product.StorePrice),
                    product.ShowPublicPriceStrike ? "1" : "0",
                    product.DiscountEnabled ? "1" : "0",
                    // Style du prix (chip / banner / popout).
                    NormalizePricePerFicheStyle(product.PriceStyle),
                    // Clé de catégorie ; "" = aucune affectation manuelle.
                    Enc(product.CategoryKey ?? ""),
                    // URL produit.
                    Enc(product.ProductUrl ?? ""),
                    // Tags d'usage.
                    Enc(product.UsageTags ?? ""),
                    // Placement catalogue (home|catalog|hidden).
                    Enc(NormalizePlacement(product.Placement)),
                    // Ordre d'affichage au sein de la catégorie.
                    product.CategorySortOrder.ToString(CultureInfo.InvariantCulture),
                    // Vidéo de gamme.
                    Enc(product.VideoGammeFile ?? ""),
                    // Caractéristiques (codées "k|v,k|v").
                    Enc(EncodeAttributes(product.Attributes)),
                    Enc(NormalizeDemoKind(product.DemoKind)),
                    Enc(product.UsbId ?? ""),
                    Enc(product.SwarmBenefits ?? ""),
                    Enc(product.SwarmTour ?? ""),
                    Enc(product.SwarmDevice ? "1" : "")
                }));
            }

            // One line per category reference, with key, name, image, order, enabled flag and
            // compare metrics.
            foreach (CategoryRef category in categoryRefs)
            {
                lines.Add(FormatCategoryRefLine(category.Key, category.Name, category.ImageFile, category.Order, category.Enabled, category.CompareMetrics));
            }

            // Référentiel d'attributs détecteur (définitions + valeurs ordonnées).
            foreach (AttributeRef attr in attributeRefs)
            {
                // Each attribute definition is written before its values, so the value records
                // directly follow their attribute.
                lines.Add(FormatAttrRefLine(attr.Key, attr.Label, attr.Kind, attr.Order, attr.AskLabel, attr.AskOrder, attr.Weight));
                for (int v = 0; v < attr.Values.Count; v++)
                {
                    string vLabel;
                    // When a value has no label, TryGetValue leaves vLabel null and the value
                    // record is written with a null label.
                    attr.ValueLabels.TryGetValue(attr.Values[v], out vLabel);
                    // The loop index v is saved as the value's order, so the list order becomes
                    // the stored order.
                    lines.Add(FormatAttrValLine(attr.Key, attr.Values[v], vLabel, v));
                }
            }

            // Ecriture atomique : on ecrit un fichier temporaire puis on le remplace d'un coup
            // (File.Replace garde aussi l'ancien config en .bak). Si l'ecriture echoue (disque plein,
            // fichier verrouille), l'utilisateur est prevenu au lieu d'avoir un faux "sauvegarde".
            string tempConfigPath = path + ".tmp";
            // File.Replace moves the previous config here as a backup.
            string bakConfigPath = path + ".bak";
            try
            {
                // The temporary file is overwritten on each save, so a partial .tmp left by an
                // earlier failure does no harm.
                File.WriteAllLines(tempConfigPath, lines.ToArray(), Encoding.UTF8);
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(path))
                {
                    File.Replace(tempConfigPath, path, bakConfigPath);
                }
                else
                {
                    File.Move(tempConfigPath, path);
                }
                // The live snapshot is taken only after the file has been swapped in successfully.
                TakeAdminLiveSnapshot();
            }
            catch (Exception ex)
            {
                // Failures are reported through the log, the admin status text and a toast, and
                // are not rethrown, so callers continue as if the save returned.
                Log("SaveAdminConfig : echec d'ecriture de la config : " + ex.Message);
                if (adminStatus != null) adminStatus.Text = "Echec de la sauvegarde (disque ?). Reessayez.";
                ShowAdminToast("Echec de la sauvegarde", false);
            }
        }

        /// <summary>
        /// Puts the products named by orderedKeys first, in that order, then the rest in their
        /// current order. Unknown and repeated keys are ignored. For example, products A,B,C with
        /// keys [C, X, C] become C, A, B.
        /// </summary>
        private void ReorderProductsByKeys(List<string> orderedKeys)
        {
            List<DemoProduct> reordered = new List<DemoProduct>();
            HashSet<DemoProduct> used = new HashSet<DemoProduct>();

            for (int i = 0; i < orderedKeys.Count; i++)
            {
                DemoProduct product = FindProductByKey(orderedKeys[i]);
                if (product != null && !used.Contains(product))
                {
                    reordered.Add(product);
                    used.Add(product);
                }
            }

            for (int i = 0; i < products.Count; i++)
            {
                if (!used.Contains(products[i])) reordered.Add(products[i]);
            }

            // The new order is built completely before the shared list is cleared and refilled, so
            // lookups by key during the first loop still see every product.
            products.Clear();
            products.AddRange(reordered);
        }

        /// <summary>
        /// Config lives at dataDir/config/demo-admin.tsv. SaveAdminConfig derives its .tmp and .bak
        /// names from this path.
        /// </summary>
        private string GetAdminConfigPath()
        {
            return Path.Combine(dataDir, "config", "demo-admin.tsv");
        }

        // Marqueur d'activite : l'ecriture met aussi a jour l'heure de la derniere saisie visiteur.
        private DateTime lastActivity
        {
            // Reads the backing field. Only writes go through the extra bookkeeping.
            get { return lastActivityRaw; }
            set
            {
                lastActivityRaw = value;
                lastVisitorInputAt = value;
            }
        }

        /// <summary>
        /// Both the running and the paused attract loop count as idle. RefreshAfterHubPolicyChange
        /// uses this to re-render the idle slide instead of a product.
        /// </summary>
        private bool isIdle { get { return kioskState == KioskState.AttractLoop || kioskState == KioskState.AttractPaused; } }

        // CategoryHome : ecran d'accueil "categories d'abord", distinct de l'idle media.
        private bool inCategoryHome { get { return kioskState == KioskState.CategoryHome; } }

        // Heure (TickCount) de la derniere saisie clavier/souris/tactile de la session Windows.
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Returns the seconds since the last keyboard, mouse or touch input anywhere in the
        /// session. It returns 0 when the call fails or throws.
        /// </summary>
        private static double SystemIdleSeconds()
        {
            try
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                // The API requires cbSize to hold the struct size before the call.
                lii.cbSize = (UInt32)Marshal.SizeOf(lii);
                if (GetLastInputInfo(ref lii))
                {
                    // Unsigned subtraction keeps the result right across tick-count wraparound.
                    // For example, now = 5 and last input = 4294967290 gives 11 ms.
                    uint idleMs = (uint)Environment.TickCount - lii.dwTime;
                    return idleMs / 1000.0;
                }
            }
            catch { /* API indisponible : on revient au marqueur de secours */ }
            return 0;
        }

        /// <summary>
        /// For a few locked settings (CTA colors and brand visibility), it first writes the
        /// hub-imposed value into the control. It then enables or disables each admin control
        /// according to its hub or asset lock key.
        /// </summary>
        private void ApplyHubLocksToAdminControls()
        {
            // Couleurs des CTA : affichage de la valeur imposee par le hub.
            if (IsHubLocked("buttonBg") && adminButtonBackgroundBox != null) adminButtonBackgroundBox.Text = buttonBackgroundColor;
            if (IsHubLocked("buttonText") && adminButtonTextBox != null) adminButtonTextBox.Text = buttonTextColor;

            // Marque : affichage coche.
            if (IsHubLocked("brandTurtle") && adminTurtleLogoVisibleBox != null) adminTurtleLogoVisibleBox.IsChecked = turtleLogoVisible;
            if (IsHubLocked("brandSeriously") && adminSeriouslyLogoVisibleBox != null) adminSeriouslyLogoVisibleBox.IsChecked = seriouslyLogoVisible;
            if (IsHubLocked("brandHeadline") && adminHeadlineVisibleBox != null) adminHeadlineVisibleBox.IsChecked = headlineVisible;

            // Logiciel : controles comportement.
            LockAdminControl(adminIdleReturnBox, IsHubLocked("idleReturn"));
            LockAdminControl(adminAttentionSlideBox, IsHubLocked("attentionSlide"));
            // Apparence : couleurs CTA.
            LockAdminControl(adminButtonBackgroundBox, IsHubLocked("buttonBg"));
            LockAdminControl(adminButtonTextBox, IsHubLocked("buttonText"));
            // Logiciel : visibilite logos/titre.
            LockAdminControl(adminTurtleLogoVisibleBox, IsHubLocked("brandTurtle"));
            LockAdminControl(adminSeriouslyLogoVisibleBox, IsHubLocked("brandSeriously"));
            LockAdminControl(adminHeadlineVisibleBox, IsHubLocked("brandHeadline"));
            // Apparence : medias.
            LockAdminControl(adminTurtleLogoBox, IsAssetLocked("turtleLogo"));
            LockAdminControl(adminSeriouslyLogoBox, IsAssetLocked("seriouslyLogo"));
            LockAdminControl(adminSecondaryLogoBox, IsAssetLocked("enseigneLogo"));
            LockAdminControl(adminGlobalBackgroundBox, IsAssetLocked("background"));

            // Apparence : transitions et affichage prix/typo.
            LockAdminControl(adminSlideTransitionBox, IsHubLocked("slideTransition"));
            LockAdminControl(adminSlideTransitionDurationBox, IsHubLocked("slideTransitionSeconds"));
            LockAdminControl(adminPriceDisplayStyleBox, IsHubLocked("priceDisplay"));
            LockAdminControl(adminPricePopoutPassiveAnimationBox, IsHubLocked("pricePopoutPassive"));
            LockAdminControl(adminPricePopoutHoverZoomBox, IsHubLocked("pricePopoutHover"));
            LockAdminControl(adminTitleTypographyBox, IsHubLocked("titleTypography"));
            LockAdminControl(adminPriceTypographyBox, IsHubLocked("priceTypography"));
            // Logiciel : police du titre.
            LockAdminControl(adminHeadlineFontBox, IsHubLocked("headlineFont"));

            // Logiciel : onglet Slide attente (widgets de contenu).
            LockAdminControl(adminAttentionTitleVisibleBox, IsHubLocked("attTitleVisible"));
            LockAdminControl(adminAttentionTaglineVisibleBox, IsHubLocked("attTaglineVisible"));
            LockAdminControl(adminAttentionBulletsVisibleBox, IsHubLocked("attBulletsVisible"));
            LockAdminControl(adminAttentionLogoVisibleBox, IsHubLocked("attLogoVisible"));
            LockAdminControl(adminAttentionCtaVisibleBox, IsHubLocked("attCtaVisible"));
            LockAdminControl(adminHeadlineBox, IsHubLocked("headlineText"));
            LockAdminControl(adminAttentionTitleBox, IsHubLocked("attTitle"));
            LockAdminControl(adminAttentionTaglineBox, IsHubLocked("attTagline"));
            LockAdminControl(adminAttentionBulletsBox, IsHubLocked("attBullets"));
            LockAdminControl(adminAttentionCtaBox, IsHubLocked("attCta"));
            LockAdminControl(adminAttentionLogoBox, IsAssetLocked("attentionLogo"));
            LockAdminControl(adminAttentionBackgroundBox, IsAssetLocked("attentionBackground"));
            LockAdminControl(adminAttentionVideoBox, IsAssetLocked("attentionVideo"));

            // Logiciel : onglet Slide attente (réglages visuels).
            LockAdminControl(adminGlobalVideoFadeBox, IsHubLocked("videoFade"));
            LockAdminControl(adminAttentionLogoOpacityBox, IsHubLocked("attLogoOpacity"));
            LockAdminControl(adminAttentionBgFadeBox, IsHubLocked("attBgFade"));
            LockAdminControl(adminAttentionCtaBgBox, IsHubLocked("attCtaBg"));
            LockAdminControl(adminAttentionCtaTextColorBox, IsHubLocked("attCtaText"));

            // Logiciel : layout (X/Y/W de chaque element du slide attente).
            LockAdminControl(adminAttentionTitleXBox, IsHubLocked("attTitleX"));
            LockAdminControl(adminAttentionTitleYBox, IsHubLocked("attTitleY"));
            LockAdminControl(adminAttentionTitleWidthBox, IsHubLocked("attTitleW"));
            LockAdminControl(adminAttentionTaglineXBox, IsHubLocked("attTaglineX"));
            LockAdminControl(adminAttentionTaglineYBox, IsHubLocked("attTaglineY"));
            LockAdminControl(adminAttentionTaglineWidthBox, IsHubLocked("attTaglineW"));
            LockAdminControl(adminAttentionBulletsXBox, IsHubLocked("attBulletsX"));
            LockAdminControl(adminAttentionBulletsYBox, IsHubLocked("attBulletsY"));
            LockAdminControl(adminAttentionBulletsWidthBox, IsHubLocked("attBulletsW"));
            LockAdminControl(adminAttentionLogoXBox, IsHubLocked("attLogoX"));
            LockAdminControl(adminAttentionLogoYBox, IsHubLocked("attLogoY"));
            LockAdminControl(adminAttentionLogoWidthBox, IsHubLocked("attLogoW"));
            LockAdminControl(adminAttentionCtaXBox, IsHubLocked("attCtaX"));
            LockAdminControl(adminAttentionCtaYBox, IsHubLocked("attCtaY"));
            LockAdminControl(adminAttentionCtaWidthBox, IsHubLocked("attCtaW"));
        }

        /// <summary>
        /// A null control is ignored. Unlocking restores full opacity and clears the tooltip, which
        /// removes any tooltip set on the control elsewhere.
        /// </summary>
        private static void LockAdminControl(Control c, bool locked)
        {
            if (c == null) return;
            c.IsEnabled = !locked;
            c.Opacity = locked ? 0.5 : 1;
            c.ToolTip = locked ? "Géré et verrouillé depuis le hub (console)." : null;
        }

        // Apres application d'une politique du hub : re-rendu de la fiche / du slide en cours,
        // puis mise a jour des textes, positions et controles admin.
        private void RefreshAfterHubPolicyChange()
        {
            // Force le re-rendu du carrousel au prochain RenderIdleSlide.
            carouselSignature = null;
            try
            {
                // In idle states the current slide is re-rendered. Otherwise the selected product
                // is re-rendered, and only when its index is within range.
                if (isIdle) RenderIdleSlide(slideIndex);
                else if (selectedIndex >= 0 && selectedIndex < products.Count) RenderProduct(selectedIndex);
                BuildProductNav();
                UpdateCarouselIndicators();
                // Textes des slides : re-appliquer après tout rendu.
                UpdateExploreLogos();
                PositionExploreHeadline();
                PositionExplorePricePanel();
                PositionExploreDetail();
                // Bouton Accueil : reévalué à chaud.
                UpdateHomeButtonVisibility();
                // Page de catégories : textes + mode grille/liste à chaud.
                ApplyCategoryPageTexts();
                ApplyCategoryLayoutMode();
                // Page principale changée à chaud -> mise en conformité du parcours.
                KioskState want = RestStateFor(mainPage, homeCategoriesEnabled, idleReturnEnabled, attentionSlideEnabled);
                // The rest state is re-entered only when ShouldReenterRestState agrees, given the
                // current state, the wanted one and whether a session id is set.
                if (ShouldReenterRestState(kioskState, want, !string.IsNullOrEmpty(currentSessionId)))
                {
                    LogLine("[Parcours] Page principale changee -> " + want + ".");
                    EnterRestState();
                }
            }
            catch (Exception ex) { LogLine("[BellaDex] RefreshAfterHubPolicyChange rendu : " + ex.Message); }
            // These syncs sit outside the try, so the admin controls are updated even when a
            // rendering step above throws.
            SyncAdminExperienceControls();
            SyncAdminLayoutControls();
        }
    }
}
