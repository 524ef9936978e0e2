/*
 * Builds the device screens of the Swarm view from the shared fields below, and rebuilds them from
 * scratch each time. A home tile for a connected device calls OpenSwarmDevice, which sets
 * swarmSimDevice and renders the device's first section. RenderSwarmDevice then clears
 * swarmSimBody and refills it with the sidebar, the header and the content for the chosen section.
 * State changes such as the Dolby toggle, a new profile or a new section take effect by calling
 * RenderSwarmDevice again, not by editing the elements already shown. The profile menu is an
 * overlay added to swarmSimBody, and its field is non-null only while it is open.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BellaDex {
    public partial class MainWindow : Window {
        private const string SwPanel = "#151A20";
        private const string SwPanelHi = "#262E38";
        /// <summary>
        /// One border colour per profile, picked by index modulo 5, so the five menu rows each get
        /// their own colour; profile 2 gets "#00E676".
        /// </summary>
        private static readonly string[] SwarmProfileColors = { "#AD3CCF", "#00B0FF", "#00E676", "#FF9100", "#FF1744" };
        /// <summary>
        /// Key of the section now shown; RenderSwarmDevice compares the new key against it to
        /// decide whether swarmSubTab is reset.
        /// </summary>
        private string swarmSimSection;
        /// <summary>
        /// Key of the global sidebar page, where "" means none is selected; while it is "", the
        /// device manager item and the current section are highlighted.
        /// </summary>
        private string swarmSimGlobal;
        /// <summary>
        /// Zero-based profile index (0–4); the labels show it plus one, so 0 reads "DEFAULT PROFILE
        /// 01".
        /// </summary>
        private int swarmSimProfile;
        /// <summary>
        /// Only changes the look of the Dolby badge (border colour and logo opacity) when the
        /// header is rebuilt.
        /// </summary>
        private bool swarmDolbyOn;
        /// <summary>
        /// Reassigned on every header build, so it always points at the label in the header now
        /// shown.
        /// </summary>
        private TextBlock swarmSimProfileLabel;
        /// <summary>
        /// Non-null exactly while the profile overlay is in swarmSimBody; ToggleSwarmProfileMenu
        /// uses this to tell opening from closing.
        /// </summary>
        private Grid swarmSimProfileMenu;

        // ── Tuile d'appareil (écran d'accueil) ──────────────────────────────────────────────────
        private UIElement BuildSwarmDeviceCard(SwarmSimDevice device) {
            // Hand cursor only for connected devices, which matches the click handlers that are
            // attached only in that case below.
            var card = new Border {
                Background = Solid(SwPanel),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                MinHeight = 190, Margin = new Thickness(0, 0, 14, 14),
                Cursor = device.Connected ? Cursors.Hand : Cursors.Arrow
            };
            // Row 0 sizes to the header and row 1 gives all remaining height to the device art.
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            card.Child = panel;

            var header = new Grid { Margin = new Thickness(20, 18, 20, 0) };
            // Columns: name, check or status text, a star filler, then battery and Wi‑Fi, which
            // the filler pushes to the right edge.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock { FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis };
            // Only the first two entries of the result are used: bold white brand text, then muted
            // model text after two spaces when it is not empty.
            var parts = SwarmTradeName(device.Name);
            name.Inlines.Add(new Run(parts[0]) { Foreground = Solid("#FFFFFF"), FontWeight = FontWeights.Bold });
            if (parts[1].Length > 0) name.Inlines.Add(new Run("  " + parts[1]) { Foreground = Solid(SwMuted) });
            Grid.SetColumn(name, 0);
            header.Children.Add(name);

            if (device.Connected) {
                // Coche + batterie + Wi‑Fi (aligné sur la maquette)
                var check = new Border { Width = 24, Height = 24 };
                // With no checkmark asset, a black circle with a drawn tick takes its place so the
                // connected mark still appears.
                var checkSrc = SwarmAsset("checkmark.png");
                if (checkSrc != null)
                    check.Child = new Image { Source = checkSrc, Stretch = Stretch.Uniform };
                else {
                    check.CornerRadius = new CornerRadius(12); check.Background = Solid("#000000");
                    check.BorderBrush = Solid(SwLine); check.BorderThickness = new Thickness(1);
                    var tick = new TextBlock {
                        Text = "✓", Foreground = Solid("#FFFFFF"), FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
                    check.Child = tick;
                }
                check.Margin = new Thickness(12, 0, 0, 0);
                check.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(check, 1);
                header.Children.Add(check);
                var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The battery level is a fixed 0.82, not a value read from the device.
                status.Children.Add(BuildSwarmBattery(0.82));
                var wifiSrc = SwarmAsset("icon-wifi.png");
                if (wifiSrc != null)
                    status.Children.Add(new Image {
                        Source = wifiSrc, Width = 18, Height = 18,
                        Stretch = Stretch.Uniform, Margin = new Thickness(10, 0, 0, 0)
                    });
                Grid.SetColumn(status, 3);
                header.Children.Add(status);
            } else {
                var state = new TextBlock {
                    Text = "Aucune connexion", Foreground = Solid(SwMuted), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
                };
                Grid.SetColumn(state, 1);
                header.Children.Add(state);
            }
            Grid.SetRow(header, 0);
            panel.Children.Add(header);

            // Disconnected devices are drawn at 0.45 opacity so they look inactive.
            var art = new Image {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(28, 14, 28, 20),
                Opacity = device.Connected ? 1 : 0.45
            };
            if (!string.IsNullOrEmpty(device.ImageFile))
                art.Source = LoadProductImageOrPlaceholder(device.ImageFile);
            else {
                // With no product image, a generic asset is chosen: keyboards get
                // keyboard-off.png; a category containing "souris" (checked in lower case, with
                // null treated as empty) gets device-pc.png; anything else gets
                // headset-render.png.
                string fallback = SwarmIsKeyboard(device) ? "keyboard-off.png"
                                  : (device.CategoryKey ?? "").ToLowerInvariant().Contains("souris")
                                    ? "device-pc.png" : "headset-render.png";
                var img = SwarmAsset(fallback);
                // Generic art is dimmed more than a product image (0.75 connected, 0.35 not); if
                // the asset is missing, the image stays empty.
                if (img != null) {
                    art.Source = img;
                    art.Opacity = device.Connected ? 0.75 : 0.35;
                }
            }
            Grid.SetRow(art, 1);
            panel.Children.Add(art);

            if (device.Connected) {
                var dev = device;
                // Mouse and touch both open the device; the touch handler marks the event handled
                // so the promoted mouse release does not open it a second time.
                card.MouseLeftButtonUp += (_, __) => OpenSwarmDevice(dev);
                card.TouchUp += (_, e) => { OpenSwarmDevice(dev); e.Handled = true; };
                // Hover only tints the background, and leaving restores the base panel colour.
                card.MouseEnter += (_, __) => card.Background = Solid("#1B222A");
                card.MouseLeave += (_, __) => card.Background = Solid(SwPanel);
            }
            return card;
        }
        /// <summary>
        /// The device must be stored before rendering, because RenderSwarmDevice reads
        /// swarmSimDevice and goes home when it is null; sections[0] assumes the section list is
        /// never empty.
        /// </summary>
        private void OpenSwarmDevice(SwarmSimDevice device) {
            swarmSimDevice = device;
            var sections = SwarmSectionsFor(device.CategoryKey, device.Name);
            RenderSwarmDevice(sections[0]);
        }

        // ── Écran détaillé d'un appareil : barre latérale + en-tête + contenu ────────────────────
        private void RenderSwarmDevice(string section) {
            // Runs first on every render, before the body is cleared, whichever section comes
            // next.
            StopSwarmLightAnimation();
            if (swarmSimDevice == null) { RenderSwarmHome(); return; }
            // The sub-tab is cleared only on a real section change, so re-renders for the Dolby
            // toggle or a profile change keep the current sub-tab.
            if (swarmSimSection != section) swarmSubTab = "";
            swarmSimSection = section;
            // The body is fully rebuilt: a fixed 52‑px sidebar column and a star column for the
            // detail panel.
            swarmSimBody.Children.Clear();
            swarmSimBody.ColumnDefinitions.Clear();
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            swarmSimBody.Children.Add(BuildSwarmSidebar(SwarmSectionsFor(
                swarmSimDevice.CategoryKey, swarmSimDevice.Name)));

            // Rows: header, an optional hint, then content that takes the remaining height.
            var right = new Grid();
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(right, 1);
            right.Children.Add(BuildSwarmDeviceHeader());
            string hint = SwarmSectionHint(section);
            // The hint row is filled only when the section has hint text; otherwise the Auto row
            // collapses to zero height.
            if (hint.Length > 0) {
                var hintBlock = BuildSwarmHint(hint);
                ((FrameworkElement)hintBlock).Margin = new Thickness(24, 0, 24, 8);
                Grid.SetRow(hintBlock, 1);
                right.Children.Add(hintBlock);
            }

            var content = new Grid { Margin = new Thickness(24, 6, 24, 20) };
            Grid.SetRow(content, 2);
            bool keyboard = SwarmIsKeyboard(swarmSimDevice);
            // Any key not listed here, including "parametres", falls through to the settings
            // screen.
            if (section == "egaliseur") content.Children.Add(BuildSwarmEqScreen());
            else if (section == "eclairage") content.Children.Add(BuildSwarmLightScreen(keyboard));
            else if (section == "configuration") content.Children.Add(BuildSwarmConfigScreen(keyboard));
            else if (section == "supplementaires") content.Children.Add(BuildSwarmExtraScreen());
            else if (section == "analogique") content.Children.Add(BuildSwarmAnalogScreen());
            else content.Children.Add(BuildSwarmSettingsScreen());
            right.Children.Add(content);
            swarmSimBody.Children.Add(right);
            // Called on every render, including re-renders of the same section.
            TrackSwarmScreen(section);
        }

        private UIElement BuildSwarmDeviceHeader() {
            var bar = new Grid { Margin = new Thickness(24, 16, 24, 10) };
            // Five columns: back arrow, titles (the only star column), Dolby, divider and profile.
            for (int i = 0; i < 5; i++)
                bar.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            var back = new TextBlock {
                Text = "←", Foreground = Solid("#FFFFFF"), FontSize = 22,
                Margin = new Thickness(0, 2, 18, 0), Cursor = Cursors.Hand
            };
            back.MouseLeftButtonUp += (_, __) => RenderSwarmHome();
            back.TouchUp += (_, e) => { RenderSwarmHome(); e.Handled = true; };
            Grid.SetColumn(back, 0);
            bar.Children.Add(back);

            var titles = new StackPanel();
            var title = new TextBlock { FontSize = 21 };
            var parts = SwarmTradeName(swarmSimDevice.Name);
            title.Inlines.Add(new Run(parts[0]) { Foreground = Solid("#FFFFFF"), FontWeight = FontWeights.Bold });
            if (parts[1].Length > 0) title.Inlines.Add(new Run("  " + parts[1]) { Foreground = Solid(SwMuted) });
            titles.Children.Add(title);
            string[] subtitles = { "PARAMÈTRES", "ÉGALISATEUR", "ÉCLAIRAGE",
                "CONFIGURATION", "PARAMÈTRES SUPPLÉMENTAIRES", "FONCTION ANALOGIQUE" };
            // The subtitle is found by the section's position in this key list; an unknown key
            // gives -1, which Math.Max clamps to 0 ("PARAMÈTRES"), while "eclairage" gives 2,
            // "ÉCLAIRAGE".
            int page = Array.IndexOf(new[] { "parametres", "egaliseur", "eclairage", "configuration",
                "supplementaires", "analogique" }, swarmSimSection);
            var subtitle = new TextBlock {
                Text = subtitles[Math.Max(page, 0)], Foreground = Solid(SwSubtitle),
                FontSize = 12, Margin = new Thickness(0, 3, 0, 0)
            };
            titles.Children.Add(subtitle);
            Grid.SetColumn(titles, 1);
            bar.Children.Add(titles);

            // DOLBY PILOTE AUDIO (masqué pour les claviers)
            var dolby = new StackPanel {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0), Cursor = Cursors.Hand
            };
            dolby.Children.Add(new TextBlock {
                Text = "DOLBY PILOTE AUDIO", Foreground = Solid("#FFFFFF"), FontSize = 12,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
            });
            var dolbyBadge = new Border {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                BorderBrush = Solid(swarmDolbyOn ? SwViolet : SwLine),
                BorderThickness = new Thickness(2), Margin = new Thickness(10, 0, 0, 0)
            };
            var logo = SwarmAsset("icon-dolby.png");
            if (logo != null) {
                dolbyBadge.Child = new Image {
                    Source = logo, Width = 18, Height = 18, Stretch = Stretch.Uniform,
                    Opacity = swarmDolbyOn ? 1.0 : 0.50
                };
            }
            dolby.Children.Add(dolbyBadge);
            // The toggle re-renders the whole screen so the badge border and logo opacity show the
            // new state, then records user activity.
            dolby.MouseLeftButtonUp += (_, __) => {
                swarmDolbyOn = !swarmDolbyOn;
                RenderSwarmDevice(swarmSimSection);
                lastActivity = DateTime.Now;
            };
            // Handled, so no promoted mouse release flips the state a second time.
            dolby.TouchUp += (_, e) => {
                swarmDolbyOn = !swarmDolbyOn;
                RenderSwarmDevice(swarmSimSection);
                lastActivity = DateTime.Now;
                e.Handled = true;
            };
            Grid.SetColumn(dolby, 2);
            var divider = new Border { Width = 1, Background = Solid(SwLine),
                                       Margin = new Thickness(0, 4, 20, 4) };
            Grid.SetColumn(divider, 3);
            // Keyboards skip both elements, and their Auto columns 2 and 3 collapse, so the
            // profile sits right after the titles' star column.
            if (!SwarmIsKeyboard(swarmSimDevice)) {
                bar.Children.Add(dolby);
                bar.Children.Add(divider);
            }

            // Profil courant + menu ▾
            var profile = new StackPanel {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Built from swarmSimProfile at header build time; a profile change is shown only
            // after the re-render that follows the selection.
            swarmSimProfileLabel = new TextBlock {
                Text = "DEFAULT PROFILE 0" + (swarmSimProfile + 1).ToString(CultureInfo.InvariantCulture),
                Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            profile.Children.Add(swarmSimProfileLabel);
            profile.Children.Add(BuildSwarmProfileBadge(swarmSimProfile, 34));
            profile.MouseLeftButtonUp += (_, __) => ToggleSwarmProfileMenu();
            // Handled, so the promoted mouse release does not land on the new overlay and close it.
            profile.TouchUp += (_, e) => { ToggleSwarmProfileMenu(); e.Handled = true; };
            Grid.SetColumn(profile, 4);
            bar.Children.Add(profile);
            return bar;
        }

        /// <summary>
        /// Round badge whose border colour follows the profile index; size 34 gives a corner radius
        /// of 17, which makes a full circle.
        /// </summary>
        private UIElement BuildSwarmProfileBadge(int index, double size) {
            var badge = new Border {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                Background = Solid("#000000"),
                BorderBrush = Solid(SwarmProfileColors[index % SwarmProfileColors.Length]),
                BorderThickness = new Thickness(2),
                Margin = new Thickness(12, 0, 0, 0)
            };
            // The logo is half the badge size: 17 for the header badge, 14 for the menu badges.
            var logo = SwarmLogo(size * 0.5, "#FFFFFF");
            ((FrameworkElement)logo).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)logo).VerticalAlignment = VerticalAlignment.Center;
            badge.Child = logo;
            return badge;
        }

        private void ToggleSwarmProfileMenu() {
            // Opening or closing the menu is a visible effect of the tap.
            NoteUiEffect();
            // One method both opens and closes the menu: an existing overlay is removed and
            // forgotten, and the method returns without building a new one.
            if (swarmSimProfileMenu != null) {
                swarmSimBody.Children.Remove(swarmSimProfileMenu);
                swarmSimProfileMenu = null;
                return;
            }
            swarmSimProfileMenu = new Grid();
            Grid.SetColumnSpan(swarmSimProfileMenu, 2);   // recouvre aussi la barre latérale
            Panel.SetZIndex(swarmSimProfileMenu, 40);     // au-dessus du panneau détaillé
            var dim = new Border { Background = Brushes.Transparent };   // capture le reste du clic
            // The transparent layer fills the whole overlay, so a click or tap anywhere outside
            // the panel closes the menu instead of reaching the screen below.
            dim.MouseLeftButtonUp += (_, __) => ToggleSwarmProfileMenu();
            dim.TouchUp += (_, e) => { ToggleSwarmProfileMenu(); e.Handled = true; };
            swarmSimProfileMenu.Children.Add(dim);
            var panel = new Border {
                Background = Solid("#12161B"), BorderBrush = Solid(SwLine),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 58, 24, 0), Width = 320
            };
            var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Five rows, one per profile colour; each row copies the loop index because the
            // lambdas run after the loop has finished.
            for (int i = 0; i < 5; i++) {
                int captured = i;
                var row = new Grid {
                    Height = 46, Background = i == swarmSimProfile ? Solid(SwPanelHi) : Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The current profile gets a 3‑px white bar in the narrow first column, along with
                // a lighter background and bold white text.
                if (i == swarmSimProfile) {
                    var bar = new Border { Background = Solid("#FFFFFF"), Width = 3,
                                           HorizontalAlignment = HorizontalAlignment.Left };
                    Grid.SetColumn(bar, 0);
                    row.Children.Add(bar);
                }
                var label = new TextBlock {
                    Text = "DEFAULT PROFILE 0" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Foreground = i == swarmSimProfile ? Solid("#FFFFFF") : Solid(SwMuted),
                    FontSize = 12,
                    FontWeight = i == swarmSimProfile ? FontWeights.Bold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0)
                };
                Grid.SetColumn(label, 1);
                row.Children.Add(label);
                var badge = BuildSwarmProfileBadge(i, 28);
                ((FrameworkElement)badge).VerticalAlignment = VerticalAlignment.Center;
                ((FrameworkElement)badge).Margin = new Thickness(0, 0, 14, 0);
                Grid.SetColumn(badge, 2);
                row.Children.Add(badge);
                // The menu is closed before re-rendering, so swarmSimProfileMenu is already null
                // when the body is rebuilt and the new header shows the chosen profile.
                row.MouseLeftButtonUp += (_, __) => {
                    swarmSimProfile = captured;
                    ToggleSwarmProfileMenu();
                    RenderSwarmDevice(swarmSimSection);
                    lastActivity = DateTime.Now;
                };
                row.TouchUp += (_, e) => {
                    swarmSimProfile = captured;
                    ToggleSwarmProfileMenu();
                    RenderSwarmDevice(swarmSimSection);
                    lastActivity = DateTime.Now;
                    e.Handled = true;
                };
                list.Children.Add(row);
            }
            var manage = new Border { Height = 1, Background = Solid(SwLine), Margin = new Thickness(0, 6, 0, 0) };
            list.Children.Add(manage);
            list.Children.Add(new TextBlock {
                Text = "⚙  GÉRER LES PROFILS", Foreground = Solid(SwMuted), FontSize = 12,
                Margin = new Thickness(16, 12, 16, 14)
            });
            panel.Child = list;
            swarmSimProfileMenu.Children.Add(panel);
            // Set last, just before the overlay is added to the body, which covers both columns
            // through the column span set above.
            Grid.SetRow(swarmSimProfileMenu, 0);
            Grid.SetRowSpan(swarmSimProfileMenu, 2);
            swarmSimBody.Children.Add(swarmSimProfileMenu);
        }

        // ── Barre latérale : sections de l'appareil + menu global ───────────────────────────────
        private UIElement BuildSwarmSidebar(string[] sections) {
            // LastChildFill lets the section list take the space left over once the global items
            // are docked.
            var side = new DockPanel { Background = Solid(SwSide), LastChildFill = true };
            Grid.SetColumn(side, 0);
            var global = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The global items must be added before the section list, because with LastChildFill
            // the last child is the one that fills, so the bottom dock has to come first.
            DockPanel.SetDock(global, Dock.Bottom);
            global.Children.Add(BuildSwarmGlobalItem("macros", "MACROS", swarmSimGlobal == "macros",
                () => RenderSwarmMacros()));
            global.Children.Add(BuildSwarmGlobalItem("reglages", "PARAMÈTRES", swarmSimGlobal == "reglages",
                () => RenderSwarmSettings()));
            // This item is highlighted whenever no global page is selected, including on a device
            // screen; clicking it clears the selection and returns home.
            global.Children.Add(BuildSwarmGlobalItem("appareils", "GESTIONNAIRE D'APPAREIL",
                swarmSimGlobal == "", () => { swarmSimGlobal = ""; RenderSwarmHome(); }));
            global.Children.Add(BuildSwarmGlobalItem("aide", "AIDE", swarmSimGlobal == "aide",
                () => RenderSwarmAide()));
            side.Children.Add(global);
            var items = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (string s in sections) {
                string captured = s;
                // A section is highlighted only when no global page is open, so opening a global
                // page removes the section highlight.
                bool active = s == swarmSimSection && swarmSimGlobal == "";
                var item = new Border {
                    Height = 44, Background = active ? Solid(SwPanelHi) : Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                var row = new Grid();
                if (active) {
                    // The active marker uses the first profile colour, whichever profile is
                    // selected.
                    var bar = new Border { Width = 3, Background = Solid("#AD3CCF"),
                                           HorizontalAlignment = HorizontalAlignment.Left };
                    row.Children.Add(bar);
                }
                var icon = BuildSwarmSectionIcon(s, active);
                row.Children.Add(icon);
                item.Child = row;
                // Clicking a section leaves any global page first, so the new render highlights
                // that section.
                item.MouseLeftButtonUp += (_, __) => {
                    swarmSimGlobal = "";
                    RenderSwarmDevice(captured);
                };
                item.TouchUp += (_, e) => {
                    swarmSimGlobal = "";
                    RenderSwarmDevice(captured);
                    e.Handled = true;
                };
                items.Children.Add(item);
            }
            side.Children.Add(items);
            return side;
        }
    }
}
