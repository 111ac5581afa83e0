/*
 * Runs the game launcher window. It shows cached server and patch-note data straight away, then
 * fetches a live manifest, updates the launcher and engine, and starts the engine against the
 * chosen server. The manifest field is the shared source of server entries, engine files and
 * launch arguments, and a null manifest means no data is available. The busy, launching and
 * engineReady flags, together with the current selection, decide through UpdatePlay whether Play
 * is enabled. After startup a timer re-queries server status, and closing the window cancels the
 * shared token used by network and update calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanteTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once when the window is built; Apply reads LastServer for the first selection and
        /// Play_Click writes it back after a launch.
        /// </summary>
        private readonly Settings settings = Settings.Load();
        /// <summary>
        /// Bound as the list's ItemsSource and rebuilt by Apply: an optional Auto entry first, then
        /// one entry per manifest server.
        /// </summary>
        private readonly ObservableCollection<ServerVM> servers = new ObservableCollection<ServerVM>();
        /// <summary>
        /// Passed to every download and update call and cancelled in the Closed handler, so
        /// in-flight requests stop when the window goes away.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Started only at the end of a successful StartUp, so an offline start with no manifest
        /// never polls.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Stays null until a cached or live manifest parses; many branches treat null as offline
        /// with nothing to show.
        /// </summary>
        private Manifest manifest;
        private string notesUrl = "";
        /// <summary>
        /// busy is true while Run is executing an Updater job, and launching is true during
        /// Play_Click; either one blocks Play.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set from the engine check, or only from whether the engine executable exists when
        /// nothing can be verified.
        /// </summary>
        private bool engineReady;
        private bool launching;

        public MainWindow()
        {
            InitializeComponent();
            ServerList.ItemsSource = servers;
            VersionText.Text = "Launcher " + App.Version + EngineLabel();
            // StartUp runs on Loaded rather than in the constructor, so its status messages appear
            // in a window that has already loaded.
            Loaded += async delegate { await StartUp(); };
            pollTimer.Tick += async delegate { await PollServers(); };
            Closed += delegate { cts.Cancel(); };
        }

        private static string EngineLabel()
        {
            // An empty local version gives an empty suffix; a version such as "1.2" gives "  ·
            // Engine 1.2".
            string e = Updater.LocalEngineVersion();
            return e.Length > 0 ? "  ·  Engine " + e : "";
        }

        // ── startup ──────────────────────────────────────────────────────────
        private async Task StartUp()
        {
            // Leftover files may still be locked, so cleanup is retried for a few seconds.
            Task.Run(async () =>
            {
                // Ten attempts half a second apart, about five seconds in all; the task is not
                // awaited, so startup continues meanwhile.
                for (int i = 0; i < 10; i++) { Updater.CleanupOldFiles(); await Task.Delay(500); }
            });

            string cachedManifest = ReadCache("manifest.json");
            // The cache is applied with live false, so an empty cached list does not post the "no
            // servers" status; a parse failure leaves manifest null.
            if (cachedManifest != null) try { Apply(Manifest.FromJson(cachedManifest, Paths.ManifestUrl), live: false); } catch { }
            string cachedNotes = ReadCache("patchnotes.json");
            if (cachedNotes != null) try { ShowNotes(PatchNote.FromJson(cachedNotes)); } catch { }

            SetStatus("Checking for updates…");
            try
            {
                string text = await Net.GetText(Paths.ManifestUrl, cts.Token);
                Manifest fresh = Manifest.FromJson(text, Paths.ManifestUrl);
                // The cache is written only after parsing succeeds, so a malformed response never
                // replaces the last good copy.
                WriteCache("manifest.json", text);
                Apply(fresh, live: true);
            }
            catch (Exception ex)
            {
                // Reached only when neither the cache nor the network produced a manifest;
                // returning here skips updates, notes and polling.
                if (manifest == null)
                {
                    SetStatus("Can't reach game-updates.example. Check your connection.");
                    ShowNotesMessage("Patch notes are unavailable offline.");
                    engineReady = File.Exists(Path.Combine(Paths.EngineDir, "dreamseeker.exe"));
                    return;
                }
                // A cached manifest exists, so startup continues with its servers and engine file
                // list.
                SetStatus("Offline. Using the last known server list. (" + ex.Message + ")");
            }

            if (manifest == null) return;

            // Launcher self-update first. If it reports success this app shuts down;
            // otherwise continue with the older launcher.
            if (Updater.LauncherOutdated(manifest))
            {
                try
                {
                    // A true result means a new launcher is taking over, so this one exits; false
                    // or an exception falls through. On failure the message stays up for 1.5
                    // seconds before later status text replaces it.
                    if (await Run(u => u.UpdateLauncher(manifest, cts.Token)))
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (Exception ex) { SetStatus("Launcher update failed: " + ex.Message); await Task.Delay(1500); }
            }

            // forPlay false lets the "Ready to play." message appear when no files need updating.
            await EnsureEngine(forPlay: false);
            LoadNotes();
            await PollServers();
            pollTimer.Start();
        }

        // ── manifest → UI ────────────────────────────────────────────────────
        private void Apply(Manifest m, bool live)
        {
            manifest = m;

            ServerVM prev = ServerList.SelectedItem as ServerVM;
            // On the first apply, with nothing selected yet, the saved LastServer id is used. If
            // Auto is selected, keep is "", so the selection falls back to the first item, which
            // is Auto again when present.
            string keep = prev == null ? settings.LastServer : prev.IsAuto ? "" : prev.Entry.Id;

            servers.Clear();
            // The Auto entry exists only when more than one server is marked QuickPlay.
            if (m.Servers.Count(x => x.QuickPlay) > 1)
                servers.Add(new ServerVM { IsAuto = true });
            foreach (ServerEntry e in m.Servers)
                servers.Add(new ServerVM { Entry = e });

            // If the kept id is gone, the first item is selected, which is Auto whenever it
            // exists.
            ServerVM sel = servers.FirstOrDefault(v => !v.IsAuto && v.Entry.Id == keep)
                        ?? servers.FirstOrDefault();
            ServerList.SelectedItem = sel;

            LinksBar.Items.Clear();
            foreach (Tuple<string, string> l in m.Links)
            {
                // Links with an empty title or a target not starting with "http" are skipped.
                if (string.IsNullOrEmpty(l.Item1) || !l.Item2.StartsWith("http")) continue;
                Button b = new Button { Content = l.Item1.ToUpperInvariant(), Style = (Style)FindResource("LinkBtn"), Tag = l.Item2 };
                // The URL travels in Tag and is read back from the sender, so each button opens
                // its own link.
                b.Click += (s, e) => OpenUrl((string)((Button)s).Tag);
                LinksBar.Items.Add(b);
            }

            MotdText.Text = m.Motd;
            MotdText.Visibility = string.IsNullOrEmpty(m.Motd) ? Visibility.Collapsed : Visibility.Visible;

            // Only a live manifest reports an empty list; an empty cached list leaves the current
            // status as it is.
            if (live && servers.Count == 0) SetStatus("No servers are listed right now.");
            UpdatePlay();
        }

        // ── engine ───────────────────────────────────────────────────────────
        private async Task<bool> EnsureEngine(bool forPlay)
        {
            // Without a manifest or engine file list nothing can be verified, so readiness depends
            // only on the executable being present.
            if (manifest == null || manifest.EngineFiles.Count == 0)
            {
                engineReady = File.Exists(Path.Combine(Paths.EngineDir, "dreamseeker.exe"));
                if (!engineReady) SetStatus("Game engine is missing and the update server can't be reached.");
                UpdatePlay();
                return engineReady;
            }

            SetStatus("Verifying game files…");
            List<FileEntry> need;
            // Verification runs off the UI thread; on failure engineReady is left as it was.
            try { need = await Task.Run(() => Updater.EngineFilesNeeded(manifest)); }
            catch (Exception ex) { SetStatus("Could not verify game files: " + ex.Message); return false; }

            if (need.Count > 0)
            {
                // The check repeats after each OK, so the user is asked again while the game is
                // still running; Cancel keeps the existing engine if its executable is there.
                while (Updater.EngineRunning())
                {
                    MessageBoxResult r = MessageBox.Show(this,
                        "An engine update (" + manifest.EngineVersion + ") is ready, but the game is still running.\n\n" +
                        "Close the game and press OK to update, or Cancel to skip for now.",
                        "LANVATIA Launcher", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                    if (r != MessageBoxResult.OK)
                    {
                        SetStatus("Engine update postponed.");
                        engineReady = File.Exists(Path.Combine(Paths.EngineDir, "dreamseeker.exe"));
                        UpdatePlay();
                        return engineReady;
                    }
                }
                try
                {
                    // The returned bool is ignored here; only an exception counts as a failed
                    // update.
                    await Run(u => u.UpdateEngine(manifest, need, cts.Token));
                    SetStatus("Engine updated to " + manifest.EngineVersion + ". Ready to play.");
                }
                catch (Exception ex) { SetStatus("Engine update failed: " + ex.Message); engineReady = false; UpdatePlay(); return false; }
            }
            else if (!forPlay)
                SetStatus("Ready to play.");

            // Reached when the update succeeded or nothing was needed; the label is rebuilt
            // because the engine version may have changed.
            engineReady = true;
            VersionText.Text = "Launcher " + App.Version + EngineLabel();
            UpdatePlay();
            return true;
        }

        /// <summary>
        /// Marks the window busy and runs one Updater job. Its Status and Progress callbacks may be
        /// called from worker threads, so they are passed to the dispatcher when needed. The
        /// finally block hides progress (-1) and re-enables Play even if the job throws.
        /// </summary>
        private async Task<bool> Run(Func<Updater, Task<bool>> work)
        {
            busy = true;
            UpdatePlay();
            Updater u = new Updater
            {
                Status = s => { if (Dispatcher.CheckAccess()) SetStatus(s); else Dispatcher.Invoke(new Action(() => SetStatus(s))); },
                Progress = p => { if (Dispatcher.CheckAccess()) SetProgress(p); else Dispatcher.Invoke(new Action(() => SetProgress(p))); }
            };
            try { return await work(u); }
            finally { busy = false; SetProgress(-1); UpdatePlay(); }
        }

        // ── server polling ───────────────────────────────────────────────────
        private async Task PollServers()
        {
            // Every real server is queried at once with a 2500 timeout argument; ToList snapshots
            // the list before any await.
            await Task.WhenAll(servers.Where(v => !v.IsAuto).ToList().Select(async vm =>
                vm.Set(await ServerStatus.Query(vm.Entry, 2500))));

            ServerVM auto = servers.FirstOrDefault(v => v.IsAuto);
            if (auto != null)
            {
                // The Auto target is recomputed only after all statuses have been set, so it sees
                // the fresh values.
                auto.AutoTarget = PickQuickPlay();
                auto.Refresh();
            }
        }

        // Quick Play target: online and not full → most players → fastest.
        // If everything's full, the least-full server; if nothing's online, the default one.
        private ServerVM PickQuickPlay()
        {
            // Candidates are QuickPlay servers in manifest order; that order is the last
            // tie-breaker below.
            List<ServerVM> real = servers.Where(v => !v.IsAuto && v.Entry.QuickPlay).ToList();
            if (real.Count == 0) return null;
            List<ServerVM> online = real.Where(v => v.Status != null && v.Status.Online).ToList();
            if (online.Count == 0)
                return real.FirstOrDefault(v => v.Entry.IsDefault) ?? real.FirstOrDefault();
            List<ServerVM> open = online.Where(v => !v.Full).ToList();
            // Example: A with 10 players at 80 ping and B with 10 players at 40 ping gives B.
            // Negative player counts count as 0 and negative ping ranks last.
            if (open.Count > 0)
                return open.OrderByDescending(v => Math.Max(0, v.Status.Players))
                           .ThenBy(v => v.Status.PingMs < 0 ? int.MaxValue : v.Status.PingMs)
                           .ThenBy(v => real.IndexOf(v))
                           .First();
            // Every online server is full here, so the lowest fill ratio wins; 30/32 ≈ 0.94 beats
            // 20/20 = 1, and a zero Cap counts as 1.
            return online.OrderBy(v => v.Cap > 0 ? (double)v.Status.Players / v.Cap : 1).First();
        }

        private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdatePlay(); }
        /// <summary>
        /// Double-click goes through the same gate as the button.
        /// </summary>
        private void ServerList_DoubleClick(object sender, MouseButtonEventArgs e) { if (PlayButton.IsEnabled) Play_Click(null, null); }

        private void UpdatePlay()
        {
            PlayButton.IsEnabled = !busy && !launching && engineReady && ServerList.SelectedItem is ServerVM;
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            ServerVM sel = ServerList.SelectedItem as ServerVM;
            if (sel == null) return;
            // The finally block clears launching on every exit path, including the early returns.
            launching = true; UpdatePlay();
            try
            {
                ServerVM vm = sel;
                if (sel.IsAuto)
                {
                    SetStatus("Finding the best server…");
                    // Auto polls again first so it picks from current status; null means no
                    // QuickPlay servers exist.
                    await PollServers();
                    vm = PickQuickPlay();
                    if (vm == null || vm.Status == null || !vm.Status.Online)
                    {
                        SetStatus("No servers are online right now. Try again in a moment.");
                        return;
                    }
                }
                else if (vm.Full && MessageBox.Show(this, vm.Name + " is full right now. Try to join anyway?",
                             "LANVATIA Launcher", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return;

                // With a manifest the engine is checked again before launch; forPlay true keeps
                // "Ready to play." from overwriting the status.
                if (manifest != null && !await EnsureEngine(forPlay: true)) return;

                string exe = Path.Combine(Paths.EngineDir, "dreamseeker.exe");
                if (!File.Exists(exe)) { SetStatus("dreamseeker.exe is missing. Reinstall the game."); return; }

                string addr = vm.Entry.Address.StartsWith("byond://", StringComparison.OrdinalIgnoreCase)
                    ? vm.Entry.Address : "byond://" + vm.Entry.Address;
                // Every {address} in the template becomes the quoted address; with no template the
                // arguments are just that quoted address.
                string args = (manifest?.LaunchArgs ?? "{address}").Replace("{address}", "\"" + addr + "\"");

                Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Paths.EngineDir, UseShellExecute = false });
                // Choosing Auto saves "", which makes Apply fall back to the Auto entry on the
                // next start.
                settings.LastServer = sel.IsAuto ? "" : vm.Entry.Id;
                settings.Save();
                SetStatus("Launching " + vm.Name + "…");
                // The pause keeps the launching message visible; Close then triggers the token
                // cancel.
                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex) { SetStatus("Could not start the game: " + ex.Message); }
            finally { launching = false; UpdatePlay(); }
        }

        // ── patch notes ──────────────────────────────────────────────────────
        private async Task LoadNotes()
        {
            // Notes that are already shown, such as cached ones, are kept instead of being
            // replaced by a message.
            if (manifest == null || string.IsNullOrEmpty(manifest.PatchNotesUrl))
            {
                if (NotesView.Document == null) ShowNotesMessage("No patch notes yet.");
                return;
            }
            try
            {
                string text = await Net.GetText(manifest.PatchNotesUrl, cts.Token);
                List<PatchNote> notes = PatchNote.FromJson(text);
                WriteCache("patchnotes.json", text);
                ShowNotes(notes);
                // channel_url is read from the same response; the link is shown only when it
                // starts with "http".
                notesUrl = Json.Str(Json.Parse(text), "channel_url", "");
                NotesLink.Visibility = notesUrl.StartsWith("http") ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { if (NotesView.Document == null) ShowNotesMessage("Patch notes are unavailable right now."); }
        }

        private void ShowNotes(List<PatchNote> notes)
        {
            // An empty list shows a message instead of a blank document.
            if (notes.Count == 0) { ShowNotesMessage("No patch notes yet."); return; }
            NotesView.Document = NotesRenderer.Build(notes, OpenUrl);
        }

        private void ShowNotesMessage(string msg) { NotesView.Document = NotesRenderer.Message(msg); }

        private void NotesLink_Click(object sender, RoutedEventArgs e) { OpenUrl(notesUrl); }

        // ── status / progress ────────────────────────────────────────────────
        private void SetStatus(string s) { StatusText.Text = s; }

        private void SetProgress(double p)
        {
            if (p < 0) { ProgressHost.Visibility = Visibility.Collapsed; return; }
            ProgressHost.Visibility = Visibility.Visible;
            // p is a fraction of the host width, so 0.25 of a 400-wide host gives a fill of 100; a
            // negative p hides the bar.
            ProgressFill.Width = Math.Max(0, ProgressHost.ActualWidth * p);
        }

        internal static void OpenUrl(string url)
        {
            // Only http and https targets are opened, and any failure to start the shell is
            // ignored.
            if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://") && !url.StartsWith("http://"))) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private static string ReadCache(string name)
        {
            // Returns null when the file is missing or cannot be read; callers treat null as no
            // cache.
            try { string p = Paths.Data(name); return File.Exists(p) ? File.ReadAllText(p) : null; }
            catch { return null; }
        }

        private static void WriteCache(string name, string text)
        {
            // Write failures are ignored, so caching never interrupts startup or notes loading.
            try { File.WriteAllText(Paths.Data(name), text); } catch { }
        }

        // ── chrome ───────────────────────────────────────────────────────────
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// The window has its own chrome, so minimize is handled here.
        /// </summary>
        private void Min_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
    }
}
