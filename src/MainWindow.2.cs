/*
 * Manages the admin editor's list of audio tracks and converts audio demo data between arrays and
 * text. Tracks live in adminAudioTracks. They are loaded from an array with unusable entries
 * dropped and blank titles or descriptions filled with defaults. The pick, replace and remove
 * actions edit them; each successful edit marks the form dirty and refreshes the track editor and
 * the preview. An imported file must pass the size check, then a playback probe that opens it in a
 * MediaPlayer while pumping a nested dispatcher frame, before it is copied into audioDir. Helpers
 * also fill and look up product keys, write edited values onto a product, and parse or serialize
 * "title|file|description" lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using Shapes = System.Windows.Shapes;
using Timer = System.Timers.Timer;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Status line for admin messages; every write is null-checked, so the actions still work
        /// when it is not set.
        /// </summary>
        private TextBlock adminStatus;
        /// <summary>
        /// Folder that picked audio files are copied into, and the base folder for relative track
        /// file names when a path cannot be resolved another way.
        /// </summary>
        private string audioDir;

        /// <summary>
        /// Replaces the editor list with new AudioDemo objects built from the given array, so later
        /// edits change those objects and not the ones passed in. Null entries and entries without
        /// a file name are skipped, and a null array just empties the list. Default titles are
        /// numbered by the tracks already kept: for [untitled A, null, untitled B] the titles
        /// become "Demo audio 1" and "Demo audio 2", because Count is read before each Add.
        /// </summary>
        private void SetAdminAudioTracks(AudioDemo[] demos)
        {
            adminAudioTracks.Clear();

            if (demos != null)
            {
                for (int i = 0; i < demos.Length; i++)
                {
                    AudioDemo demo = demos[i];
                    if (demo == null || string.IsNullOrWhiteSpace(demo.FileName))
                    {
                        continue;
                    }

                    adminAudioTracks.Add(new AudioDemo(
                        DefaultIfBlank(demo.Title, "Demo audio " + (adminAudioTracks.Count + 1)),
                        demo.FileName,
                        DefaultIfBlank(demo.Description, "Audio local")));
                }
            }

            RefreshAdminAudioTracksEditor();
        }

        /// <summary>
        /// Returns new AudioDemo objects for the current editor tracks, with the same filtering and
        /// defaults as SetAdminAudioTracks. The numbering in default titles uses the count of
        /// tracks kept so far, not the list index.
        /// </summary>
        private AudioDemo[] GetAdminAudioTracksSnapshot()
        {
            List<AudioDemo> tracks = new List<AudioDemo>();
            for (int i = 0; i < adminAudioTracks.Count; i++)
            {
                AudioDemo demo = adminAudioTracks[i];
                if (demo == null || string.IsNullOrWhiteSpace(demo.FileName))
                {
                    continue;
                }

                tracks.Add(new AudioDemo(
                    DefaultIfBlank(demo.Title, "Demo audio " + (tracks.Count + 1)),
                    demo.FileName,
                    DefaultIfBlank(demo.Description, "Audio local")));
            }

            return tracks.ToArray();
        }

        /// <summary>
        /// Tries three sources in order: ResolveAudioPath, then the stored name as is if it is
        /// already rooted, then the name combined with audioDir. It returns "" when there is no
        /// file name.
        /// </summary>
        private string GetAdminAudioTrackFullPath(AudioDemo demo)
        {
            if (demo == null || string.IsNullOrWhiteSpace(demo.FileName))
            {
                return "";
            }

            string resolved = ResolveAudioPath(demo.FileName);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }

            if (Path.IsPathRooted(demo.FileName))
            {
                return demo.FileName;
            }

            return Path.GetFullPath(Path.Combine(audioDir, demo.FileName));
        }

        /// <summary>
        /// Gives the name shown for a track. It falls back to the stored value when
        /// Path.GetFileName yields nothing, as for a value ending in a separator such as "clips/".
        /// </summary>
        private string GetAdminAudioTrackFileName(AudioDemo demo)
        {
            if (demo == null || string.IsNullOrWhiteSpace(demo.FileName))
            {
                return "Aucun fichier";
            }

            string fileName = Path.GetFileName(demo.FileName);
            return string.IsNullOrWhiteSpace(fileName) ? demo.FileName : fileName;
        }

        /// <summary>
        /// Compares the resolved path with currentAudioPath, ignoring case. A track whose path
        /// cannot be resolved, or any track while nothing is loaded, counts as not playing.
        /// </summary>
        private bool IsAdminAudioTrackPlaying(AudioDemo demo)
        {
            string path = demo == null ? null : ResolveAudioPath(demo.FileName);
            return !string.IsNullOrWhiteSpace(path)
                && !string.IsNullOrWhiteSpace(currentAudioPath)
                && string.Equals(path, currentAudioPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops playback if this track is the one playing, otherwise plays a copy with defaulted
        /// texts. Only the play branch refreshes the editor here.
        /// </summary>
        private void ToggleAdminAudioTrack(AudioDemo demo)
        {
            if (demo == null)
            {
                return;
            }

            if (IsAdminAudioTrackPlaying(demo))
            {
                StopAudio();
                return;
            }

            PlayAudio(new AudioDemo(
                DefaultIfBlank(demo.Title, "Demo audio"),
                demo.FileName,
                DefaultIfBlank(demo.Description, "Audio local")));
            RefreshAdminAudioTracksEditor();
        }

        /// <summary>
        /// Runs the import steps in order: file picker, size check, playback probe, title prompt,
        /// then copy and add. Any failed check or cancel returns before a file is copied. Because
        /// the size check comes first, an oversized file is never opened by the probe.
        /// </summary>
        private void AddAdminAudioTrackFromPicker()
        {
            string source = ChooseAdminAudioFile();
            if (string.IsNullOrWhiteSpace(source))
            {
                return;
            }

            string sizeError;
            if (!ValidateAssetSizeForImport(source, audioDir, out sizeError))
            {
                if (adminStatus != null)
                {
                    adminStatus.Text = sizeError;
                }
                ShowAdminToast(sizeError, false);
                return;
            }

            if (!ValidateAudioFileForAdmin(source))
            {
                ShowUnsupportedAudioMessage();
                return;
            }

            string defaultTitle = Path.GetFileNameWithoutExtension(source);
            string title = PromptAdminAudioTrackTitle(defaultTitle);
            // A null title means the prompt was cancelled. A blank title from the prompt has
            // already been replaced by defaultTitle.
            if (title == null)
            {
                return;
            }

            try
            {
                string adminName = DefaultIfBlank(adminNameBox == null ? null : adminNameBox.Text, "audio");
                // The stored track keeps the file name returned by the copy, not the source path.
                // The copy uses a slug of the admin name box, or "audio" when it is blank.
                string fileName = CopyAssetFile(source, audioDir, Slug(adminName));
                adminAudioTracks.Add(new AudioDemo(
                    DefaultIfBlank(title, defaultTitle),
                    fileName,
                    "Audio local"));
                MarkAdminFormDirty();
                RefreshAdminAudioTracksEditor();
                RefreshAdminPreview();
                if (adminStatus != null)
                {
                    adminStatus.Text = "Piste audio ajoutee.";
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] AddAdminAudioTrackFromPicker : " + ex.Message);
                if (adminStatus != null)
                {
                    adminStatus.Text = ex.Message;
                }
                // Size-limit errors raised during the copy are shown word for word; any other
                // error gets a generic toast, while the status line still shows the raw message.
                ShowAdminToast(IsAssetSizeLimitMessage(ex.Message) ? ex.Message : "Ajout audio impossible", false);
            }
        }

        /// <summary>
        /// Goes through the same pick, size and probe checks as adding, but changes the given demo
        /// object in place. The entry already in adminAudioTracks is therefore updated without
        /// being replaced.
        /// </summary>
        private void ReplaceAdminAudioTrackFile(AudioDemo demo)
        {
            if (demo == null)
            {
                return;
            }

            string source = ChooseAdminAudioFile();
            if (string.IsNullOrWhiteSpace(source))
            {
                return;
            }

            string sizeError;
            if (!ValidateAssetSizeForImport(source, audioDir, out sizeError))
            {
                if (adminStatus != null)
                {
                    adminStatus.Text = sizeError;
                }
                ShowAdminToast(sizeError, false);
                return;
            }

            if (!ValidateAudioFileForAdmin(source))
            {
                ShowUnsupportedAudioMessage();
                return;
            }

            try
            {
                string adminName = DefaultIfBlank(adminNameBox == null ? null : adminNameBox.Text, "audio");
                string fileName = CopyAssetFile(source, audioDir, Slug(adminName));
                demo.FileName = fileName;
                // An existing title is kept; only a blank one is taken from the new source file's
                // name.
                if (string.IsNullOrWhiteSpace(demo.Title))
                {
                    demo.Title = Path.GetFileNameWithoutExtension(source);
                }
                demo.Description = DefaultIfBlank(demo.Description, "Audio local");
                MarkAdminFormDirty();
                RefreshAdminAudioTracksEditor();
                RefreshAdminPreview();
                if (adminStatus != null)
                {
                    adminStatus.Text = "Fichier audio remplace.";
                }
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ReplaceAdminAudioTrackFile : " + ex.Message);
                if (adminStatus != null)
                {
                    adminStatus.Text = ex.Message;
                }
                ShowAdminToast(IsAssetSizeLimitMessage(ex.Message) ? ex.Message : "Remplacement audio impossible", false);
            }
        }

        /// <summary>
        /// Asks for confirmation, then stops any playback and removes the demo by reference from
        /// the editor list.
        /// </summary>
        private void RemoveAdminAudioTrack(AudioDemo demo)
        {
            if (demo == null)
            {
                return;
            }

            MessageBoxResult result = System.Windows.MessageBox.Show(this,
                "Supprimer cette piste ?",
                "Pistes audio",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Playback is stopped whichever track is playing, not only when it is the one being
            // removed.
            StopAudio();
            adminAudioTracks.Remove(demo);
            MarkAdminFormDirty();
            RefreshAdminAudioTracksEditor();
            RefreshAdminPreview();
            if (adminStatus != null)
            {
                adminStatus.Text = "Piste audio supprimee.";
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. The "all files" filter
        /// lets any file through, so the later probe is what rejects files that cannot be played.
        /// </summary>
        private string ChooseAdminAudioFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Audio|*.mp3;*.wav;*.flac;*.m4a|Tous les fichiers|*.*";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;

            bool? result = dialog.ShowDialog(this);
            return result == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Shows a borderless modal window built in code and returns the entered title. It returns
        /// null on Cancel or Escape, and defaultTitle when the box is left blank.
        /// </summary>
        private string PromptAdminAudioTrackTitle(string defaultTitle)
        {
            Window dialog = new Window();
            dialog.Owner = this;
            dialog.Width = 420;
            dialog.SizeToContent = SizeToContent.Height;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.WindowStyle = WindowStyle.None;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.ShowInTaskbar = false;
            dialog.Background = Solid("#FCFAFF");

            Border shell = new Border();
            shell.Background = Solid("#FCFAFF");
            shell.BorderBrush = Solid("#E5D9F4");
            shell.BorderThickness = new Thickness(1);
            shell.CornerRadius = new CornerRadius(12);
            shell.Padding = new Thickness(22);
            dialog.Content = shell;

            StackPanel panel = new StackPanel();
            shell.Child = panel;

            TextBlock title = new TextBlock();
            title.Text = "Ajouter une piste audio";
            title.Foreground = Solid("#21194D");
            title.FontSize = 18;
            title.FontWeight = FontWeights.Bold;
            panel.Children.Add(title);

            TextBlock label = BuildFieldLabel("Titre de la piste", false);
            label.Margin = new Thickness(0, 16, 0, 5);
            panel.Children.Add(label);

            TextBox titleBox = BuildAdminTextBox(40, false);
            titleBox.Text = DefaultIfBlank(defaultTitle, "Demo audio");
            panel.Children.Add(titleBox);

            StackPanel buttons = new StackPanel();
            buttons.Orientation = System.Windows.Controls.Orientation.Horizontal;
            buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            buttons.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(buttons);

            Button cancel = BuildActionButton(
                "Annuler",
                "#FFFFFF",
                DefaultButtonGradientStartColor);
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += delegate
            {
                // Setting DialogResult on a window opened with ShowDialog closes it, so no
                // explicit Close call is needed.
                dialog.DialogResult = false;
            };
            buttons.Children.Add(cancel);

            Button ok = BuildActionButton(
                "Ajouter",
                DefaultButtonGradientStartColor,
                "#FFFFFF");
            ok.Click += delegate
            {
                dialog.DialogResult = true;
            };
            buttons.Children.Add(ok);

            // Focus and select-all wait for Loaded so they act on the control once it is shown;
            // typing then replaces the suggested title.
            titleBox.Loaded += delegate
            {
                titleBox.Focus();
                titleBox.SelectAll();
            };
            titleBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Enter confirms and Escape cancels straight from the text box; Handled stops the
                // key from reaching other handlers.
                if (e.Key == Key.Return)
                {
                    dialog.DialogResult = true;
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    dialog.DialogResult = false;
                    e.Handled = true;
                }
            };

            bool? result = dialog.ShowDialog();
            return result == true ? DefaultIfBlank(titleBox.Text, defaultTitle) : null;
        }

        /// <summary>
        /// Reports whether WPF can open the file. The result is true only if MediaOpened fires
        /// before MediaFailed or the three-second timeout. It returns false at once for a blank
        /// path or a missing file.
        /// </summary>
        private bool ValidateAudioFileForAdmin(string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            {
                return false;
            }

            MediaPlayer player = new MediaPlayer();
            TaskCompletionSource<bool> result = new TaskCompletionSource<bool>();
            DispatcherTimer timeout = new DispatcherTimer();
            EventHandler opened = null;
            EventHandler<ExceptionEventArgs> failed = null;
            EventHandler timeoutTick = null;

            // The three handlers race through TrySetResult: the first to fire decides the result
            // and later calls have no effect.
            opened = delegate
            {
                result.TrySetResult(true);
            };
            failed = delegate(object sender, ExceptionEventArgs e)
            {
                result.TrySetResult(false);
            };
            timeoutTick = delegate
            {
                result.TrySetResult(false);
            };

            try
            {
                player.MediaOpened += opened;
                player.MediaFailed += failed;
                timeout.Interval = TimeSpan.FromSeconds(3);
                timeout.Tick += timeoutTick;
                timeout.Start();
                player.Open(new Uri(Path.GetFullPath(absolutePath)));

                // PushFrame runs a nested message loop. This method blocks while the dispatcher
                // keeps delivering the MediaPlayer events and timer ticks that complete the task.
                // Blocking on the task directly would stop those events from arriving.
                DispatcherFrame frame = new DispatcherFrame();
                // The continuation may run off the UI thread, so it posts the frame exit back to
                // the dispatcher instead of setting Continue directly.
                result.Task.ContinueWith(delegate(Task<bool> completed)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                    {
                        frame.Continue = false;
                    }));
                });
                Dispatcher.PushFrame(frame);
                // IsCompleted guards the read, so an early frame exit without a result reads as
                // false.
                return result.Task.IsCompleted && result.Task.Result;
            }
            catch (Exception ex)
            {
                LogLine("[BellaDex] ValidateAudioFileForAdmin : " + ex.Message);
                return false;
            }
            finally
            {
                // Always stops the timer, detaches the handlers and closes the player, whether the
                // probe succeeded, failed or threw, so the temporary player does not keep the file
                // open.
                timeout.Stop();
                timeout.Tick -= timeoutTick;
                player.MediaOpened -= opened;
                player.MediaFailed -= failed;
                player.Close();
            }
        }

        /// <summary>
        /// Reports an unplayable file in the status line, in a toast and in a modal warning box.
        /// </summary>
        private void ShowUnsupportedAudioMessage()
        {
            string message = "Format audio non supporté ou fichier corrompu";
            if (adminStatus != null)
            {
                adminStatus.Text = message;
            }
            ShowAdminToast(message, false);
            System.Windows.MessageBox.Show(this,
                message,
                "Pistes audio",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Gives every product without an AdminKey a key built from its name. Products that already
        /// have a key keep it.
        /// </summary>
        private void EnsureProductKeys()
        {
            for (int i = 0; i < products.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(products[i].AdminKey))
                {
                    products[i].AdminKey = MakeUniqueProductKey(products[i].Name, products[i]);
                }
            }
        }

        /// <summary>
        /// Returns the first product whose ProductKey matches, ignoring case, or null for a blank
        /// key or no match.
        /// </summary>
        private DemoProduct FindProductByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            for (int i = 0; i < products.Count; i++)
            {
                if (string.Equals(ProductKey(products[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    return products[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by the slug of the name, skipping products whose key is already in claimedKeys.
        /// For example, with two products both named "Demo", the second is returned once the first
        /// one's key has been claimed. claimedKeys must not be null.
        /// </summary>
        private DemoProduct FindProductByNameUnclaimed(string name, List<string> claimedKeys)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string wanted = Slug(name);
            for (int i = 0; i < products.Count; i++)
            {
                DemoProduct product = products[i];
                bool claimed = false;
                for (int j = 0; j < claimedKeys.Count; j++)
                {
                    if (string.Equals(claimedKeys[j], ProductKey(product), StringComparison.OrdinalIgnoreCase))
                    {
                        claimed = true;
                        break;
                    }
                }

                if (!claimed && string.Equals(Slug(product.Name), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return product;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes edited values onto a product. Name and image are stored as given, a blank video
        /// becomes null, and a null audio array becomes an empty one. Empty highlights or metrics
        /// are replaced with one default entry. Both arrays must be non-null, since their Length is
        /// read directly.
        /// </summary>
        private static void ApplyProductValues(DemoProduct product, string name, string category, string tagline, string platform, string image, string video, AudioDemo[] audioDemos, string[] highlights, string[] metrics)
        {
            product.Name = name;
            product.Category = DefaultIfBlank(category, "Produit SelriMex");
            product.Tagline = DefaultIfBlank(tagline, "Demo interactive locale.");
            product.Platform = DefaultIfBlank(platform, "Compatible PC");
            product.ImageFile = image;
            product.VideoFile = string.IsNullOrWhiteSpace(video) ? null : video;
            product.AudioDemos = audioDemos == null ? new AudioDemo[0] : audioDemos;
            product.Highlights = highlights.Length == 0 ? new string[] { "Demo locale|Produit ajoute depuis l'administration." } : highlights;
            product.Metrics = metrics.Length == 0 ? new string[] { "Demo|Active" } : metrics;
        }

        /// <summary>
        /// Trims and lowercases the value; only "swarm" is recognised. For example, " Swarm " gives
        /// "swarm", while null or any other text gives "".
        /// </summary>
        internal static string NormalizeDemoKind(string raw)
        {
            string kind = (raw ?? "").Trim().ToLowerInvariant();
            return kind == "swarm" ? "swarm" : "";
        }

        /// <summary>
        /// Builds zero or one demo from a single title and file; without a file the result is an
        /// empty array.
        /// </summary>
        private AudioDemo[] BuildAudioDemos(string audioTitle, string audioFile)
        {
            if (string.IsNullOrWhiteSpace(audioFile))
            {
                return new AudioDemo[0];
            }

            string title = string.IsNullOrWhiteSpace(audioTitle) ? "Demo audio" : audioTitle;
            return new AudioDemo[]
            {
                new AudioDemo(title, audioFile, "Audio local")
            };
        }

        /// <summary>
        /// Reads one track per line. Splitting into at most three parts lets a description contain
        /// '|'. For example, "Intro|intro.mp3" gives title "Intro" with description "Audio local",
        /// and a bare "song.wav" gives title "song". Lines whose file part is blank are dropped.
        /// </summary>
        private AudioDemo[] ParseAudioDemos(string text)
        {
            List<AudioDemo> demos = new List<AudioDemo>();
            string[] lines = SplitTextLines(text);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(new char[] { '|' }, 3);
                string title;
                string file;
                string description;

                if (parts.Length >= 2)
                {
                    title = SafeTrim(parts[0]);
                    file = SafeTrim(parts[1]);
                    description = parts.Length >= 3 ? SafeTrim(parts[2]) : "Audio local";
                }
                else
                {
                    file = SafeTrim(parts[0]);
                    title = Path.GetFileNameWithoutExtension(file);
                    description = "Audio local";
                }

                if (!string.IsNullOrWhiteSpace(file))
                {
                    demos.Add(new AudioDemo(
                        string.IsNullOrWhiteSpace(title) ? "Demo audio" : title,
                        file,
                        string.IsNullOrWhiteSpace(description) ? "Audio local" : description));
                }
            }

            return demos.ToArray();
        }

        /// <summary>
        /// Writes one "title|file|description" line per track with a file, joined with "\n". It
        /// returns "" for a null or empty array. A null title or description is written as its
        /// default; a blank but non-null one is written as is and becomes the default again when
        /// ParseAudioDemos reads it back.
        /// </summary>
        private string SerializeAudioDemos(AudioDemo[] demos)
        {
            if (demos == null || demos.Length == 0)
            {
                return "";
            }

            List<string> lines = new List<string>();
            for (int i = 0; i < demos.Length; i++)
            {
                AudioDemo demo = demos[i];
                if (demo == null || string.IsNullOrWhiteSpace(demo.FileName))
                {
                    continue;
                }

                lines.Add((demo.Title ?? "Demo audio") + "|" + demo.FileName + "|" + (demo.Description ?? "Audio local"));
            }

            return string.Join("\n", lines.ToArray());
        }
    }
}
