/*
 * Handles kiosk exit by password, the salted password files under config, the restricted file ACLs
 * applied to them, and the persisted identity of this kiosk in config\store.json. TryAdminExit
 * checks the typed password against the admin and staff entries. A matching older-format entry is
 * rewritten as a v2 entry through a temp file, then ApplyRestrictiveAcl runs on it.
 * LoadKioskIdentity reads store.json with a small regex-based string extractor, and
 * SaveKioskIdentity writes it back under identityLock with hand-escaped JSON.
 * ProcessBootstrapIfPresent applies a one-shot bootstrap.json and then overwrites and deletes it.
 * ApplyBootstrapHubUrlIfPending saves the hub URL it left pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SysIO = System.IO;
using SysControls = System.Windows.Controls;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        private string dataDir;
        private string deviceToken;
        /// <summary>
        /// Persisted in store.json under the key "enseigne".
        /// </summary>
        private string enseigneName;
        private string kioskId;
        /// <summary>
        /// Persisted in store.json under the key "contentForce".
        /// </summary>
        private string lastContentForce;
        /// <summary>
        /// Set by ProcessBootstrapIfPresent and cleared by the next ApplyBootstrapHubUrlIfPending
        /// call, which saves it only if it is an https URL.
        /// </summary>
        private string pendingBootstrapHubUrl;
        /// <summary>
        /// Kept untrimmed when loaded, unlike the other identity fields.
        /// </summary>
        private string pendingNetDiag;
        private string publishToken;
        private string remoteUpdateUrl;

        /// <summary>Simule la sortie en renseignant le bon mot de passe.</summary>
        private void TryAdminExit()
        {
            // Lock state is refreshed before the check, so a lockout that has expired is lifted
            // before this attempt is judged.
            UpdateAdminLoginLockState();
            if (IsAdminLoginLocked())
            {
                return;
            }

            string password = GetAdminPasswordInput();
            PasswordEntry adminEntry = GetAdminPasswordEntry();
            PasswordEntry staffEntry = GetStaffPasswordEntry();

            // Both entries must be readable before any password is compared. A correct admin
            // password is still refused while the staff file is missing or malformed.
            if (!adminEntry.IsConfigured || !staffEntry.IsConfigured)
            {
                ShowAdminLoginConfigurationMissing();
                return;
            }

            // Admin is tested first, so a password that matches both entries exits the application
            // rather than minimizing it.
            if (VerifyPasswordEntry(password, adminEntry))
            {
                // The entry is migrated only after a successful check, because the plain password
                // is needed to build the new v2 entry.
                MigratePasswordEntryIfLegacy(password, adminEntry);
                ExitApplication();
                return;
            }

            // A staff password only minimizes the kiosk. Feedback and input are cleared first so
            // the next person at the screen sees an empty field.
            if (VerifyPasswordEntry(password, staffEntry))
            {
                MigratePasswordEntryIfLegacy(password, staffEntry);
                adminFeedback.Text = "";
                ClearAdminPasswordInput();
                SetAdminPasswordVisibility(false);
                MinimizeKiosk();
                return;
            }

            ShowAdminLoginIncorrectPassword();
        }

        private PasswordEntry GetAdminPasswordEntry()
        {
            return LoadPasswordEntry("admin.sha256");
        }

        private PasswordEntry GetStaffPasswordEntry()
        {
            return LoadPasswordEntry("staff.sha256");
        }

        /// <summary>
        /// Accepts three on-disk formats: "v2:iterations:saltHex:hashHex", "saltHex:hashHex", and a
        /// bare 64-character hex hash. Any unreadable or malformed file yields an entry with a null
        /// Salt and an empty HashHex, carrying SourcePath so callers can still log or rewrite it.
        /// The method never throws.
        /// </summary>
        private PasswordEntry LoadPasswordEntry(string fileName)
        {
            string path = Path.Combine(dataDir, "config", fileName);
            PasswordEntry result = new PasswordEntry { Salt = null, HashHex = "", SourcePath = path };
            try
            {
                if (!File.Exists(path))
                {
                    LogLine("[BellaDex] LoadPasswordEntry : fichier introuvable " + path);
                    return result;
                }
                string stored = File.ReadAllText(path).Trim();
                if (stored.Length == 0)
                {
                    LogLine("[BellaDex] LoadPasswordEntry : hash vide " + path);
                    return result;
                }

                // Example: "v2:100000:" plus 32 hex digits plus ":" plus 64 hex digits splits into
                // 4 parts. It gives a 16-byte salt, an upper-cased 64-digit hash and 100000
                // iterations. Zero or negative iterations, or a fifth ':'-separated part, are
                // rejected.
                if (stored.StartsWith("v2:", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = stored.Split(':');
                    if (parts.Length == 4)
                    {
                        if (int.TryParse(parts[1], out int iterations) && iterations > 0 &&
                            parts[2].Length == 32 && IsHexString(parts[2], 32) &&
                            parts[3].Length == 64 && IsHexString(parts[3], 64))
                        {
                            result.Salt = HexToBytes(parts[2]);
                            result.HashHex = parts[3].ToUpperInvariant();
                            result.Iterations = iterations;
                            return result;
                        }
                    }

                    LogLine("[BellaDex] LoadPasswordEntry : format v2 invalide " + path);
                    return result;
                }

                // Only the first ':' separates salt from hash. The salt must decode to exactly 16
                // bytes, so a 32-digit hex salt is required here as in v2.
                int sep = stored.IndexOf(':');
                if (sep >= 0)
                {
                    string saltHex = stored.Substring(0, sep).Trim();
                    string hash = stored.Substring(sep + 1).Trim();
                    byte[] salt = HexToBytes(saltHex);
                    if (salt.Length != 16 || !IsHexString(hash, 64))
                    {
                        LogLine("[BellaDex] LoadPasswordEntry : format salte invalide " + path);
                        return result;
                    }
                    result.Salt = salt;
                    result.HashHex = hash.ToUpperInvariant();
                }
                else
                {
                    if (!IsHexString(stored, 64))
                    {
                        LogLine("[BellaDex] LoadPasswordEntry : format legacy invalide " + path);
                        return result;
                    }
                    // Hashes are stored upper-cased so the comparison in VerifyPasswordEntry
                    // matches the case of the hex that the hashing helpers return.
                    result.HashHex = stored.ToUpperInvariant();
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] LoadPasswordEntry : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Hashes the candidate the way the stored entry was made: PBKDF2 for v2, plain Sha256 for
        /// IsLegacy, Sha256WithSalt otherwise. It then compares the hex strings with
        /// FixedTimeEquals. An unconfigured entry returns false without hashing.
        /// </summary>
        private bool VerifyPasswordEntry(string password, PasswordEntry entry)
        {
            if (!entry.IsConfigured)
            {
                return false;
            }

            string candidate;
            if (entry.IsV2)
            {
                candidate = Pbkdf2Hex(entry.Salt, password, entry.Iterations);
            }
            else if (entry.IsLegacy)
            {
                candidate = Sha256(password);
            }
            else
            {
                candidate = Sha256WithSalt(entry.Salt, password);
            }

            return FixedTimeEquals(entry.HashHex, candidate);
        }

        /// <summary>
        /// v2 entries and entries without a SourcePath are left as they are. Failures are only
        /// logged, so a failed rewrite never blocks the login that triggered it.
        /// </summary>
        private void MigratePasswordEntryIfLegacy(string password, PasswordEntry entry)
        {
            if (!entry.IsConfigured || entry.IsV2 || string.IsNullOrWhiteSpace(entry.SourcePath))
            {
                return;
            }
            try
            {
                string migrated = EncodePasswordEntry(password);
                // The new entry is written to a sibling .tmp file first, then swapped in.
                // File.Replace is used when the target exists and File.Move when it does not, so
                // the original is not left half-written.
                string tempPath = entry.SourcePath + ".tmp";
                File.WriteAllText(tempPath, migrated, Encoding.ASCII);
                if (File.Exists(entry.SourcePath))
                {
                    File.Replace(tempPath, entry.SourcePath, null);
                }
                else
                {
                    File.Move(tempPath, entry.SourcePath);
                }
                ApplyRestrictiveAcl(entry.SourcePath);
                LogLine("[BellaDex] Mot de passe migre vers PBKDF2 v2 : " + Path.GetFileName(entry.SourcePath));
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] MigratePasswordEntryIfLegacy : " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a password entry pushed by the hub (a ready entry, never a plain password) to
        /// config\fileName. The entry must be one LoadPasswordEntry accepts, checked on the temp
        /// file before the swap, so a malformed push never replaces a working password. The value
        /// is never logged.
        /// </summary>
        private bool ApplyPushedPasswordEntry(string fileName, string pushedValue)
        {
            string path = Path.Combine(dataDir, "config", fileName);
            string tempPath = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(tempPath, SafeTrim(pushedValue), Encoding.ASCII);
                // Path.Combine with fileName + ".tmp" gives the same temp path written above, so
                // the pushed text goes through the same parser as a real password file before it
                // can replace one.
                if (!LoadPasswordEntry(fileName + ".tmp").IsConfigured)
                {
                    try { File.Delete(tempPath); }
                    catch { }
                    LogLine("[BellaDex] Reinitialisation distante refusee : entree invalide pour " + fileName + ".");
                    return false;
                }
                // Same temp-file swap as the migration, then the restrictive ACL again.
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
                ApplyRestrictiveAcl(path);
                // The file is read back after the swap and ACL change, so the return value
                // reflects what the next login will actually load.
                bool applied = LoadPasswordEntry(fileName).IsConfigured;
                LogLine("[BellaDex] Reinitialisation distante du mot de passe " + fileName
                    + (applied ? " appliquee." : " ecrite mais illisible."));
                return applied;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { }
                LogLine("[BellaDex] ApplyPushedPasswordEntry : " + ex.Message);
                return false;
            }
        }

        private void ApplyPasswordFileAcls()
        {
            ApplyRestrictiveAcl(Path.Combine(dataDir, "config", "admin.sha256"));
            ApplyRestrictiveAcl(Path.Combine(dataDir, "config", "staff.sha256"));
        }

        /// <summary>
        /// Turns off inheritance, removes every explicit rule, then grants full control to
        /// Administrators and SYSTEM, and read/execute to Users. The current user gets data and
        /// attribute read/write and ReadPermissions, without delete or permission-change rights. A
        /// missing file is skipped and any error is only logged.
        /// </summary>
        private static void ApplyRestrictiveAcl(string filePath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                {
                    return;
                }
                FileSecurity security = fileInfo.GetAccessControl();
                // Passing (true, false) blocks inheritance and drops the inherited rules rather
                // than copying them, so only the rules added below remain.
                security.SetAccessRuleProtection(true, false);
                AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
                // Rules are walked from the end because each RemoveAccessRuleAll changes the
                // security object the collection was read from.
                for (int i = rules.Count - 1; i >= 0; i--)
                {
                    if (rules[i] is FileSystemAccessRule rule)
                    {
                        security.RemoveAccessRuleAll(rule);
                    }
                }

                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadAndExecute,
                    AccessControlType.Allow));
                SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
                if (currentUser != null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(
                        currentUser,
                        FileSystemRights.ReadData |
                        FileSystemRights.WriteData |
                        FileSystemRights.AppendData |
                        FileSystemRights.ReadExtendedAttributes |
                        FileSystemRights.WriteExtendedAttributes |
                        FileSystemRights.ReadAttributes |
                        FileSystemRights.WriteAttributes |
                        FileSystemRights.ReadPermissions,
                        AccessControlType.Allow));
                }

                fileInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ApplyRestrictiveAcl : " + ex.Message);
            }
        }

        // --- Identite et synchronisation par borne ---

        // Set when store.json exists but could not be read at start: this session saves nothing
        // over it, so its identity, store name, tokens and policy are there at the next start.
        private bool kioskIdentityUnreadable;

        /// <summary>
        /// Single source for the store.json path, shared by load, save and the unreadable check in
        /// LoadKioskIdentity.
        /// </summary>
        private string GetStoreIdentityPath()
        {
            return Path.Combine(dataDir, "config", "store.json");
        }

        /// <summary>Charge l'identitee persistee de cette borne ; en produit une au premier demarrage.</summary>
        private void LoadKioskIdentity()
        {
            try
            {
                string path = GetStoreIdentityPath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    // Each key is read on its own, so a store.json missing some keys still loads
                    // the rest and leaves the missing fields at their current values.
                    if (TryExtractJsonString(json, "kioskId", out var id)) kioskId = SafeTrim(id);
                    if (TryExtractJsonString(json, "storeName", out var sn)) storeName = SafeTrim(sn);
                    if (TryExtractJsonString(json, "enseigne", out var ens)) enseigneName = SafeTrim(ens);
                    if (TryExtractJsonString(json, "autostartOverride", out var au)) autostartOverride = SafeTrim(au);
                    if (TryExtractJsonString(json, "contentForce", out var cf)) lastContentForce = SafeTrim(cf);
                    if (TryExtractJsonString(json, "staffRemoved", out var sr))
                    {
                        // staffRemoved is a comma-joined list. Example: " a, ,b" gives the keys
                        // "a" and "b", since empty and blank pieces are dropped.
                        staffRemovedKeys.Clear();
                        foreach (string k in SafeTrim(sr).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string key = k.Trim();
                            if (key.Length > 0) staffRemovedKeys.Add(key);
                        }
                    }
                    if (TryExtractJsonString(json, "contentVersion", out var ver)) appliedContentVersion = SafeTrim(ver);
                    if (TryExtractJsonString(json, "publishToken", out var pt)) publishToken = SafeTrim(pt);
                    if (TryExtractJsonString(json, "deviceToken", out var dt)) deviceToken = SafeTrim(dt);
                    if (TryExtractJsonString(json, "pendingNetDiag", out var pd)) pendingNetDiag = pd ?? "";
                    if (TryExtractJsonString(json, "lastRunVersion", out var lrv)) lastRunVersion = SafeTrim(lrv);
                    if (TryExtractJsonString(json, "hubPolicy", out var hp))
                    {
                        hubPolicy.Clear();
                        // hubPolicy is "key=value;key=value" with values encoded by
                        // EncodePolicyValue. The key ends at the first '=', and an entry that
                        // starts with '=' or has none is skipped.
                        foreach (string entry in SafeTrim(hp).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int ei = entry.IndexOf('=');
                            if (ei > 0)
                            {
                                string ek = entry.Substring(0, ei).Trim();
                                string ev = DecodePolicyValue(entry.Substring(ei + 1).Trim());
                                if (ek.Length > 0) hubPolicy[ek] = ev;
                            }
                        }
                        // Overrides are applied only when a hubPolicy key is present, right after
                        // the dictionary is rebuilt from the file.
                        ApplyHubSettingsOverrides();
                    }
                    if (TryExtractJsonString(json, "appliedAssets", out var aa))
                    {
                        // appliedAssets uses the same "key=value;..." layout as hubPolicy but
                        // stores values without encoding, as SerializeAppliedAssets writes them.
                        appliedAssets.Clear();
                        foreach (string entry in SafeTrim(aa).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int ei = entry.IndexOf('=');
                            if (ei > 0)
                            {
                                string ek = entry.Substring(0, ei).Trim();
                                string ev = entry.Substring(ei + 1).Trim();
                                if (ek.Length > 0) appliedAssets[ek] = ev;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] LoadKioskIdentity : " + ex.Message);
                // The file is treated as unreadable only if it exists and no kioskId was recovered
                // before the failure. A failure after kioskId was parsed leaves saving enabled.
                kioskIdentityUnreadable = string.IsNullOrEmpty(kioskId) && File.Exists(GetStoreIdentityPath());
            }

            // Identity and device token are generated after loading so an unreadable or partial
            // store.json still yields a usable identity; the file is saved only if something was
            // created, and never over a store.json that could not be read.
            bool changed = false;
            if (string.IsNullOrEmpty(kioskId))
            {
                kioskId = Guid.NewGuid().ToString("N");
                changed = true;
                Log("Nouvelle identite borne generee : kioskId=" + kioskId);
            }
            if (string.IsNullOrEmpty(deviceToken))
            {
                // Two GUIDs in "N" form give a 64-character hex token.
                deviceToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                changed = true;
            }
            if (changed) SaveKioskIdentity();
            Log("Demarrage borne — magasin=\"" + (string.IsNullOrEmpty(storeName) ? "(non defini)" : storeName) + "\" kioskId=" + kioskId);
        }

        private void SaveKioskIdentity()
        {
            lock (identityLock) { SaveKioskIdentityLocked(); }
        }

        private void SaveKioskIdentityLocked()
        {
            // While the flag is set, every save in this session is skipped, including the one
            // LoadKioskIdentity triggers after generating an identity.
            if (kioskIdentityUnreadable) return;
            try
            {
                string folder = Path.Combine(dataDir, "config");
                Directory.CreateDirectory(folder);
                // Every persisted field is written on each save, in this fixed order, as one JSON
                // object of string values that TryExtractJsonString can read back.
                string json =
                    "{\n" +
                    "  \"kioskId\": \"" + JsonEscape(kioskId) + "\",\n" +
                    "  \"storeName\": \"" + JsonEscape(storeName) + "\",\n" +
                    "  \"enseigne\": \"" + JsonEscape(enseigneName) + "\",\n" +
                    "  \"autostartOverride\": \"" + JsonEscape(autostartOverride) + "\",\n" +
                    "  \"contentForce\": \"" + JsonEscape(lastContentForce) + "\",\n" +
                    "  \"staffRemoved\": \"" + JsonEscape(string.Join(",", new List<string>(staffRemovedKeys))) + "\",\n" +
                    "  \"contentVersion\": \"" + JsonEscape(appliedContentVersion) + "\",\n" +
                    "  \"publishToken\": \"" + JsonEscape(publishToken) + "\",\n" +
                    "  \"hubPolicy\": \"" + JsonEscape(SerializeHubPolicy()) + "\",\n" +
                    "  \"appliedAssets\": \"" + JsonEscape(SerializeAppliedAssets()) + "\",\n" +
                    "  \"deviceToken\": \"" + JsonEscape(deviceToken) + "\",\n" +
                    "  \"pendingNetDiag\": \"" + JsonEscape(pendingNetDiag ?? "") + "\",\n" +
                    "  \"lastRunVersion\": \"" + JsonEscape(lastRunVersion ?? "") + "\"\n" +
                    "}";
                string path = GetStoreIdentityPath();
                string tmp = path + ".tmp";
                // Written as UTF-8 without a byte order mark, then swapped in through a .tmp file
                // like the password files.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] SaveKioskIdentity : " + ex.Message);
            }
        }

        /// <summary>
        /// Values are base64-encoded so a ';' or '=' inside a policy value cannot break the
        /// key=value;... layout. Keys are written as they are.
        /// </summary>
        private string SerializeHubPolicy()
        {
            var sb = new StringBuilder();
            foreach (var kv in hubPolicy)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(EncodePolicyValue(kv.Value));
            }
            return sb.ToString();
        }

        private static string EncodePolicyValue(string value)
        {
            // Example: "on" becomes the bytes 6F 6E, then base64 "b24=", then "b64:b24" once the
            // padding is trimmed.
            return "b64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")).TrimEnd('=');
        }

        /// <summary>
        /// Restores the '=' padding to a multiple of 4 before decoding. Example: "b64:b24" pads to
        /// "b24=" and decodes to "on". Invalid base64 gives "", and a value without the "b64:"
        /// prefix is returned unchanged.
        /// </summary>
        private static string DecodePolicyValue(string stored)
        {
            if (stored != null && stored.StartsWith("b64:", StringComparison.Ordinal))
            {
                string padded = stored.Substring(4);
                while (padded.Length % 4 != 0) padded += "=";
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(padded)); }
                catch { return ""; }
            }
            return stored ?? "";
        }

        private string SerializeAppliedAssets()
        {
            var sb = new StringBuilder();
            foreach (var kv in appliedAssets)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        private static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            string escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            StringBuilder sb = null;
            for (int i = 0; i < escaped.Length; i++)
            {
                char c = escaped[i];
                if (c < ' ')
                {
                    if (sb == null) sb = new StringBuilder(escaped.Substring(0, i));
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else if (sb != null)
                {
                    sb.Append(c);
                }
            }
            return sb == null ? escaped : sb.ToString();
        }

        /// <summary>Renseigne remoteUpdateUrl depuis bootstrap.json (via ProcessBootstrapIfPresent) et le persiste immediatement.</summary>
        private void ApplyBootstrapHubUrlIfPending()
        {
            // The pending value is cleared before validation, so a rejected or already-current URL
            // is not retried later in this session.
            string value = SafeTrim(pendingBootstrapHubUrl);
            pendingBootstrapHubUrl = null;
            if (string.IsNullOrEmpty(value)) return;

            // Only https URLs are accepted from bootstrap. Anything else is logged and dropped
            // without changing the current hub settings.
            if (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Log("URL du hub (bootstrap) ignoree, https:// requis : " + value);
                return;
            }
            // An identical URL, compared case-insensitively, leaves the config untouched and skips
            // the save.
            if (string.Equals(SafeTrim(remoteUpdateUrl), value, StringComparison.OrdinalIgnoreCase)) return;

            remoteUpdateUrl = value;
            // Setting a hub URL from bootstrap also turns remote updates on before the admin
            // config is saved.
            remoteUpdateEnabled = true;
            try
            {
                SaveAdminConfig();
                Log("URL du hub pre-remplie a l'installation et enregistree : " + value);
            }
            catch (Exception ex)
            {
                Log("ApplyBootstrapHubUrlIfPending : " + ex.Message);
            }
        }

        /// <summary>Premier demarrage : si un fichier bootstrap.json est present, l'applique puis le detruit.</summary>
        private void ProcessBootstrapIfPresent()
        {
            string path = Path.Combine(dataDir, "config", "bootstrap.json");
            if (!File.Exists(path)) return;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);

                // Password fields are optional and are used only when non-empty. Names and the
                // device token must be non-blank to override the loaded values.
                string adminPwd; if (!TryExtractJsonString(json, "adminPassword", out adminPwd)) adminPwd = null;
                string staffPwd; if (!TryExtractJsonString(json, "staffPassword", out staffPwd)) staffPwd = null;
                string store; bool newIdentity = false;
                if (TryExtractJsonString(json, "storeName", out store) && !string.IsNullOrWhiteSpace(store)) { storeName = SafeTrim(store); newIdentity = true; }
                string ens; if (TryExtractJsonString(json, "enseigne", out ens) && !string.IsNullOrWhiteSpace(ens)) { enseigneName = SafeTrim(ens); newIdentity = true; }
                string devTok; if (TryExtractJsonString(json, "deviceToken", out devTok) && !string.IsNullOrWhiteSpace(devTok)) { deviceToken = SafeTrim(devTok); newIdentity = true; }
                // The hub URL is only stored as pending here. ApplyBootstrapHubUrlIfPending
                // validates and saves it later.
                string hubUrl; if (TryExtractJsonString(json, "hubUrl", out hubUrl) && !string.IsNullOrWhiteSpace(hubUrl)) pendingBootstrapHubUrl = SafeTrim(hubUrl);

                // Les noms et le jeton machine voyagent dans store.json : on le re-enregistre ici.
                if (newIdentity) SaveKioskIdentity();

                bool wroteSomething = false;
                string folder = Path.Combine(dataDir, "config");
                Directory.CreateDirectory(folder);

                if (!string.IsNullOrEmpty(adminPwd))
                {
                    string admPath = Path.Combine(folder, "admin.sha256");
                    // Each plain bootstrap password is stored only as the entry
                    // EncodePasswordEntry produces, then the restrictive ACL is applied.
                    File.WriteAllText(admPath, EncodePasswordEntry(adminPwd), new UTF8Encoding(false));
                    ApplyRestrictiveAcl(admPath);
                    wroteSomething = true;
                }
                if (!string.IsNullOrEmpty(staffPwd))
                {
                    string stfPath = Path.Combine(folder, "staff.sha256");
                    File.WriteAllText(stfPath, EncodePasswordEntry(staffPwd), new UTF8Encoding(false));
                    ApplyRestrictiveAcl(stfPath);
                    wroteSomething = true;
                }

                // Destruction douce : on écrase puis on supprime.
                try
                {
                    // The file is overwritten in place with zero bytes covering at least 4096
                    // bytes or its full length, whichever is larger, before deletion. If the
                    // overwrite fails, deletion is still attempted.
                    int overwriteLength = (int)Math.Max(4096, new FileInfo(path).Length);
                    byte[] pad = new byte[overwriteLength];
                    using (FileStream fsWrite = new FileStream(path, FileMode.Open, FileAccess.Write))
                    {
                        fsWrite.Write(pad, 0, pad.Length);
                        fsWrite.Flush();
                    }
                }
                catch { /* si on ne peut pas écraser, on supprime quand même */ }
                try { File.Delete(path); }
                catch (Exception ex) { Log("ProcessBootstrapIfPresent : suppression bootstrap.json impossible : " + ex.Message); }

                if (wroteSomething) Log("Bootstrap applique : hashes admin/staff generes et fichier bootstrap detruit.");
            }
            catch (Exception ex)
            {
                Log("ProcessBootstrapIfPresent : " + ex.Message);
            }
        }

        private static bool TryExtractJsonString(string json, string key, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"";
            Match m = Regex.Match(json, pattern);
            if (!m.Success) return false;
            string raw = m.Groups[1].Value;
            StringBuilder sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char n = raw[i + 1];
                    switch (n)
                    {
                        case '"': sb.Append('"'); i++; break;
                        case '\\': sb.Append('\\'); i++; break;
                        case '/': sb.Append('/'); i++; break;
                        case 'b': sb.Append('\b'); i++; break;
                        case 'f': sb.Append('\f'); i++; break;
                        case 'n': sb.Append('\n'); i++; break;
                        case 'r': sb.Append('\r'); i++; break;
                        case 't': sb.Append('\t'); i++; break;
                        case 'u':
                            if (i + 5 < raw.Length)
                            {
                                string hex = raw.Substring(i + 2, 4);
                                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                {
                                    sb.Append((char)code);
                                    i += 5;
                                }
                                else
                                {
                                    sb.Append(c);
                                }
                            }
                            else
                            {
                                sb.Append(c);
                            }
                            break;
                        // For an unknown escape, the backslash is kept and i is not advanced, so
                        // the next character is copied on the next pass. Example: \x stays \x.
                        default:
                            sb.Append(c);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            value = sb.ToString();
            return true;
        }

        /// <summary>
        /// Brushes are cached by their exact hex string and frozen, which makes them immutable and
        /// shareable across threads. "#FFF" and "#FFFFFF" are cached as separate entries.
        /// </summary>
        private static Brush Solid(string hex)
        {
            if (_brushCache.TryGetValue(hex, out Brush cached)) return cached;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            _brushCache[hex] = brush;
            return brush;
        }

        /// <summary>
        /// Normalizes any color WPF can parse to "#RRGGBB" with upper-case hex and drops alpha.
        /// Example: "Red" gives "#FF0000", and "#80FF0000" also gives "#FF0000". Unparseable input
        /// returns fallback.
        /// </summary>
        private static string ValidateHexColor(string value, string fallback)
        {
            string trimmed = SafeTrim(value);
            try
            {
                Color color = (Color)ColorConverter.ConvertFromString(trimmed);
                return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ValidateHexColor : " + ex.Message);
                return fallback;
            }
        }

        private static Brush SolidWithAlpha(string hex, byte alpha)
        {
            // The '|' separator keeps these keys apart from the plain hex keys in the shared
            // cache. Example: "#FF0000" with alpha 128 is cached under "#FF0000|128".
            string key = hex + "|" + alpha;
            if (_brushCache.TryGetValue(key, out Brush cached)) return cached;
            var color = (Color)ColorConverter.ConvertFromString(hex);
            color.A = alpha;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            _brushCache[key] = brush;
            return brush;
        }
    }
}
