/*
 * Reads the admin configuration, a UTF-8 text file of tab-separated rows whose first column names
 * a setting, and copies each recognized row that has enough columns into MainWindow fields, the
 * category and attribute reference lists, and the products list. LoadAdminConfig is the only
 * method here. It makes one pass over the lines, updating settings in place and merging product
 * rows into existing products by key or by unclaimed name while recording their order. A second
 * pass then applies the active list, the staff, hub and asset overrides, reorders products, counts
 * active featured ones and rebuilds the missing-files warning. Later rows overwrite fields written
 * by earlier ones, and product rows copy the global motion values as they stand when the row is
 * read. The fields declared here hold those motion defaults and the price popout and banner
 * positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BellaDex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// In this file, 0.45 is the upper bound handed to ClampDouble for all three logo widths in
        /// the "layout" row, with 0.05 as the lower bound, so the turtle, seriously and secondary
        /// logos share the same width range.
        /// </summary>
        private const double DefaultAttentionBulletsWidth = 0.45;
        /// <summary>
        /// Fallback file name for the seriously logo when the layout row's column 5 is blank after
        /// Dec.
        /// </summary>
        private const string DefaultSeriouslyLogoFile = "seriously-logo.png";
        /// <summary>
        /// Global motion settings written by the "motion" row. Each product3 to product10 row
        /// without its own motion columns copies these values at the moment it is parsed, so a
        /// "motion" row placed after a product row does not reach that product.
        /// </summary>
        private bool productMotionEnabled;
        /// <summary>
        /// Read from column 3 of the "motion" row and handed to ClampDouble with bounds 1 and
        /// DefaultMainHeadlineFontSize. An unparsable value leaves the previous intensity in place.
        /// </summary>
        private double productMotionIntensity;
        /// <summary>
        /// Popout price position, written both by "priceLayout" (together with the banner) and by
        /// "pricePopoutLayout". X is bounded to 0..0.96 and Y to 0..0.94 through ClampDouble.
        /// </summary>
        private double pricePopoutX;
        private double pricePopoutY;
        /// <summary>
        /// Set to true whenever a priceLayout or pricePopoutLayout row with at least three columns
        /// is read, even if neither number parses. Nothing in this method sets it back to false.
        /// </summary>
        private bool pricePopoutPositionCustomized;
        /// <summary>
        /// Banner price position, fed by "priceLayout" and "priceBannerLayout" rows with the same
        /// bounds as the popout.
        /// </summary>
        private double priceBannerX;
        private double priceBannerY;
        /// <summary>
        /// Set to true by priceLayout and priceBannerLayout rows regardless of whether their
        /// coordinates parse.
        /// </summary>
        private bool priceBannerPositionCustomized;

        /// <summary>
        /// Applies every recognized row of the admin file to the window's state. If the file is
        /// missing, it returns before touching anything. Otherwise it clears the category and
        /// attribute references, handles rows one by one through a chain of case-insensitive key
        /// tests, then runs the post-pass steps in a fixed order. Any exception is caught and
        /// logged, and the rotation is reset to 15 seconds.
        /// </summary>
        private void LoadAdminConfig()
        {
            // Path comes from GetAdminConfigPath. The whole load depends on this single file.
            string p = GetAdminConfigPath();
            // Returning here keeps categoryRefs, attributeRefs and every setting exactly as they
            // were, because clearing happens only after the file is known to exist.
            if (!File.Exists(p)) return;
            // Stays null unless an "active" row with a second column is read. A later "active" row
            // replaces the set built by an earlier one, so the last such row wins.
            HashSet<string> activeKeys = null;
            // ProductKey of every product matched or created by a product row, in file order. It
            // is passed to FindProductByNameUnclaimed so later rows can tell which products
            // earlier rows already took, and it drives the final reorder.
            var loadedKeys = new List<string>();
            try
            {
                // The whole file is read up front. A read failure lands in the catch block before
                // any field changes.
                var lines = File.ReadAllLines(p, Encoding.UTF8);
                // Clearing here makes categoryRef rows replace the list rather than append to it.
                // categoryRefFromHub stays false unless at least one categoryRef row with six or
                // more columns follows.
                categoryRefs.Clear();
                categoryRefFromHub = false;
                // attributeRefs is rebuilt from attrRef and attrVal rows during this pass.
                attributeRefs.Clear();
                foreach (var line in lines)
                {
                    // Only a '#' in the very first character marks a comment. A line with leading
                    // spaces before '#' is split like any row; its first column matches no key, so
                    // it is skipped like any unknown setting.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Empty columns are kept, so every index below is positional. A row
                    // "rotation\t\t" yields three parts, and parts[1] is "".
                    string[] parts = line.Split('\t');
                    if (parts.Length == 0) continue;

                    // Setting names are compared case-insensitively. The on/off columns below, by
                    // contrast, count as on only when they are exactly "1", so "true", "1 " or
                    // "yes" all read as off.
                    if (string.Equals(parts[0], "rotation", StringComparison.OrdinalIgnoreCase))
                    {
                        // A value that is not an integer leaves rotationSeconds unchanged. A
                        // parsed value goes through ClampRotationSeconds before being stored.
                        if (parts.Length > 1 && int.TryParse(parts[1], out int seconds))
                            rotationSeconds = ClampRotationSeconds(seconds);
                    }
                    else if (string.Equals(parts[0], "motion", StringComparison.OrdinalIgnoreCase))
                    {
                        // A "motion" row with fewer than five columns is ignored as a whole. The
                        // enabled flag and mode are written even if the two numbers fail to parse.
                        if (parts.Length >= 5)
                        {
                            productMotionEnabled = parts[1] == "1";
                            productMotionMode = NormalizeMotionMode(parts[2]);
                            // Intensity bounds are 1 and DefaultMainHeadlineFontSize. The same
                            // bounds are reused for the per-product intensity in product7 and
                            // later rows.
                            if (TryParseFlexibleDouble(parts[3], out double intensity))
                                productMotionIntensity = ClampDouble(intensity, 1, DefaultMainHeadlineFontSize);
                            // Seconds bounds are 2 and GeoRefreshHours, matching the per-product
                            // motion seconds read from column 21 of product7 and later rows.
                            if (TryParseFlexibleDouble(parts[4], out double motionSeconds))
                                productMotionSeconds = ClampDouble(motionSeconds, 2, GeoRefreshHours);
                        }
                    }
                    else if (string.Equals(parts[0], "startup", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any value other than exactly "1" turns launch at startup off.
                        if (parts.Length > 1)
                            launchAtStartup = parts[1] == "1";
                    }
                    else if (string.Equals(parts[0], "headline", StringComparison.OrdinalIgnoreCase))
                    {
                        // The headline text is passed through Dec with no blank fallback, so an
                        // empty column gives an empty headline.
                        if (parts.Length > 1)
                            mainHeadline = Dec(parts[1]);
                    }
                    else if (string.Equals(parts[0], "headlineLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        // All six columns must be present. Each number that fails to parse leaves
                        // its field as it was.
                        if (parts.Length >= 6)
                        {
                            // X is bounded to 0..0.95, Y to 0..0.90 and width to 0.12..0.90
                            // through ClampDouble.
                            if (TryParseFlexibleDouble(parts[1], out double x))
                                mainHeadlineX = ClampDouble(x, 0.00, 0.95);
                            if (TryParseFlexibleDouble(parts[2], out double y))
                                mainHeadlineY = ClampDouble(y, 0.00, 0.90);
                            if (TryParseFlexibleDouble(parts[3], out double width))
                                mainHeadlineWidth = ClampDouble(width, 0.12, 0.90);
                            // The font size lower bound is GeoRefreshHours and the upper bound is
                            // 72.
                            if (TryParseFlexibleDouble(parts[4], out double fontSize))
                                mainHeadlineFontSize = ClampDouble(fontSize, GeoRefreshHours, 72);
                            // The font family is written even when the numeric columns fail, using
                            // NormalizeHeadlineTypographyStyle on the Dec result.
                            mainHeadlineFontFamily = NormalizeHeadlineTypographyStyle(Dec(parts[5]));
                        }
                    }
                    else if (string.Equals(parts[0], "layout", StringComparison.OrdinalIgnoreCase))
                    {
                        // The "layout" row carries three logos in groups of four columns (file, X,
                        // Y, width) starting at columns 1, 5 and 9, so it needs 13 columns.
                        if (parts.Length >= 13)
                        {
                            // A blank column after Dec falls back to DefaultTurtleLogoFile. For
                            // example, "layout\t\t0.1\t…" keeps the default turtle logo file.
                            turtleLogoFile = DefaultIfBlank(Dec(parts[1]), DefaultTurtleLogoFile);
                            if (TryParseFlexibleDouble(parts[2], out double turtleX))
                                turtleLogoX = ClampDouble(turtleX, 0.00, 0.95);
                            if (TryParseFlexibleDouble(parts[3], out double turtleY))
                                turtleLogoY = ClampDouble(turtleY, 0.00, 0.90);
                            if (TryParseFlexibleDouble(parts[4], out double turtleWidth))
                                turtleLogoWidth = ClampDouble(turtleWidth, 0.05, DefaultAttentionBulletsWidth);

                            // Same fallback rule as the turtle logo, using
                            // DefaultSeriouslyLogoFile.
                            seriouslyLogoFile = DefaultIfBlank(Dec(parts[5]), DefaultSeriouslyLogoFile);
                            if (TryParseFlexibleDouble(parts[6], out double seriouslyX))
                                seriouslyLogoX = ClampDouble(seriouslyX, 0.00, 0.95);
                            if (TryParseFlexibleDouble(parts[7], out double seriouslyY))
                                seriouslyLogoY = ClampDouble(seriouslyY, 0.00, 0.90);
                            if (TryParseFlexibleDouble(parts[8], out double seriouslyWidth))
                                seriouslyLogoWidth = ClampDouble(seriouslyWidth, 0.05, DefaultAttentionBulletsWidth);

                            // The secondary logo has no default, so a blank column leaves it
                            // blank.
                            secondaryLogoFile = Dec(parts[9]);
                            if (TryParseFlexibleDouble(parts[10], out double secondaryX))
                                secondaryLogoX = ClampDouble(secondaryX, 0.00, 0.95);
                            if (TryParseFlexibleDouble(parts[11], out double secondaryY))
                                secondaryLogoY = ClampDouble(secondaryY, 0.00, 0.90);
                            if (TryParseFlexibleDouble(parts[12], out double secondaryWidth))
                                secondaryLogoWidth = ClampDouble(secondaryWidth, 0.05, DefaultAttentionBulletsWidth);
                        }
                    }
                    else if (string.Equals(parts[0], "buttonColors", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each color goes through ValidateHexColor with the field's current value
                        // as the second argument. The optional sixth column sets buttonStyle.
                        if (parts.Length >= 5)
                        {
                            buttonBackgroundColor = ValidateHexColor(parts[1], buttonBackgroundColor);
                            buttonTextColor = ValidateHexColor(parts[2], buttonTextColor);
                            buttonActiveBackgroundColor = ValidateHexColor(parts[3], buttonActiveBackgroundColor);
                            buttonActiveTextColor = ValidateHexColor(parts[4], buttonActiveTextColor);
                            // The "experience" row also writes buttonStyle, so whichever of the
                            // two rows comes later in the file decides the style.
                            if (parts.Length >= 6) buttonStyle = NormalizeButtonStyle(parts[5]);
                        }
                    }
                    else if (string.Equals(parts[0], "buttonGradient", StringComparison.OrdinalIgnoreCase))
                    {
                        // The two gradient colors are validated the same way as the button colors.
                        // Extra columns are ignored.
                        if (parts.Length >= 3)
                        {
                            buttonGradientStartColor = ValidateHexColor(parts[1], buttonGradientStartColor);
                            buttonGradientEndColor = ValidateHexColor(parts[2], buttonGradientEndColor);
                        }
                    }
                    else if (string.Equals(parts[0], "experience", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 4)
                        {
                            // Needs four columns. Column 3 is a button style that goes through
                            // NormalizeButtonStyle, the same as column 5 of "buttonColors".
                            idleReturnEnabled = parts[1] == "1";
                            attentionSlideEnabled = parts[2] == "1";
                            buttonStyle = NormalizeButtonStyle(parts[3]);
                        }
                    }
                    else if (string.Equals(parts[0], "brandVisibility", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 4)
                        {
                            // The three flags are read together, so a row with only two flags
                            // changes none of them.
                            turtleLogoVisible = parts[1] == "1";
                            seriouslyLogoVisible = parts[2] == "1";
                            headlineVisible = parts[3] == "1";
                        }
                    }
                    else if (string.Equals(parts[0], "globalBackground", StringComparison.OrdinalIgnoreCase))
                    {
                        // Passed through Dec with no fallback, so a blank column clears the
                        // background file.
                        if (parts.Length >= 2)
                            globalBackgroundFile = Dec(parts[1]);
                    }
                    else if (string.Equals(parts[0], "globalVideoFade", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any negative value is stored as -1 instead of being bounded. For
                        // example, -0.2 becomes -1, while 0.4 goes through ClampDouble with 0..1.
                        if (parts.Length >= 2 && TryParseFlexibleDouble(parts[1], out double gvf))
                            globalVideoFade = gvf < 0 ? -1 : ClampDouble(gvf, 0.00, 1.00);
                    }
                    else if (string.Equals(parts[0], "attentionLogoOpacity", StringComparison.OrdinalIgnoreCase))
                    {
                        // The lower bound 0.05 is used instead of 0 for this opacity.
                        if (parts.Length >= 2 && TryParseFlexibleDouble(parts[1], out double alo))
                            attentionLogoOpacity = ClampDouble(alo, 0.05, 1.00);
                    }
                    else if (string.Equals(parts[0], "attentionExtras", StringComparison.OrdinalIgnoreCase))
                    {
                        // Columns 1 to 3 are required. Each later column is read only if the row
                        // is long enough, so a nine-column row sets the title alignment but leaves
                        // the CTA effect, its color and its spread untouched.
                        if (parts.Length >= 4)
                        {
                            // An unparsable fade leaves attentionBgFade as it was. A parsed one is
                            // bounded to 0..1.
                            if (TryParseFlexibleDouble(parts[1], out double ba)) attentionBgFade = ClampDouble(ba, 0, 1);
                            attentionCtaBgColor = ValidateHexColor(parts[2], attentionCtaBgColor);
                            attentionCtaTextColor = ValidateHexColor(parts[3], attentionCtaTextColor);
                            if (parts.Length >= 5) attentionTitleFont = Dec(parts[4]);
                            if (parts.Length >= 6) attentionTitleAnim = NormalizeAttentionTitleAnim(parts[5]);
                            if (parts.Length >= 7) attentionTitleAnimColor = ValidateHexColor(parts[6], attentionTitleAnimColor);
                            if (parts.Length >= 8) attentionTitleFx = NormalizeAttentionTitleFx(parts[7]);
                            if (parts.Length >= 9) attentionTitleAlign = NormalizeAttentionAlign(parts[8]);
                            // CTA FX : effet de fond de la Demo CTA, couleur, dispersion
                            if (parts.Length >= 10) attentionCtaFx = NormalizeAttentionTitleFx(parts[9]);
                            if (parts.Length >= 11) attentionCtaFxColor = ValidateHexColor(parts[10], attentionCtaFxColor);
                            // The spread is written only when column 11 parses, and is bounded to
                            // 0..1.
                            if (parts.Length >= 12 && TryParseFlexibleDouble(parts[11], out double cfxs)) attentionCtaFxSpread = ClampDouble(cfxs, 0, 1);
                        }
                    }
                    else if (string.Equals(parts[0], "categoryPage", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both texts are passed through Dec and stored without any blank fallback.
                        if (parts.Length >= 3)
                        {
                            catHomeTitle = Dec(parts[1]);
                            catHomeSubtitle = Dec(parts[2]);
                        }
                    }
                    else if (string.Equals(parts[0], "categoryRef", StringComparison.OrdinalIgnoreCase))
                    {
                        // categoryRef  key  Name  Icon.png  Order  Enabled  [Metrics]
                        if (parts.Length >= 6)
                        {
                            // If the order column is not an integer, TryParse leaves order at 0.
                            int.TryParse(parts[4], out int order);
                            // Each row appends a new entry. Two rows with the same key produce two
                            // entries, both kept in file order.
                            categoryRefs.Add(new CategoryRef
                            {
                                Key = SafeTrim(parts[1]),
                                Name = Dec(parts[2]),
                                ImageFile = Dec(parts[3]),
                                Order = order,
                                Enabled = parts[5] == "1",
                                CompareMetrics = parts.Length >= 7 ? Dec(parts[6]) : ""
                            });
                            // Marks that the category list came from this file. The flag was reset
                            // to false when the list was cleared at the start of the load.
                            categoryRefFromHub = true;
                        }
                    }
                    else if (string.Equals(parts[0], "attrRef", StringComparison.OrdinalIgnoreCase))
                    {
                        // attrRef  key  Label  Kind(single|multi)  Order  Enabled  AskLabel  AskOrder  Weight
                        if (parts.Length >= 9)
                        {
                            // Orders that fail to parse stay at 0 through TryParse.
                            int.TryParse(parts[4], out int attrOrder);
                            int.TryParse(parts[7], out int askOrder);
                            // The weight is parsed with the invariant culture and no thousands
                            // separator, unlike the TryParseFlexibleDouble columns. "1.5" gives
                            // 1.5, while "1,5" or a blank column fall back to 1.0.
                            if (!double.TryParse(parts[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double attrWeight)) attrWeight = 1.0;
                            // Rows whose Enabled column is not exactly "1" are skipped whole, so
                            // none of their fields reach an attribute reference.
                            if (parts[5] == "1")
                            {
                                // FindAttributeRef is called with true as its second argument. A
                                // null result skips the row.
                                var ar = FindAttributeRef(SafeTrim(parts[1]), true);
                                if (ar != null)
                                {
                                    ar.Label = Dec(parts[2]);
                                    // Any kind other than "multi" in any letter case is stored as
                                    // "single".
                                    ar.Kind = string.Equals(parts[3], "multi", StringComparison.OrdinalIgnoreCase) ? "multi" : "single";
                                    ar.Order = attrOrder;
                                    ar.AskLabel = Dec(parts[6]);
                                    ar.AskOrder = askOrder;
                                    ar.Weight = attrWeight;
                                }
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "attrVal", StringComparison.OrdinalIgnoreCase))
                    {
                        // attrVal  attrKey  value  Label  [Order]
                        if (parts.Length >= 4)
                        {
                            // Only columns 1 to 3 are read. A null attribute reference skips the
                            // value.
                            var ar = FindAttributeRef(SafeTrim(parts[1]), true);
                            if (ar != null)
                            {
                                // The value is trimmed with SafeTrim, and an empty result is
                                // ignored.
                                string v = SafeTrim(parts[2]);
                                if (v.Length > 0)
                                {
                                    // Duplicate values are kept once, but the label is
                                    // overwritten. Two rows for value "x" with labels A then B
                                    // leave one "x" labeled B.
                                    if (!ar.Values.Contains(v)) ar.Values.Add(v);
                                    ar.ValueLabels[v] = Dec(parts[3]);
                                }
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "storeHours", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 4)
                        {
                            // Open and close times are minutes since midnight and must lie in
                            // 0..1439. For example, 540 stores 9:00, while 1440 or -1 keep the
                            // previous minutes. The enabled flag is written even if both numbers
                            // are rejected.
                            storeHoursEnabled = parts[1] == "1";
                            if (int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int oMin) && oMin >= 0 && oMin < 1440) storeOpenMinutes = oMin;
                            if (int.TryParse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int cMin) && cMin >= 0 && cMin < 1440) storeCloseMinutes = cMin;
                        }
                    }
                    else if (string.Equals(parts[0], "remoteUpdate", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 3)
                        {
                            // The URL is passed through Dec and stored as is, even when the flag
                            // is off.
                            remoteUpdateEnabled = parts[1] == "1";
                            remoteUpdateUrl = Dec(parts[2]);
                        }
                    }
                    else if (string.Equals(parts[0], "attentionSlide", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 4)
                        {
                            // Title, tagline and bullets each fall back to their Default constant
                            // when blank after Dec.
                            attentionSlideTitle = DefaultIfBlank(Dec(parts[1]), DefaultAttentionSlideTitle);
                            attentionSlideTagline = DefaultIfBlank(Dec(parts[2]), DefaultAttentionSlideTagline);
                            attentionSlideBullets = DefaultIfBlank(Dec(parts[3]), DefaultAttentionSlideBullets);
                            if (parts.Length >= 7)
                            {
                                // These three file columns are read only from seven columns up and
                                // have no default, so blanks clear them.
                                attentionLogoFile = Dec(parts[4]);
                                attentionBackgroundFile = Dec(parts[5]);
                                attentionVideoFile = Dec(parts[6]);
                            }
                            if (parts.Length >= 8)
                            {
                                // The CTA text, from column 7, falls back to
                                // DefaultAttentionCtaText when blank.
                                attentionCtaText = DefaultIfBlank(Dec(parts[7]), DefaultAttentionCtaText);
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "attentionLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        // Flags sit in columns 1 to 5. The five elements then follow as X, Y,
                        // width triples starting at columns 6, 9, 12, 15 and 18, all bounded to
                        // 0..1, which is why 21 columns are required.
                        if (parts.Length >= 21)
                        {
                            attentionTitleVisible = parts[1] == "1";
                            attentionTaglineVisible = parts[2] == "1";
                            attentionBulletsVisible = parts[3] == "1";
                            attentionLogoVisible = parts[4] == "1";
                            attentionCtaVisible = parts[5] == "1";

                            if (TryParseFlexibleDouble(parts[6], out double titleX)) attentionTitleX = ClampDouble(titleX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[7], out double titleY)) attentionTitleY = ClampDouble(titleY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[8], out double titleWidth)) attentionTitleWidth = ClampDouble(titleWidth, 0.0, 1.0);

                            if (TryParseFlexibleDouble(parts[9], out double taglineX)) attentionTaglineX = ClampDouble(taglineX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[10], out double taglineY)) attentionTaglineY = ClampDouble(taglineY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[11], out double taglineWidth)) attentionTaglineWidth = ClampDouble(taglineWidth, 0.0, 1.0);

                            if (TryParseFlexibleDouble(parts[12], out double bulletsX)) attentionBulletsX = ClampDouble(bulletsX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[13], out double bulletsY)) attentionBulletsY = ClampDouble(bulletsY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[14], out double bulletsWidth)) attentionBulletsWidth = ClampDouble(bulletsWidth, 0.0, 1.0);

                            if (TryParseFlexibleDouble(parts[15], out double logoX)) attentionLogoX = ClampDouble(logoX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[16], out double logoY)) attentionLogoY = ClampDouble(logoY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[17], out double logoWidth)) attentionLogoWidth = ClampDouble(logoWidth, 0.0, 1.0);

                            if (TryParseFlexibleDouble(parts[18], out double ctaX)) attentionCtaX = ClampDouble(ctaX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[19], out double ctaY)) attentionCtaY = ClampDouble(ctaY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[20], out double ctaWidth)) attentionCtaWidth = ClampDouble(ctaWidth, 0.0, 1.0);
                        }
                    }
                    else if (string.Equals(parts[0], "detailLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        // Six X, Y, width triples in columns 1 to 18 cover category, title,
                        // tagline, platform, metrics and bullets. The audio triple in columns 19
                        // to 21 is read only from 22 columns up.
                        if (parts.Length >= 19)
                        {
                            if (TryParseFlexibleDouble(parts[1], out double categoryX)) detailCategoryX = ClampDouble(categoryX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[2], out double categoryY)) detailCategoryY = ClampDouble(categoryY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[3], out double categoryW)) detailCategoryW = ClampDouble(categoryW, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[4], out double titleX)) detailTitleX = ClampDouble(titleX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[5], out double titleY)) detailTitleY = ClampDouble(titleY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[6], out double titleW)) detailTitleW = ClampDouble(titleW, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[7], out double taglineX)) detailTaglineX = ClampDouble(taglineX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[8], out double taglineY)) detailTaglineY = ClampDouble(taglineY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[9], out double taglineW)) detailTaglineW = ClampDouble(taglineW, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[10], out double platformX)) detailPlatformX = ClampDouble(platformX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[11], out double platformY)) detailPlatformY = ClampDouble(platformY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[12], out double platformW)) detailPlatformW = ClampDouble(platformW, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[13], out double metricsX)) detailMetricsX = ClampDouble(metricsX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[14], out double metricsY)) detailMetricsY = ClampDouble(metricsY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[15], out double metricsW)) detailMetricsW = ClampDouble(metricsW, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[16], out double bulletsX)) detailBulletsX = ClampDouble(bulletsX, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[17], out double bulletsY)) detailBulletsY = ClampDouble(bulletsY, 0.0, 1.0);
                            if (TryParseFlexibleDouble(parts[18], out double bulletsW)) detailBulletsW = ClampDouble(bulletsW, 0.0, 1.0);
                            if (parts.Length >= 22)
                            {
                                if (TryParseFlexibleDouble(parts[19], out double audioX)) detailAudioX = ClampDouble(audioX, 0.0, 1.0);
                                if (TryParseFlexibleDouble(parts[20], out double audioY)) detailAudioY = ClampDouble(audioY, 0.0, 1.0);
                                if (TryParseFlexibleDouble(parts[21], out double audioW)) detailAudioW = ClampDouble(audioW, 0.0, 1.0);
                            }
                            // A row shorter than 23 columns links the audio. For example, 22
                            // columns gives true, while 23 columns with "0" in column 22 gives
                            // false.
                            detailAudioLinked = parts.Length < 23 || parts[22] == "1";
                            // The QR triple occupies columns 23 to 25 and needs 26 columns.
                            // Shorter rows leave the QR position unchanged.
                            if (parts.Length >= 26)
                            {
                                if (TryParseFlexibleDouble(parts[23], out double qrX)) detailQrX = ClampDouble(qrX, 0.0, 1.0);
                                if (TryParseFlexibleDouble(parts[24], out double qrY)) detailQrY = ClampDouble(qrY, 0.0, 1.0);
                                if (TryParseFlexibleDouble(parts[25], out double qrW)) detailQrW = ClampDouble(qrW, 0.0, 1.0);
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "slideTransition", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 3)
                        {
                            // The style is normalized even if the seconds column fails to parse.
                            // Seconds are bounded by MinSlideTransitionSeconds and
                            // MaxSlideTransitionSeconds.
                            slideTransitionStyle = NormalizeSlideTransitionStyle(parts[1]);
                            if (TryParseFlexibleDouble(parts[2], out double transitionSeconds))
                                slideTransitionSeconds = ClampDouble(transitionSeconds, MinSlideTransitionSeconds, MaxSlideTransitionSeconds);
                        }
                    }
                    else if (string.Equals(parts[0], "priceDisplay", StringComparison.OrdinalIgnoreCase))
                    {
                        // The style passes through NormalizePriceDisplayStyle.
                        if (parts.Length >= 2)
                            priceDisplayStyle = NormalizePriceDisplayStyle(parts[1]);
                    }
                    else if (string.Equals(parts[0], "typography", StringComparison.OrdinalIgnoreCase))
                    {
                        // "typography" sets both styles, while "priceTypography" and
                        // "titleTypography" set one each. For each field, the last of these rows
                        // in the file wins.
                        if (parts.Length >= 3)
                        {
                            priceTypographyStyle = NormalizeTypographyStyle(parts[1]);
                            titleTypographyStyle = NormalizeTypographyStyle(parts[2]);
                        }
                    }
                    else if (string.Equals(parts[0], "priceTypography", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 2)
                            priceTypographyStyle = NormalizeTypographyStyle(parts[1]);
                    }
                    else if (string.Equals(parts[0], "titleTypography", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 2)
                            titleTypographyStyle = NormalizeTypographyStyle(parts[1]);
                    }
                    else if (string.Equals(parts[0], "priceLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 3)
                        {
                            // X is bounded to 0..0.96 and Y to 0..0.94, the same ranges used by
                            // the dedicated popout and banner rows.
                            if (TryParseFlexibleDouble(parts[1], out double x))
                            {
                                pricePopoutX = ClampDouble(x, 0.00, 0.96);
                                priceBannerX = pricePopoutX; // legacy: single position fed both variants
                            }
                            if (TryParseFlexibleDouble(parts[2], out double y))
                            {
                                pricePopoutY = ClampDouble(y, 0.00, 0.94);
                                priceBannerY = pricePopoutY;
                            }
                            // Both customized flags are set even when neither coordinate parses. A
                            // priceLayout row after a pricePopoutLayout or priceBannerLayout row
                            // overwrites their positions.
                            pricePopoutPositionCustomized = true;
                            priceBannerPositionCustomized = true;
                        }
                    }
                    else if (string.Equals(parts[0], "pricePopoutLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        // Touches only the popout position and flag, leaving the banner as the
                        // earlier rows set it.
                        if (parts.Length >= 3)
                        {
                            if (TryParseFlexibleDouble(parts[1], out double x))
                                pricePopoutX = ClampDouble(x, 0.00, 0.96);
                            if (TryParseFlexibleDouble(parts[2], out double y))
                                pricePopoutY = ClampDouble(y, 0.00, 0.94);
                            pricePopoutPositionCustomized = true;
                        }
                    }
                    else if (string.Equals(parts[0], "priceBannerLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        // Touches only the banner position and flag.
                        if (parts.Length >= 3)
                        {
                            if (TryParseFlexibleDouble(parts[1], out double x))
                                priceBannerX = ClampDouble(x, 0.00, 0.96);
                            if (TryParseFlexibleDouble(parts[2], out double y))
                                priceBannerY = ClampDouble(y, 0.00, 0.94);
                            priceBannerPositionCustomized = true;
                        }
                    }
                    else if (string.Equals(parts[0], "pricePopoutMotion", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Length >= 3)
                        {
                            // Two exact-"1" flags. Extra columns are ignored.
                            pricePopoutPassiveAnimationEnabled = parts[1] == "1";
                            pricePopoutHoverZoomEnabled = parts[2] == "1";
                        }
                    }
                    else if (string.Equals(parts[0], "active", StringComparison.OrdinalIgnoreCase))
                    {
                        // The keys are split on commas, empty entries are dropped and each key is
                        // trimmed, so "a, b,,c" gives {a, b, c}, compared case-insensitively. The
                        // set is applied only after every row has been read.
                        if (parts.Length > 1)
                        {
                            activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (string key in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                activeKeys.Add(key.Trim());
                        }
                    }
                    else if (string.Equals(parts[0], "product3", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product4", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product5", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product6", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product7", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product8", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase))
                    {
                        // All tags from product3 to product10 share the first 13 columns. A
                        // shorter row is ignored whole.
                        if (parts.Length >= 13)
                        {
                            // Each capability flag needs both a matching tag and a minimum column
                            // count. A row tagged with a newer version but too short is read with
                            // the column positions of the older format.
                            bool product4 = string.Equals(parts[0], "product4", StringComparison.OrdinalIgnoreCase) && parts.Length >= 14;
                            bool product5 = string.Equals(parts[0], "product5", StringComparison.OrdinalIgnoreCase) && parts.Length >= 15;
                            // Rows tagged product6 to product10 with at least 18 columns carry a
                            // background column and an image layout in columns 15 to 17.
                            bool productWithLayout = (string.Equals(parts[0], "product6", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(parts[0], "product7", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(parts[0], "product8", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 18;
                            // Motion overrides for product7 to product10 sit in columns 18 to 21
                            // and need 22 columns.
                            bool product7Fields = (string.Equals(parts[0], "product7", StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(parts[0], "product8", StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 22;
                            // The per-product display seconds sit in column 22 and need 23
                            // columns.
                            bool product8Fields = (string.Equals(parts[0], "product8", StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 23;
                            // The price block for product9 and product10 spans columns 23 to 27
                            // and needs 28 columns.
                            bool legacyPriceFields = (string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 28;
                            // The per-fiche price style sits in column 28 and needs 29 columns.
                            bool pricePerFicheFields = (string.Equals(parts[0], "product9", StringComparison.OrdinalIgnoreCase) ||
                                                        string.Equals(parts[0], "product10", StringComparison.OrdinalIgnoreCase)) && parts.Length >= 29;
                            // The key is taken raw, without Dec.
                            string prodKey = parts[1];
                            string name = Dec(parts[2]);
                            string tag = Dec(parts[3]);
                            string price = Dec(parts[4]);
                            string subtitle = Dec(parts[5]);
                            string platform = Dec(parts[6]);
                            string metrics = Dec(parts[7]);
                            // Only product5 and product6-or-later rows have a background in column
                            // 8. demoOffset shifts every later column by one. For product3, demos,
                            // bullets, tests, active and custom are columns 8 to 12. For product6,
                            // the same fields are columns 9 to 13, with the image scale in column
                            // 14.
                            string backgroundField = (product5 || productWithLayout) ? Dec(parts[8]) : "";
                            int demoOffset = (product5 || productWithLayout) ? 1 : 0;
                            var demos = ParseAudioDemos(Dec(parts[8 + demoOffset]));
                            string[] bullets = SplitTextLines(Dec(parts[9 + demoOffset]));
                            string[] tests = SplitTextLines(Dec(parts[10 + demoOffset]));
                            bool active = parts[11 + demoOffset] == "1";
                            bool custom = parts[12 + demoOffset] == "1";
                            double imageScale = 1.00;
                            // The image scale comes from column 13 for product4 and column 14 for
                            // product5 and later, is bounded to 0.25..2.8, and stays 1.00 for
                            // product3 or when unparsable.
                            if ((product4 || product5 || productWithLayout) && TryParseFlexibleDouble(parts[13 + demoOffset], out double parsedImageScale))
                                imageScale = ClampDouble(parsedImageScale, 0.25, 2.8);
                            // Default X is 0.08, default Y comes from DefaultAttentionLogoWidth
                            // and default opacity is 0.32, unless layout columns are present.
                            double imageX = 0.08;
                            double imageY = DefaultAttentionLogoWidth;
                            double imageOpacity = 0.32;
                            // Motion defaults are copied from the global fields as they stand at
                            // this row, so only a "motion" row earlier in the file affects them.
                            bool motionEnabled = productMotionEnabled;
                            string motionMode = productMotionMode;
                            double motionIntensity = productMotionIntensity;
                            double motionSeconds = productMotionSeconds;
                            int displaySeconds = 0; // 0 = default (no per-product override)
                            // Price defaults: pricing off, both prices empty, strike and discount
                            // on, and the style set to PriceStyleInherit.
                            bool priceEnabled = false;
                            string publicPrice = "", storePrice = "";
                            bool showPublicStrike = true, discountEnabled = true;
                            string priceStyle = PriceStyleInherit;
                            if (productWithLayout)
                            {
                                // X and Y are stored as parsed with no bounds, while opacity is
                                // bounded to 0..1.
                                if (TryParseFlexibleDouble(parts[15], out double parsedLayoutX))
                                    imageX = parsedLayoutX;
                                if (TryParseFlexibleDouble(parts[16], out double parsedLayoutY))
                                    imageY = parsedLayoutY;
                                if (TryParseFlexibleDouble(parts[17], out double parsedLayoutOpacity))
                                    imageOpacity = ClampDouble(parsedLayoutOpacity, 0.00, 1.00);
                            }
                            if (product7Fields)
                            {
                                motionEnabled = parts[18] == "1";
                                motionMode = NormalizeMotionMode(parts[19]);
                                if (TryParseFlexibleDouble(parts[20], out double parsedMotionIntensity))
                                    motionIntensity = ClampDouble(parsedMotionIntensity, 1, DefaultMainHeadlineFontSize);
                                if (TryParseFlexibleDouble(parts[21], out double parsedMotionSeconds))
                                    motionSeconds = ClampDouble(parsedMotionSeconds, 2, GeoRefreshHours);
                            }
                            // Zero or a negative value stores 0. A positive value goes through
                            // ClampRotationSeconds. A value that fails to parse also leaves 0.
                            if (product8Fields && int.TryParse(parts[22], out int parsedDisplaySeconds))
                                displaySeconds = parsedDisplaySeconds <= 0 ? 0 : ClampRotationSeconds(parsedDisplaySeconds);
                            if (legacyPriceFields)
                            {
                                priceEnabled = parts[23] == "1";
                                publicPrice = Dec(parts[24]);
                                storePrice = Dec(parts[25]);
                                showPublicStrike = parts[26] == "1";
                                discountEnabled = parts[27] == "1";
                            }
                            if (pricePerFicheFields)
                            {
                                priceStyle = NormalizePricePerFicheStyle(parts[28]);
                            }
                            // The tail columns 29 to 40 depend only on row length, not on the tag,
                            // so any product row that is long enough supplies them. Without column
                            // 32, placement becomes "featured".
                            string parsedCategoryKey = parts.Length >= 30 ? Dec(parts[29]) : "";
                            string parsedProductUrl = parts.Length >= 31 ? Dec(parts[30]) : "";
                            string parsedUsageTags = parts.Length >= 32 ? Dec(parts[31]) : "";
                            string parsedPlacement = parts.Length >= 33 ? NormalizePlacement(Dec(parts[32])) : "featured";
                            int parsedCategorySortOrder = 0;
                            // The sort order stays 0 when the column is absent or not an integer.
                            if (parts.Length >= 34) int.TryParse(parts[33], out parsedCategorySortOrder);
                            string parsedGammeVideoFile = parts.Length >= 35 ? Dec(parts[34]) : "";
                            string parsedAttributes = parts.Length >= 36 ? Dec(parts[35]) : "";
                            string parsedDemoKind = parts.Length >= 37 ? NormalizeDemoKind(Dec(parts[36])) : "";
                            // The USB identifier goes through ExtractVidPid after Dec.
                            string parsedUsbId = parts.Length >= 38 ? ExtractVidPid(Dec(parts[37])) : "";
                            string parsedSwarmBenefits = parts.Length >= 39 ? Dec(parts[38]) : "";
                            string parsedSwarmTour = parts.Length >= 40 ? Dec(parts[39]) : "";
                            // Unlike the other flags, this one is trimmed before the comparison,
                            // so " 1 " counts as on.
                            bool parsedSwarmDevice = parts.Length >= 41 && Dec(parts[40]).Trim() == "1";

                            // Rows whose name is blank after Dec change nothing and are not added
                            // to loadedKeys.
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // Lookup order is by key first, then by name among products not
                                // yet claimed. loadedKeys is passed so a product matched by an
                                // earlier row is not matched twice.
                                DemoProduct product = FindProductByKey(prodKey);
                                if (product == null)
                                {
                                    product = FindProductByNameUnclaimed(name, loadedKeys);
                                    // A product found by name adopts the row's key when that key
                                    // is non-blank.
                                    if (product != null && !string.IsNullOrWhiteSpace(prodKey))
                                        product.AdminKey = prodKey;
                                }
                                if (product == null)
                                {
                                    // A new product takes the row's key, or one from
                                    // MakeUniqueProductKey when the key is blank, and is appended
                                    // to products.
                                    product = new DemoProduct(name, tag, price, subtitle, platform, metrics, demos, bullets, tests);
                                    product.AdminKey = string.IsNullOrWhiteSpace(prodKey) ? MakeUniqueProductKey(name, product) : prodKey;
                                    products.Add(product);
                                }
                                else
                                {
                                    // The demos parsed from this row are passed as they are. This
                                    // branch has no rule for keeping several existing sounds,
                                    // unlike the product2 branch.
                                    ApplyProductValues(product, name, tag, price, subtitle, platform, metrics, demos, bullets, tests);
                                }
                                // Every assignment below runs for both found and new products. On
                                // a product that already exists, a shorter row resets fields such
                                // as the category key to "", the placement to "featured" and the
                                // price fields to the defaults set above.
                                product.CategoryKey = parsedCategoryKey;
                                product.ProductUrl = parsedProductUrl;
                                product.UsageTags = parsedUsageTags;
                                product.Placement = parsedPlacement;
                                product.CategorySortOrder = parsedCategorySortOrder;
                                product.VideoGammeFile = parsedGammeVideoFile;
                                product.Attributes = DecodeAttributes(parsedAttributes);
                                product.DemoKind = parsedDemoKind;
                                product.UsbId = parsedUsbId;
                                product.SwarmBenefits = parsedSwarmBenefits;
                                product.SwarmTour = parsedSwarmTour;
                                product.SwarmDevice = parsedSwarmDevice;
                                product.IsActive = active;
                                product.IsCustom = custom;
                                product.ProductScale = imageScale;
                                product.ProductX = imageX;
                                product.ProductY = imageY;
                                product.VideoOpacity = imageOpacity;
                                product.MotionEnabled = motionEnabled;
                                product.MotionMode = motionMode;
                                product.MotionIntensity = motionIntensity;
                                product.MotionSeconds = motionSeconds;
                                product.DisplaySeconds = displaySeconds;
                                product.PriceEnabled = priceEnabled;
                                product.PublicPrice = publicPrice;
                                product.StorePrice = storePrice;
                                product.ShowPublicPriceStrike = showPublicStrike;
                                product.DiscountEnabled = discountEnabled;
                                product.PriceStyle = priceStyle;
                                // The background is assigned only when the row has a background
                                // column, so older formats leave an existing product's background
                                // unchanged.
                                if (product5 || productWithLayout)
                                {
                                    product.BackgroundFile = backgroundField;
                                }
                                // Recorded after matching, so later rows see this product as
                                // claimed and the final reorder places it at this position.
                                loadedKeys.Add(ProductKey(product));
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "product2", StringComparison.OrdinalIgnoreCase))
                    {
                        // product2 needs 14 columns: key, six text columns, an mp3 path, a wma
                        // path, bullets, tests, active and custom.
                        if (parts.Length >= 14)
                        {
                            string key = parts[1];
                            string name = Dec(parts[2]);
                            string tag = Dec(parts[3]);
                            string price = Dec(parts[4]);
                            string subtitle = Dec(parts[5]);
                            string platform = Dec(parts[6]);
                            string metrics = Dec(parts[7]);
                            string mp3Path = Dec(parts[8]);
                            string wmaPath = Dec(parts[9]);
                            string[] bullets = SplitTextLines(Dec(parts[10]));
                            string[] tests = SplitTextLines(Dec(parts[11]));
                            bool active = parts[12] == "1";
                            bool custom = parts[13] == "1";
                            // Both paths are combined by BuildAudioDemos into the row's sound
                            // list.
                            AudioDemo[] demos = BuildAudioDemos(mp3Path, wmaPath);

                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                DemoProduct product = FindProductByKey(key);
                                if (product == null)
                                {
                                    product = FindProductByNameUnclaimed(name, loadedKeys);
                                    if (product != null && !string.IsNullOrWhiteSpace(key))
                                        product.AdminKey = key;
                                }
                                if (product == null)
                                {
                                    product = new DemoProduct(name, tag, price, subtitle, platform, metrics, demos, bullets, tests);
                                    product.AdminKey = string.IsNullOrWhiteSpace(key) ? MakeUniqueProductKey(name, product) : key;
                                    products.Add(product);
                                }
                                else
                                {
                                    // A product that already has several sounds keeps them when this row holds one or none.
                                    if (demos.Length <= 1 && product.AudioDemos.Length > 1)
                                        demos = product.AudioDemos;
                                    ApplyProductValues(product, name, tag, price, subtitle, platform, metrics, demos, bullets, tests);
                                }
                                // Besides ApplyProductValues, only the active and custom flags are
                                // set here. Layout, motion, price and tail fields of an existing
                                // product stay as they were.
                                product.IsActive = active;
                                product.IsCustom = custom;
                                loadedKeys.Add(ProductKey(product));
                            }
                        }
                    }
                    else if (string.Equals(parts[0], "product", StringComparison.OrdinalIgnoreCase))
                    {
                        // Legacy 12-column admin format.
                        if (parts.Length >= 12)
                        {
                            // The legacy format has no key column, so the columns start with the
                            // name at index 1.
                            string name = Dec(parts[1]);
                            string tag = Dec(parts[2]);
                            string price = Dec(parts[3]);
                            string subtitle = Dec(parts[4]);
                            string platform = Dec(parts[5]);
                            string metrics = Dec(parts[6]);
                            string wavName = Dec(parts[7]);
                            string wavPath = Dec(parts[8]);
                            string[] bullets = SplitTextLines(Dec(parts[9]));
                            string[] tests = SplitTextLines(Dec(parts[10]));
                            bool active = parts[11] == "1";

                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // Empty bullets or tests are given one placeholder line each,
                                // written as "label|text".
                                if (bullets.Length == 0)
                                    bullets = new[] { "Demo locale|Produit ajoute depuis l'administration." };
                                if (tests.Length == 0)
                                    tests = new[] { "Demo|Active" };
                                // A sound is created only when the path is non-blank, labeled
                                // "Demo audio" when the name column is blank.
                                AudioDemo[] demos = new AudioDemo[0];
                                if (!string.IsNullOrWhiteSpace(wavPath))
                                {
                                    string label = string.IsNullOrWhiteSpace(wavName) ? "Demo audio" : wavName;
                                    demos = new AudioDemo[] { new AudioDemo(label, wavPath, "Audio local") };
                                }
                                // No lookup is made: every legacy row adds a new product, marked
                                // custom and given a key from MakeUniqueProductKey.
                                DemoProduct product = new DemoProduct(name, tag, price, subtitle, platform, metrics, demos, bullets, tests);
                                product.IsCustom = true;
                                product.IsActive = active;
                                product.AdminKey = MakeUniqueProductKey(name, product);
                                products.Add(product);
                                loadedKeys.Add(ProductKey(product));
                            }
                        }
                    }
                }

                // The active list overrides IsActive on every product in the list, including those
                // the file did not mention, matching on ProductKey. If no key matches, only
                // products[0] is made active. For example, a set of {x} with no product keyed x
                // activates just the first product.
                if (activeKeys != null)
                {
                    bool anyActive = false;
                    for (int i = 0; i < products.Count; i++)
                    {
                        products[i].IsActive = activeKeys.Contains(ProductKey(products[i]));
                        anyActive = anyActive || products[i].IsActive;
                    }
                    if (!anyActive && products.Count > 0)
                        products[0].IsActive = true;
                }

                // The three override steps run after the file values and the active list, so they
                // have the last word over both.
                ApplyStaffRemovedOverrides();
                ApplyHubSettingsOverrides();
                ApplyAppliedAssetFields();

                // Products are put in the order of their rows in the file. With no product rows,
                // the existing order is kept.
                if (loadedKeys.Count > 0)
                    ReorderProductsByKeys(loadedKeys);

                // Counts the products that are both active and featured according to
                // IsFeaturedProduct. When none remain while the list is non-empty, a content
                // warning is logged, but loading continues.
                int enabledFeaturedCount = 0;
                for (int i = 0; i < products.Count; i++)
                    if (products[i].IsActive && IsFeaturedProduct(products[i])) enabledFeaturedCount++;
                if (enabledFeaturedCount == 0 && products.Count > 0)
                    LogLine("[BellaDex] Content issue : aucune fiche 'featured' active -> boucle principale vide.");

                // The warning is built only after every file path has been assigned and
                // overridden. Resetting the shown flag lets the new warning appear again.
                pendingMissingFilesWarning = BuildMissingFilesWarning();
                missingFilesWarningShown = false;
            }
            catch (Exception ex)
            {
                // Settings written by rows before the failure are kept, while later rows and the
                // post-pass steps are not run. The rotation is reset to 15 seconds without going
                // through ClampRotationSeconds.
                LogLine("[BellaDex] LoadAdminConfig : " + ex.Message);
                rotationSeconds = 15;
            }
        }
    }
}
