/*
 * Stores password entries as salted PBKDF2-SHA256 hashes, with hex helpers, and runs an in-window
 * demo of the Swarm II device software. The demo sits in swarmSimLayer, which the first
 * ShowSwarmSim call builds once with BuildSwarmSimShell. Each page renderer clears swarmSimBody
 * and rebuilds a 52-pixel sidebar and a content grid, so pages share no controls, only the swarm*
 * state fields that ShowSwarmSim resets on every opening. The device list comes from products
 * flagged for Swarm, else from USB devices with prefix VID_10F5 matched to products, else from up
 * to four catalogue products.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace BellaDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Besides the body text size, this value sets the salt length in EncodePasswordEntry: 16
        /// bytes, written as 32 hex characters. Changing it changes the shape of new password
        /// entries too.
        /// </summary>
        private const int FontBody = 16;
        /// <summary>
        /// EncodePasswordEntry writes this count into each entry next to the salt, so every entry
        /// records the iteration count it was derived with.
        /// </summary>
        private const int Pbkdf2Iterations = 100000;
        private const string SwBg = "#14191F";
        private const string SwGreen = "#4CD964";
        /// <summary>
        /// Passed to TrackEvent for each newly shown screen, with the section name as the third
        /// argument.
        /// </summary>
        private const string SwarmScreenEvent = "swarm_sim_screen";
        /// <summary>
        /// Index 0 is the curve ShowSwarmSim copies into swarmEqValues on every opening.
        /// SwarmEqPreset compares names against these exact strings, so renaming an entry here is
        /// enough to keep its curve.
        /// </summary>
        internal static readonly string[] SwarmEqPresets = { "SIGNATURE", "BASSES RENFORCÉES", "IMMERSION", "VOIX" };
        /// <summary>
        /// Folder that SwarmAsset reads from. While it is null or empty, every asset lookup returns
        /// null and the logo falls back to the drawn pentagon.
        /// </summary>
        private string swarmAssetDir;
        /// <summary>
        /// The last section passed to TrackSwarmScreen. Show and hide both clear it, so the first
        /// screen of each visit is recorded again.
        /// </summary>
        private string lastSwarmScreenTracked;
        /// <summary>
        /// Full-window overlay holding the top bar and the body. It stays null until the first
        /// ShowSwarmSim; after that, HideSwarmSim only collapses it and never removes it from root.
        /// </summary>
        private Grid swarmSimLayer;
        /// <summary>
        /// Second row of swarmSimLayer. Every Render method clears its children and column
        /// definitions, then refills it.
        /// </summary>
        private Grid swarmSimBody;

        private static string EncodePasswordEntry(string password)
        {
            // PBKDF2-SHA256 + sel aléatoire : seul un dérivé coûteux est conservé,
            // un dump du portable n'expose pas le mot de passe par un SHA256 nu.
            byte[] salt = new byte[FontBody];
            // Fresh random salt bytes make two entries for the same password differ, even though
            // they use the same iteration count.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            // The derived key comes back as upper-case hex, Pbkdf2DkLen bytes long, so its length
            // in characters is twice that constant.
            string dk = Pbkdf2Hex(salt, password, Pbkdf2Iterations);
            // The entry has four colon-separated fields: "v2", then the iteration count in
            // invariant digits ("100000"), then 32 upper-case salt hex characters, then the
            // derived-key hex.
            return "v2:" + Pbkdf2Iterations.ToString(CultureInfo.InvariantCulture) + ":"
                + BytesToHex(salt) + ":" + dk;
        }

        private static string Pbkdf2Hex(byte[] salt, string password, int iterations)
        {
            // A null password is derived as the empty string, so it still yields a key instead of
            // reaching Rfc2898DeriveBytes as null.
            string pwd = password == null ? "" : password;
            // The password string, salt and iteration count go through PBKDF2 with HMAC-SHA256.
            // The same inputs always give the same bytes, and each byte is then rendered as two
            // hex characters.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(pwd, salt, iterations,
                HashAlgorithmName.SHA256))
                return BytesToHex(derive.GetBytes(Pbkdf2DkLen));
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // If either side is null the result is false, even when both are null.
            if (a == null || b == null) return false;
            // Both strings are upper-cased before byte conversion, so hex written in either case
            // compares equal: "ab12" against "AB12" gives diff 0.
            byte[] x = Encoding.ASCII.GetBytes(a.ToUpperInvariant());
            byte[] y = Encoding.ASCII.GetBytes(b.ToUpperInvariant());
            // A length mismatch alone makes diff non-zero. The loop then ORs the XOR of every byte
            // pair up to the shorter length without stopping at the first difference. Example:
            // "AB" against "AC" starts with diff 0, and 'B'^'C' = 1, so the result is false.
            int diff = x.Length ^ y.Length;
            for (int i = 0; i < x.Length && i < y.Length; i++) diff |= x[i] ^ y[i];
            return diff == 0;
        }

        private static string Sha256WithSalt(byte[] salt, string password)
        {
            // A null password hashes as empty. The UTF-8 password bytes are appended after the
            // salt bytes in one buffer, and that concatenation is hashed once.
            byte[] pwd = Encoding.UTF8.GetBytes(password == null ? "" : password);
            byte[] data = new byte[salt.Length + pwd.Length];
            Buffer.BlockCopy(salt, 0, data, 0, salt.Length);
            Buffer.BlockCopy(pwd, 0, data, salt.Length, pwd.Length);
            // The result is 64 upper-case hex characters, one pair per byte of the 32-byte SHA-256
            // digest.
            using (SHA256 sha = SHA256.Create()) return BytesToHex(sha.ComputeHash(data));
        }

        private static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null is hashed as the empty string, so Sha256(null) and Sha256("") return the
                // same 64-character hex.
                byte[] bytes = Encoding.UTF8.GetBytes(value == null ? "" : value);
                return BytesToHex(sha.ComputeHash(bytes));
            }
        }

        private static string BytesToHex(byte[] bytes)
        {
            // The capacity is exact at two characters per byte. "X2" pads with a leading zero and
            // uses upper case, so byte 10 becomes "0A".
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }

        private static byte[] HexToBytes(string hex)
        {
            // Null, odd-length, blank or non-hex input gives an empty array, not null. Passing
            // hex.Length as the expected length means IsHexString only checks the characters here.
            if (hex == null || hex.Length % 2 != 0 || !IsHexString(hex, hex.Length)) return new byte[0];
            byte[] output = new byte[hex.Length / 2];
            for (int i = 0; i < output.Length; i++)
                output[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return output;
        }

        private static bool IsHexString(string value, int expectedLength)
        {
            // Rejects null, empty, whitespace-only and wrong-length strings. Digits and both
            // letter cases a–f are accepted.
            if (string.IsNullOrWhiteSpace(value) || value.Length != expectedLength) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        internal static double[] SwarmEqPreset(string name)
        {
            // Each preset is ten gains inside the -9..+9 dB range that SwarmEqPointY draws. Every
            // call returns a new array, so the caller can copy or edit it without touching other
            // callers.
            if (name == SwarmEqPresets[1]) return new[] { 7.0, 6, 4, 2, 0, 0, 0, 0, 1, 1 };
            if (name == SwarmEqPresets[2]) return new[] { 6.0, 5, 3, 0, -1, -1, 0, 3, 5, 6 };
            if (name == SwarmEqPresets[3]) return new[] { -2.0, -1, 0, 2, 4, 5, 4, 2, 0, -1 };
            if (name == SwarmEqPresets[0]) return new[] { 3.0, 2, 1, 0, -1, 0, 1, 2, 3, 3 };
            // A null or unknown name returns ten zeros, a flat curve.
            return new double[10];
        }

        // Courbe d'égalisation : valeur dB (-9..+9) <-> pixel vertical.
        internal static double SwarmEqPointY(double db, double height)
        {
            // The -9..+9 dB range maps bottom-to-top onto the height, and out-of-range values are
            // clamped first. With height 180: +9 gives 0, 0 gives 90, -9 gives 180, and +12 also
            // gives 0.
            double clamped = db < -9 ? -9 : (db > 9 ? 9 : db);
            return height * (1 - (clamped + 9) / 18);
        }

        internal static double SwarmEqValueAt(double y, double height)
        {
            // This is the inverse of SwarmEqPointY. A zero or negative height returns 0 dB instead
            // of dividing by zero.
            if (height <= 0) return 0;
            // Drags above the top or below the bottom are clamped, and the result is rounded to
            // 0.1 dB. With height 180: y 45 gives ratio 0.75 and so 4.5 dB; y 200 clamps to ratio
            // 0 and so -9 dB.
            double ratio = 1 - (y / height);
            if (ratio < 0) ratio = 0;
            if (ratio > 1) ratio = 1;
            return Math.Round((ratio * 2 - 1) * 9.0, 1);
        }

        // Le simulateur utilise le nom de fabrique marketing : « X™ » + la qualité en petit.
        internal static string[] SwarmTradeName(string name)
        {
            // Everything before the first space takes the ™ mark and the rest becomes the second
            // element, which is never null. " kone pro air" gives {"KONE™", "PRO AIR"}, and a
            // blank name gives {"APPAREIL™", ""}.
            string raw = (name ?? "").Trim().ToUpperInvariant();
            if (raw.Length == 0) return new[] { "APPAREIL™", "" };
            int space = raw.IndexOf(' ');
            if (space < 0) return new[] { raw + "™", "" };
            return new[] { raw.Substring(0, space) + "™", raw.Substring(space + 1) };
        }

        // Fonctions du device, par classes : une souris ne montre que l'éclairage,
        // un clavier ne montre ni paramètres ni égaliseur.
        internal static string[] SwarmSectionsFor(string categoryKey, string name)
        {
            // The keyboard test runs first, so a name with any keyboard token gets the keyboard
            // sections even under the "souris" category. Tokens are plain substrings of the
            // lower-cased name. Anything that matches neither test gets the four headset sections.
            string cat = (categoryKey ?? "").Trim().ToLowerInvariant();
            string lower = (name ?? "").ToLowerInvariant();
            if (cat == "claviers" || lower.Contains("vulcan") || lower.Contains("tkl")
                || lower.Contains("kb") || lower.Contains("command") || lower.Contains("kp"))
                return new[] { "analogique", "configuration", "eclairage" };
            if (cat == "souris" || lower.Contains("burst") || lower.Contains("kone") || lower.Contains("mouse"))
                return new[] { "eclairage" };
            return new[] { "parametres", "egaliseur", "configuration", "supplementaires" };
        }

        // Une phrase d'explication par section, pour le visiteur. "" = pas de ligne d'aide
        // (jamais null : l'appelant lit Length).
        internal static string SwarmSectionHint(string section)
        {
            // A null section falls to the default and yields "".
            switch (section ?? "")
            {
                case "parametres":
                    return "Les réglages de base du casque : volumes, mélange jeu / chat et microphone. Touchez et glissez pour essayer.";
                case "egaliseur":
                    return "Glissez un point de la courbe vers le haut ou le bas pour renforcer ou atténuer une plage de fréquences, ou partez d'un préréglage.";
                case "eclairage":
                    return "Choisissez un effet lumineux, allumez ou éteignez l'éclairage et réglez sa luminosité : l'aperçu montre le rendu sur l'appareil.";
                case "configuration":
                    return "Chaque touche peut recevoir une autre fonction : raccourci, commande multimédia ou macro, couche par couche.";
                case "supplementaires":
                    return "Les options avancées de l'appareil : alimentation, mise en veille et invites vocales.";
                case "analogique":
                    return "Les touches à effet Hall mesurent la profondeur d'appui : réglez le point de déclenchement et le Rapid Trigger, touche par touche.";
                default:
                    return "";
            }
        }

        private bool SwarmIsKeyboard(SwarmSimDevice d)
        {
            // A null device is not a keyboard. These tests repeat the first branch of
            // SwarmSectionsFor, so both places must change together or the sections and the
            // keyboard check will disagree.
            if (d == null) return false;
            string cat = (d.CategoryKey ?? "").Trim().ToLowerInvariant();
            string lower = (d.Name ?? "").ToLowerInvariant();
            return cat == "claviers" || lower.Contains("vulcan") || lower.Contains("tkl")
                || lower.Contains("kb") || lower.Contains("command") || lower.Contains("kp");
        }

        // Clé de comparaison entre le nom livré par le HID et celui de la fiche :
        // majuscules, sans la marque, lettres et chiffres seuls.
        internal static string SwarmNameKey(string raw)
        {
            // Null becomes "". Accented letters stay accented after upper-casing and are then
            // dropped by the A–Z filter, so "Écho 5" reduces to "CHO5".
            string up = (raw ?? "").ToUpperInvariant();
            string[] marks = { "SELRIMEX", "SELRIMEX", "ROCCAT" };
            // Each brand mark becomes a space, and the filter below then strips the space, so
            // "SELRIMEX KONE" reduces to "KONE".
            for (int i = 0; i < marks.Length; i++) up = up.Replace(marks[i], " ");
            // Only ASCII capitals and digits survive, so spaces, dashes and symbols vanish:
            // "KONE-PRO AIR" becomes "KONEPROAIR".
            StringBuilder sb = new StringBuilder();
            foreach (char c in up)
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        internal static bool SwarmNamesMatch(string a, string b)
        {
            // Both names reduce to keys first. A key shorter than five characters rejects the
            // pair, so "KONE" (4) never matches anything, while "KONEPRO" matches "KONEPROAIR".
            string ka = SwarmNameKey(a);
            string kb = SwarmNameKey(b);
            if (ka.Length < 5 || kb.Length < 5) return false;      // trop vague : pas de pont
            // Containment in either direction counts, so the HID label may be longer or shorter
            // than the catalogue name.
            return ka.Contains(kb) || kb.Contains(ka);
        }

        private DemoProduct SwarmFicheByName(string usbLabel)
        {
            // A null catalogue or empty label gives null. Otherwise the first product in list
            // order whose name matches wins, so a later product with a closer name is never
            // reached.
            if (products == null || string.IsNullOrEmpty(usbLabel)) return null;
            foreach (DemoProduct p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Name)) continue;
                if (SwarmNamesMatch(usbLabel, p.Name)) return p;
            }
            return null;
        }

        // Appareils vus par le simulateur : d'abord les fiches choisies pour Swarm,
        // sinon le matériel USB réel (VID 10F5), sinon quelques fiches connues.
        private List<SwarmSimDevice> SwarmSimDevices()
        {
            List<SwarmSimDevice> devices = new List<SwarmSimDevice>();

            // Fiches marquées pour Swarm : proposées telles quelles, l'USB ne sert
            // qu'à dire si elles sont branchées.
            List<DemoProduct> curated = new List<DemoProduct>();
            foreach (DemoProduct p in products)
                if (p != null && p.SwarmDevice) curated.Add(p);
            // Once any product carries the Swarm flag, only flagged products are listed; the USB
            // scan then only decides their connected state, and unflagged hardware is not shown.
            if (curated.Count > 0)
            {
                // d[1] is the id that products' UsbId is compared against. d[0] is the label used
                // for name matching in the other paths.
                List<string> seen = new List<string>();
                foreach (string[] d in EnumerateUsbDevices())
                    if (d != null && d.Length >= 2) seen.Add(d[1]);
                foreach (DemoProduct p in curated)
                {
                    bool connected = false;
                    if (!string.IsNullOrEmpty(p.UsbId))
                        foreach (string s in seen)
                            if (string.Equals(s, p.UsbId, StringComparison.OrdinalIgnoreCase))
                                { connected = true; break; }
                    devices.Add(new SwarmSimDevice
                    {
                        Name = p.Name, ImageFile = p.ImageFile, CategoryKey = p.CategoryKey ?? "",
                        Connected = connected || string.IsNullOrEmpty(p.UsbId)
                    });
                }
                // This path returns here even when none of the flagged products is plugged in, so
                // the fallback below never applies to it.
                return devices;
            }

            // Ids already added; the list keeps one card per USB id.
            List<string> ids = new List<string>();
            foreach (string[] d in EnumerateUsbDevices())
            {
                if (d == null || d.Length < 2) continue;
                string id = d[1];
                // In this path, only devices whose id starts with the SelriMex vendor prefix are
                // kept. An id seen twice, for example from several interfaces, is added once.
                if (!id.StartsWith("VID_10F5", StringComparison.OrdinalIgnoreCase)) continue;
                if (ids.Contains(id)) continue;
                ids.Add(id);
                // Exact UsbId matching, ignoring case, is tried before the HID-name fallback, so a
                // product with an id keeps priority over one that only shares part of its name.
                DemoProduct match = null;
                foreach (DemoProduct p in products)
                    if (p != null && !string.IsNullOrEmpty(p.UsbId) && string.Equals(p.UsbId, id, StringComparison.OrdinalIgnoreCase))
                        { match = p; break; }
                // Pas de fiche à cet id USB : on cherche la fiche par le nom livré par le HID.
                if (match == null) match = SwarmFicheByName(d[0]);
                // A device that matches no product shows under its HID label, with no image and an
                // empty category; SwarmSectionsFor then gives it the headset sections unless its
                // name holds a keyboard or mouse token.
                devices.Add(new SwarmSimDevice
                {
                    Name = match != null ? match.Name : d[0],
                    ImageFile = match != null ? match.ImageFile : "",
                    CategoryKey = match != null ? (match.CategoryKey ?? "") : "",
                    Connected = true
                });
            }
            // Used only when no VID_10F5 device was found. Products without a UsbId are skipped,
            // and the loop stops at four cards, all marked unplugged.
            if (devices.Count == 0)
            {
                // Borne tactile ou portable sans SelriMex USB :
                // jusqu'à 4 fiches connues, marquées non branchées.
                foreach (DemoProduct p in products)
                {
                    if (p == null || string.IsNullOrEmpty(p.UsbId)) continue;
                    devices.Add(new SwarmSimDevice
                    {
                        Name = p.Name, ImageFile = p.ImageFile, CategoryKey = p.CategoryKey ?? "",
                        Connected = false
                    });
                    if (devices.Count >= 4) break;
                }
            }
            return devices;
        }

        // Appareils branchés reconnus dans le catalogue (par id USB, sinon par le nom HID),
        // gardés quelques secondes : PickSwarmTour y prend la visite du produit branché.
        private void RefreshSwarmMatches()
        {
            // A recent scan is reused, so paging through products does not rerun the SetupAPI scan
            // each time. A device plugged in meanwhile shows up within 10 seconds.
            if (swarmMatchesCache != null && (DateTime.Now - swarmMatchesAt).TotalSeconds < 10) return;
            // A fresh scan replaces the whole cache. The timestamp is taken after the scan, so the
            // 10-second window starts when the results are ready.
            List<SwarmDeviceMatch> matches = new List<SwarmDeviceMatch>();
            List<string> ids = new List<string>();
            foreach (string[] d in EnumerateUsbDevices())
            {
                if (d == null || d.Length < 2) continue;
                string id = d[1];
                // An id is matched once. An interface whose label finds no product leaves the id
                // open for the next interface of the same device.
                if (ids.Contains(id)) continue;
                DemoProduct match = null;
                foreach (DemoProduct p in products)
                    if (p != null && !string.IsNullOrEmpty(p.UsbId) && string.Equals(p.UsbId, id, StringComparison.OrdinalIgnoreCase))
                        { match = p; break; }
                // As in SwarmSimDevices, the HID name is only trusted for SelriMex devices.
                if (match == null && id.StartsWith("VID_10F5", StringComparison.OrdinalIgnoreCase)) match = SwarmFicheByName(d[0]);
                // An unmatched id is not recorded in ids, so a later entry with the same id can
                // still match by its own label.
                if (match == null) continue;
                ids.Add(id);
                // Each match keeps the catalogue name, the USB id and the raw HID label of the
                // interface that matched.
                matches.Add(new SwarmDeviceMatch { ProductName = match.Name, UsbId = id, DeviceLabel = d[0] });
            }
            swarmMatchesCache = matches;
            swarmMatchesAt = DateTime.Now;
        }

        private ImageSource SwarmAsset(string fileName)
        {
            try
            {
                // With no asset folder, or when the file is missing, the result is null and
                // callers draw their fallback. Any load error is logged and also gives null.
                if (string.IsNullOrEmpty(swarmAssetDir)) return null;
                string path = System.IO.Path.Combine(swarmAssetDir, fileName);
                if (!File.Exists(path)) return null;
                // OnLoad + Freeze : le fichier PNG est relâché aussitôt.
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap
                // read-only so it can be shared.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(path);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception ex) { LogLine("[BellaDex] SwarmAsset(" + fileName + ") : " + ex.Message); return null; }
        }

        // Témoin de charge de batterie (20x11) : contour blanc + bouton positif + remplissage vert.
        private UIElement BuildSwarmBattery(double level)
        {
            // The 20×11 canvas holds a 17-wide body outline, the cap placed just past it at x
            // 17.4, and the inner fill.
            Canvas c = new Canvas { Width = 20, Height = 11 };
            Rectangle body = new Rectangle
            {
                Width = 17, Height = 9.5, RadiusX = 2, RadiusY = 2,
                Stroke = Solid("#FFFFFF"), StrokeThickness = 1.1, Fill = Brushes.Transparent
            };
            Canvas.SetLeft(body, 0); Canvas.SetTop(body, 0.75);
            c.Children.Add(body);
            Rectangle cap = new Rectangle
            {
                Width = 1.8, Height = 4, RadiusX = 0.8, RadiusY = 0.8, Fill = Solid("#FFFFFF")
            };
            Canvas.SetLeft(cap, 17.4); Canvas.SetTop(cap, 3.5);
            c.Children.Add(cap);
            // The level is clamped to 0..1 and scales a fill up to 14 pixels wide: 0.5 gives 7,
            // 1.3 gives 14, and -0.2 gives 0.
            Rectangle fill = new Rectangle
            {
                Width = 14 * Math.Min(1, Math.Max(0, level)), Height = 6.5, RadiusX = 1, RadiusY = 1,
                Fill = Solid(SwGreen)
            };
            Canvas.SetLeft(fill, 1.5); Canvas.SetTop(fill, 2.25);
            c.Children.Add(fill);
            return c;
        }

        private UIElement SwarmLogo(double size, string fallbackColor)
        {
            // The PNG logo is used when the asset folder has it; otherwise the drawn pentagon is
            // stroked in fallbackColor at the same size.
            ImageSource logo = SwarmAsset("tb-logo.png");
            if (logo != null)
                return new Image { Source = logo, Width = size, Height = size, Stretch = Stretch.Uniform };
            return BuildSwarmTbLogo(size, fallbackColor);
        }

        // ===== Simulateur Swarm II (démo interactive) =====
        private void ShowSwarmSim()
        {
            try
            {
                // The shell is built on the first opening only; later openings reuse the same
                // layer, top bar and body.
                if (swarmSimLayer == null) BuildSwarmSimShell();
                // État neutre à chaque ouverture, comme un appareil fraîchement branché.
                Array.Copy(SwarmEqPreset(SwarmEqPresets[0]), swarmEqValues, 10);
                // The profile, lighting effect, level and on-state, Dolby, settings tab, macro
                // group and Hall-key fields all return to fixed starting values. Macros open with
                // no group chosen, and settings open on the updates tab.
                swarmSimProfile = 0;
                swarmLightEffect = "PLEIN ÉCLAIRAGE"; swarmLightLevel = 0.8; swarmLightOn = true;
                swarmDolbyOn = true; swarmSettingsTab = "maj"; swarmMacroGroup = "";
                swarmActuation = BorderMid; swarmHallDetail = ""; swarmHallRapidTab = "frappe";
                swarmSimLayer.Visibility = System.Windows.Visibility.Visible;
                // A z-index of 950 places the layer above root's children that have a lower
                // z-index.
                Panel.SetZIndex(swarmSimLayer, 950);
                // Clearing the last tracked screen lets RenderSwarmHome record "accueil" again on
                // every opening.
                lastSwarmScreenTracked = "";
                RenderSwarmHome();
                // One opening event per call. An exception anywhere in this block is only logged,
                // and the layer may then stay in whatever state it reached.
                TrackEvent("swarm_sim_opened", "swarm", "", 0L, null);
            }
            catch (Exception ex)
            {
                Log("Simulateur Swarm : ouverture impossible — " + ex.GetType().Name + " : " + ex.Message);
            }
        }

        private void HideSwarmSim()
        {
            // The light animation and its key list are cleared even if the shell was never built;
            // only the layer handling below needs swarmSimLayer.
            StopSwarmLightAnimation();
            swarmLightKeys.Clear();
            lastSwarmScreenTracked = "";
            // A profile menu left open is dropped with the body on the next opening; the field
            // must follow, or the first tap on the profile header would only clear it.
            swarmSimProfileMenu = null;
            if (swarmSimLayer == null) return;
            // NoteUiEffect fires only when the layer was actually visible, so hiding an
            // already-hidden layer is silent.
            if (swarmSimLayer.Visibility == System.Windows.Visibility.Visible) NoteUiEffect();
            swarmSimLayer.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Une section n'est enregistrée qu'une fois de suite : un nouveau rendu du même
        // écran ne compte pas.
        private void TrackSwarmScreen(string section)
        {
            // NoteUiEffect runs on every render, including repeats that are not tracked again.
            NoteUiEffect();
            // The comparison is ordinal and exact, so "macros" after "macros" is skipped, while
            // any other section, or "" after a reset, is recorded.
            if (string.Equals(section, lastSwarmScreenTracked, StringComparison.Ordinal)) return;
            lastSwarmScreenTracked = section;
            TrackEvent(SwarmScreenEvent, "swarm", section, 0L, null);
        }

        // Coque commune : barre du haut + corps variable (swarmSimBody).
        private void BuildSwarmSimShell()
        {
            // The layer starts collapsed; ShowSwarmSim makes it visible. Row 0 holds the top bar
            // at its natural height, and row 1 takes the rest for the body.
            swarmSimLayer = new Grid { Background = Solid(SwBg), Visibility = System.Windows.Visibility.Collapsed };
            swarmSimLayer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            swarmSimLayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Three columns: brand on the left, the demo notice centred in the stretching middle,
            // and the close button on the right.
            Grid top = new Grid { Background = Solid("#0B0E11") };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(18, 12, 0, 12) };
            brand.Children.Add(SwarmLogo(22, "#FFFFFF"));
            Border brandLine = new Border { Width = 1, Background = Solid(SwLine), Margin = new Thickness(12, 2, 12, 2) };
            brand.Children.Add(brandLine);
            TextBlock brandText = new TextBlock { Text = "SWARM II", Foreground = Solid("#FFFFFF"), FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            brand.Children.Add(brandText);
            Grid.SetColumn(brand, 0);
            top.Children.Add(brand);
            TextBlock hint = new TextBlock
            {
                Text = "Démonstration interactive — vos réglages réels ne sont pas modifiés.",
                Foreground = Solid(SwMuted), FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(hint, 1); top.Children.Add(hint);
            Border close = new Border
            {
                Background = Solid(SwPanelHi), CornerRadius = new CornerRadius(3), Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 8, 14, 8), Cursor = System.Windows.Input.Cursors.Hand
            };
            TextBlock closeText = new TextBlock { Text = "Quitter la démo  ✕", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold };
            close.Child = closeText;
            // Both mouse and touch close the demo. The touch handler marks the event handled, so
            // WPF does not also raise a promoted mouse event for the same tap.
            close.MouseLeftButtonUp += delegate { HideSwarmSim(); };
            close.TouchUp += delegate(object s, System.Windows.Input.TouchEventArgs e) { HideSwarmSim(); e.Handled = true; };
            Grid.SetColumn(close, 2); top.Children.Add(close);
            Grid.SetRow(top, 0);
            swarmSimLayer.Children.Add(top);

            // Empty here; each Render method sets its columns and children.
            swarmSimBody = new Grid();
            Grid.SetRow(swarmSimBody, 1);
            swarmSimLayer.Children.Add(swarmSimBody);

            // Toute interaction dans le simulateur compte comme activité, captée en phase
            // de tunnel avant qu'un contrôle ne consomme l'événement.
            swarmSimLayer.PreviewMouseDown += delegate { lastActivity = DateTime.Now; };
            swarmSimLayer.PreviewTouchDown += delegate { lastActivity = DateTime.Now; };
            swarmSimLayer.PreviewMouseWheel += delegate { lastActivity = DateTime.Now; };
            // Because the shell is built once, the layer is added to root only once.
            root.Children.Add(swarmSimLayer);
        }

        // Logo de repli : pentagone pointe en bas, tracé sans remplissage.
        private UIElement BuildSwarmTbLogo(double size, string color)
        {
            // The five points for size 22 are: tip (11, 22), left (0, 6.16), top corners (4.4, 0)
            // and (17.6, 0), and right (22, 6.16).
            Polygon p = new Polygon
            {
                Points = new PointCollection(new[]
                {
                    new Point(size * 0.5, size), new Point(0, size * 0.28),
                    new Point(size * 0.2, 0), new Point(size * 0.8, 0), new Point(size, size * 0.28)
                }),
                Stroke = Solid(color), StrokeThickness = 1.6, Fill = Brushes.Transparent,
                Width = size, Height = size
            };
            return p;
        }

        // Accueil : une carte par appareil, trois au plus par ligne.
        private void RenderSwarmHome()
        {
            // Clearing the global page, device and section leaves the sidebar with nothing
            // highlighted.
            StopSwarmLightAnimation();
            swarmSimGlobal = "";
            swarmSimDevice = null;
            swarmSimSection = "";
            swarmSimBody.Children.Clear();
            // Columns are reset because the previous page may have left other column definitions
            // on the body.
            swarmSimBody.ColumnDefinitions.Clear();
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Nav accueil sans section : les fonctions d'un device vivent sur SA page.
            swarmSimBody.Children.Add(BuildSwarmSidebar(new string[0]));

            // The USB scan and product matching run again on every return home, so plugging a
            // device in shows up on the next visit.
            List<SwarmSimDevice> devices = SwarmSimDevices();
            Grid content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(content, 1);

            UIElement hint = BuildSwarmHint("Swarm II rassemble tous les appareils SelriMex d'un même PC. Chaque carte ouvre les réglages de l'appareil : son, égaliseur, éclairage, touches. Les réglages sont enregistrés dans l'appareil, donc ils le suivent partout.");
            ((FrameworkElement)hint).Margin = new Thickness(18, 16, 18, 4);
            Grid.SetRow(hint, 0); content.Children.Add(hint);

            Grid cards = new Grid { Margin = new Thickness(18, 4, 18, 18) };
            Grid.SetRow(cards, 1);

            // With no devices, the body shows a centred message and the home screen is still
            // tracked.
            if (devices.Count == 0)
            {
                TextBlock empty = new TextBlock
                {
                    Text = "Aucun appareil SelriMex détecté sur cette borne.",
                    Foreground = Solid(SwMuted), FontSize = 14,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                cards.Children.Add(empty);
                content.Children.Add(cards);
                swarmSimBody.Children.Add(content);
                TrackSwarmScreen("accueil");
                return;
            }

            // Cards are split into rows of at most three, and each row's columns share its width
            // equally.
            List<int> rows = new List<int>();
            int left = devices.Count;
            // Up to three devices share one row. Otherwise the loop takes three at a time until at
            // most three remain: 4 gives rows {3, 1}, 5 gives {3, 2}, and 7 gives {3, 3, 1}.
            if (left <= 3) rows.Add(left); else while (left > 0) { int k = left > 4 ? 3 : (left == 4 ? 3 : left); rows.Add(k); left -= k; }
            for (int r = 0; r < rows.Count; r++) cards.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            int idx = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                Grid row = new Grid();
                for (int c = 0; c < rows[r]; c++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The idx bound stops the last row from reading past the device list.
                for (int c = 0; c < rows[r] && idx < devices.Count; c++, idx++)
                {
                    UIElement card = BuildSwarmDeviceCard(devices[idx]);
                    Grid.SetColumn(card, c); row.Children.Add(card);
                }
                Grid.SetRow(row, r); cards.Children.Add(row);
            }
            content.Children.Add(cards);
            swarmSimBody.Children.Add(content);
            TrackSwarmScreen("accueil");
        }

        // Page globale : sidebar sans section + en-tête (retour, titre, sous-titre, aide).
        // Renvoie la grille de contenu, dont la ligne 1 reste libre pour le corps.
        private Grid BeginSwarmGlobalPage(string title, string subtitle, UIElement headerRight, string hint)
        {
            // swarmSimGlobal is left untouched, because each caller sets it before calling so the
            // sidebar can mark the current page.
            StopSwarmLightAnimation();
            swarmSimDevice = null;
            swarmSimSection = "";
            swarmSimBody.Children.Clear();
            swarmSimBody.ColumnDefinitions.Clear();
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            swarmSimBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Sidebar conservée, sans section d'appareil.
            swarmSimBody.Children.Add(BuildSwarmSidebar(new string[0]));

            Grid content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(content, 1);

            Grid head = new Grid { Margin = new Thickness(24, 16, 24, 10) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The back arrow always returns to the device home, whichever global page is open.
            TextBlock back = new TextBlock { Text = "←", Foreground = Solid("#FFFFFF"), FontSize = 22, Margin = new Thickness(0, 2, 18, 0), Cursor = System.Windows.Input.Cursors.Hand };
            back.MouseLeftButtonUp += delegate { RenderSwarmHome(); };
            back.TouchUp += delegate(object s, System.Windows.Input.TouchEventArgs e) { RenderSwarmHome(); e.Handled = true; };
            Grid.SetColumn(back, 0); head.Children.Add(back);
            StackPanel titleBox = new StackPanel();
            TextBlock titleText = new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Solid("#FFFFFF") };
            titleBox.Children.Add(titleText);
            // Subtitle and hint are optional; empty or null strings leave them out of the header.
            if (!string.IsNullOrEmpty(subtitle))
            {
                TextBlock sub = new TextBlock { Text = subtitle, Foreground = Solid(SwSubtitle), FontSize = 12, Margin = new Thickness(0, 3, 0, 0) };
                titleBox.Children.Add(sub);
            }
            if (!string.IsNullOrEmpty(hint))
            {
                UIElement hintBlock = BuildSwarmHint(hint);
                ((FrameworkElement)hintBlock).Margin = new Thickness(0, 8, 0, 0);
                titleBox.Children.Add(hintBlock);
            }
            Grid.SetColumn(titleBox, 1); head.Children.Add(titleBox);
            // The optional right-hand control goes in the auto-sized third column.
            if (headerRight != null) { Grid.SetColumn(headerRight, 2); head.Children.Add(headerRight); }
            content.Children.Add(head);

            swarmSimBody.Children.Add(content);
            // Content row 0 holds the header; the caller places its body in row 1 of the returned
            // grid.
            return content;
        }

        private UIElement BuildSwarmHeaderAction(string label, string glyph)
        {
            // The result is a horizontal label and glyph, with two spaces before the glyph, in
            // muted colour and a hand cursor.
            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand };
            TextBlock l = new TextBlock { Text = label, Foreground = Solid(SwMuted), FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(l);
            TextBlock g = new TextBlock { Text = "  " + glyph, Foreground = Solid(SwMuted), FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(g);
            return row;
        }

        // Ligne d'aide au visiteur : pictogramme « ⓘ » + texte replié sur la largeur.
        private UIElement BuildSwarmHint(string text)
        {
            // The glyph column takes only the width it needs, and the star column lets the text
            // wrap to the remaining width. Null text shows as empty.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock glyph = new TextBlock { Text = "ⓘ", Foreground = Solid(SwMuted), FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(glyph, 0); row.Children.Add(glyph);
            TextBlock body = new TextBlock { Text = text ?? "", Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
            Grid.SetColumn(body, 1); row.Children.Add(body);
            return row;
        }

        // MACROS : groupes à gauche, macros du groupe choisi à droite. Aperçu seulement.
        private void RenderSwarmMacros()
        {
            // BeginSwarmGlobalPage draws the sidebar from swarmSimGlobal, so it is set first.
            swarmSimGlobal = "macros";
            // The header carries the "NOUVELLE MACRO" label with a "+" glyph on the right.
            Grid page = BeginSwarmGlobalPage("MACROS", "GESTIONNAIRE DE MACROS", BuildSwarmHeaderAction("NOUVELLE MACRO", "+"),
                "Une macro enregistre une suite de touches et de clics, puis la rejoue d'une seule pression. On l'attribue ensuite à une touche depuis la page Configuration d'un appareil.");

            // Each group is {key, title, then one "name|sequence" entry per macro}.
            string[][] groups = new string[][]
            {
                new string[] { "jeux", "JEUX", "Apex Legends — soin rapide|4 · E · 4", "Rechargement + sprint|R · MAJ", "Construction rapide|Q · CLIC · E · CLIC" },
                new string[] { "multimedia", "MULTIMÉDIA", "Couper le micro|CTRL + M", "Lecture / pause|FN + F2", "Piste suivante|FN + F3" },
                new string[] { "bureau", "BUREAUTIQUE", "Coller sans mise en forme|CTRL + MAJ + V", "Capture d'écran|⊞ + MAJ + S", "Signature e-mail|Texte, 3 lignes" }
            };

            // The group list and the macro panel split the width 1:2, with an 18-pixel gap between
            // them.
            Grid body = new Grid { Margin = new Thickness(24, 6, 24, 20) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            Grid.SetRow(body, 1);

            Border left = new Border { Background = Solid(SwPanel), Padding = new Thickness(0, 16, 0, 16) };
            StackPanel list = new StackPanel();
            list.Children.Add(new TextBlock { Text = "GROUPES", Foreground = Solid(SwMuted), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(18, 0, 18, 10) });
            // selected stays null when swarmMacroGroup matches no group key, which includes the ""
            // set on each opening.
            string[] selected = null;
            foreach (string[] g in groups)
            {
                string key = g[0];
                // The active group gets a highlighted background, a 3-pixel accent bar and white
                // text.
                bool active = key == swarmMacroGroup;
                if (active) selected = g;
                Border item = new Border { Height = 44, Background = active ? Solid(SwPanelHi) : Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                Grid row = new Grid();
                if (active) row.Children.Add(new Border { Width = 3, Background = Solid("#AD3CCF"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
                row.Children.Add(new TextBlock
                {
                    Text = g[1], Foreground = Solid(active ? "#FFFFFF" : SwMuted), FontSize = 13, FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0)
                });
                // The count on the right is the number of macros in the group.
                row.Children.Add(new TextBlock
                {
                    Text = (g.Length - 2).ToString(CultureInfo.InvariantCulture), Foreground = Solid(SwMuted), FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0)
                });
                item.Child = row;
                // A tap stores the group key and rebuilds the whole page, which redraws the
                // highlight and the right panel.
                item.MouseLeftButtonUp += delegate { swarmMacroGroup = key; RenderSwarmMacros(); };
                item.TouchUp += delegate(object s, System.Windows.Input.TouchEventArgs e) { swarmMacroGroup = key; RenderSwarmMacros(); e.Handled = true; };
                list.Children.Add(item);
            }
            left.Child = list;
            Grid.SetColumn(left, 0); body.Children.Add(left);

            Border right = new Border { Background = Solid(SwPanel), Padding = new Thickness(20, 18, 20, 18) };
            StackPanel macros = new StackPanel();
            Grid head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock headTitle = new TextBlock
            {
                Text = selected != null ? selected[1] : "MACROS", Foreground = Solid("#FFFFFF"), FontSize = 16,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(headTitle, 0); head.Children.Add(headTitle);
            // The grid-view button sits in the auto-sized column to the right of the group title.
            UIElement view = BuildSwarmGridButton();
            Grid.SetColumn(view, 1); head.Children.Add(view);
            macros.Children.Add(head);
            // No group is chosen when the page opens (swarmMacroGroup ""), so the panel invites a pick.
            if (selected == null)
            {
                macros.Children.Add(new TextBlock
                {
                    Text = "Choisissez un groupe à gauche pour afficher ses macros.", Foreground = Solid(SwSubtitle),
                    FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
                });
            }
            else
            {
                // Macro entries start at index 2, after the key and the title.
                for (int i = 2; i < selected.Length; i++)
                {
                    // Only the first '|' splits an entry, so a sequence could contain '|'. An
                    // entry without a separator shows an empty value.
                    string[] macro = selected[i].Split(new char[] { '|' }, 2);
                    macros.Children.Add(BuildSwarmValueRow(macro[0], macro.Length > 1 ? macro[1] : "", SwSubtitle));
                    macros.Children.Add(new Border { Height = 1, Background = Solid(SwLine) });
                }
                macros.Children.Add(new TextBlock
                {
                    Text = "Touchez « NOUVELLE MACRO » puis jouez la séquence : Swarm II l'enregistre avec ses délais.",
                    Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0)
                });
            }
            right.Child = macros;
            Grid.SetColumn(right, 2); body.Children.Add(right);

            page.Children.Add(body);
            TrackSwarmScreen("macros");
        }

        // PARAMÈTRES : réglages du logiciel, en deux onglets (mises à jour, général).
        private void RenderSwarmSettings()
        {
            // Set before BeginSwarmGlobalPage so the sidebar marks the settings page.
            swarmSimGlobal = "reglages";
            Grid page = BeginSwarmGlobalPage("PARAMÈTRES", "PARAMÈTRES DE SWARM II", null,
                "Les réglages du logiciel lui-même : démarrage avec Windows, notifications et mises à jour des appareils.");

            Grid body = new Grid { Margin = new Thickness(24, 6, 24, 20) };
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);

            StackPanel tabs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // swarmSettingsTab opens on "maj", the updates tab.
            tabs.Children.Add(BuildSwarmTab("MISES À JOUR", swarmSettingsTab == "maj", () => { swarmSettingsTab = "maj"; RenderSwarmSettings(); }));
            // Each tab stores its key and re-renders. Any value other than "general" shows the
            // updates tab.
            tabs.Children.Add(BuildSwarmTab("GÉNÉRAL", swarmSettingsTab == "general", () => { swarmSettingsTab = "general"; RenderSwarmSettings(); }));
            Grid.SetRow(tabs, 0); body.Children.Add(tabs);

            StackPanel rows;
            UIElement panel;
            // Both branches fill the rows panel that BuildSwarmPanel hands back through the out
            // parameter.
            if (swarmSettingsTab == "general")
            {
                panel = BuildSwarmPanel("GÉNÉRAL", out rows);
                rows.Children.Add(BuildSwarmValueRow("LANGUE", "FRANÇAIS", null));
                rows.Children.Add(BuildSwarmSettingRow("LANCER SWARM II AU DÉMARRAGE DE WINDOWS", true, null));
                rows.Children.Add(BuildSwarmSettingRow("RÉDUIRE DANS LA ZONE DE NOTIFICATION", true, null));
                rows.Children.Add(BuildSwarmSettingRow("AFFICHER LES CHANGEMENTS DE PROFIL À L'ÉCRAN", false, null));
                rows.Children.Add(new TextBlock { Text = "PAGE D'OUVERTURE", Foreground = Solid("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 8) });
                // The first option is shown as selected.
                rows.Children.Add(BuildSwarmSegmented(new string[] { "GESTIONNAIRE D'APPAREIL", "DERNIER APPAREIL" }, 0));
            }
            else
            {
                panel = BuildSwarmPanel("MISES À JOUR", out rows);
                rows.Children.Add(BuildSwarmValueRow("SWARM II", "À jour", SwGreen));
                // One line per device the home screen would show as connected.
                foreach (SwarmSimDevice d in SwarmSimDevices())
                {
                    // Unplugged devices are skipped; when only fallback products were found, no
                    // device lines appear.
                    if (d == null || !d.Connected) continue;
                    string[] parts = SwarmTradeName(d.Name);
                    // The name is rebuilt from SwarmTradeName: "Kone Pro" becomes "KONE™ PRO", and
                    // a one-word name shows without a trailing space.
                    rows.Children.Add(BuildSwarmValueRow(parts[1].Length > 0 ? parts[0] + " " + parts[1] : parts[0], "Micrologiciel à jour", SwGreen));
                }
                rows.Children.Add(BuildSwarmSettingRow("MISES À JOUR AUTOMATIQUES", true, null));
                rows.Children.Add(new TextBlock
                {
                    Text = "Swarm II vérifie au démarrage les nouvelles versions du logiciel et du micrologiciel de chaque appareil branché.",
                    Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0)
                });
            }
            ((FrameworkElement)panel).MaxWidth = 760;
            ((FrameworkElement)panel).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ((FrameworkElement)panel).VerticalAlignment = VerticalAlignment.Top;
            // The panel goes in body row 1, below the tab strip.
            Grid.SetRow(panel, 1); body.Children.Add(panel);

            page.Children.Add(body);
            TrackSwarmScreen("reglages");
        }

        // AIDE : questions fréquentes du visiteur.
        private void RenderSwarmAide()
        {
            // Set before BeginSwarmGlobalPage so the sidebar marks the help page.
            swarmSimGlobal = "aide";
            Grid page = BeginSwarmGlobalPage("AIDE", "QUESTIONS FRÉQUENTES", null,
                "Quelques réponses rapides sur Swarm II. Un conseiller peut aussi vous en faire la démonstration sur place.");

            // Each entry is {question, answer}.
            string[][] faq = new string[][]
            {
                new string[] { "Mes réglages suivent-ils l'appareil ?", "Oui. Profils, éclairage et affectations sont enregistrés dans la mémoire de l'appareil : ils restent actifs sur un autre PC, même sans Swarm II." },
                new string[] { "Combien de profils puis-je garder ?", "Cinq profils par appareil, choisis depuis le menu en haut à droite de sa page." },
                new string[] { "Puis-je régler plusieurs appareils ?", "Oui. Tous les appareils SelriMex branchés au même PC apparaissent dans le gestionnaire d'appareil, chacun avec ses propres réglages." },
                new string[] { "À quoi servent les macros ?", "Une macro rejoue une suite de touches et de clics d'une seule pression. Elle se crée dans MACROS puis s'attribue à une touche dans Configuration." },
                new string[] { "Cette démonstration modifie-t-elle quelque chose ?", "Non. Tout ce que vous essayez ici est un aperçu : aucun réglage réel n'est modifié." }
            };

            // Vertical-only panning lets a touch drag scroll the answers.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly,
                Margin = new Thickness(24, 6, 24, 20)
            };
            Grid.SetRow(scroll, 1);
            StackPanel rows;
            UIElement panel = BuildSwarmPanel("QUESTIONS FRÉQUENTES", out rows);
            ((FrameworkElement)panel).MaxWidth = 860;
            ((FrameworkElement)panel).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            for (int i = 0; i < faq.Length; i++)
            {
                rows.Children.Add(new TextBlock { Text = faq[i][0], Foreground = Solid("#FFFFFF"), FontSize = 13, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 4) });
                rows.Children.Add(new TextBlock { Text = faq[i][1], Foreground = Solid(SwSubtitle), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
                // Separators go only between entries, with none after the last answer.
                if (i < faq.Length - 1) rows.Children.Add(new Border { Height = 1, Background = Solid(SwLine) });
            }
            scroll.Content = panel;
            page.Children.Add(scroll);
            // Recorded once per visit; re-rendering help right after itself is not counted again.
            TrackSwarmScreen("aide");
        }
    }
}
