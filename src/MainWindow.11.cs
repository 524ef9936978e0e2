/*
 * Handles three jobs for the admin product form and its surrounding admin screen. It autosaves a
 * draft to a tab-separated file and offers to restore it through a banner. It keeps undo and redo
 * history as snapshots of the same fields. It also syncs the speed-preset, price and typography
 * pickers and switches the visible admin section, including simple mode. DraftTextFields()
 * supplies the one key-to-TextBox map that drafts, snapshots and restores all walk, so the three
 * stay in step. The suppress flags are raised around selections and field writes made by code, so
 * the handlers these writes may trigger do not feed back into state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace BellaDex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Label passed to UpdateLabeledSliderValue to find the animation-cycle slider that the
        /// speed preset moves.
        /// </summary>
        private const string SliderMotionCycleLabel = "Rythme d'animation";
        private TextBlock idleTitle;
        private TextBlock detailTitle;
        /// <summary>
        /// Stored cycle length in seconds; SelectSpeedPresetFromMotionSeconds maps it to a preset
        /// name.
        /// </summary>
        private double productMotionSeconds;
        private Panel adminSectionHost;
        private Button adminNavStaffButton;
        private Button adminNavVisualsButton;
        private Button adminNavAttentionButton;
        private Button adminNavCategoriesButton;
        private Button adminNavSettingsButton;
        private Button adminNavPreviewButton;
        private Button adminNavDiagButton;
        private CheckBox adminSimpleModeBox;
        /// <summary>
        /// When true, ShowAdminSection forces every request to the "staff" section and the product
        /// editor column is collapsed.
        /// </summary>
        private bool adminSimpleMode;
        private ColumnDefinition adminProductEditorColumn;
        private Border adminProductEditorCard;
        private Border adminDraftBanner;
        private TextBlock adminDirtyIndicator;
        /// <summary>
        /// DateTime.MinValue means no save yet, which UpdateAdminDirtyIndicator treats as a plain
        /// "all saved" state.
        /// </summary>
        private DateTime adminLastSavedAt;
        private Button adminRedoButton;
        private ComboBox adminSpeedPresetBox;
        /// <summary>
        /// Raised while SelectSpeedPresetFromMotionSeconds sets the combo, so
        /// ApplySpeedPresetFromCombo only refreshes text.
        /// </summary>
        private bool suppressSpeedPresetChange;
        /// <summary>
        /// Raised by the Sync*TypographyCombos methods, so the Apply*TypographySelectionFromCombo
        /// methods ignore the selections they cause.
        /// </summary>
        private bool suppressTypographyComboChange;
        /// <summary>
        /// Raised by ApplyProductState, so CaptureUndoPoint ignores field changes made while a
        /// snapshot is being applied.
        /// </summary>
        private bool suppressUndoCapture;
        /// <summary>
        /// Baseline snapshot: CaptureUndoPoint pushes it onto the undo stack when the form has
        /// moved away from it.
        /// </summary>
        private Dictionary<string, string> lastProductState;
        /// <summary>
        /// Oldest snapshot at index 0, newest at the end; capped at 40 entries by CaptureUndoPoint.
        /// </summary>
        private readonly List<Dictionary<string, string>> productUndoStack;
        private readonly List<Dictionary<string, string>> productRedoStack;

        /// <summary>
        /// Writes one "key&lt;TAB&gt;encoded value" line per draft field, then priceEnabled,
        /// priceStrike and discount as encoded "1" or "0". When both name and description are blank
        /// after trimming, it deletes any existing draft instead of writing one. Any failure is
        /// only logged.
        /// </summary>
        private void SaveProductDraft() {
            try {
                // The form has not been built yet, so there is nothing to save.
                if (adminNameBox == null) return;
                // Brouillon inutile si rien n'a changé depuis le dernier enregistrement
                if (!adminFormDirty) return;
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, TextBox> entry in DraftTextFields()) {
                    string value = entry.Value != null ? (entry.Value.Text ?? "") : "";
                    sb.Append(entry.Key).Append('\t').Append(Enc(value)).Append('\n');
                }
                Action<string, bool> writeChk = delegate(string key, bool b) {
                    sb.Append(key).Append('\t').Append(Enc(b ? "1" : "0")).Append('\n');
                };
                // True only when IsChecked is true; an unchecked or indeterminate (null) box, or a
                // box not yet built, is stored as "0".
                writeChk("priceEnabled", adminPriceEnabledBox != null && adminPriceEnabledBox.IsChecked.GetValueOrDefault() && adminPriceEnabledBox.IsChecked.HasValue);
                writeChk("priceStrike", adminPriceStrikeBox != null && adminPriceStrikeBox.IsChecked.GetValueOrDefault() && adminPriceStrikeBox.IsChecked.HasValue);
                writeChk("discount", adminDiscountBox != null && adminDiscountBox.IsChecked.GetValueOrDefault() && adminDiscountBox.IsChecked.HasValue);
                string nm = adminNameBox.Text == null ? "" : adminNameBox.Text.Trim();
                string ds = (adminDescriptionBox != null && adminDescriptionBox.Text != null) ? adminDescriptionBox.Text.Trim() : "";
                // The text built above is thrown away here; an empty form never leaves a draft on
                // disk.
                if (nm.Length == 0 && ds.Length == 0) {
                    ClearProductDraft();
                    return;
                }
                File.WriteAllText(ProductDraftPath(), sb.ToString(), Encoding.UTF8);
            } catch (Exception ex) { LogLine("[BellaDex] SaveProductDraft : " + ex.Message); }
        }

        /// <summary>
        /// Stops adminDraftTimer, if built, and deletes the draft file.
        /// </summary>
        private void ClearProductDraft() {
            try {
                if (adminDraftTimer != null) adminDraftTimer.Stop();
                string path = ProductDraftPath();
                if (File.Exists(path)) File.Delete(path);
            } catch (Exception ex) { LogLine("[BellaDex] ClearProductDraft : " + ex.Message); }
            // Outside the try, so the banner is hidden even when deleting the file throws.
            if (adminDraftBanner != null) adminDraftBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the restore banner only when the draft file exists and holds non-whitespace text;
        /// a missing file, blank content or any read error collapses it.
        /// </summary>
        private void MaybeOfferDraftRestore() {
            try {
                if (adminDraftBanner == null) return;
                string path = ProductDraftPath();
                if (!File.Exists(path)) { adminDraftBanner.Visibility = Visibility.Collapsed; return; }
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text)) { adminDraftBanner.Visibility = Visibility.Collapsed; return; }
                adminDraftBanner.Visibility = Visibility.Visible;
            } catch (Exception ex) { LogLine("[BellaDex] MaybeOfferDraftRestore : " + ex.Message); if (adminDraftBanner != null) adminDraftBanner.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Parses the draft file into key/value pairs and starts a new blank product form. It then
        /// copies in every field the file holds; fields absent from the file keep the values
        /// StartNewAdminProduct left.
        /// </summary>
        private void RestoreProductDraft() {
            try {
                string path = ProductDraftPath();
                if (!File.Exists(path)) return;
                Dictionary<string, string> data = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                    int tab = line.IndexOf('\t');
                    // tab > 0 requires a non-empty key: lines without a tab or starting with one
                    // are skipped, and for a repeated key the last line wins. Only the first tab
                    // splits, so the value keeps any later tabs before Dec.
                    if (tab > 0) data[line.Substring(0, tab)] = Dec(line.Substring(tab + 1));
                }
                // Repart d'un formulaire vierge (safe par défaut)
                if (!StartNewAdminProduct()) return;
                // The draft is only applied to a new product, never over a product being edited.
                if (adminEditingProduct != null) return;
                string v;
                foreach (KeyValuePair<string, TextBox> entry in DraftTextFields()) {
                    if (entry.Value != null && data.TryGetValue(entry.Key, out v)) entry.Value.Text = v;
                }
                // Only the exact string "1" checks a box; any other stored value unchecks it.
                if (adminPriceEnabledBox != null && data.TryGetValue("priceEnabled", out v)) adminPriceEnabledBox.IsChecked = (v == "1");
                if (adminPriceStrikeBox != null && data.TryGetValue("priceStrike", out v)) adminPriceStrikeBox.IsChecked = (v == "1");
                if (adminDiscountBox != null && data.TryGetValue("discount", out v)) adminDiscountBox.IsChecked = (v == "1");
                // The restored form counts as unsaved work, so it is marked dirty before the
                // preview refresh and toast.
                MarkAdminFormDirty(); RefreshAdminPreview(); ShowAdminToast("Brouillon récupéré", true);
            } catch (Exception ex) { LogLine("[BellaDex] RestoreProductDraft : " + ex.Message); }
            // Reached after a full restore or a caught exception, hiding the banner whether or not
            // the restore succeeded.
            if (adminDraftBanner != null) adminDraftBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the restore banner, stores it in adminDraftBanner and returns it collapsed.
        /// MaybeOfferDraftRestore later decides whether it shows. The corner radius and vertical
        /// padding both use GeoRefreshHours.
        /// </summary>
        private Border BuildDraftBanner() {
            adminDraftBanner = new Border();
            adminDraftBanner.CornerRadius = new CornerRadius(GeoRefreshHours);
            adminDraftBanner.Background = Solid("#EAF1FB");
            adminDraftBanner.Padding = new Thickness(14, GeoRefreshHours, 14, GeoRefreshHours);
            adminDraftBanner.Margin = new Thickness(0, 0, 0, 14);
            adminDraftBanner.Visibility = Visibility.Collapsed;
            StackPanel inner = new StackPanel();
            adminDraftBanner.Child = inner;
            TextBlock info = new TextBlock();
            info.Text = "Des modifications non enregistrées ont été retrouvées. Les récupérer ?";
            info.Foreground = Solid("#2C4B7C");
            info.FontSize = 14;
            info.FontWeight = FontWeights.SemiBold;
            info.TextWrapping = TextWrapping.Wrap;
            info.Margin = new Thickness(0, 0, 0, 10);
            inner.Children.Add(info);
            StackPanel actions = new StackPanel();
            actions.Orientation = System.Windows.Controls.Orientation.Horizontal;
            Button restore = BuildActionButton("Récupérer", "#2C6ED6", "#FFFFFF");
            restore.Margin = new Thickness(0, 0, 10, 0);
            restore.Click += delegate { RestoreProductDraft(); };
            actions.Children.Add(restore);
            Button ignore = BuildActionButton("Ignorer", "#FFFFFF", "#2C4B7C");
            // Ignoring deletes the draft file, so the banner is not offered again for the same
            // draft.
            ignore.Click += delegate { ClearProductDraft(); };
            actions.Children.Add(ignore);
            inner.Children.Add(actions);
            return adminDraftBanner;
        }

        // ---- Undo / Redo formulaire produit en cours d'édition ------------------------------

        private Dictionary<string, string> CaptureProductState() {
            // A snapshot uses the same keys as the draft file, but holds raw text rather than
            // encoded text. A TextBox that is null or holds null text is recorded as "".
            Dictionary<string, string> state = new Dictionary<string, string>();
            foreach (KeyValuePair<string, TextBox> entry in DraftTextFields()) {
                state[entry.Key] = (entry.Value == null) ? "" : (entry.Value.Text ?? "");
            }
            // Checkbox keys follow the draft rule: "1" only when IsChecked is true, so null maps
            // to "0".
            state["priceEnabled"] = (adminPriceEnabledBox != null && adminPriceEnabledBox.IsChecked.GetValueOrDefault() && adminPriceEnabledBox.IsChecked.HasValue) ? "1" : "0";
            state["priceStrike"] = (adminPriceStrikeBox != null && adminPriceStrikeBox.IsChecked.GetValueOrDefault() && adminPriceStrikeBox.IsChecked.HasValue) ? "1" : "0";
            state["discount"] = (adminDiscountBox != null && adminDiscountBox.IsChecked.GetValueOrDefault() && adminDiscountBox.IsChecked.HasValue) ? "1" : "0";
            return state;
        }

        /// <summary>
        /// Equal only when both dictionaries exist, have the same count and every key maps to an
        /// ordinally equal value. Example: {name:"A", discount:"0"} against {name:"A",
        /// discount:"1"} is false, and a null on either side is always false.
        /// </summary>
        private static bool StatesEqual(Dictionary<string, string> a, Dictionary<string, string> b) {
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (KeyValuePair<string, string> kv in a) {
                string other;
                if (!b.TryGetValue(kv.Key, out other) || other != kv.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a snapshot back into the form; keys missing from the snapshot and TextBoxes that
        /// are null are left alone.
        /// </summary>
        private void ApplyProductState(Dictionary<string, string> state) {
            // Any CaptureUndoPoint reached while fields are being set returns at once, so applying
            // a snapshot does not itself create undo entries.
            suppressUndoCapture = true;
            try {
                foreach (KeyValuePair<string, TextBox> entry in DraftTextFields()) {
                    if (entry.Value == null) continue;
                    string v;
                    if (state.TryGetValue(entry.Key, out v)) entry.Value.Text = v;
                }
                string b;
                if (adminPriceEnabledBox != null && state.TryGetValue("priceEnabled", out b)) adminPriceEnabledBox.IsChecked = (b == "1");
                if (adminPriceStrikeBox != null && state.TryGetValue("priceStrike", out b)) adminPriceStrikeBox.IsChecked = (b == "1");
                if (adminDiscountBox != null && state.TryGetValue("discount", out b)) adminDiscountBox.IsChecked = (b == "1");
            } finally {
                // Cleared in finally, so an exception while setting fields cannot leave undo
                // capture switched off.
                suppressUndoCapture = false;
            }
            // Refreshed only after the flag is cleared and all fields hold the snapshot.
            RefreshAdminPreview();
        }

        /// <summary>
        /// Drops all history and takes the current form as the new baseline, so undo cannot go back
        /// past this point.
        /// </summary>
        private void ResetUndoHistory() {
            productUndoStack.Clear();
            productRedoStack.Clear();
            lastProductState = CaptureProductState();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Records an undo point when the form differs from the baseline. Returns early, without
        /// moving the baseline, while suppressed or while the form is not dirty.
        /// </summary>
        private void CaptureUndoPoint() {
            if (suppressUndoCapture) return;
            if (!adminFormDirty) return;
            Dictionary<string, string> now = CaptureProductState();
            // Pushes the old baseline, not the new state. Example: baseline A, the user types to
            // B, giving undo [A] and baseline B; typing on to C gives undo [A, B] and baseline C.
            if (lastProductState != null && !StatesEqual(lastProductState, now)) {
                productUndoStack.Add(lastProductState);
                while (productUndoStack.Count > 40) productUndoStack.RemoveAt(0);
                // A fresh edit makes the redo branch unreachable, so it is discarded.
                productRedoStack.Clear();
            }
            lastProductState = now;
            UpdateUndoButtons();
        }

        /// <summary>
        /// Example: with undo [A, B] and the form at C, redo becomes [C], B is applied and undo
        /// becomes [A]. The baseline becomes B, so the next capture compares against the restored
        /// state.
        /// </summary>
        private void UndoProductEdit() {
            if (productUndoStack.Count == 0) return;
            productRedoStack.Add(CaptureProductState());
            Dictionary<string, string> prev = productUndoStack[productUndoStack.Count - 1];
            productUndoStack.RemoveAt(productUndoStack.Count - 1);
            ApplyProductState(prev);
            lastProductState = prev;
            // After undo the form counts as unsaved even if the applied snapshot matches what was
            // last saved.
            MarkAdminFormDirty();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Mirror of UndoProductEdit: the current form goes onto undo, the newest redo snapshot is
        /// popped and applied, and it becomes the baseline.
        /// </summary>
        private void RedoProductEdit() {
            if (productRedoStack.Count == 0) return;
            productUndoStack.Add(CaptureProductState());
            Dictionary<string, string> next = productRedoStack[productRedoStack.Count - 1];
            productRedoStack.RemoveAt(productRedoStack.Count - 1);
            ApplyProductState(next);
            lastProductState = next;
            MarkAdminFormDirty();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Each button is enabled only when its stack is non-empty. When empty it is dimmed to the
        /// opacity in DefaultAttentionBulletsWidth; buttons not yet built are skipped.
        /// </summary>
        private void UpdateUndoButtons() {
            if (adminUndoButton != null) {
                adminUndoButton.IsEnabled = productUndoStack.Count > 0;
                adminUndoButton.Opacity = productUndoStack.Count > 0 ? 1.0 : DefaultAttentionBulletsWidth;
            }
            if (adminRedoButton != null) {
                adminRedoButton.IsEnabled = productRedoStack.Count > 0;
                adminRedoButton.Opacity = productRedoStack.Count > 0 ? 1.0 : DefaultAttentionBulletsWidth;
            }
        }

        /// <summary>
        /// There are three states: dirty (orange), saved under a minute ago (green, with seconds),
        /// and saved earlier or never saved this session (green, generic text).
        /// </summary>
        private void UpdateAdminDirtyIndicator() {
            if (adminDirtyIndicator == null) return;
            if (adminFormDirty) {
                adminDirtyIndicator.Text = "● Modifications non enregistrées";
                adminDirtyIndicator.Foreground = Solid("#FFB347");
            } else if (adminLastSavedAt != DateTime.MinValue) {
                double secondsAgo = (DateTime.Now - adminLastSavedAt).TotalSeconds;
                // Example: a save 12.7 s ago shows "Enregistré il y a 12s" because the value is
                // floored. A negative age, such as after the clock moves back, or 60 s or more
                // falls to the generic text.
                if (secondsAgo >= 0 && secondsAgo < 60) {
                    adminDirtyIndicator.Text = "✓ Enregistré il y a " + Math.Floor(secondsAgo).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "s";
                } else {
                    adminDirtyIndicator.Text = "✓ Toutes les modifications enregistrées";
                }
                adminDirtyIndicator.Foreground = Solid("#1F8A4C");
            } else {
                adminDirtyIndicator.Text = "✓ Toutes les modifications enregistrées";
                adminDirtyIndicator.Foreground = Solid("#1F8A4C");
            }
        }

        /// <summary>
        /// Does nothing until the container, text and storyboard all exist. The toast is green for
        /// success and red otherwise.
        /// </summary>
        private void ShowAdminToast(string message, bool success = true) {
            if (adminToastContainer == null || adminToastText == null || adminToastStoryboard == null) return;
            adminToastText.Text = message;
            adminToastContainer.Background = Solid(success ? "#1F8A4C" : "#C83B3B");
            adminToastContainer.Visibility = Visibility.Visible;
            // Opacity is reset to 0 before the storyboard starts, so each toast begins from
            // invisible even when one is already showing.
            adminToastContainer.Opacity = 0;
            adminToastStoryboard.Begin();
        }

        /// <summary>
        /// Reuses the status line's text as the toast message, falling back to a generic message
        /// when that text is blank.
        /// </summary>
        private void ShowAdminSaveError() {
            string text = adminStatus == null ? "" : SafeTrim(adminStatus.Text);
            ShowAdminToast(string.IsNullOrWhiteSpace(text) ? "Enregistrement impossible" : text, false);
        }

        /// <summary>
        /// Marks a required field with a red 2-pixel border and a tooltip, and shows its
        /// under-field warning if one is registered in adminRequiredWarnings. It also writes the
        /// status line, scrolls the field into view, gives it both logical and keyboard focus,
        /// selects its text and raises a red toast.
        /// </summary>
        private void FocusAdminRequiredError(TextBox box, string fieldName) {
            if (box == null) return;
            string message = "Champ requis : " + fieldName;
            box.BorderBrush = Solid("#E25555");
            box.BorderThickness = new Thickness(2);
            box.ToolTip = BuildAdminErrorToolTip(fieldName + " requis");
            // Affiche le message d'avertissement rouge juste sous le champ concerné.
            TextBlock warn;
            if (adminRequiredWarnings.TryGetValue(box, out warn)) {
                warn.Visibility = Visibility.Visible;
            }
            if (adminStatus != null) adminStatus.Text = message;
            box.BringIntoView();
            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
            ShowAdminToast(message, false);
        }

        /// <summary>
        /// Maps the preset name to a cycle length, matching case-insensitively: "Lent" gives 12 s,
        /// "Rapide" gives 3 s, and "Normal", any other name or no selection gives 6 s. It writes
        /// that value to the motion text box, the labeled slider and the cycle text.
        /// </summary>
        private void ApplySpeedPresetFromCombo() {
            if (adminSpeedPresetBox == null || adminMotionSpeedBox == null) return;
            // While SelectSpeedPresetFromMotionSeconds drives the combo, only the text is
            // refreshed from the current cycle value, and the motion box keeps its value.
            if (suppressSpeedPresetChange) {
                UpdateSpeedPresetCycleText(GetMotionCycleValue());
                return;
            }
            string label = adminSpeedPresetBox.SelectedItem == null ? "Normal" : adminSpeedPresetBox.SelectedItem.ToString();
            double cycle;
            if (string.Equals(label, "Lent", StringComparison.OrdinalIgnoreCase)) cycle = 12.0;
            else if (string.Equals(label, "Rapide", StringComparison.OrdinalIgnoreCase)) cycle = 3.0;
            else cycle = 6.0;
            adminMotionSpeedBox.Text = FormatAdminDouble(cycle);
            UpdateLabeledSliderValue(SliderMotionCycleLabel, cycle);
            UpdateSpeedPresetCycleText(cycle);
        }

        /// <summary>
        /// Picks the preset nearest to the stored seconds: 9 or more gives "Lent", 4.5 or less
        /// gives "Rapide", and anything else gives "Normal". Example: 7.5 gives "Normal", and 4.5
        /// gives "Rapide".
        /// </summary>
        private void SelectSpeedPresetFromMotionSeconds() {
            if (adminSpeedPresetBox == null) return;
            // If setting SelectedItem reaches ApplySpeedPresetFromCombo, this flag keeps a stored
            // 7.5 from being replaced by the preset's 6.
            suppressSpeedPresetChange = true;
            if (productMotionSeconds >= 9.0) adminSpeedPresetBox.SelectedItem = "Lent";
            else if (productMotionSeconds <= 4.5) adminSpeedPresetBox.SelectedItem = "Rapide";
            else adminSpeedPresetBox.SelectedItem = "Normal";
            suppressSpeedPresetChange = false;
            UpdateSpeedPresetCycleText(productMotionSeconds);
        }

        /// <summary>
        /// Runs when a price or title picker of the settings card changes. Like the staff and
        /// preview pickers, the choice takes effect at once so the previews and the live page show
        /// it; "Enregistrer" then stores it. Only while the editor is on screen: the syncs done
        /// while it is hidden (opening, hub policy) only mirror the live values into the pickers.
        /// </summary>
        private void RefreshAdminPricePreview() {
            if (!AdminEditing()) return;
            if (adminPriceDisplayStyleBox != null && adminPriceDisplayStyleBox.SelectedItem != null) {
                priceDisplayStyle = NormalizePriceDisplayStyle(adminPriceDisplayStyleBox.SelectedItem.ToString());
                if (adminStaffPriceDisplayStyleBox != null) {
                    // Keeps the staff picker on the same style without it reporting a staff change.
                    suppressStaffPriceChange = true;
                    adminStaffPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel(priceDisplayStyle);
                    suppressStaffPriceChange = false;
                }
            }
            // Each of these two calls also marks the form dirty and refreshes every typography
            // surface, unless a combo sync is in progress.
            ApplyPriceTypographySelectionFromCombo(adminPriceTypographyBox);
            ApplyTitleTypographySelectionFromCombo(adminTitleTypographyBox);
            // Refreshes the admin, staff and live price panels once the style is applied.
            ApplyPricePopoutMotionOptionsFromAdmin();
        }

        /// <summary>
        /// Reads the two price-popout checkboxes; a box that is unchecked or null gives false, and
        /// a box not yet built leaves its flag unchanged. It then redraws the admin, staff and live
        /// price panels.
        /// </summary>
        private void ApplyPricePopoutMotionOptionsFromAdmin() {
            if (adminPricePopoutPassiveAnimationBox != null) pricePopoutPassiveAnimationEnabled = adminPricePopoutPassiveAnimationBox.IsChecked == true;
            if (adminPricePopoutHoverZoomBox != null) pricePopoutHoverZoomEnabled = adminPricePopoutHoverZoomBox.IsChecked == true;
            RefreshAdminPreview();
            RefreshAdminStaffPricePreview();
            // The live detail price is redrawn only when selectedIndex points inside products.
            if (selectedIndex >= 0 && selectedIndex < products.Count) RefreshDetailPrice(products[selectedIndex]);
        }

        /// <summary>
        /// A null source skips reading and only resyncs and redraws with the current style. A combo
        /// with nothing selected keeps the current style, passed again through
        /// NormalizeTypographyStyle.
        /// </summary>
        private void ApplyPriceTypographySelectionFromCombo(ComboBox source) {
            // Set while the Sync methods change the combos, which stops a selection made by code
            // from re-entering here and marking the form dirty.
            if (suppressTypographyComboChange) return;
            if (source != null) priceTypographyStyle = NormalizeTypographyStyle(source.SelectedItem == null ? priceTypographyStyle : source.SelectedItem.ToString());
            SyncPriceTypographyCombos();
            RefreshTypographySurfaces();
            MarkAdminFormDirty();
        }

        /// <summary>
        /// Same flow as the price version, but for the title style and its pair of combos.
        /// </summary>
        private void ApplyTitleTypographySelectionFromCombo(ComboBox source) {
            if (suppressTypographyComboChange) return;
            if (source != null) titleTypographyStyle = NormalizeTypographyStyle(source.SelectedItem == null ? titleTypographyStyle : source.SelectedItem.ToString());
            SyncTitleTypographyCombos();
            RefreshTypographySurfaces();
            MarkAdminFormDirty();
        }

        /// <summary>
        /// Reapplies the current title and headline typography to the idle and detail titles, the
        /// explore headline and the admin preview headline, then redraws the price previews.
        /// </summary>
        private void RefreshTypographySurfaces() {
            ApplyProductTitleTypography(idleTitle);
            ApplyProductTitleTypography(detailTitle);
            ApplyHeadlineTypography(exploreHeadline);
            ApplyHeadlineToAdminPreview();
            RefreshAdminPreview();
            RefreshAdminStaffPricePreview();
            if (selectedIndex >= 0 && selectedIndex < products.Count) RefreshDetailPrice(products[selectedIndex]);
        }

        /// <summary>
        /// Mirrors the price style into both the admin and staff price combos, raising the suppress
        /// flag so these selections are ignored by the Apply handlers.
        /// </summary>
        private void SyncPriceTypographyCombos() {
            suppressTypographyComboChange = true;
            SetComboSelection(adminPriceTypographyBox, TypographyLabel(priceTypographyStyle));
            SetComboSelection(adminStaffPriceTypographyBox, TypographyLabel(priceTypographyStyle));
            suppressTypographyComboChange = false;
        }

        /// <summary>
        /// Mirrors the title style into the admin title combo and the preview title combo, under
        /// the same suppress flag.
        /// </summary>
        private void SyncTitleTypographyCombos() {
            suppressTypographyComboChange = true;
            SetComboSelection(adminTitleTypographyBox, TypographyLabel(titleTypographyStyle));
            SetComboSelection(adminPreviewTitleTypographyBox, TypographyLabel(titleTypographyStyle));
            suppressTypographyComboChange = false;
        }

        /// <summary>
        /// Assigns only when the current item's text differs ordinally from the label, so an
        /// unchanged selection is not set again.
        /// </summary>
        private static void SetComboSelection(ComboBox combo, string label) {
            if (combo == null) return;
            if (!string.Equals(combo.SelectedItem == null ? "" : combo.SelectedItem.ToString(), label, StringComparison.Ordinal)) {
                combo.SelectedItem = label;
            }
        }

        /// <summary>
        /// Simple mode hides the product editor by giving its column zero width and collapsing its
        /// card, and forces the "staff" section. Leaving it restores the 1.22-star column and
        /// reshows the section visible at that moment.
        /// </summary>
        private void SetAdminSimpleMode(bool enabled) {
            adminSimpleMode = enabled;
            // The checkbox is only touched when it disagrees, so syncing it does not set the same
            // value again.
            if (adminSimpleModeBox != null && adminSimpleModeBox.IsChecked != enabled) adminSimpleModeBox.IsChecked = enabled;
            string currentSection = GetVisibleAdminSection();
            if (enabled) currentSection = "staff";
            if (adminProductEditorColumn != null) adminProductEditorColumn.Width = enabled ? new GridLength(0) : new GridLength(1.22, GridUnitType.Star);
            if (adminProductEditorCard != null) adminProductEditorCard.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            ShowAdminSection(currentSection);
        }

        /// <summary>
        /// Returns the Tag of the first visible child that has one, or "products" when the host is
        /// missing or no tagged child is visible.
        /// </summary>
        private string GetVisibleAdminSection() {
            if (adminSectionHost == null) return "products";
            for (int i = 0; i < adminSectionHost.Children.Count; i++) {
                FrameworkElement child = adminSectionHost.Children[i] as FrameworkElement;
                if (child != null && child.Visibility == Visibility.Visible && child.Tag != null) return child.Tag.ToString();
            }
            return "products";
        }

        /// <summary>
        /// Shows the child whose Tag matches the section, case-insensitively, and collapses all
        /// others. It then restyles the nav buttons and redraws the previews.
        /// </summary>
        private void ShowAdminSection(string section) {
            // Simple mode allows only the staff section, whatever the caller asked for.
            if (adminSimpleMode && section != "staff") section = "staff";
            if (adminSectionHost != null) {
                for (int i = 0; i < adminSectionHost.Children.Count; i++) {
                    FrameworkElement child = adminSectionHost.Children[i] as FrameworkElement;
                    if (child == null) continue;
                    string tag = child.Tag == null ? "" : child.Tag.ToString();
                    child.Visibility = string.Equals(tag, section, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            StyleAdminNavButton(adminNavProductsButton, section == "products", !adminSimpleMode);
            // The staff button stays enabled in simple mode; every other nav button is disabled
            // while it is on.
            StyleAdminNavButton(adminNavStaffButton, section == "staff", true);
            StyleAdminNavButton(adminNavVisualsButton, section == "visuals", !adminSimpleMode);
            StyleAdminNavButton(adminNavAttentionButton, section == "attention", !adminSimpleMode);
            StyleAdminNavButton(adminNavCategoriesButton, section == "categories", !adminSimpleMode);
            StyleAdminNavButton(adminNavSettingsButton, section == "settings", !adminSimpleMode);
            StyleAdminNavButton(adminNavPreviewButton, section == "preview", !adminSimpleMode);
            StyleAdminNavButton(adminNavDiagButton, section == "diag", !adminSimpleMode);
            // Diagnostics are recomputed only when their section is opened.
            if (section == "diag") RefreshAdminDiagnostics();
            RefreshAdminPreview();
            RefreshAdminStaffPricePreview();
            RefreshAdminAttentionPreview();
        }

        /// <summary>
        /// Disabled buttons drop to 0.42 opacity. The active button gets a white background at
        /// alpha 48 and a white border at alpha 150, while inactive buttons are transparent.
        /// </summary>
        private void StyleAdminNavButton(Button button, bool active, bool enabled) {
            if (button == null) return;
            button.IsEnabled = enabled;
            button.Opacity = enabled ? 1.0 : 0.42;
            button.Background = active ? SolidWithAlpha("#FFFFFF", 48) : Brushes.Transparent;
            button.BorderBrush = active ? SolidWithAlpha("#FFFFFF", 150) : Brushes.Transparent;
        }
    }
}
