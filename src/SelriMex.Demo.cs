/*
 * Builds and drives the admin editor's controls: a modal video preview, labeled combo and slider
 * rows, a reset-to-defaults action, and edit tracking with a delayed draft save. Each slider is
 * registered by its label in adminSliderBindings, so UpdateLabeledSliderValue can later write to
 * it. The shared suppressAdminSliderChange flag stops those code-driven writes from running the
 * slider's change handler, which would otherwise call the setter and mark the form dirty. Edits
 * reach MarkAdminFormDirty from slider handlers or from events wired by HookDirtyTracking. That
 * method restarts a timer that saves a draft and captures an undo point, and
 * ConfirmDiscardAdminProductChanges asks before dirty edits are dropped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Security.Cryptography;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by MarkAdminFormDirty, and only while the editor is visible. It is cleared by
        /// MarkAdminSaved, by StartNewAdminProduct and by the cancel path when no product is being
        /// edited.
        /// </summary>
        private bool adminFormDirty;
        /// <summary>
        /// Created on the first call to ScheduleDraftSave and reused after that, so there is never
        /// more than one pending draft save.
        /// </summary>
        private DispatcherTimer adminDraftTimer;
        /// <summary>
        /// Keyed by slider label. Building a second slider with the same label replaces the first
        /// entry, so later updates reach only the newest slider. The dictionary must exist before
        /// BuildLabeledSlider runs, because its indexer is used directly.
        /// </summary>
        private Dictionary<string, AdminSliderBinding> adminSliderBindings;
        /// <summary>
        /// True only while code writes Slider.Value itself. The ValueChanged handler returns at
        /// once while it is set, so those writes neither call the setter nor mark the form dirty.
        /// </summary>
        private bool suppressAdminSliderChange;
        private ComboBox adminStaffPriceTypographyBox;

        /// <summary>
        /// Resolves the asset through GetExistingEditableAssetPath and shows a toast when that
        /// yields a blank path. Otherwise it opens a modal window owned by the main window, holding
        /// an 800x450 video over a close button. ShowDialog blocks until the window closes.
        /// </summary>
        private void OpenVideoAssetPreview(string input, string directory, string title)
        {
            string path = GetExistingEditableAssetPath(directory, input);
            if (string.IsNullOrWhiteSpace(path))
            {
                ShowAdminToast("Fichier introuvable", false);
                return;
            }

            Window dialog = new Window();
            dialog.Owner = this;
            dialog.Title = title;
            dialog.Width = 860;
            dialog.Height = 560;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Background = Solid("#11121F");

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = grid;

            MediaElement media = new MediaElement();
            media.Width = 800;
            media.Height = 450;
            media.Stretch = Stretch.Uniform;
            // With both behaviors Manual, nothing plays until Play is called in the Loaded
            // handler, and the Stop calls in StopVideo control playback.
            media.LoadedBehavior = MediaState.Manual;
            media.UnloadedBehavior = MediaState.Manual;
            // The Uri constructor needs an absolute path or URI; a relative string throws
            // UriFormatException here, before the window is shown.
            media.Source = new Uri(path);
            // On a decode failure it logs the exception message, or "(unknown)" when there is
            // none, shows a toast and detaches the source. The dialog stays open.
            media.MediaFailed += delegate(object sender, ExceptionRoutedEventArgs e)
            {
                LogLine("[BellaDex] videoPreview.MediaFailed : " + ((e.ErrorException == null) ? "(unknown)" : e.ErrorException.Message));
                ShowAdminToast("Video illisible", false);
                StopVideo(media);
            };

            Border frame = new Border();
            frame.Width = 800;
            frame.Height = 450;
            frame.Margin = new Thickness(18);
            frame.Background = Brushes.Black;
            frame.HorizontalAlignment = HorizontalAlignment.Center;
            frame.VerticalAlignment = VerticalAlignment.Center;
            frame.Child = media;
            grid.Children.Add(frame);

            StackPanel buttons = new StackPanel();
            buttons.Orientation = Orientation.Horizontal;
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            buttons.Margin = new Thickness(18d, 0d, 18d, 18d);
            Grid.SetRow(buttons, 1);
            grid.Children.Add(buttons);

            Button close = BuildActionButton("Fermer", "#FFFFFF", DefaultButtonGradientStartColor);
            close.Click += delegate
            {
                StopVideo(media);
                dialog.Close();
            };
            buttons.Children.Add(close);

            // Playback is started from Loaded, rewound to zero, so the video begins once the
            // window is on screen.
            dialog.Loaded += delegate
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            };
            // Closed also covers the title-bar close button, so every way out stops playback. On
            // the button and Escape paths StopVideo runs twice, which only repeats Stop and clears
            // Source again.
            dialog.Closed += delegate
            {
                StopVideo(media);
            };
            // Escape is marked handled and behaves like the close button.
            dialog.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    StopVideo(media);
                    dialog.Close();
                }
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Stops playback and sets Source to null so the element no longer holds the media; a null
        /// element is ignored.
        /// </summary>
        private void StopVideo(MediaElement element)
        {
            if (element == null)
            {
                return;
            }

            element.Stop();
            element.Source = null;
        }

        /// <summary>
        /// Returns a styled combo whose items are the given strings in array order, with nothing
        /// selected. A null array throws on Length.
        /// </summary>
        private ComboBox BuildSimpleCombo(string[] values)
        {
            ComboBox combo = new ComboBox();
            combo.FontSize = 14;
            combo.Padding = new Thickness(10d, 6d, 10d, 6d);
            combo.Background = Solid("#FFFFFF");
            combo.Foreground = Solid("#21194D");
            combo.BorderBrush = Solid("#E5D9F4");
            combo.BorderThickness = new Thickness(1d);

            for (int i = 0; i < values.Length; i++)
            {
                combo.Items.Add(values[i]);
            }

            return combo;
        }

        /// <summary>
        /// Same as the overload below with no tooltip key, so the label is built with a null key.
        /// </summary>
        private UIElement BuildLabeledElement(string label, Control control)
        {
            return BuildLabeledElement(label, control, null);
        }

        /// <summary>
        /// Stacks the label above the control with a 10px top gap. The control is added as a child
        /// here, so it must not already have a parent.
        /// </summary>
        private UIElement BuildLabeledElement(string label, Control control, string tooltipKey)
        {
            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(0d, 10d, 0d, 0d);
            panel.Children.Add(BuildAdminLabel(label, false, tooltipKey));
            panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// Layout from top to bottom: title (with a help icon when HasAdminTooltip accepts the
        /// key), optional help text, the current value, then a row of min caption, slider and max
        /// caption. The starting value comes from getValue, snapped and clamped. A user change then
        /// runs the ValueChanged handler, which snaps the value, updates the readout, calls
        /// setValue and marks the form dirty.
        /// </summary>
        private UIElement BuildLabeledSlider(string label, double min, double max, double step, string unit, Func<double> getValue, Action<double> setValue, string helpText = null, string tooltipKey = null)
        {
            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(0d, 14d, 0d, 0d);

            if (HasAdminTooltip(tooltipKey))
            {
                panel.Children.Add(BuildLabelWithHelp(label, tooltipKey, 18d, "#51486F"));
            }
            else
            {
                TextBlock labelText = new TextBlock();
                labelText.Text = label;
                labelText.Foreground = Solid("#51486F");
                labelText.FontSize = 18;
                labelText.FontWeight = FontWeights.Bold;
                labelText.Margin = new Thickness(0d, 0d, 0d, 4d);
                panel.Children.Add(labelText);
            }

            if (!string.IsNullOrWhiteSpace(helpText))
            {
                TextBlock help = new TextBlock();
                help.Text = helpText;
                help.Foreground = Solid("#6D668C");
                help.FontSize = GeoRefreshHours;
                help.Opacity = 0.6;
                help.TextWrapping = TextWrapping.Wrap;
                help.Margin = new Thickness(0d, 0d, 0d, 8d);
                panel.Children.Add(help);
            }

            TextBlock valueText = new TextBlock();
            // Example with min 2, max 20, step 0.5 and getValue returning 7.3: (7.3-2)/0.5 = 10.6
            // rounds to 11, giving 2 + 5.5 = 7.5 for both the readout and the slider.
            double value = ClampDouble(SnapSliderValue(getValue(), min, max, step), min, max);
            valueText.Text = FormatSliderDisplay(value, step, unit);
            valueText.Foreground = Solid("#21194D");
            valueText.FontSize = DefaultMainHeadlineFontSize;
            valueText.FontWeight = FontWeights.Bold;
            valueText.Margin = new Thickness(0d, 0d, 0d, 4d);
            panel.Children.Add(valueText);

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.Children.Add(row);

            TextBlock minText = BuildSliderLimitText(FormatSliderDisplay(min, step, unit));
            minText.Margin = new Thickness(0d, 0d, 10d, 0d);
            Grid.SetColumn(minText, 0);
            row.Children.Add(minText);

            Slider slider = new Slider();
            slider.Minimum = min;
            slider.Maximum = max;
            // Value is assigned before ValueChanged is wired, so setting the starting value
            // neither calls setValue nor marks the form dirty.
            slider.Value = value;
            slider.TickFrequency = step;
            // WPF snaps drags to ticks counted from Minimum. The handler still snaps again, so the
            // value passed to setValue always lies on the min + k*step grid.
            slider.IsSnapToTickEnabled = true;
            slider.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);

            TextBlock maxText = BuildSliderLimitText(FormatSliderDisplay(max, step, unit));
            maxText.Margin = new Thickness(10d, 0d, 0d, 0d);
            Grid.SetColumn(maxText, 2);
            row.Children.Add(maxText);

            AdminSliderBinding binding = new AdminSliderBinding();
            binding.Slider = slider;
            binding.ValueText = valueText;
            binding.Step = step;
            binding.Unit = unit;
            // Registered so that UpdateLabeledSliderValue and ResetAdminSettingsToDefaults can
            // reach this slider by its label.
            adminSliderBindings[label] = binding;

            slider.ValueChanged += delegate(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                if (suppressAdminSliderChange)
                {
                    return;
                }

                // If Slider.Value is off the grid, for example through floating-point drift, the
                // snapped value is written back under the suppress flag. The nested ValueChanged
                // call then returns at once instead of calling setValue a second time.
                double snapped = SnapSliderValue(slider.Value, min, max, step);
                if (Math.Abs(slider.Value - snapped) > 0.0001)
                {
                    suppressAdminSliderChange = true;
                    slider.Value = snapped;
                    suppressAdminSliderChange = false;
                }
                valueText.Text = FormatSliderDisplay(snapped, step, unit);
                setValue(snapped);
                MarkAdminFormDirty();
            };

            return panel;
        }

        /// <summary>
        /// Caption for the min or max end of a slider row, styled smaller and dimmer than the value
        /// readout.
        /// </summary>
        private TextBlock BuildSliderLimitText(string value)
        {
            TextBlock text = new TextBlock();
            text.Text = value;
            text.Foreground = Solid("#6D668C");
            text.FontSize = 14;
            text.Opacity = 0.7;
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown label, and every caller checks for that.
        /// A null label makes TryGetValue throw ArgumentNullException.
        /// </summary>
        private AdminSliderBinding GetAdminSliderBinding(string label)
        {
            AdminSliderBinding binding;
            if (!adminSliderBindings.TryGetValue(label, out binding))
            {
                return null;
            }
            return binding;
        }

        /// <summary>
        /// Moves a registered slider and its readout to a value without calling the setter or
        /// marking the form dirty. The caller must set the backing value or text box itself, as
        /// ResetAdminSettingsToDefaults does. An unknown label does nothing, and the slider's own
        /// Minimum and Maximum bound the value.
        /// </summary>
        private void UpdateLabeledSliderValue(string label, double value)
        {
            AdminSliderBinding binding = GetAdminSliderBinding(label);
            if (binding == null || binding.Slider == null)
            {
                return;
            }

            double snapped = SnapSliderValue(value, binding.Slider.Minimum, binding.Slider.Maximum, binding.Step);
            suppressAdminSliderChange = true;
            binding.Slider.Value = snapped;
            suppressAdminSliderChange = false;
            if (binding.ValueText != null)
            {
                binding.ValueText.Text = FormatSliderDisplay(snapped, binding.Step, binding.Unit);
            }
        }

        /// <summary>
        /// Clamps the value, rounds its distance from min to a whole number of steps, then clamps
        /// again. Example with min 0, max 1 and step 0.6: an input of 1 gives 1.667 steps, which
        /// rounds to 2, or 1.2, clamped back to 1. Math.Round rounds exact halves to even, so 2.5
        /// steps becomes 2. A step of zero or less returns the clamped value without snapping.
        /// </summary>
        private double SnapSliderValue(double value, double min, double max, double step)
        {
            double bounded = ClampDouble(value, min, max);
            if (step <= 0d)
            {
                return bounded;
            }

            double steps = Math.Round((bounded - min) / step);
            double snapped = min + (steps * step);
            return ClampDouble(snapped, min, max);
        }

        /// <summary>
        /// Shows a whole number when the step is at least 1 or the value lies within 0.0001 of an
        /// integer. With step 1, 2.6 shows as "3"; 0.32 with step 0.01 goes to FormatAdminDouble
        /// instead. A non-blank unit is appended after one space.
        /// </summary>
        private string FormatSliderDisplay(double value, double step, string unit)
        {
            string number;
            if (step >= 1d || Math.Abs(value - Math.Round(value)) < 0.0001)
            {
                number = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                number = FormatAdminDouble(value);
            }

            if (!string.IsNullOrWhiteSpace(unit))
            {
                return number + " " + unit;
            }
            return number;
        }

        /// <summary>
        /// Uses the motion speed box when it exists and its text parses, and falls back to
        /// productMotionSeconds otherwise. Either way the value is clamped between 2 and
        /// GeoRefreshHours.
        /// </summary>
        private double GetMotionCycleValue()
        {
            double value;
            if (adminMotionSpeedBox != null && TryParseFlexibleDouble(adminMotionSpeedBox.Text, out value))
            {
                return ClampDouble(value, 2d, GeoRefreshHours);
            }
            return ClampDouble(productMotionSeconds, 2d, GeoRefreshHours);
        }

        /// <summary>
        /// Uses the parsed box value clamped to 0..1. A missing box or unparsable text gives 0.32,
        /// the same value the reset writes.
        /// </summary>
        private double GetAdminVideoFadeValue()
        {
            double value;
            if (adminVideoOpacityBox != null && TryParseFlexibleDouble(adminVideoOpacityBox.Text, out value))
            {
                return ClampDouble(value, 0d, 1d);
            }
            return 0.32d;
        }

        /// <summary>
        /// For 6 seconds the text reads "Cycle de 6 sec", because 6 is whole and takes the integer
        /// branch of FormatSliderDisplay.
        /// </summary>
        private void UpdateSpeedPresetCycleText(double seconds)
        {
            if (adminSpeedPresetCycleText != null)
            {
                adminSpeedPresetCycleText.Text = "Cycle de " + FormatSliderDisplay(seconds, 0.5d, "sec");
            }
        }

        /// <summary>
        /// Returns without changes unless the user answers Yes. It then writes defaults into the
        /// admin inputs, the registered sliders and several position and typography fields,
        /// refreshes the preview and marks the form dirty. Nothing is persisted until the user
        /// saves.
        /// </summary>
        private void ResetAdminSettingsToDefaults()
        {
            MessageBoxResult result = MessageBox.Show(
                this,
                "Restaurer les valeurs par defaut ?\n\nVotre catalogue produits ne sera pas affecte.",
                "Valeurs par defaut",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            if (adminRotationBox != null)
            {
                adminRotationBox.Text = "15";
            }
            // UpdateLabeledSliderValue never calls a slider's setter, so each setting's text box
            // and slider are reset one after the other.
            UpdateLabeledSliderValue(SliderRotationLabel, SustainedMoveDistancePx);

            if (adminMotionIntensityBox != null)
            {
                adminMotionIntensityBox.Text = FormatAdminDouble(8d);
            }
            UpdateLabeledSliderValue(SliderMotionIntensityLabel, 8d);

            if (adminMotionSpeedBox != null)
            {
                adminMotionSpeedBox.Text = FormatAdminDouble(6d);
            }
            if (adminSpeedPresetBox != null)
            {
                // Under the suppress flag, so the preset's handler does not rewrite the rotation
                // reset above.
                suppressSpeedPresetChange = true;
                adminSpeedPresetBox.SelectedItem = "Normal";
                suppressSpeedPresetChange = false;
            }
            UpdateLabeledSliderValue(SliderMotionCycleLabel, 6d);
            UpdateSpeedPresetCycleText(6d);

            if (adminVideoOpacityBox != null)
            {
                adminVideoOpacityBox.Text = FormatAdminDouble(0.32d);
            }
            UpdateLabeledSliderValue(SliderVideoFadeLabel, 0.32d);

            if (adminButtonBackgroundBox != null) adminButtonBackgroundBox.Text = "#FFF071";
            if (adminButtonTextBox != null) adminButtonTextBox.Text = "#1A1320";
            if (adminButtonActiveBackgroundBox != null) adminButtonActiveBackgroundBox.Text = "#1A1320";
            if (adminButtonActiveTextBox != null) adminButtonActiveTextBox.Text = "#FFF071";
            if (adminButtonGradientStartBox != null) adminButtonGradientStartBox.Text = DefaultButtonGradientStartColor;
            if (adminButtonGradientEndBox != null) adminButtonGradientEndBox.Text = DefaultButtonGradientEndColor;
            if (adminButtonStyleBox != null) adminButtonStyleBox.SelectedItem = ButtonStyleLabel("solid");
            UpdateButtonColorPreview();

            if (adminIdleReturnBox != null) adminIdleReturnBox.IsChecked = true;
            if (adminAttentionSlideBox != null) adminAttentionSlideBox.IsChecked = true;
            if (adminAttentionTitleBox != null) adminAttentionTitleBox.Text = DefaultAttentionSlideTitle;
            if (adminAttentionTaglineBox != null) adminAttentionTaglineBox.Text = DefaultAttentionSlideTagline;
            if (adminAttentionBulletsBox != null) adminAttentionBulletsBox.Text = DefaultAttentionSlideBullets;
            if (adminAttentionCtaBox != null) adminAttentionCtaBox.Text = DefaultAttentionCtaText;
            if (adminAttentionLogoBox != null) adminAttentionLogoBox.Text = "";
            if (adminAttentionBackgroundBox != null) adminAttentionBackgroundBox.Text = "";
            if (adminAttentionVideoBox != null) adminAttentionVideoBox.Text = "";
            SetAttentionLayoutDefaultsInAdmin();
            if (adminSlideTransitionBox != null) adminSlideTransitionBox.SelectedItem = SlideTransitionLabel("fade");
            if (adminPriceDisplayStyleBox != null) adminPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel("banner");
            if (adminPriceTypographyBox != null) adminPriceTypographyBox.SelectedItem = TypographyLabel("heavy");
            if (adminTitleTypographyBox != null) adminTitleTypographyBox.SelectedItem = TypographyLabel("sans");
            if (adminPreviewTitleTypographyBox != null) adminPreviewTitleTypographyBox.SelectedItem = TypographyLabel("sans");
            if (adminStaffPriceDisplayStyleBox != null) adminStaffPriceDisplayStyleBox.SelectedItem = PriceDisplayLabel("banner");
            if (adminStaffPriceTypographyBox != null) adminStaffPriceTypographyBox.SelectedItem = TypographyLabel("heavy");
            if (adminPricePopoutPassiveAnimationBox != null) adminPricePopoutPassiveAnimationBox.IsChecked = false;
            if (adminPricePopoutHoverZoomBox != null) adminPricePopoutHoverZoomBox.IsChecked = true;
            // Both position pairs return to their defaults, and the customized flags are cleared
            // along with them.
            pricePopoutX = DefaultPricePopoutX;
            pricePopoutY = DefaultPricePopoutY;
            priceBannerX = 0d;
            priceBannerY = 0d;
            pricePopoutPositionCustomized = false;
            priceBannerPositionCustomized = false;
            pricePopoutPassiveAnimationEnabled = false;
            pricePopoutHoverZoomEnabled = true;
            priceTypographyStyle = "heavy";
            titleTypographyStyle = "sans";
            SyncPriceTypographyCombos();
            SyncTitleTypographyCombos();
            if (adminSlideTransitionDurationBox != null) adminSlideTransitionDurationBox.Text = FormatAdminDouble(DefaultSlideTransitionSeconds);
            UpdateLabeledSliderValue(SliderTransitionDurationLabel, DefaultSlideTransitionSeconds);

            mainHeadlineX = DefaultMainHeadlineX;
            mainHeadlineY = DefaultMainHeadlineY;
            mainHeadlineWidth = DefaultMainHeadlineWidth;
            mainHeadlineFontSize = DefaultMainHeadlineFontSize;
            mainHeadlineFontFamily = DefaultMainHeadlineFontFamily;
            if (adminHeadlineBox != null) adminHeadlineBox.Text = DefaultMainHeadline;
            if (adminHeadlineFontBox != null) adminHeadlineFontBox.SelectedItem = TypographyLabel(NormalizeHeadlineTypographyStyle(DefaultMainHeadlineFontFamily));
            if (adminHeadlineSizeBox != null) adminHeadlineSizeBox.Text = FormatAdminDouble(DefaultMainHeadlineFontSize);

            // MarkAdminFormDirty has effect only while the editor panel is visible. Run from
            // anywhere else, the reset leaves the dirty flag as it was and schedules no draft.
            RefreshAdminPreview();
            MarkAdminFormDirty();
            if (adminStatus != null) adminStatus.Text = "Valeurs par defaut restaurees. Cliquez sur Enregistrer les modifications pour les conserver.";
        }

        /// <summary>
        /// Wires each control's change event to MarkAdminFormDirty, skipping a null array and null
        /// entries. Only text boxes, rich text boxes, combos and check boxes are handled, and other
        /// controls are passed over. Combos are hooked on SelectionChanged only. Each call adds new
        /// handlers, so a control hooked twice marks the form dirty twice per change.
        /// </summary>
        private void HookDirtyTracking(params Control[] controls)
        {
            if (controls == null)
            {
                return;
            }

            for (int i = 0; i < controls.Length; i++)
            {
                Control control = controls[i];
                if (control == null)
                {
                    continue;
                }

                TextBox textBox = control as TextBox;
                if (textBox != null)
                {
                    textBox.TextChanged += delegate
                    {
                        MarkAdminFormDirty();
                    };
                    continue;
                }

                RichTextBox richBox = control as RichTextBox;
                if (richBox != null)
                {
                    richBox.TextChanged += delegate
                    {
                        MarkAdminFormDirty();
                    };
                    continue;
                }

                ComboBox combo = control as ComboBox;
                if (combo != null)
                {
                    combo.SelectionChanged += delegate
                    {
                        MarkAdminFormDirty();
                    };
                    continue;
                }

                CheckBox checkBox = control as CheckBox;
                if (checkBox != null)
                {
                    // Both Checked and Unchecked are hooked, since a check box raises one or the
                    // other for each toggle.
                    checkBox.Checked += delegate
                    {
                        MarkAdminFormDirty();
                    };
                    checkBox.Unchecked += delegate
                    {
                        MarkAdminFormDirty();
                    };
                }
            }
        }

        /// <summary>
        /// Copies the combo's trimmed text, or its selected item's text when the typed text is
        /// blank, into the backing category box. Writing only when the text differs avoids raising
        /// TextChanged on that box for no change.
        /// </summary>
        private void SyncAdminCategoryBackingFromCombo()
        {
            if (adminCategoryBox == null || adminCategoryComboBox == null)
            {
                return;
            }

            string selected = SafeTrim(adminCategoryComboBox.Text);
            if (string.IsNullOrWhiteSpace(selected) && adminCategoryComboBox.SelectedItem != null)
            {
                selected = SafeTrim(adminCategoryComboBox.SelectedItem.ToString());
            }
            if (!string.Equals(adminCategoryBox.Text, selected, StringComparison.Ordinal))
            {
                adminCategoryBox.Text = selected;
            }
        }

        /// <summary>
        /// Both boxes must exist. The description text is passed to SetAdminTaglineValue, which
        /// sets the tagline.
        /// </summary>
        private void SyncAdminTaglineBackingFromDescription()
        {
            if (adminDescriptionBox == null || adminTaglineBox == null)
            {
                return;
            }

            SetAdminTaglineValue(adminDescriptionBox.Text);
        }

        /// <summary>
        /// Copies the rich box's plain text into the backing highlights box, and writes only when
        /// the text differs, as the category sync does.
        /// </summary>
        private void SyncAdminHighlightsBackingFromRichBox()
        {
            if (adminHighlightsBox == null || adminHighlightsRichBox == null)
            {
                return;
            }

            string value = GetPlainTextFromRichTextBox(adminHighlightsRichBox);
            if (!string.Equals(adminHighlightsBox.Text, value, StringComparison.Ordinal))
            {
                adminHighlightsBox.Text = value;
            }
        }

        /// <summary>
        /// Reads the whole document from ContentStart to ContentEnd and passes it through SafeTrim;
        /// a null box gives an empty string.
        /// </summary>
        private string GetPlainTextFromRichTextBox(RichTextBox box)
        {
            if (box == null)
            {
                return "";
            }

            TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            return SafeTrim(range.Text);
        }

        /// <summary>
        /// Replaces the whole document with a new one from CreateFlowDocumentFromValue at 14pt in
        /// the form's text color; a null box is ignored.
        /// </summary>
        private void SetPlainRichTextBoxText(RichTextBox box, string value)
        {
            if (box == null)
            {
                return;
            }

            box.Document = CreateFlowDocumentFromValue(value, 14d, Solid("#21194D"));
        }

        /// <summary>
        /// Returns true at once when nothing is dirty; otherwise the discard dialog decides.
        /// </summary>
        private bool ConfirmDiscardAdminProductChanges()
        {
            if (!adminFormDirty)
            {
                return true;
            }

            return ShowAdminDiscardDialog("Modifications non enregistrées. Continuer sans enregistrer ?");
        }

        /// <summary>
        /// Returns true only when the discard button is clicked. Cancel, or closing the window any
        /// other way, leaves ShowDialog returning false, so the method returns false. Setting
        /// DialogResult in a click handler also closes the window.
        /// </summary>
        private bool ShowAdminDiscardDialog(string message)
        {
            Window dialog = new Window();
            dialog.Owner = this;
            dialog.Title = "Modifications non enregistrées";
            dialog.Width = 460d;
            dialog.SizeToContent = SizeToContent.Height;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.Background = Solid("#FCFAFF");

            StackPanel root = new StackPanel();
            root.Margin = new Thickness(22d);
            dialog.Content = root;

            TextBlock text = new TextBlock();
            text.Text = message;
            text.Foreground = Solid("#21194D");
            text.FontSize = PriceFontSmall;
            text.FontWeight = FontWeights.Bold;
            text.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(text);

            StackPanel buttons = new StackPanel();
            buttons.Orientation = Orientation.Horizontal;
            buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            buttons.Margin = new Thickness(0d, 18d, 0d, 0d);
            root.Children.Add(buttons);

            Button cancel = BuildActionButton("Annuler", "#FFFFFF", DefaultButtonGradientStartColor);
            cancel.Margin = new Thickness(0d, 0d, 10d, 0d);
            cancel.Click += delegate
            {
                dialog.DialogResult = false;
            };
            buttons.Children.Add(cancel);

            Button discard = BuildActionButton("Continuer sans enregistrer", "#E25555", "#FFFFFF");
            discard.Click += delegate
            {
                dialog.DialogResult = true;
            };
            buttons.Children.Add(discard);

            bool? result = dialog.ShowDialog();
            return result.HasValue && result.Value;
        }

        /// <summary>
        /// Returns false and leaves the form untouched when the user keeps their edits. The flag is
        /// reset after ClearAdminProductForm, so no dirty mark raised while the form is cleared
        /// survives. adminStatus is used without a null check, so it must exist.
        /// </summary>
        private bool StartNewAdminProduct()
        {
            if (!ConfirmDiscardAdminProductChanges())
            {
                return false;
            }

            ClearAdminProductForm();
            adminFormDirty = false;
            UpdateAdminDirtyIndicator();
            adminStatus.Text = "Nouveau produit pret.";
            ShowProductStep(1);
            ResetUndoHistory();
            return true;
        }

        /// <summary>
        /// Reloads the product being edited when there is one; otherwise clears the form and resets
        /// the dirty state. The status text is set in both cases.
        /// </summary>
        private void CancelAdminProductChanges()
        {
            if (!ConfirmDiscardAdminProductChanges())
            {
                return;
            }

            if (adminEditingProduct != null)
            {
                LoadProductIntoAdminForm(adminEditingProduct);
            }
            else
            {
                ClearAdminProductForm();
                adminFormDirty = false;
                UpdateAdminDirtyIndicator();
            }

            adminStatus.Text = "Modifications annulees.";
        }

        /// <summary>
        /// Changes count only while both adminLayer and adminEditorPanel exist and are visible, so
        /// filling fields while the editor is hidden does not dirty the form. Each counted change
        /// also restarts the draft timer.
        /// </summary>
        private void MarkAdminFormDirty()
        {
            if (adminLayer == null || adminLayer.Visibility != Visibility.Visible)
            {
                return;
            }
            if (adminEditorPanel == null || adminEditorPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            adminFormDirty = true;
            UpdateAdminDirtyIndicator();
            ScheduleDraftSave();
        }

        /// <summary>
        /// Clears the dirty flag, records the save time, shows the saved toast and calls
        /// ClearProductDraft.
        /// </summary>
        private void MarkAdminSaved()
        {
            adminFormDirty = false;
            adminLastSavedAt = DateTime.Now;
            UpdateAdminDirtyIndicator();
            ShowAdminToast("✓ Enregistré", true);
            ClearProductDraft();
        }

        // ---------- Brouillon produit (auto-sauvegarde du formulaire admin) ----------
        private string ProductDraftPath()
        {
            // The draft lives at dataDir/config/product-draft.tsv; Path.Combine only joins the
            // parts and creates no folder.
            return Path.Combine(dataDir, "config", "product-draft.tsv");
        }

        /// <summary>
        /// Maps draft keys to the form's text boxes. A new dictionary is built on each call from
        /// the current field references, so any box still null at that moment appears as a null
        /// value.
        /// </summary>
        private Dictionary<string, TextBox> DraftTextFields()
        {
            return new Dictionary<string, TextBox>
            {
                { "name", adminNameBox },
                { "platform", adminPlatformBox },
                { "description", adminDescriptionBox },
                { "metrics", adminMetricsBox },
                { "publicPrice", adminPublicPriceBox },
                { "storePrice", adminStorePriceBox },
                { "image", adminImageBox },
                { "video", adminVideoBox },
                { "background", adminBackgroundBox },
                { "scale", adminProductScaleBox },
                { "duration", adminProductDurationBox }
            };
        }

        /// <summary>
        /// Delays saving until editing pauses: each call stops and restarts the 1500ms timer, so
        /// the draft is saved 1.5s after the last change. The tick stops the timer first so it
        /// fires once per burst, then saves the draft and captures an undo point. The try covers
        /// only timer setup, so exceptions raised later inside the tick are not caught here.
        /// </summary>
        private void ScheduleDraftSave()
        {
            try
            {
                if (adminDraftTimer == null)
                {
                    adminDraftTimer = new DispatcherTimer();
                    adminDraftTimer.Interval = TimeSpan.FromMilliseconds(1500);
                    adminDraftTimer.Tick += delegate
                    {
                        adminDraftTimer.Stop();
                        SaveProductDraft();
                        CaptureUndoPoint();
                    };
                }
                adminDraftTimer.Stop();
                adminDraftTimer.Start();
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ScheduleDraftSave : " + ex.Message);
            }
        }
    }
}
