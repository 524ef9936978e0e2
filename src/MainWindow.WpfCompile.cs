/*
 * Moves settings between the admin panel's controls and the kiosk window's fields, and runs the
 * out-of-hours sleep that the store hours drive. The Apply methods read the controls, validate and
 * clamp each value, copy any chosen asset files, store the results in fields and then refresh the
 * screens that use them. The Sync methods do the reverse and write the fields back into the
 * controls, so after an Apply the controls show normalized values. UpdateDeepSleepState uses the
 * stored opening hours to move the kiosk state machine into and out of screen sleep. It releases
 * or holds the display through SetThreadExecutionState and switches the monitor through a window
 * message. Under the hub's night policy it also arms a waitable wake timer and suspends the
 * machine. A small schtasks.exe wrapper runs scheduled-task queries with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Default texts for the attention slide. DefaultIfBlank puts them back whenever the stored
        /// value or the admin field is blank, on both the Sync and the Apply side, so the slide
        /// never shows an empty title, tagline or call-to-action.
        /// </summary>
        private const string DefaultAttentionSlideTitle = "Essayez avant d'acheter";
        private const string DefaultAttentionSlideTagline = "Casques, manettes et accessoires SelriMex : comparez les modèles et trouvez celui qui vous convient.";
        private const string DefaultAttentionCtaText = "Découvrir la gamme";
        /// <summary>
        /// These labels are keys passed to UpdateLabeledSliderValue, so the slider shown next to a
        /// numeric box follows the value written into that box.
        /// </summary>
        private const string SliderTransitionDurationLabel = "Durée de la transition";
        private const string SliderMotionIntensityLabel = "Intensité du flottement";
        /// <summary>
        /// Folder that receives copied logos and images, and the base folder from which
        /// ResolveEditableAssetPath builds the paths shown in the admin boxes.
        /// </summary>
        private string imageDir;
        private bool launchAtStartup;
        private bool storeHoursEnabled;
        /// <summary>
        /// Opening and closing times as a minute of the day, 0 to 1439, as produced by
        /// TryParseStoreMinutes (09:30 is 570).
        /// </summary>
        private int storeOpenMinutes;
        private int storeCloseMinutes;
        private string turtleLogoFile;
        private string seriouslyLogoFile;
        private string secondaryLogoFile;
        /// <summary>
        /// Every image in these lists is given a freshly loaded source whenever
        /// RefreshStaticLogoImages runs after a logo change.
        /// </summary>
        private readonly List<Image> turtleLogoImages;
        private readonly List<Image> seriouslyLogoImages;
        private string buttonActiveBackgroundColor;
        private string mainHeadline;
        private string slideTransitionStyle;
        /// <summary>
        /// Kept between MinSlideTransitionSeconds and MaxSlideTransitionSeconds by ClampDouble when
        /// it is read from the admin box.
        /// </summary>
        private double slideTransitionSeconds;
        private string attentionSlideTitle;
        private string attentionSlideTagline;
        private string attentionCtaText;
        private string attentionLogoFile;
        private string attentionBackgroundFile;
        private string attentionVideoFile;
        private bool attentionTitleVisible;
        private bool attentionTaglineVisible;
        private bool attentionBulletsVisible;
        private bool attentionLogoVisible;
        private bool attentionCtaVisible;
        /// <summary>
        /// The attention-slide positions and widths are fractions of the slide from 0 to 1:
        /// TryReadAttentionLayout divides the typed percentage by 100, so 24.5 is stored as 0.245.
        /// </summary>
        private double attentionTitleX;
        private double attentionTitleY;
        private double attentionTitleWidth;
        private double attentionTaglineX;
        private double attentionTaglineY;
        private double attentionTaglineWidth;
        private double attentionBulletsX;
        private double attentionBulletsY;
        private double attentionBulletsWidth;
        private double attentionLogoX;
        private double attentionLogoY;
        private double attentionLogoWidth;
        private double attentionCtaX;
        private double attentionCtaY;
        private double attentionCtaWidth;
        private string attentionCtaBgColor;
        private string attentionCtaTextColor;
        /// <summary>
        /// Each use in this file of the admin controls declared here is checked for null first, so
        /// the Apply and Sync methods skip any control that is null.
        /// </summary>
        private TextBox adminTurtleLogoBox;
        private TextBox adminGlobalBackgroundBox;
        private TextBox adminGlobalVideoFadeBox;
        private CheckBox adminTurtleLogoVisibleBox;
        private CheckBox adminSeriouslyLogoVisibleBox;
        private CheckBox adminHeadlineVisibleBox;
        private ComboBox adminButtonStyleBox;
        private TextBox adminHeadlineBox;
        private Slider adminRotationSlider;
        private TextBlock adminRotationValueText;
        private TextBox adminCatTitleBox;
        private TextBox adminCatSubtitleBox;
        // Read-only family list of the categories section, filled by RefreshAdminCategoryRefList.
        private StackPanel adminCatRefList;
        private CheckBox adminAttentionSlideBox;
        private TextBox adminAttentionLogoBox;
        private TextBox adminAttentionBackgroundBox;
        private TextBox adminAttentionVideoBox;
        private ComboBox adminSlideTransitionBox;
        private ComboBox adminPriceDisplayStyleBox;
        private ComboBox adminStaffPriceDisplayStyleBox;

        /// <summary>
        /// Applies the layout section and returns false only when an asset copy or a visibility
        /// step throws. In that case the message goes to the log and to adminStatus, and the
        /// colors, style and headline are left unchanged. Files are copied first so that any
        /// failure stops the method before later fields change. The fields are then written back to
        /// the controls, and the refresh calls at the end redraw the logos, navigation, audio panel
        /// and preview from the new values.
        /// </summary>
        private bool ApplyAdminLayoutSettings()
        {
            try
            {
                turtleLogoFile = CopyOrKeepLogo(adminTurtleLogoBox, turtleLogoFile, DefaultTurtleLogoFile, false);
                seriouslyLogoFile = CopyOrKeepLogo(adminSeriouslyLogoBox, seriouslyLogoFile, DefaultSeriouslyLogoFile, false);
                secondaryLogoFile = CopyOrKeepLogo(adminSecondaryLogoBox, secondaryLogoFile, "", true);
                globalBackgroundFile = CopyOrKeepLogo(adminGlobalBackgroundBox, globalBackgroundFile, "", true);
                // An empty or unreadable fade becomes -1, which SyncAdminLayoutControls shows as
                // an empty box. A readable value is clamped to 0 to 1, so "1.5" is stored as 1 and
                // "0.4" as 0.4.
                if (adminGlobalVideoFadeBox != null)
                {
                    string fadeText = SafeTrim(adminGlobalVideoFadeBox.Text);
                    double fadeVal;
                    if (fadeText.Length > 0 && TryParseFlexibleDouble(fadeText, out fadeVal))
                        globalVideoFade = ClampDouble(fadeVal, 0, 1);
                    else
                        globalVideoFade = -1;
                }
                // IsChecked is a nullable bool, so comparing with true turns an indeterminate box
                // into false.
                if (adminTurtleLogoVisibleBox != null) turtleLogoVisible = adminTurtleLogoVisibleBox.IsChecked == true;
                if (adminSeriouslyLogoVisibleBox != null) seriouslyLogoVisible = adminSeriouslyLogoVisibleBox.IsChecked == true;
                if (adminHeadlineVisibleBox != null) headlineVisible = adminHeadlineVisibleBox.IsChecked == true;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ApplyAdminLayoutSettings : " + ex.Message);
                adminStatus.Text = ex.Message;
                return false;
            }

            // Each color goes through ValidateHexColor with the field's current value as the
            // fallback argument.
            buttonBackgroundColor = ValidateHexColor(adminButtonBackgroundBox.Text, buttonBackgroundColor);
            buttonTextColor = ValidateHexColor(adminButtonTextBox.Text, buttonTextColor);
            buttonActiveBackgroundColor = ValidateHexColor(adminButtonActiveBackgroundBox.Text, buttonActiveBackgroundColor);
            buttonActiveTextColor = ValidateHexColor(adminButtonActiveTextBox.Text, buttonActiveTextColor);
            // When a gradient box is null, the current color is passed as both the text and the
            // fallback.
            buttonGradientStartColor = ValidateHexColor(adminButtonGradientStartBox == null ? buttonGradientStartColor : adminButtonGradientStartBox.Text, buttonGradientStartColor);
            buttonGradientEndColor = ValidateHexColor(adminButtonGradientEndBox == null ? buttonGradientEndColor : adminButtonGradientEndBox.Text, buttonGradientEndColor);
            if (adminButtonStyleBox != null)
            {
                // An empty selection keeps the current style, and NormalizeButtonStyle is applied
                // to the label either way.
                buttonStyle = NormalizeButtonStyle(adminButtonStyleBox.SelectedItem == null ? buttonStyle : adminButtonStyleBox.SelectedItem.ToString());
            }
            if (adminHeadlineBox != null) mainHeadline = adminHeadlineBox.Text ?? "";
            mainHeadlineFontFamily = GetAdminHeadlineFontFamilyValue();
            mainHeadlineFontSize = GetAdminHeadlineFontSizeValue();
            // Runs after the font family and size have been stored, so the headline is placed
            // using the new typography.
            UpdateExploreHeadline();
            // Writes the size back into its box so that what GetAdminHeadlineFontSizeValue
            // actually kept is what the user sees.
            if (adminHeadlineSizeBox != null) adminHeadlineSizeBox.Text = FormatAdminDouble(mainHeadlineFontSize);
            // Rewrites every layout control from the fields, so a copied logo now shows its
            // resolved path and an unusable color shows the kept value.
            SyncAdminLayoutControls();
            RefreshStaticLogoImages();
            UpdateExploreLogos();
            BuildProductNav();
            RefreshAudioPanel();
            RefreshAdminPreview();
            return true;
        }

        /// <summary>
        /// LoadImage is called once for each image rather than once per list, so each registered
        /// image gets its own source object from the current file name.
        /// </summary>
        private void RefreshStaticLogoImages()
        {
            for (int i = 0; i < turtleLogoImages.Count; i++) turtleLogoImages[i].Source = LoadImage(turtleLogoFile);
            for (int i = 0; i < seriouslyLogoImages.Count; i++) seriouslyLogoImages[i].Source = LoadImage(seriouslyLogoFile);
        }

        private void UpdateExploreHeadline()
        {
            if (exploreHeadline != null)
            {
                PositionExploreHeadline();
            }
        }

        /// <summary>
        /// Returns the file name to store for one logo box. A null or blank box clears the logo
        /// when allowEmpty is set (secondary logo, global background). Otherwise it keeps the
        /// current file, or the fallback when the current one is blank. Typed text goes to
        /// CopyOrKeepAsset with a target name built from the source file's name, so "D:\media\Shop
        /// Logo.png" is passed the name Slug("Shop Logo") + "-logo".
        /// </summary>
        private string CopyOrKeepLogo(TextBox box, string currentFile, string fallbackFile, bool allowEmpty)
        {
            string source = box == null ? "" : SafeTrim(box.Text);
            if (string.IsNullOrWhiteSpace(source))
            {
                return allowEmpty ? "" : DefaultIfBlank(currentFile, fallbackFile);
            }
            return CopyOrKeepAsset(source, imageDir, currentFile, Slug(System.IO.Path.GetFileNameWithoutExtension(source)) + "-logo", false, "Logo");
        }

        /// <summary>
        /// Only the turtle logo box is tested before the method runs: when it is null, none of the
        /// layout controls are written.
        /// </summary>
        private void SyncAdminLayoutControls()
        {
            if (adminTurtleLogoBox == null) return;
            adminTurtleLogoBox.Text = ResolveEditableAssetPath(imageDir, turtleLogoFile);
            adminSeriouslyLogoBox.Text = ResolveEditableAssetPath(imageDir, seriouslyLogoFile);
            adminSecondaryLogoBox.Text = ResolveEditableAssetPath(imageDir, secondaryLogoFile);
            if (adminGlobalBackgroundBox != null) adminGlobalBackgroundBox.Text = ResolveEditableAssetPath(imageDir, globalBackgroundFile);
            // -1 means no fade is set and shows as an empty box. Other values use the invariant
            // "0.##" format, so 0.5 shows as "0.5" and 0.333 as "0.33", which
            // TryParseFlexibleDouble reads back on the next Apply.
            if (adminGlobalVideoFadeBox != null) adminGlobalVideoFadeBox.Text = globalVideoFade >= 0 ? globalVideoFade.ToString("0.##", CultureInfo.InvariantCulture) : "";
            if (adminTurtleLogoVisibleBox != null) adminTurtleLogoVisibleBox.IsChecked = turtleLogoVisible;
            if (adminSeriouslyLogoVisibleBox != null) adminSeriouslyLogoVisibleBox.IsChecked = seriouslyLogoVisible;
            if (adminHeadlineVisibleBox != null) adminHeadlineVisibleBox.IsChecked = headlineVisible;
            adminButtonBackgroundBox.Text = buttonBackgroundColor;
            adminButtonTextBox.Text = buttonTextColor;
            adminButtonActiveBackgroundBox.Text = buttonActiveBackgroundColor;
            adminButtonActiveTextBox.Text = buttonActiveTextColor;
            if (adminButtonGradientStartBox != null) adminButtonGradientStartBox.Text = buttonGradientStartColor;
            if (adminButtonGradientEndBox != null) adminButtonGradientEndBox.Text = buttonGradientEndColor;
            if (adminButtonStyleBox != null) adminButtonStyleBox.SelectedItem = ButtonStyleLabel(buttonStyle);
            UpdateButtonColorPreview();
            if (adminHeadlineBox != null) adminHeadlineBox.Text = mainHeadline ?? "";
            if (adminHeadlineFontBox != null) adminHeadlineFontBox.SelectedItem = TypographyLabel(NormalizeHeadlineTypographyStyle(mainHeadlineFontFamily));
            // A size of zero or less shows DefaultMainHeadlineFontSize instead of a value that
            // could not be used.
            if (adminHeadlineSizeBox != null) adminHeadlineSizeBox.Text = FormatAdminDouble(mainHeadlineFontSize <= 0 ? DefaultMainHeadlineFontSize : mainHeadlineFontSize);
        }

        /// <summary>
        /// Writes the motion and rotation fields into their boxes and sliders, and returns at once
        /// when the motion checkbox is null.
        /// </summary>
        private void SyncAdminMotionControls()
        {
            if (adminMotionEnabledBox == null)
            {
                return;
            }
            adminMotionEnabledBox.IsChecked = productMotionEnabled;
            adminMotionModeBox.SelectedItem = MotionModeLabel(productMotionMode);
            adminMotionIntensityBox.Text = FormatAdminDouble(productMotionIntensity);
            adminMotionSpeedBox.Text = FormatAdminDouble(productMotionSeconds);
            UpdateLabeledSliderValue(SliderMotionIntensityLabel, productMotionIntensity);
            UpdateLabeledSliderValue(SliderMotionCycleLabel, productMotionSeconds);
            // Selects the speed preset that matches productMotionSeconds once the seconds box has
            // been filled.
            SelectSpeedPresetFromMotionSeconds();
            if (adminRotationSlider != null) UpdateLabeledSliderValue(SliderRotationLabel, rotationSeconds);
            // FormatSliderDisplay is given one decimal place and the "sec" unit.
            if (adminRotationValueText != null) adminRotationValueText.Text = FormatSliderDisplay(rotationSeconds, 1, "sec");
            UpdateLabeledSliderValue(SliderVideoFadeLabel, GetAdminVideoFadeValue());
        }

        /// <summary>
        /// Fills the experience section from the fields. Blank texts are shown as their defaults,
        /// and the attention layout fractions are shown as percentages. The attention preview is
        /// refreshed and the hub locks are applied only after every control has been filled.
        /// </summary>
        private void SyncAdminExperienceControls()
        {
            if (adminStartupBox != null) adminStartupBox.IsChecked = launchAtStartup;
            if (adminIdleReturnBox != null) adminIdleReturnBox.IsChecked = idleReturnEnabled;
            if (adminStoreHoursBox != null) adminStoreHoursBox.IsChecked = storeHoursEnabled;
            if (adminStoreOpenBox != null) adminStoreOpenBox.Text = FormatStoreMinutes(storeOpenMinutes);
            if (adminStoreCloseBox != null) adminStoreCloseBox.Text = FormatStoreMinutes(storeCloseMinutes);
            if (adminAttentionSlideBox != null) adminAttentionSlideBox.IsChecked = attentionSlideEnabled;
            if (adminAttentionTitleBox != null) adminAttentionTitleBox.Text = DefaultIfBlank(attentionSlideTitle, DefaultAttentionSlideTitle);
            if (adminAttentionTaglineBox != null) adminAttentionTaglineBox.Text = DefaultIfBlank(attentionSlideTagline, DefaultAttentionSlideTagline);
            if (adminAttentionBulletsBox != null) adminAttentionBulletsBox.Text = DefaultIfBlank(attentionSlideBullets, DefaultAttentionSlideBullets);
            if (adminAttentionCtaBox != null) adminAttentionCtaBox.Text = DefaultIfBlank(attentionCtaText, DefaultAttentionCtaText);
            if (adminAttentionLogoBox != null) adminAttentionLogoBox.Text = ResolveEditableAssetPath(imageDir, attentionLogoFile);
            if (adminAttentionBackgroundBox != null) adminAttentionBackgroundBox.Text = ResolveEditableAssetPath(imageDir, attentionBackgroundFile);
            if (adminAttentionVideoBox != null) adminAttentionVideoBox.Text = ResolveEditableAssetPath(videoDir, attentionVideoFile);
            SetCheckBox(adminAttentionTitleVisibleBox, attentionTitleVisible);
            SetCheckBox(adminAttentionTaglineVisibleBox, attentionTaglineVisible);
            SetCheckBox(adminAttentionBulletsVisibleBox, attentionBulletsVisible);
            SetCheckBox(adminAttentionLogoVisibleBox, attentionLogoVisible);
            SetCheckBox(adminAttentionCtaVisibleBox, attentionCtaVisible);
            SetTextBox(adminAttentionTitleXBox, FormatAttentionLayoutPercent(attentionTitleX));
            SetTextBox(adminAttentionTitleYBox, FormatAttentionLayoutPercent(attentionTitleY));
            SetTextBox(adminAttentionTitleWidthBox, FormatAttentionLayoutPercent(attentionTitleWidth));
            SetTextBox(adminAttentionTaglineXBox, FormatAttentionLayoutPercent(attentionTaglineX));
            SetTextBox(adminAttentionTaglineYBox, FormatAttentionLayoutPercent(attentionTaglineY));
            SetTextBox(adminAttentionTaglineWidthBox, FormatAttentionLayoutPercent(attentionTaglineWidth));
            SetTextBox(adminAttentionBulletsXBox, FormatAttentionLayoutPercent(attentionBulletsX));
            SetTextBox(adminAttentionBulletsYBox, FormatAttentionLayoutPercent(attentionBulletsY));
            SetTextBox(adminAttentionBulletsWidthBox, FormatAttentionLayoutPercent(attentionBulletsWidth));
            SetTextBox(adminAttentionLogoXBox, FormatAttentionLayoutPercent(attentionLogoX));
            SetTextBox(adminAttentionLogoYBox, FormatAttentionLayoutPercent(attentionLogoY));
            SetTextBox(adminAttentionLogoWidthBox, FormatAttentionLayoutPercent(attentionLogoWidth));
            SetTextBox(adminAttentionLogoOpacityBox, FormatAttentionLayoutPercent(attentionLogoOpacity));
            SetTextBox(adminAttentionBgFadeBox, FormatAttentionLayoutPercent(attentionBgFade));
            SetTextBox(adminAttentionCtaBgBox, attentionCtaBgColor);
            SetTextBox(adminAttentionCtaTextColorBox, attentionCtaTextColor);
            SetTextBox(adminAttentionCtaXBox, FormatAttentionLayoutPercent(attentionCtaX));
            SetTextBox(adminAttentionCtaYBox, FormatAttentionLayoutPercent(attentionCtaY));
            SetTextBox(adminAttentionCtaWidthBox, FormatAttentionLayoutPercent(attentionCtaWidth));
            // A style name is turned into the combo's display label, because the combos hold
            // labels and not the stored names.
            if (adminSlideTransitionBox != null) adminSlideTransitionBox.SelectedItem = SlideTransitionLabel(slideTransitionStyle);
            if (adminPriceDisplayStyleBox != null) adminPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
            SyncPriceTypographyCombos();
            SyncTitleTypographyCombos();
            if (adminStaffPriceDisplayStyleBox != null)
            {
                // The flag is raised only while this code sets the staff price combo, and lowered
                // right after.
                suppressStaffPriceChange = true;
                adminStaffPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
                suppressStaffPriceChange = false;
            }
            if (adminPricePopoutPassiveAnimationBox != null) adminPricePopoutPassiveAnimationBox.IsChecked = pricePopoutPassiveAnimationEnabled;
            if (adminPricePopoutHoverZoomBox != null) adminPricePopoutHoverZoomBox.IsChecked = pricePopoutHoverZoomEnabled;
            if (adminSlideTransitionDurationBox != null) adminSlideTransitionDurationBox.Text = FormatAdminDouble(slideTransitionSeconds);
            UpdateLabeledSliderValue(SliderTransitionDurationLabel, slideTransitionSeconds);
            RefreshAdminAttentionPreview();
            ApplyHubLocksToAdminControls();
        }

        /// <summary>
        /// Writes the default layout into the admin controls only. The attention fields keep their
        /// values until ApplyAttentionLayoutSettings reads the boxes back and divides them by 100.
        /// The literals here are fractions of the slide, shown as percentages.
        /// </summary>
        private void SetAttentionLayoutDefaultsInAdmin()
        {
            SetCheckBox(adminAttentionTitleVisibleBox, true);
            SetCheckBox(adminAttentionTaglineVisibleBox, true);
            SetCheckBox(adminAttentionBulletsVisibleBox, true);
            SetCheckBox(adminAttentionLogoVisibleBox, true);
            SetCheckBox(adminAttentionCtaVisibleBox, true);
            SetTextBox(adminAttentionTitleXBox, FormatAttentionLayoutPercent(0.057));
            SetTextBox(adminAttentionTitleYBox, FormatAttentionLayoutPercent(0.245));
            SetTextBox(adminAttentionTitleWidthBox, FormatAttentionLayoutPercent(0.44));
            SetTextBox(adminAttentionTaglineXBox, FormatAttentionLayoutPercent(0.057));
            SetTextBox(adminAttentionTaglineYBox, FormatAttentionLayoutPercent(DefaultAttentionTaglineY));
            SetTextBox(adminAttentionTaglineWidthBox, FormatAttentionLayoutPercent(0.44));
            SetTextBox(adminAttentionBulletsXBox, FormatAttentionLayoutPercent(0.057));
            SetTextBox(adminAttentionBulletsYBox, FormatAttentionLayoutPercent(DefaultAttentionBulletsY));
            SetTextBox(adminAttentionBulletsWidthBox, FormatAttentionLayoutPercent(DefaultAttentionBulletsWidth));
            SetTextBox(adminAttentionLogoXBox, FormatAttentionLayoutPercent(DefaultAttentionLogoX));
            SetTextBox(adminAttentionLogoYBox, FormatAttentionLayoutPercent(DefaultAttentionLogoY));
            SetTextBox(adminAttentionLogoWidthBox, FormatAttentionLayoutPercent(DefaultAttentionLogoWidth));
            SetTextBox(adminAttentionLogoOpacityBox, FormatAttentionLayoutPercent(DefaultAttentionLogoOpacity));
            SetTextBox(adminAttentionBgFadeBox, FormatAttentionLayoutPercent(0.32));
            SetTextBox(adminAttentionCtaBgBox, "#FFFFFF");
            SetTextBox(adminAttentionCtaTextColorBox, DefaultAttentionCtaTextColor);
            SetTextBox(adminAttentionCtaXBox, FormatAttentionLayoutPercent(0.057));
            SetTextBox(adminAttentionCtaYBox, FormatAttentionLayoutPercent(DefaultAttentionCtaY));
            SetTextBox(adminAttentionCtaWidthBox, FormatAttentionLayoutPercent(0.32));
        }

        /// <summary>
        /// Null-tolerant setter used for the many optional attention controls.
        /// </summary>
        private void SetCheckBox(CheckBox box, bool value)
        {
            if (box != null) box.IsChecked = value;
        }

        /// <summary>
        /// Same null tolerance as SetCheckBox, for text boxes.
        /// </summary>
        private void SetTextBox(TextBox box, string value)
        {
            if (box != null) box.Text = value;
        }

        /// <summary>
        /// Returns true without doing anything when the startup checkbox is null. The choice is
        /// stored in autostartOverride and saved by SaveKioskIdentity before the system setting is
        /// changed, so it stays saved even when ApplyStartupSetting throws. In that case the method
        /// logs the error, shows it in adminStatus and returns false.
        /// </summary>
        private bool ApplyStartupSettingFromAdmin()
        {
            if (adminStartupBox == null) return true;
            launchAtStartup = adminStartupBox.IsChecked == true;
            autostartOverride = launchAtStartup ? "1" : "0";
            SaveKioskIdentity();
            try
            {
                ApplyStartupSetting(launchAtStartup);
                return true;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ApplyStartupSettingFromAdmin : " + ex.Message);
                adminStatus.Text = "Lancement automatique non modifie: " + ex.Message;
                return false;
            }
        }

        private static string FormatStoreMinutes(int minutes)
        {
            // Wraps any count into one day before formatting, including negative counts: -30 gives
            // ((-30 % 1440) + 1440) % 1440 = 1410, shown as "23:30", and 1500 gives 60, shown as
            // "01:00".
            minutes = ((minutes % 1440) + 1440) % 1440;
            int hours = minutes / 60;
            return hours.ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts "H", "H:mm", "HhMM" or "HHh", with h or H in place of the colon. An empty minute
        /// part counts as zero, so "9h" becomes "9:", then ["9", ""], then 540. Empty text, three
        /// parts, hours over 23 or minutes over 59 fail, and minutes stays 0 on failure. For
        /// example, "24:00" and "9:60" are both rejected.
        /// </summary>
        private static bool TryParseStoreMinutes(string text, out int minutes)
        {
            minutes = 0;
            string input = SafeTrim(text).Replace("h", ":").Replace("H", ":");
            string[] parts = input.Split(new[] { ':' });
            int hours;
            int mins = 0;
            if (parts.Length < 1 || parts.Length > 2 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hours) ||
                (parts.Length == 2 && parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out mins)))
            {
                return false;
            }
            if (hours < 0 || hours > 23 || mins < 0 || mins > 59) return false;
            minutes = hours * 60 + mins;
            return true;
        }

        /// <summary>
        /// Normalizes the hub's wake time ("wakeAt") to "HH:mm". A blank value gives "" (no wake
        /// time: the machine wakes at opening) and an unreadable one gives null, so the caller
        /// keeps its previous value.
        /// </summary>
        private static string NormalizeWakeTime(string raw)
        {
            string text = SafeTrim(raw);
            if (text.Length == 0) return "";
            int minutes;
            // For example "7h5" is read as 425 minutes and returned as "07:05".
            if (!TryParseStoreMinutes(text, out minutes)) return null;
            return FormatStoreMinutes(minutes);
        }

        /// <summary>
        /// Applies the store-hours section and returns false with a status message when a time is
        /// unreadable or the two times are equal. All three fields then stay as they were. When
        /// hours are disabled the text boxes are not parsed and the previous times are kept
        /// unchanged, so enabling again restores them.
        /// </summary>
        private bool ApplyStoreHoursFromAdmin()
        {
            if (adminStoreHoursBox == null) return true;
            bool enabled = adminStoreHoursBox.IsChecked == true;
            int openMinutes = storeOpenMinutes;
            int closeMinutes = storeCloseMinutes;
            if (enabled)
            {
                if (adminStoreOpenBox == null || !TryParseStoreMinutes(adminStoreOpenBox.Text, out openMinutes))
                {
                    if (adminStatus != null) adminStatus.Text = "Heure d'ouverture invalide (format attendu : 09:00).";
                    return false;
                }
                if (adminStoreCloseBox == null || !TryParseStoreMinutes(adminStoreCloseBox.Text, out closeMinutes))
                {
                    if (adminStatus != null) adminStatus.Text = "Heure de fermeture invalide (format attendu : 20:00).";
                    return false;
                }
                // Equal times are rejected because IsOutsideStoreHours treats open equal to close
                // as never outside the hours, so the setting would have no effect.
                if (openMinutes == closeMinutes)
                {
                    if (adminStatus != null) adminStatus.Text = "Les heures d'ouverture et de fermeture doivent différer.";
                    return false;
                }
            }
            storeHoursEnabled = enabled;
            storeOpenMinutes = openMinutes;
            storeCloseMinutes = closeMinutes;
            // Clears any pending ten-minute wake from an earlier interaction, so the new schedule
            // takes effect on the call just below and not after that delay.
            deepSleepOverrideUntil = DateTime.MinValue;
            UpdateDeepSleepState();
            return true;
        }

        // Etat d'execution Windows (SetThreadExecutionState) et alimentation du moniteur.
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;
        /// <summary>
        /// WM_SYSCOMMAND with SC_MONITORPOWER, sent to the kiosk window by SetMonitorPower.
        /// </summary>
        private const int WmSysCommand = 0x0112;
        private const int ScMonitorPower = 0xF170;
        // "Une interaction (souris, tactile) réveille la borne 10 minutes."
        private const int DeepSleepWakeMinutes = 10;
        // Windows rallume le moniteur au moindre mouvement de souris : l'écran noir le rééteint
        // après une minute sans saisie.
        private const double MonitorOffIdleSeconds = 60;
        // Une mise en veille de la machine n'est pas redemandée avant 10 min (reprise manuelle,
        // refus de Windows), ni pour moins de 5 min de sommeil.
        private const double MachineSuspendRetryMinutes = 10;
        private const double MinMachineSuspendMinutes = 5;
        /// <summary>
        /// Throttles the log line for a suspend that Windows refused to one entry per 60 minutes.
        /// </summary>
        private const double SuspendRefusalLogMinutes = 60;
        /// <summary>
        /// After the wake timer cannot be armed, machine suspension is not tried again for 30
        /// minutes.
        /// </summary>
        private const double WakePrepareRetryMinutes = 30;
        // Vrai tant que la veille profonde a relâché l'écran (ES_DISPLAY_REQUIRED) ; le moniteur
        // est alors éteint tant que screenSleepMonitorOff est vrai.
        private bool deepSleepActive;
        /// <summary>
        /// Cleared when input in the last minute has turned the monitor back on, and set again once
        /// the idle time reaches MonitorOffIdleSeconds and the monitor is switched off again.
        /// </summary>
        private bool screenSleepMonitorOff;

        /// <summary>
        /// SetThreadExecutionState returns the previous state, or 0 when the call fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Creates an unnamed manual-reset waitable timer. The handle is stored in wakeTimerHandle
        /// and reused by every later arming.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWaitableTimerW(IntPtr timerAttributes, bool manualReset, string timerName);

        /// <summary>
        /// With resume set to true, the timer is asked to bring the system out of suspend when it
        /// fires.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr completionArg, bool resume);

        /// <summary>
        /// Pendant les horaires : ni veille du PC ni extinction de l'écran. L'état est continu et
        /// tenu par le thread UI, qui vit autant que la borne.
        /// </summary>
        private void KeepSystemAwake()
        {
            // A refusal is only logged and not retried here; the next exit from deep sleep calls
            // this method again.
            if (SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired) == 0)
            {
                LogLine("[BellaDex] KeepSystemAwake : SetThreadExecutionState refuse.");
            }
        }

        /// <summary>
        /// Vrai quand la minute du jour tombe hors de la plage d'ouverture [open, close). Une
        /// fermeture plus tôt que l'ouverture est une plage de nuit : 18:00-02:00 est ouvert à
        /// 23:00 et fermé à 03:00.
        /// </summary>
        internal static bool IsOutsideStoreHours(int minuteOfDay, int openMinutes, int closeMinutes)
        {
            // Equal times mean there is no closed period. For 09:00-20:00 (540 to 1200), minute
            // 1200 fails the "< close" test, so 20:00 itself already counts as closed, while 08:59
            // (539) is closed and 09:00 is open.
            if (openMinutes == closeMinutes) return false;
            bool open = openMinutes < closeMinutes
                ? minuteOfDay >= openMinutes && minuteOfDay < closeMinutes
                : minuteOfDay >= openMinutes || minuteOfDay < closeMinutes;
            return !open;
        }

        /// <summary>
        /// Moment de réveil de la machine pour la fermeture en cours : wakeAt ("HH:mm") avant la
        /// prochaine ouverture, ou l'ouverture elle-même quand wakeAt est vide, illisible ou hors
        /// de la plage de fermeture. Par exemple, fermé 20:00-09:00 avec wakeAt "08:30" : à 23:00
        /// le réveil est le lendemain à 08:30.
        /// </summary>
        internal static DateTime NightWakeTime(DateTime now, int openMinutes, int closeMinutes, string wakeAt)
        {
            // The next opening is today's opening time, or tomorrow's when that time has already
            // been reached.
            DateTime nextOpen = now.Date.AddMinutes(openMinutes);
            if (nextOpen <= now) nextOpen = nextOpen.AddDays(1);
            // Length of the closed stretch from closing to opening, wrapped into one day. For
            // close 20:00 (1200) and open 09:00 (540): (540 - 1200) % 1440 = -660, plus 1440 gives
            // 780 minutes.
            int closedLength = ((openMinutes - closeMinutes) % 1440 + 1440) % 1440;
            int wakeMinutes;
            int before = 0;
            if (!string.IsNullOrEmpty(wakeAt) && TryParseStoreMinutes(wakeAt, out wakeMinutes))
            {
                // Minutes from the wake time to the opening, wrapped the same way. With wakeAt
                // 08:30 (510) this is 30, so the wake time is 30 minutes before the next opening.
                // With wakeAt 12:00 (720) it is 1260, which is more than the 780 closed minutes,
                // so before is reset to 0 and the wake time is the opening itself. With wakeAt
                // 21:00 it is 720, which gives 21:00 on the evening before the opening; at 23:00
                // that time is already past, and SuspendMachineForNight then does not suspend.
                before = ((openMinutes - wakeMinutes) % 1440 + 1440) % 1440;
                if (before > closedLength) before = 0;
            }
            return nextOpen.AddMinutes(-before);
        }

        /// <summary>
        /// Veille profonde hors horaires d'ouverture, appelée chaque seconde par l'horloge, après un
        /// changement d'horaires et au réveil de Windows. Hors horaires : écran noir
        /// (ScreenSleepStart) et moniteur éteint ; le PC reste éveillé, sauf si la politique
        /// "nightSleep" du hub le met en veille avec un réveil programmé. Une interaction repousse
        /// la veille de 10 minutes (deepSleepOverrideUntil) ; à l'ouverture, retour à la page de
        /// repos. L'admin ouvert, la borne réduite et une visite en cours empêchent la veille.
        /// </summary>
        private void UpdateDeepSleepState()
        {
            DateTime now = DateTime.Now;
            bool wantSleep = storeHoursEnabled
                && IsOutsideStoreHours(now.Hour * 60 + now.Minute, storeOpenMinutes, storeCloseMinutes)
                && now >= deepSleepOverrideUntil
                && !kioskMinimized
                && (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
                && string.IsNullOrEmpty(currentSessionId);
            if (!wantSleep)
            {
                // On waking, the state machine leaves screen sleep first. The monitor and the
                // display hold are restored only if this code had released them, so the usual
                // open-hours call does not repeat the power calls every second.
                if (kioskState == KioskState.ScreenSleep) HandleKioskEvent(KioskEvent.ScreenSleepEnd);
                // Réveil (ouverture, interaction, admin) : l'écran est rallumé et de nouveau tenu.
                if (deepSleepActive)
                {
                    deepSleepActive = false;
                    screenSleepMonitorOff = false;
                    SetMonitorPower(true);
                    KeepSystemAwake();
                }
                return;
            }
            // When the state machine does not enter ScreenSleep, the method stops before any power
            // change and tries again on the next call.
            if (kioskState != KioskState.ScreenSleep)
            {
                HandleKioskEvent(KioskEvent.ScreenSleepStart);
                if (kioskState != KioskState.ScreenSleep) return;
            }
            if (!deepSleepActive)
            {
                // Le PC reste éveillé (horloge, check-in, réveil) mais l'écran peut s'éteindre.
                deepSleepActive = true;
                // Drops EsDisplayRequired while keeping EsSystemRequired, so Windows may turn the
                // display off but does not sleep the PC on its own.
                SetThreadExecutionState(EsContinuous | EsSystemRequired);
                SetMonitorPower(false);
                screenSleepMonitorOff = true;
                LogLine("[BellaDex] Veille profonde : hors horaires (" + FormatStoreMinutes(storeOpenMinutes) + "-" + FormatStoreMinutes(storeCloseMinutes) + "), moniteur eteint.");
            }
            else if (SystemIdleSeconds() < MonitorOffIdleSeconds)
            {
                // Une saisie (souris déplacée) a rallumé le moniteur sur l'écran noir.
                screenSleepMonitorOff = false;
            }
            else if (!screenSleepMonitorOff)
            {
                SetMonitorPower(false);
                screenSleepMonitorOff = true;
            }
            // Reached on every call while asleep; the time checks in SuspendMachineForNight limit
            // how often a suspension is actually attempted.
            if (nightSleepEnabled) SuspendMachineForNight(now);
        }

        /// <summary>
        /// Politique "nightSleep" du hub : met la machine en veille jusqu'au réveil (wakeAt, sinon
        /// l'ouverture), après avoir armé le minuteur de réveil. Sans réveil possible, pas de
        /// veille. Passé l'heure de réveil, la machine reste allumée jusqu'à l'ouverture.
        /// </summary>
        private void SuspendMachineForNight(DateTime now)
        {
            // A new attempt waits at least 10 minutes after the last one. The time is recorded
            // before suspending, so a manual resume or a refusal also waits out this delay.
            if ((now - lastMachineSuspendAt).TotalMinutes < MachineSuspendRetryMinutes) return;
            if ((now - lastWakePrepareFailedAt).TotalMinutes < WakePrepareRetryMinutes) return;
            DateTime wakeAt = NightWakeTime(now, storeOpenMinutes, storeCloseMinutes, wakeAtHhMm);
            // Fewer than 5 minutes to the wake time, including a wake time already in the past,
            // keeps the machine on until opening.
            if ((wakeAt - now).TotalMinutes < MinMachineSuspendMinutes) return;
            // The wake timer is armed before any suspend, so the machine is never put to sleep
            // without a programmed wake.
            if (!ArmWakeTimer(wakeAt))
            {
                lastWakePrepareFailedAt = now;
                Log("[BellaDex] Veille machine annulee : reveil programme impossible (" + wakeAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ").");
                return;
            }
            // Recorded before the thread starts, so a refused suspend is not asked for again
            // before MachineSuspendRetryMinutes have passed.
            lastMachineSuspendAt = now;
            Log("[BellaDex] Veille machine jusqu'a " + wakeAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ".");
            // SetSuspendState ne rend la main qu'au réveil : il tourne hors du thread UI, que les
            // événements de mise en veille doivent pouvoir joindre.
            new System.Threading.Thread(delegate()
            {
                bool suspended = false;
                // force is false and disableWakeEvent is false, so wake events, including the
                // armed timer, stay enabled during the suspend.
                try { suspended = Forms.Application.SetSuspendState(Forms.PowerState.Suspend, false, false); }
                catch (Exception ex) { LogLine("[BellaDex] SetSuspendState : " + ex.Message); }
                // A successful suspend returns only after the machine wakes, and nothing more is
                // needed here.
                if (suspended) return;
                // The refusal is handled on the UI thread through the dispatcher, so
                // lastSuspendRefusalLogAt is only read and written on that thread.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Windows refuse (stratégie, pilote) : retenté toutes les 10 min, journalisé
                    // au plus une fois par heure.
                    if ((DateTime.Now - lastSuspendRefusalLogAt).TotalMinutes < SuspendRefusalLogMinutes) return;
                    lastSuspendRefusalLogAt = DateTime.Now;
                    Log("[BellaDex] Veille machine refusee par Windows ; la borne reste en ecran noir.");
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Arme (ou réarme) le minuteur de réveil de la machine à l'heure donnée. Faux si Windows
        /// ne peut pas créer le minuteur ou ne sait pas réveiller la machine.
        /// </summary>
        private bool ArmWakeTimer(DateTime wakeAt)
        {
            try
            {
                // The timer is created on first use only. Later calls re-arm the same handle with
                // the new due time, which replaces the earlier one.
                if (wakeTimerHandle == IntPtr.Zero)
                {
                    wakeTimerHandle = CreateWaitableTimerW(IntPtr.Zero, true, null);
                    if (wakeTimerHandle == IntPtr.Zero)
                    {
                        LogLine("[BellaDex] CreateWaitableTimer : erreur " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ".");
                        return false;
                    }
                }
                // A positive due time is an absolute UTC FILETIME.
                long dueTime = wakeAt.ToFileTime();
                // A period of 0 makes the timer fire once, and resume set to true requests a
                // system wake.
                bool armed = SetWaitableTimer(wakeTimerHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true);
                // The last error is read at once after the call, before any other interop call can
                // overwrite it, and it is checked even when the arming succeeded.
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // Windows accepts the timer but reports ERROR_NOT_SUPPORTED when the machine
                // cannot be woken by it.
                if (!armed || error == ErrorNotSupported)
                {
                    LogLine("[BellaDex] SetWaitableTimer : erreur " + error + ".");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ArmWakeTimer : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Allume ou éteint le moniteur (WM_SYSCOMMAND / SC_MONITORPOWER : -1 allumé, 2 éteint),
        /// par la fenêtre de la borne.
        /// </summary>
        private void SetMonitorPower(bool on)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The handle is zero until the window has a native window, and nothing is sent in
                // that case.
                if (hwnd == IntPtr.Zero) return;
                SendMessage(hwnd, WmSysCommand, new IntPtr(ScMonitorPower), new IntPtr(on ? -1 : 2));
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] SetMonitorPower : " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the experience section in order and returns false at the first failing stage.
        /// Store hours come first and stop everything when invalid. The texts are applied next. An
        /// asset copy that throws, or an invalid layout value, returns false with the texts already
        /// applied. A subtitle left blank stays empty, unlike the other texts, which fall back to
        /// their defaults.
        /// </summary>
        private bool ApplyAdminExperienceSettings()
        {
            if (!ApplyStoreHoursFromAdmin()) return false;
            if (adminIdleReturnBox != null) idleReturnEnabled = adminIdleReturnBox.IsChecked == true;
            if (adminAttentionSlideBox != null) attentionSlideEnabled = adminAttentionSlideBox.IsChecked == true;
            if (adminAttentionTitleBox != null) attentionSlideTitle = DefaultIfBlank(adminAttentionTitleBox.Text, DefaultAttentionSlideTitle);
            if (adminCatTitleBox != null) catHomeTitle = DefaultIfBlank(adminCatTitleBox.Text, DefaultCatHomeTitle);
            if (adminCatSubtitleBox != null) catHomeSubtitle = (adminCatSubtitleBox.Text ?? "").Trim();
            if (adminAttentionTaglineBox != null) attentionSlideTagline = DefaultIfBlank(adminAttentionTaglineBox.Text, DefaultAttentionSlideTagline);
            if (adminAttentionBulletsBox != null) attentionSlideBullets = DefaultIfBlank(adminAttentionBulletsBox.Text, DefaultAttentionSlideBullets);
            if (adminAttentionCtaBox != null) attentionCtaText = DefaultIfBlank(adminAttentionCtaBox.Text, DefaultAttentionCtaText);
            try
            {
                // An empty box is still passed to CopyOrKeepAsset, which decides what a blank path
                // means for the slide assets.
                if (adminAttentionLogoBox != null) attentionLogoFile = CopyOrKeepAsset(SafeTrim(adminAttentionLogoBox.Text), imageDir, attentionLogoFile, "attention-logo", false, "Logo du slide d'appel");
                if (adminAttentionBackgroundBox != null) attentionBackgroundFile = CopyOrKeepAsset(SafeTrim(adminAttentionBackgroundBox.Text), imageDir, attentionBackgroundFile, "attention-background", false, "Image de fond du slide d'appel");
                if (adminAttentionVideoBox != null) attentionVideoFile = CopyOrKeepAsset(SafeTrim(adminAttentionVideoBox.Text), videoDir, attentionVideoFile, "attention-video", false, "Video du slide d'appel");
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ApplyAdminExperienceSettings : " + ex.Message);
                adminStatus.Text = ex.Message;
                return false;
            }
            if (!ApplyAttentionLayoutSettings()) return false;
            if (adminSlideTransitionBox != null) slideTransitionStyle = NormalizeSlideTransitionStyle(adminSlideTransitionBox.SelectedItem == null ? slideTransitionStyle : adminSlideTransitionBox.SelectedItem.ToString());
            if (adminPriceDisplayStyleBox != null) priceDisplayStyle = NormalizePriceDisplayStyle(adminPriceDisplayStyleBox.SelectedItem == null ? priceDisplayStyle : adminPriceDisplayStyleBox.SelectedItem.ToString());
            if (adminPriceTypographyBox != null) priceTypographyStyle = NormalizeTypographyStyle(adminPriceTypographyBox.SelectedItem == null ? priceTypographyStyle : adminPriceTypographyBox.SelectedItem.ToString());
            // Uses the main title typography combo, or the preview combo when the main one is
            // null, and restyles both product titles.
            var adminTypoTitleBox = adminTitleTypographyBox ?? adminPreviewTitleTypographyBox;
            if (adminTypoTitleBox != null)
            {
                titleTypographyStyle = NormalizeTypographyStyle(adminTypoTitleBox.SelectedItem == null ? titleTypographyStyle : adminTypoTitleBox.SelectedItem.ToString());
                ApplyProductTitleTypography(idleTitle);
                ApplyProductTitleTypography(detailTitle);
            }
            if (adminPricePopoutPassiveAnimationBox != null) pricePopoutPassiveAnimationEnabled = adminPricePopoutPassiveAnimationBox.IsChecked == true;
            if (adminPricePopoutHoverZoomBox != null) pricePopoutHoverZoomEnabled = adminPricePopoutHoverZoomBox.IsChecked == true;
            double transitionDuration;
            // An unreadable duration keeps the old value without a message. A readable one is
            // clamped and written back into the box and onto the slider.
            if (adminSlideTransitionDurationBox != null && TryParseFlexibleDouble(adminSlideTransitionDurationBox.Text, out transitionDuration))
            {
                slideTransitionSeconds = ClampDouble(transitionDuration, MinSlideTransitionSeconds, MaxSlideTransitionSeconds);
                adminSlideTransitionDurationBox.Text = FormatAdminDouble(slideTransitionSeconds);
                UpdateLabeledSliderValue(SliderTransitionDurationLabel, slideTransitionSeconds);
            }
            if (isIdle)
            {
                // When the kiosk is idle, the current slide is redrawn with the new settings. An
                // index that is no longer valid, for example after the attention slide was turned
                // off, moves to the first idle slide.
                if (!IsValidIdleSlideIndex(slideIndex)) slideIndex = GetFirstIdleSlideIndex();
                RenderIdleSlide(slideIndex);
            }
            UpdateIdleReturnProgress();
            RefreshAdminAttentionPreview();
            return true;
        }

        /// <summary>
        /// Visibility and CTA colors are applied before the numeric boxes. The &amp;&amp; chain
        /// stops at the first invalid box, so the values before it are already stored and those
        /// after it keep their old values.
        /// </summary>
        private bool ApplyAttentionLayoutSettings()
        {
            attentionTitleVisible = GetAttentionTitleVisibleValue();
            attentionTaglineVisible = GetAttentionTaglineVisibleValue();
            attentionBulletsVisible = GetAttentionBulletsVisibleValue();
            attentionLogoVisible = GetAttentionLogoVisibleValue();
            attentionCtaVisible = GetAttentionCtaVisibleValue();
            if (adminAttentionCtaBgBox != null) attentionCtaBgColor = ValidateHexColor(adminAttentionCtaBgBox.Text, attentionCtaBgColor);
            if (adminAttentionCtaTextColorBox != null) attentionCtaTextColor = ValidateHexColor(adminAttentionCtaTextColorBox.Text, attentionCtaTextColor);
            return TryReadAttentionLayout(adminAttentionBgFadeBox, ref attentionBgFade, "Fondu du fond")
                && TryReadAttentionLayout(adminAttentionTitleXBox, ref attentionTitleX, "Position gauche du titre")
                && TryReadAttentionLayout(adminAttentionTitleYBox, ref attentionTitleY, "Position haute du titre")
                && TryReadAttentionLayout(adminAttentionTitleWidthBox, ref attentionTitleWidth, "Largeur du titre")
                && TryReadAttentionLayout(adminAttentionTaglineXBox, ref attentionTaglineX, "Position gauche du message")
                && TryReadAttentionLayout(adminAttentionTaglineYBox, ref attentionTaglineY, "Position haute du message")
                && TryReadAttentionLayout(adminAttentionTaglineWidthBox, ref attentionTaglineWidth, "Largeur du message")
                && TryReadAttentionLayout(adminAttentionBulletsXBox, ref attentionBulletsX, "Position gauche des arguments")
                && TryReadAttentionLayout(adminAttentionBulletsYBox, ref attentionBulletsY, "Position haute des arguments")
                && TryReadAttentionLayout(adminAttentionBulletsWidthBox, ref attentionBulletsWidth, "Largeur des arguments")
                && TryReadAttentionLayout(adminAttentionLogoXBox, ref attentionLogoX, "Position gauche du logo")
                && TryReadAttentionLayout(adminAttentionLogoYBox, ref attentionLogoY, "Position haute du logo")
                && TryReadAttentionLayout(adminAttentionLogoWidthBox, ref attentionLogoWidth, "Largeur du logo")
                && TryReadAttentionLayout(adminAttentionLogoOpacityBox, ref attentionLogoOpacity, "Opacité du logo")
                && TryReadAttentionLayout(adminAttentionCtaXBox, ref attentionCtaX, "Position gauche du bouton")
                && TryReadAttentionLayout(adminAttentionCtaYBox, ref attentionCtaY, "Position haute du bouton")
                && TryReadAttentionLayout(adminAttentionCtaWidthBox, ref attentionCtaWidth, "Largeur du bouton");
        }

        /// <summary>
        /// A null box counts as valid and leaves the target as it is. Otherwise the typed
        /// percentage is clamped to 0 to 100 and stored as a fraction: "150" becomes 1.0, "-5"
        /// becomes 0 and "24.5" becomes 0.245. The box is then rewritten from the stored fraction.
        /// Unreadable text shows a message, puts the focus on the box and returns false.
        /// </summary>
        private bool TryReadAttentionLayout(TextBox box, ref double target, string label)
        {
            if (box == null) return true;
            double value;
            if (!TryParseFlexibleDouble(box.Text, out value))
            {
                adminStatus.Text = label + " invalide. Saisissez une valeur entre 0 et 100.";
                box.Focus();
                return false;
            }
            target = ClampDouble(value, 0, 100) / 100.0;
            box.Text = FormatAttentionLayoutPercent(target);
            return true;
        }

        private static bool RunSchtasks(string arguments, out int exitCode, out string stdout, out string stderr)
        {
            // Default timeout of 3000 ms.
            return RunSchtasks(arguments, 3000, out exitCode, out stdout, out stderr);
        }

        /// <summary>
        /// Returns true only when schtasks.exe exited within the timeout, so callers must still
        /// check exitCode. exitCode is -2 after a timeout (the process is killed) and stays -1 when
        /// starting or reading throws.
        /// </summary>
        private static bool RunSchtasks(string arguments, int timeoutMs, out int exitCode, out string stdout, out string stderr)
        {
            exitCode = -1;
            stdout = "";
            stderr = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                    StandardErrorEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                };
                using (Process p = Process.Start(psi))
                {
                    // Both pipes are read in the background before waiting, so a full output
                    // buffer cannot block the process while WaitForExit waits for it.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    var errTask = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        exitCode = -2;
                        try { p.Kill(); } catch { }
                        LogLine("[BellaDex] RunSchtasks : timeout sur schtasks " + arguments);
                        return false;
                    }
                    stdout = outTask.Result;
                    stderr = errTask.Result;
                    exitCode = p.ExitCode;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] RunSchtasks : " + ex.Message);
                return false;
            }
        }

        private bool TaskExists()
        {
            int code;
            string o, e;
            // True only when the query ran and exited with code 0. A timeout or a failure to start
            // counts the same as a missing task.
            return RunSchtasks("/Query /TN \"SelriMexKioskDemo\"", out code, out o, out e) && code == 0;
        }
    }
}
