/*
 * Builds the motion and layout for the attention and explore screens of a WPF window: particle and
 * burst effects behind a title, looping title movements, configurable slide transitions, and a
 * shade whose opacity follows a fade value. Values the admin editor can change are read live from
 * its text boxes while the editor layer and panel are both visible, with percentages turned into
 * 0–1 fractions; otherwise the stored fields are used. Particle effects and title movement are
 * skipped when reduceMotion is set. Video failure handlers drop the broken video and show a
 * fallback image taken from the selected product. Product images are sized on a fitted scene rect,
 * and attribute definitions are looked up and filtered into at most four recommendation questions.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stored effect key for rising particles; NormalizeAttentionTitleFx also maps the English
        /// alias "particles" onto it.
        /// </summary>
        internal const string AttentionFxParticles = "particules";
        /// <summary>
        /// Stored effect key for the radial burst; the alias "burst" is normalized onto it.
        /// </summary>
        internal const string AttentionFxBurst = "explosion";
        /// <summary>
        /// Besides the transition default, this also scales the burst's vertical reach, so burst
        /// dots spread over a flattened ellipse.
        /// </summary>
        internal const double DefaultSlideTransitionSeconds = 0.55;
        /// <summary>
        /// Also used as the 32 px starting X offset of the morph slide transition.
        /// </summary>
        internal const int Pbkdf2DkLen = 32;
        /// <summary>
        /// Also used as a shake keyframe time fraction (0.18 of the 4 s cycle, 0.72 s) and as the
        /// morph transition's starting opacity.
        /// </summary>
        private const double DefaultAttentionLogoY = 0.18;
        /// <summary>
        /// Also used as the fraction of scene width given to a title that has no explicit Width,
        /// e.g. 1920 × 0.44 = 844.8 px.
        /// </summary>
        private const double DefaultAttentionTaglineY = 0.44;
        /// <summary>
        /// Also used as a shake keyframe time fraction: 0.30 × 4 s = 1.2 s.
        /// </summary>
        private const double FallbackOpacity = 0.30;
        /// <summary>
        /// Also used to lift the particle band by 22% of its height and as the base reach fraction
        /// of burst dots.
        /// </summary>
        private const double VideoOpacityDetail = 0.22;
        /// <summary>
        /// Image used when the product has no background or image file, when there is no product,
        /// or when loading the chosen file gives no image.
        /// </summary>
        private const string DefaultTurtleLogoFile = "selrimex-logo.png";
        /// <summary>
        /// When true, AddAttentionParticles and ApplyAttentionTitleAnimation return without
        /// starting any animation.
        /// </summary>
        private bool reduceMotion;
        /// <summary>
        /// A value of zero or more makes ApplyProductVisualSize use hubVisualX/Y as the position
        /// and hubVisualW as the size source in place of the product's own values.
        /// </summary>
        private double hubVisualX;
        private double hubVisualY;
        private double hubVisualW;
        /// <summary>
        /// Searched linearly by case-insensitive key; FindAttributeRef may append to it.
        /// </summary>
        private List<AttributeRef> attributeRefs;
        /// <summary>
        /// Its opacity is driven by ApplyAttentionShade; while it is null that call does nothing.
        /// </summary>
        private Border attentionShade;
        private Image detailBackgroundImage;
        private Canvas exploreProductCanvas;

        /// <summary>
        /// Builds a non-hit-testable band canvas lined up with the title, places it just before the
        /// title in the parent's children so it draws behind it, and fills it with animated dots.
        /// Count grows with spread and is capped at 64: spread 0.5 gives density 1.8, so 54
        /// particles or 61 burst dots; spread 1 gives 78 or 88, both capped to 64.
        /// </summary>
        private void AddAttentionParticles(
            Canvas canvas,
            FrameworkElement title,
            string anim,
            string colorHex,
            string align,
            double bandHeight,
            double spread,
            double sceneWidth,
            double sceneHeight)
        {
            if (canvas == null || title == null)
            {
                return;
            }
            // Any other effect value, including the none value, adds nothing.
            if (anim != AttentionFxParticles && anim != AttentionFxBurst)
            {
                return;
            }
            if (reduceMotion)
            {
                return;
            }

            double left = Canvas.GetLeft(title);
            double top = Canvas.GetTop(title);
            // A title without a set Width gets a box width derived from the scene width.
            double titleBox = title.Width > 0 ? title.Width : sceneWidth * DefaultAttentionTaglineY;
            double titleWidth = MeasureAttentionTitleWidth(title, titleBox);
            // If measuring gives zero or less, the band spans the whole title box.
            double bandWidth = titleWidth > 0 ? titleWidth : titleBox;
            // Shifts the band inside the title box according to the alignment.
            left += AttentionAlignOffset(align, titleBox, bandWidth);
            double bandH = bandHeight;

            Canvas band = new Canvas();
            band.Width = bandWidth;
            band.Height = bandH;
            band.IsHitTestVisible = false;
            Canvas.SetLeft(band, left);
            // The band starts 22% of its own height above the title's top edge.
            Canvas.SetTop(band, top - bandH * VideoOpacityDetail);
            // Inserting at the title's index puts the band earlier in draw order, so the title
            // paints over the dots; a title not in this canvas just gets the band appended.
            int idx = canvas.Children.IndexOf(title);
            if (idx < 0)
            {
                canvas.Children.Add(band);
            }
            else
            {
                canvas.Children.Insert(idx, band);
            }

            // The cast assumes Solid returns a SolidColorBrush; any other brush type would throw
            // here.
            Color color = ((SolidColorBrush)Solid(colorHex)).Color;
            double density = 1.0 + spread * 1.6;
            int count = (int)Math.Min(64, (anim == AttentionFxBurst ? 34 : 30) * density);
            for (int i = 0; i < count; i++)
            {
                // Base size is 7 px plus 13 times the noise value for channel 1, then enlarged by
                // up to half again as spread rises.
                double size = 7 + ParticleNoise(i, 1) * 13;
                size *= 1.0 + spread * 0.5;
                Ellipse dot = new Ellipse();
                dot.Width = size;
                dot.Height = size;
                // Opaque center, partly transparent at the stop named by
                // DefaultAttentionBulletsWidth, and fully transparent at the rim, giving a soft
                // glowing dot; freezing makes the brush read-only.
                RadialGradientBrush radial = new RadialGradientBrush();
                radial.GradientStops.Add(new GradientStop(Color.FromArgb(255, color.R, color.G, color.B), 0.0));
                radial.GradientStops.Add(new GradientStop(Color.FromArgb(190, color.R, color.G, color.B), DefaultAttentionBulletsWidth));
                radial.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0));
                radial.Freeze();
                dot.Fill = radial;
                // Dots start invisible so nothing shows before each dot's delayed opacity
                // animation begins.
                dot.Opacity = 0;
                dot.IsHitTestVisible = false;
                TranslateTransform offset = new TranslateTransform(0, 0);
                dot.RenderTransform = offset;

                if (anim == AttentionFxParticles)
                {
                    // Particles start on the band's bottom edge at a horizontal position spread
                    // across its width.
                    Canvas.SetLeft(dot, ParticleNoise(i, 2) * bandWidth);
                    Canvas.SetTop(dot, bandH);
                    double dur = 3.4 + ParticleNoise(i, 3) * 3.0;
                    // The start delay is a fraction of the dot's own cycle, so dots rise out of
                    // step with each other.
                    double delay = ParticleNoise(i, 4) * dur;
                    // Each dot rises by bandH times (0.75 + 0.5 × noise), moving upward because
                    // the target is negative.
                    DoubleAnimation rise = new DoubleAnimation(0, -bandH * (0.75 + ParticleNoise(i, 5) * 0.5), TimeSpan.FromSeconds(dur));
                    rise.RepeatBehavior = RepeatBehavior.Forever;
                    rise.BeginTime = TimeSpan.FromSeconds(delay);
                    offset.BeginAnimation(TranslateTransform.YProperty, rise);
                    // A ±8 px sideways sway on a cycle 0.7 times the rise length, so drift and
                    // rise fall out of phase.
                    DoubleAnimation drift = new DoubleAnimation(-8, 8, TimeSpan.FromSeconds(dur * 0.7));
                    drift.AutoReverse = true;
                    drift.RepeatBehavior = RepeatBehavior.Forever;
                    drift.BeginTime = TimeSpan.FromSeconds(delay);
                    offset.BeginAnimation(TranslateTransform.XProperty, drift);
                    DoubleAnimationUsingKeyFrames opacity = new DoubleAnimationUsingKeyFrames();
                    opacity.Duration = TimeSpan.FromSeconds(dur);
                    opacity.RepeatBehavior = RepeatBehavior.Forever;
                    opacity.BeginTime = TimeSpan.FromSeconds(delay);
                    // KeyTime.FromPercent takes a 0–1 fraction: the dot fades in to 0.9 by the
                    // MinSlideTransitionSeconds fraction, dims to 0.75 at 70% and is gone at the
                    // end of each rise.
                    opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.9, KeyTime.FromPercent(MinSlideTransitionSeconds)));
                    opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.75, KeyTime.FromPercent(0.7)));
                    opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                    dot.BeginAnimation(OpacityProperty, opacity);
                }
                else
                {
                    // Burst dots all start at the band's center and fly outward from there.
                    double cx = bandWidth * 0.5;
                    double cy = bandH * 0.5;
                    Canvas.SetLeft(dot, cx);
                    Canvas.SetTop(dot, cy);
                    // Angles are spaced evenly around the circle with a noise jitter of up to 0.5
                    // times the noise value in radians; with 30 dots, dot 15 starts near π before
                    // jitter.
                    double theta = ((double)i / (double)count) * Math.PI * 2.0 + ParticleNoise(i, 6) * 0.5;
                    // Reach is a fraction of band width: 0.22 plus 0.28 times the noise value.
                    double reach = bandWidth * (VideoOpacityDetail + ParticleNoise(i, 7) * 0.28);
                    double dur = 3.8;
                    // The outward move ends at 0.9 s of the 3.8 s cycle, key percent 0.9 / 3.8 ≈
                    // 0.237; the dot then holds its end position for the rest of the cycle.
                    double hold = 0.9;
                    CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                    DoubleAnimationUsingKeyFrames dx = new DoubleAnimationUsingKeyFrames();
                    dx.Duration = TimeSpan.FromSeconds(dur);
                    dx.RepeatBehavior = RepeatBehavior.Forever;
                    dx.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    double radius = reach;
                    dx.KeyFrames.Add(new EasingDoubleKeyFrame(Math.Cos(theta) * radius, KeyTime.FromPercent(hold / dur), ease));
                    dx.KeyFrames.Add(new LinearDoubleKeyFrame(Math.Cos(theta) * radius, KeyTime.FromPercent(1)));
                    offset.BeginAnimation(TranslateTransform.XProperty, dx);
                    DoubleAnimationUsingKeyFrames dy = new DoubleAnimationUsingKeyFrames();
                    dy.Duration = TimeSpan.FromSeconds(dur);
                    dy.RepeatBehavior = RepeatBehavior.Forever;
                    dy.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    // Vertical travel is scaled by 0.55, so the burst is wider than tall.
                    dy.KeyFrames.Add(new EasingDoubleKeyFrame(Math.Sin(theta) * radius * DefaultSlideTransitionSeconds, KeyTime.FromPercent(hold / dur), new CubicEase { EasingMode = EasingMode.EaseOut }));
                    dy.KeyFrames.Add(new LinearDoubleKeyFrame(Math.Sin(theta) * radius * DefaultSlideTransitionSeconds, KeyTime.FromPercent(1)));
                    offset.BeginAnimation(TranslateTransform.YProperty, dy);
                    DoubleAnimationUsingKeyFrames op = new DoubleAnimationUsingKeyFrames();
                    op.Duration = TimeSpan.FromSeconds(dur);
                    op.RepeatBehavior = RepeatBehavior.Forever;
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    // Opacity flashes to full at 4% and fades to zero by the end of the outward
                    // move, keeping the dot hidden while it waits at the edge and before the loop
                    // snaps it back.
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(0.04)));
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(hold / dur)));
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                    dot.BeginAnimation(OpacityProperty, op);
                }
                band.Children.Add(dot);
            }
        }

        /// <summary>
        /// A blank setting falls back to the button background color; a non-blank one is validated
        /// with that same color as fallback.
        /// </summary>
        private string AttentionAnimColorValue()
        {
            string value = SafeTrim(attentionTitleAnimColor);
            if (value.Length <= 0)
            {
                return buttonBackgroundColor;
            }
            return ValidateHexColor(value, buttonBackgroundColor);
        }

        /// <summary>
        /// Trimmed, case-insensitive match on the stored key or its English alias; anything else
        /// becomes AttentionFxNone.
        /// </summary>
        internal static string NormalizeAttentionTitleFx(string value)
        {
            string clean = SafeTrim(value).ToLowerInvariant();
            if (clean == AttentionFxParticles || clean == "particles")
            {
                return AttentionFxParticles;
            }
            if (clean == AttentionFxBurst || clean == "burst")
            {
                return AttentionFxBurst;
            }
            return AttentionFxNone;
        }

        /// <summary>
        /// When fx normalizes to no effect and anim itself holds a stored effect key, the effect
        /// comes from anim and movement is set to none. For example anim "explosion" with empty fx
        /// gives effect burst and no movement. Only the stored keys match here, not the aliases;
        /// any other anim is normalized as a movement.
        /// </summary>
        internal static void SplitLegacyAttentionAnim(string anim, string fx, out string movement, out string effect)
        {
            string legacy = SafeTrim(anim).ToLowerInvariant();
            effect = NormalizeAttentionTitleFx(fx);
            if (effect == AttentionFxNone)
            {
                if (legacy == AttentionFxParticles || legacy == AttentionFxBurst)
                {
                    effect = legacy;
                    movement = AttentionAnimNone;
                    return;
                }
            }
            movement = NormalizeAttentionTitleAnim(anim);
        }

        /// <summary>
        /// A blank setting falls back to the CTA text color, which may itself come from the admin
        /// text box.
        /// </summary>
        private string AttentionCtaFxColorValue()
        {
            string value = SafeTrim(attentionCtaFxColor);
            if (value.Length <= 0)
            {
                return GetAttentionCtaTextColorValue();
            }
            return ValidateHexColor(value, GetAttentionCtaTextColorValue());
        }

        /// <summary>
        /// Replaces the title's RenderTransform or Effect with one looping movement. Pulse, float
        /// and shake are handled by name; any other movement that is not none gets the animated
        /// glow.
        /// </summary>
        private void ApplyAttentionTitleAnimation(TextBlock title)
        {
            if (title == null)
            {
                return;
            }
            string movement;
            string effect;
            SplitLegacyAttentionAnim(attentionTitleAnim, attentionTitleFx, out movement, out effect);
            if (movement == AttentionAnimNone || reduceMotion)
            {
                return;
            }
            // Centered origin so the pulse scales from the middle instead of the top-left corner.
            title.RenderTransformOrigin = new Point(0.5, 0.5);
            if (movement == AttentionAnimPulse)
            {
                ScaleTransform scale = new ScaleTransform(1.0, 1.0);
                title.RenderTransform = scale;
                DoubleAnimation s = BuildLoopAnimation(1.0, 1.06, 2.4);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, BuildLoopAnimation(1.0, 1.06, 2.4));
            }
            else if (movement == AttentionAnimFloat)
            {
                TranslateTransform translate = new TranslateTransform(0, 0);
                title.RenderTransform = translate;
                translate.BeginAnimation(TranslateTransform.YProperty, BuildLoopAnimation(-6.0, 6.0, 3.6));
            }
            else if (movement == AttentionAnimShake)
            {
                TranslateTransform translate = new TranslateTransform(0, 0);
                title.RenderTransform = translate;
                DoubleAnimationUsingKeyFrames keys = new DoubleAnimationUsingKeyFrames();
                keys.Duration = TimeSpan.FromSeconds(4.0);
                keys.RepeatBehavior = RepeatBehavior.Forever;
                // Each pair is the fraction of the 4 s cycle and an X offset in pixels: a decaying
                // back-and-forth shake, then rest until the cycle restarts.
                double[][] frames = new double[][] {
                    new double[] { 0.00, 0 },
                    new double[] { 0.06, -9 },
                    new double[] { 0.12, 8 },
                    new double[] { DefaultAttentionLogoY, -6 },
                    new double[] { 0.24, 5 },
                    new double[] { FallbackOpacity, -3 },
                    new double[] { DefaultAttentionLogoOpacity, 0 },
                    new double[] { 1.00, 0 }
                };
                foreach (double[] frame in frames)
                {
                    // frame[0] × 4.0 turns the fraction into seconds, e.g. 0.06 becomes 0.24 s.
                    keys.KeyFrames.Add(new LinearDoubleKeyFrame(frame[1], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(frame[0] * 4.0))));
                }
                translate.BeginAnimation(TranslateTransform.XProperty, keys);
            }
            else
            {
                // A zero-depth drop shadow acts as a halo around the text; its blur radius is
                // looped between 10 and 42.
                DropShadowEffect glow = new DropShadowEffect();
                glow.Color = ((SolidColorBrush)Solid(AttentionAnimColorValue())).Color;
                glow.ShadowDepth = 0;
                glow.BlurRadius = 18;
                glow.Opacity = 0.85;
                title.Effect = glow;
                glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, BuildLoopAnimation(10.0, 42.0, 2.2));
            }
        }

        /// <summary>
        /// Full opacity up to a fade of 0.32, then falls linearly to zero at 1; e.g. fade 0.66
        /// gives (1 − 0.66) / 0.68 = 0.5. Inputs outside 0–1 are clamped first.
        /// </summary>
        internal static double AttentionShadeOpacity(double fade)
        {
            double f = ClampDouble(fade, 0.0, 1.0);
            if (f <= 0.32)
            {
                return 1.0;
            }
            return ClampDouble((1.0 - f) / (1.0 - 0.32), 0.0, 1.0);
        }

        private void ApplyAttentionShade(double fade)
        {
            if (attentionShade == null)
            {
                return;
            }
            attentionShade.Opacity = AttentionShadeOpacity(fade);
        }

        /// <summary>
        /// The admin box holds a percentage, so "45" becomes 0.45; an unparsable entry falls
        /// through to the stored fraction.
        /// </summary>
        private double GetAttentionBgFadeValue()
        {
            double value;
            if (AdminEditing() && adminAttentionBgFadeBox != null && TryParseFlexibleDouble(adminAttentionBgFadeBox.Text, out value))
            {
                return ClampDouble(value, 0.0, 100.0) / 100.0;
            }
            return ClampDouble(attentionBgFade, 0.0, 1.0);
        }

        /// <summary>
        /// Text in the admin box is validated with the stored color as fallback, so an invalid
        /// entry previews the saved color.
        /// </summary>
        private string GetAttentionCtaBgColorValue()
        {
            if (AdminEditing() && adminAttentionCtaBgBox != null)
            {
                return ValidateHexColor(adminAttentionCtaBgBox.Text, attentionCtaBgColor);
            }
            return attentionCtaBgColor;
        }

        private string GetAttentionCtaTextColorValue()
        {
            if (AdminEditing() && adminAttentionCtaTextColorBox != null)
            {
                return ValidateHexColor(adminAttentionCtaTextColorBox.Text, attentionCtaTextColor);
            }
            return attentionCtaTextColor;
        }

        private double GetAttentionCtaXValue()
        {
            return GetAttentionLayoutValue(adminAttentionCtaXBox, attentionCtaX);
        }

        private double GetAttentionCtaYValue()
        {
            return GetAttentionLayoutValue(adminAttentionCtaYBox, attentionCtaY);
        }

        private double GetAttentionCtaWidthValue()
        {
            return GetAttentionLayoutValue(adminAttentionCtaWidthBox, attentionCtaWidth);
        }

        /// <summary>
        /// True only while both the admin layer and its editor panel exist and are visible; the
        /// getters below use this to prefer unsaved editor values.
        /// </summary>
        private bool AdminEditing()
        {
            return adminLayer != null
                && adminLayer.Visibility == Visibility.Visible
                && adminEditorPanel != null
                && adminEditorPanel.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Admin boxes hold percentages clamped to 0–100 and divided by 100; stored values are
        /// already fractions and are clamped to 0–1.
        /// </summary>
        private double GetAttentionLayoutValue(TextBox box, double fallback)
        {
            double value;
            if (AdminEditing() && box != null && TryParseFlexibleDouble(box.Text, out value))
            {
                return ClampDouble(value, 0.0, 100.0) / 100.0;
            }
            return ClampDouble(fallback, 0.0, 1.0);
        }

        /// <summary>
        /// Animates the attention slide canvas when it is visible, otherwise the idle slide
        /// content.
        /// </summary>
        private void ApplyIdleSlideTransition()
        {
            FrameworkElement target = attentionSlideCanvas != null && attentionSlideCanvas.Visibility == Visibility.Visible
                ? (FrameworkElement)attentionSlideCanvas
                : idleSlideContent;
            ApplyConfiguredSlideTransition(target, 1);
        }

        private void ApplyExploreSlideTransition()
        {
            ApplyConfiguredSlideTransition(exploreProductCanvas, 1);
            ApplyConfiguredSlideTransition(exploreDetailCanvas, 1);
        }

        /// <summary>
        /// Resets the target first so repeated calls do not stack transforms or clips, then starts
        /// the configured style. Direction values below 1 are treated as 1.
        /// </summary>
        private void ApplyConfiguredSlideTransition(FrameworkElement target, int direction)
        {
            if (target == null)
            {
                return;
            }
            // Removing the running opacity animation is needed for the local Opacity of 1 to take
            // effect, since an active animation overrides the local value.
            target.BeginAnimation(OpacityProperty, null);
            target.RenderTransform = Transform.Identity;
            target.Clip = null;
            target.Opacity = 1;

            string style = NormalizeSlideTransitionStyle(slideTransitionStyle);
            if (style == SlideTransitionNone)
            {
                return;
            }

            // The configured duration is clamped into the allowed transition range.
            Duration duration = new Duration(TimeSpan.FromSeconds(ClampDouble(slideTransitionSeconds, MinSlideTransitionSeconds, MaxSlideTransitionSeconds)));
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Morph: begins at 96.5% scale, shifted 32 px right and at 0.18 opacity, and eases to
            // full size, position and opacity.
            if (style == SlideTransitionMorph)
            {
                TransformGroup group = new TransformGroup();
                ScaleTransform scale = new ScaleTransform(0.965, 0.965);
                TranslateTransform translate = new TranslateTransform(32, 0);
                group.Children.Add(scale);
                group.Children.Add(translate);
                target.RenderTransformOrigin = new Point(0.5, 0.5);
                target.RenderTransform = group;
                target.Opacity = DefaultAttentionLogoY;
                DoubleAnimation scaleX = new DoubleAnimation(0.965, 1, duration);
                scaleX.EasingFunction = ease;
                // Only the scale animation's completion restores the identity transform; both
                // animations share one duration, so the translate has finished too.
                scaleX.Completed += delegate
                {
                    target.RenderTransform = Transform.Identity;
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
                // One animation instance drives both axes, keeping the scale uniform.
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleX);
                DoubleAnimation x = new DoubleAnimation(Pbkdf2DkLen * Math.Max(1, direction), 0, duration);
                x.EasingFunction = ease;
                translate.BeginAnimation(TranslateTransform.XProperty, x);
                DoubleAnimation opacity = new DoubleAnimation(DefaultAttentionLogoY, 1, duration);
                opacity.EasingFunction = ease;
                target.BeginAnimation(OpacityProperty, opacity);
            }
            else if (style == SlideTransitionPush)
            {
                // Push: slides in from 110 px to the right while fading up from 0.12 opacity.
                TranslateTransform translate = new TranslateTransform(110 * Math.Max(1, direction), 0);
                target.RenderTransform = translate;
                target.Opacity = 0.12;
                DoubleAnimation x = new DoubleAnimation(110 * Math.Max(1, direction), 0, duration);
                x.EasingFunction = ease;
                x.Completed += delegate
                {
                    target.RenderTransform = Transform.Identity;
                };
                translate.BeginAnimation(TranslateTransform.XProperty, x);
                DoubleAnimation opacity = new DoubleAnimation(0.12, 1, duration);
                opacity.EasingFunction = ease;
                target.BeginAnimation(OpacityProperty, opacity);
            }
            else if (style == SlideTransitionWipe)
            {
                // The wipe needs a real size; it uses the target's size, then the window's, and
                // falls back to a fade when both are zero.
                double width = target.ActualWidth > 0 ? target.ActualWidth : ActualWidth;
                double height = target.ActualHeight > 0 ? target.ActualHeight : ActualHeight;
                if (width <= 0 || height <= 0)
                {
                    style = "fade";
                }
                else
                {
                    // The clip grows from zero width to full width, revealing the target left to
                    // right, and is removed when done.
                    RectangleGeometry clip = new RectangleGeometry(new Rect(0, 0, 0, height));
                    target.Clip = clip;
                    RectAnimation wipe = new RectAnimation(new Rect(0, 0, 0, height), new Rect(0, 0, width, height), duration);
                    wipe.EasingFunction = ease;
                    wipe.Completed += delegate
                    {
                        target.Clip = null;
                    };
                    clip.BeginAnimation(RectangleGeometry.RectProperty, wipe);
                    return;
                }
            }
            else
            {
                // Any other style name gets a plain fade from 0.08 opacity.
                DoubleAnimation fade = new DoubleAnimation(0.08, 1, duration);
                fade.EasingFunction = ease;
                target.Opacity = 0.08;
                target.BeginAnimation(OpacityProperty, fade);
                return;
            }

            // Reached only from the wipe branch when no usable size was found.
            if (style == "fade")
            {
                DoubleAnimation fade = new DoubleAnimation(0.08, 1, duration);
                fade.EasingFunction = ease;
                target.Opacity = 0.08;
                target.BeginAnimation(OpacityProperty, fade);
            }
        }

        /// <summary>
        /// A non-positive product scale counts as 1.0, and every scale is clamped to 0.25–2.8. When
        /// hubVisualX is zero or more, the hub values win: hubVisualW 0.36 gives a scale of 0.36 /
        /// 0.24 = 1.5.
        /// </summary>
        private void ApplyProductVisualSize(Image image, DemoProduct product, double baseWidth, double baseHeight)
        {
            if (image == null || product == null)
            {
                return;
            }
            double scale = ClampDouble(product.ProductScale <= 0 ? 1.0 : product.ProductScale, 0.25, 2.8);
            double centerX = product.ProductX;
            double centerY = product.ProductY;
            if (hubVisualX >= 0)
            {
                centerX = hubVisualX;
                centerY = hubVisualY;
                scale = ClampDouble(hubVisualW / 0.24, 0.25, 2.8);
            }
            // Only the detail image is placed on the fitted scene rect. Its X and Y are fractions
            // of that rect for its top-left corner, as in the admin previews. Other images are
            // only resized.
            if (object.ReferenceEquals(image, detailImage) && exploreProductCanvas != null)
            {
                // Before layout the canvas size is zero, so the window size stands in.
                double canvasWidth = exploreProductCanvas.ActualWidth > 0 ? exploreProductCanvas.ActualWidth : ActualWidth;
                double canvasHeight = exploreProductCanvas.ActualHeight > 0 ? exploreProductCanvas.ActualHeight : ActualHeight;
                Rect rect = GetFittedSceneRect(canvasWidth, canvasHeight);
                double fit = GetSceneScale(canvasWidth, canvasHeight);
                // Size combines base, scene fit and product scale: 400 × 0.5 × 1.5 = 300 px.
                image.Width = baseWidth * fit * scale;
                image.Height = baseHeight * fit * scale;
                Canvas.SetLeft(image, rect.Left + (rect.Width * centerX));
                Canvas.SetTop(image, rect.Top + (rect.Height * centerY));
                return;
            }
            // Without the scene fit factor, only the product scale applies.
            image.Width = baseWidth * scale;
            image.Height = baseHeight * scale;
        }

        /// <summary>
        /// Logs the failure, clears the hero video and shows a fallback image for the selected
        /// product, or null when the index is out of range.
        /// </summary>
        private void OnHeroVideoMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            LogLine("[BellaDex] heroVideo.MediaFailed : " + (e.ErrorException == null ? "(unknown)" : e.ErrorException.Message));
            SetVideo(heroVideo, null, false);
            DemoProduct product = selectedIndex >= 0 && selectedIndex < products.Count ? products[selectedIndex] : null;
            ShowMediaFallbackImage(heroBackgroundImage, product);
        }

        /// <summary>
        /// Same handling as the hero handler, for the detail video and its background image.
        /// </summary>
        private void OnDetailVideoMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            LogLine("[BellaDex] detailVideo.MediaFailed : " + (e.ErrorException == null ? "(unknown)" : e.ErrorException.Message));
            SetVideo(detailVideo, null, false);
            DemoProduct product = selectedIndex >= 0 && selectedIndex < products.Count ? products[selectedIndex] : null;
            ShowMediaFallbackImage(detailBackgroundImage, product);
        }

        private void ShowMediaFallbackImage(Image fallbackImage, DemoProduct product)
        {
            if (fallbackImage == null)
            {
                return;
            }
            // Prefers the product's background file, then its image file, then the default; a
            // missing product goes straight to the default.
            string file = product == null ? DefaultTurtleLogoFile : DefaultIfBlank(product.BackgroundFile, DefaultIfBlank(product.ImageFile, DefaultTurtleLogoFile));
            fallbackImage.Source = LoadImage(file);
            if (fallbackImage.Source == null)
            {
                // A second try with the default image when the chosen file did not load; if that
                // fails too, the image is collapsed.
                fallbackImage.Source = LoadImage(DefaultTurtleLogoFile);
            }
            fallbackImage.Visibility = fallbackImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RenderProductVideo(DemoProduct product)
        {
            detailImage.Visibility = Visibility.Visible;
            // The last argument is true only when the window is not idle.
            RenderBackgroundMedia(detailVideo, detailBackgroundImage, product, EffectiveDetailVideo(product), !isIdle);
        }

        /// <summary>
        /// Case-insensitive lookup by key; a null or empty key returns null without creating
        /// anything. With create set, a missing key is appended as a "single" attribute labeled
        /// with its key and weighted 1.0.
        /// </summary>
        private AttributeRef FindAttributeRef(string key, bool create)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            for (int i = 0; i < attributeRefs.Count; i++)
            {
                if (string.Equals(attributeRefs[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return attributeRefs[i];
                }
            }
            if (!create)
            {
                return null;
            }
            AttributeRef created = new AttributeRef();
            created.Key = key;
            created.Label = key;
            created.Kind = "single";
            created.Weight = 1.0;
            attributeRefs.Add(created);
            return created;
        }

        /// <summary>
        /// Keeps only attributes that have a non-blank ask label and at least one value, orders
        /// them by AskOrder, then by key case-insensitively, and keeps at most the first four.
        /// </summary>
        private List<AttributeRef> RecoQuestions()
        {
            List<AttributeRef> result = new List<AttributeRef>();
            foreach (AttributeRef attr in attributeRefs)
            {
                if (!string.IsNullOrWhiteSpace(attr.AskLabel) && attr.Values.Count > 0)
                {
                    result.Add(attr);
                }
            }
            result.Sort(delegate(AttributeRef x, AttributeRef y)
            {
                int order = x.AskOrder.CompareTo(y.AskOrder);
                if (order == 0)
                {
                    return string.Compare(x.Key, y.Key, StringComparison.OrdinalIgnoreCase);
                }
                return order;
            });
            if (result.Count > 4)
            {
                result.RemoveRange(4, result.Count - 4);
            }
            return result;
        }
    }
}
