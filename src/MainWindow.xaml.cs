/*
 * Runs the whole backup and restore interface in one window and switches between four pages
 * (backup setup, progress, result, restore) with ShowPage. On load it scans user profiles and
 * destinations. After that, every change to users, mode, options or destination restarts a
 * debounced background estimate: Planner builds and scans a plan into a shared cache, and
 * ShowEstimate decides whether Start may be pressed. Starting a backup rescans that plan and hands
 * it to BackupEngine on a worker thread, while a 250 ms timer copies the latest progress snapshot
 * to the screen. The restore tab finds backups, lists categories for the chosen backed-up user,
 * analyzes conflicts in the background and runs RestoreEngine with the chosen conflict policy.
 * Command-line switches can open the restore tab, render demo pages, or save one PNG of the window
 * and exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using VELNENEX.ProfileBackup.Core;

namespace VELNENEX.ProfileBackup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once at construction. It decides whether users other than the current one can be
    /// selected and sized, and whether the admin hint is shown.
    /// </summary>
    readonly bool _isAdmin = Native.IsAdministrator();
    /// <summary>
    /// Empty until Init replaces it with ProfileScanner.Scan, so SelectedUsers and the per-user
    /// sizes see nothing before load.
    /// </summary>
    List<UserProfile> _profiles = new();
    /// <summary>
    /// Keyed by profile SID and rebuilt together with _userSizes in BuildUsers; Estimate writes a
    /// size label only for SIDs found here.
    /// </summary>
    readonly Dictionary<string, CheckBox> _userChecks = new();
    readonly Dictionary<string, TextBlock> _userSizes = new();
    /// <summary>
    /// Keyed by catalog item id; CurrentOptions copies every checked id into CustomItems.
    /// </summary>
    readonly Dictionary<string, CheckBox> _customChecks = new();
    /// <summary>
    /// Scan results shared by every estimate. Each Planner.Scan on it is wrapped in a lock because
    /// estimates run on pool threads. It is cleared after a backup run so the next estimate reads
    /// the disk again.
    /// </summary>
    readonly Dictionary<string, CopyJob> _scanCache = new();
    /// <summary>
    /// Restarted on every change, so a burst of clicks within 350 ms produces a single Estimate.
    /// </summary>
    readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Null means no disk-wide PST search has run yet. The first estimate that needs the search
    /// fills it, and later estimates reuse the list without searching again.
    /// </summary>
    List<string> _pstFound;
    /// <summary>
    /// Job list from the newest completed estimate; StartBackup runs exactly this list.
    /// </summary>
    List<CopyJob> _plan;
    Destination _dest;
    /// <summary>
    /// Newest backup of this PC found on the current destination, offered through ResumeCheck.
    /// </summary>
    FoundBackup _resume;
    /// <summary>
    /// Each new estimate cancels the previous source and stores its own here. A finishing estimate
    /// compares its source with this field to learn whether it is still the newest.
    /// </summary>
    CancellationTokenSource _estimateCts;
    CancellationTokenSource _runCts;
    /// <summary>
    /// False until Init completes. Changed and Estimate ignore everything before that, including
    /// events raised while controls are being built.
    /// </summary>
    bool _ready;
    /// <summary>
    /// True during a backup or restore run. It blocks estimates and tab switching and makes closing
    /// ask for confirmation.
    /// </summary>
    bool _running;
    /// <summary>
    /// Tells the shared result page buttons (report, folder, back) whether they act on the last
    /// restore or the last backup.
    /// </summary>
    bool _resultIsRestore;
    BackupResult _lastBackup;
    RestoreResult _lastRestore;
    /// <summary>
    /// PNG path given with --snapshot. It is set back to null once a capture starts, so at most one
    /// image is written.
    /// </summary>
    string _snapshot;

    /// <summary>
    /// Stays null until the restore tab is first opened; Tab_Checked loads the list only while it
    /// is null.
    /// </summary>
    List<FoundBackup> _backups;
    FoundBackup _selBackup;
    List<RestoreCategory> _cats = new();
    /// <summary>
    /// Category checkboxes keyed by category id, rebuilt by LoadCategories for each backup and user
    /// choice.
    /// </summary>
    readonly Dictionary<string, CheckBox> _catChecks = new();
    /// <summary>
    /// Same cancel-and-replace pattern as _estimateCts, used for restore analysis.
    /// </summary>
    CancellationTokenSource _analyzeCts;

    public MainWindow()
    {
        InitializeComponent();
        // The timer is stopped before Estimate runs, so each burst of changes leads to one
        // estimate rather than one every 350 ms.
        _debounce.Tick += (_, __) => { _debounce.Stop(); Estimate(); };

        var args = Environment.GetCommandLineArgs();
        // The index must be above 0 because args[0] is the executable path, and the value is the
        // next argument. For example, "app.exe --snapshot out.png" gives at = 1 and _snapshot =
        // "out.png".
        var at = Array.IndexOf(args, "--snapshot");
        if (at > 0 && at + 1 < args.Length) _snapshot = args[at + 1];
        // This runs after InitializeComponent, so Tab_Checked fires at once and starts loading
        // backups before Loaded.
        if (args.Contains("--restore")) TabRestore.IsChecked = true;
        if (_snapshot != null)
        {
            // A tall window pinned to the top of the screen lets the snapshot include page content
            // that would otherwise need scrolling.
            Height = 1700;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Top = 0;
        }

        // In demo mode Init is skipped entirely, so no profiles or destinations are scanned.
        Loaded += async (_, __) =>
        {
            if (args.Contains("--demo-result"))
            {
                await DemoPages(args.Contains("--progress"));
                return;
            }
            await Init();
        };
        Closing += OnClosing;
    }

    async Task Init()
    {
        PcLine.Text = Environment.MachineName + " · " + AppInfo.WindowsVersion + " · " + Environment.UserName + (_isAdmin ? " (Admin)" : "");
        // These are built while _ready is still false, so their checkbox events start no estimate.
        BuildCustomPanel();
        UpdateModeHint();
        // Profile scanning runs off the UI thread; the window stays responsive but shows no users
        // until it returns.
        _profiles = await Task.Run(() => ProfileScanner.Scan());
        BuildUsers();
        await RefreshDestinations();
        // _ready is set only once users and destinations exist. The first Estimate is called
        // directly because every change raised up to here was ignored.
        _ready = true;
        Estimate();
    }

    // ------------------------------------------------------------------ users

    void BuildUsers()
    {
        // Builds one checkbox row per profile. Only the current user starts checked, and other
        // users are disabled unless the process is elevated.
        UsersList.Children.Clear();
        _userChecks.Clear();
        _userSizes.Clear();
        var needsAdmin = false;

        foreach (var user in _profiles)
        {
            var enabled = user.IsCurrent || _isAdmin;
            // The profile is kept in Tag, while lookups go through the SID dictionaries filled
            // below.
            var check = new CheckBox { IsChecked = user.IsCurrent, IsEnabled = enabled, Margin = new Thickness(0, 3, 0, 3), Tag = user };
            check.Checked += (_, __) => Changed();
            check.Unchecked += (_, __) => Changed();

            // Empty size label docked to the right; Estimate fills it in later.
            var size = new TextBlock { Style = (Style)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var row = new DockPanel();
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);

            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock { Text = user.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
            // U+200F right-to-left marks keep the separator in the right place when Hebrew text
            // follows a Latin user name.
            if (user.IsCurrent)
                title.Children.Add(new TextBlock { Text = "\u200F · \u200Fמחובר עכשיו", FontSize = 12.5, Foreground = (Brush)FindResource("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
            if (!enabled)
            {
                // Any disabled row makes the admin hint visible through needsAdmin.
                title.Children.Add(new TextBlock { Text = "\u200F · \u200Fנדרשות הרשאות מנהל", FontSize = 12.5, Foreground = (Brush)FindResource("Warn"), VerticalAlignment = VerticalAlignment.Center });
                needsAdmin = true;
            }

            var text = new StackPanel();
            text.Children.Add(title);
            text.Children.Add(new TextBlock { Text = user.Path, FontSize = 12, Foreground = (Brush)FindResource("TextMuted"), HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight });
            row.Children.Add(text);

            check.Content = row;
            check.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            UsersList.Children.Add(check);
            // A later duplicate SID would overwrite the earlier entry in both dictionaries, while
            // both rows stay on screen.
            _userChecks[user.Sid] = check;
            _userSizes[user.Sid] = size;
        }

        // The select-all link appears only for an elevated process with more than one profile, and
        // it skips disabled boxes.
        if (_profiles.Count > 1 && _isAdmin)
        {
            var all = new Button { Style = (Style)FindResource("LinkButton"), Content = "סמן את כל המשתמשים", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            all.Click += (_, __) =>
            {
                foreach (var c in _userChecks.Values)
                    if (c.IsEnabled) c.IsChecked = true;
            };
            UsersList.Children.Add(all);
        }
        // With no profiles, no user can be selected and ShowEstimate reports that none was chosen.
        if (_profiles.Count == 0)
            UsersList.Children.Add(new TextBlock { Text = "לא נמצאו פרופילי משתמשים.", Style = (Style)FindResource("Muted") });

        AdminHint.Visibility = needsAdmin ? Visibility.Visible : Visibility.Collapsed;
    }

    void BuildCustomPanel()
    {
        // Builds one heading and one wrap panel per catalog group. Each box starts with its item's
        // Full flag, so Custom begins as a copy of Full.
        CustomPanel.Children.Clear();
        _customChecks.Clear();
        foreach (var group in Catalog.Items.GroupBy(i => i.Group))
        {
            CustomPanel.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 8, 0, 2) });
            var wrap = new WrapPanel();
            // OutlookOst gets no custom checkbox; OST inclusion is set only by the separate OptOst
            // box, through IncludeOst.
            foreach (var item in group.Where(i => i.Id != "OutlookOst"))
            {
                var check = new CheckBox { Content = item.Title, IsChecked = item.Full, Margin = new Thickness(0, 3, 18, 3), MinWidth = 170 };
                check.Checked += (_, __) => Changed();
                check.Unchecked += (_, __) => Changed();
                wrap.Children.Add(check);
                _customChecks[item.Id] = check;
            }
            CustomPanel.Children.Add(wrap);
        }
    }

    // ------------------------------------------------------------------ destination

    async Task RefreshDestinations()
    {
        // The current path is remembered so a refresh keeps the same destination when it still
        // appears.
        var keep = _dest?.Path;
        var list = await Task.Run(() => Destinations.Detect(null));
        // A folder or network destination missing from the fresh list is added back, so refreshing
        // does not drop a destination the user chose by hand.
        if (_dest != null && (_dest.Kind == DestKind.Folder || _dest.Kind == DestKind.Network) && !list.Any(d => d.Path == _dest.Path))
            list.Add(_dest);

        DestList.ItemsSource = list;
        // The "no external disk" note depends only on External entries; a picked folder does not
        // hide it.
        NoDest.Visibility = list.Any(d => d.Kind == DestKind.External) ? Visibility.Collapsed : Visibility.Visible;

        // The order is: the previously selected path, then the first external disk, then nothing.
        var pick = list.FirstOrDefault(d => d.Path == keep) ?? list.FirstOrDefault(d => d.Kind == DestKind.External);
        DestList.SelectedItem = pick;
        // With nothing picked, _dest is cleared and UpdateDestination runs here, so the resume
        // offer and network note are reset.
        if (pick == null)
        {
            _dest = null;
            UpdateDestination();
        }
    }

    void Changed()
    {
        // Ignored until Init has finished; afterwards it only restarts the debounce timer.
        if (!_ready) return;
        _debounce.Stop();
        _debounce.Start();
    }

    void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // ModeQuick is checked in XAML before CustomPanel is created, so this handler first runs
        // while CustomPanel is still null.
        if (CustomPanel == null) return;
        CustomPanel.Visibility = ModeCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateModeHint();
        Changed();
    }

    void UpdateModeHint()
    {
        // Guard for the same early Checked event, before ModeHint exists.
        if (ModeHint == null) return;
        ModeHint.Text = ModeQuick.IsChecked == true
            ? "שולחן עבודה, מסמכים, הורדות, תמונות ומועדפים."
            : ModeFull.IsChecked == true
                ? "כל התיקיות האישיות, OneDrive, Outlook (PST, חתימות, תבניות), דפדפנים, פתקים, תבניות Office ועוד."
                : "בחר בדיוק מה לגבות:";
    }

    void Option_Changed(object sender, RoutedEventArgs e) => Changed();

    void ClientName_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    void DestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any non-Destination selection, including none, leaves _dest null.
        _dest = DestList.SelectedItem as Destination;
        UpdateDestination();
    }

    void UpdateDestination()
    {
        // The slower-link note is shown for Cloud and Network destinations only.
        CloudNote.Visibility = _dest?.Kind == DestKind.Cloud || _dest?.Kind == DestKind.Network ? Visibility.Visible : Visibility.Collapsed;
        // Looks for an earlier backup of this PC on the destination. It runs on the UI thread on
        // every destination change.
        _resume = _dest == null ? null : BackupStore.LatestOfThisPc(_dest.Path);
        if (_resume != null)
        {
            ResumeCheck.Visibility = Visibility.Visible;
            ResumeCheck.Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = string.Format("להמשיך את הגיבוי הקודם של המחשב הזה ({0:dd/MM/yyyy HH:mm}, {1}) — יועתקו רק קבצים חדשים או שהשתנו", _resume.Info.CreatedTime, _resume.Info.StatusHebrew),
            };
            // Resume is pre-checked only when the earlier status is not "Success". An interrupted
            // or partial run is continued by default, while a finished one starts fresh unless the
            // user opts in.
            ResumeCheck.IsChecked = _resume.Info.Status != "Success";
        }
        else
        {
            ResumeCheck.Visibility = Visibility.Collapsed;
            ResumeCheck.IsChecked = false;
        }
        // A different destination changes free space and resume size, so the estimate is rerun.
        Changed();
    }

    void Resume_Changed(object sender, RoutedEventArgs e) => Changed();

    async void RefreshDest_Click(object sender, RoutedEventArgs e) => await RefreshDestinations();

    void PickDestFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = FolderPicker.Pick(this, "בחר תיקייה או כונן רשת לגיבוי");
        // A cancelled picker returns null or empty, and nothing changes.
        if (string.IsNullOrEmpty(path)) return;
        var picked = Destinations.ForFolder(path);
        var list = DestList.ItemsSource as List<Destination> ?? new List<Destination>();
        // Only one hand-picked Folder entry is kept: any earlier one is removed before the new one
        // is added.
        list = list.Where(x => x.Kind != DestKind.Folder).ToList();
        list.Add(picked);
        DestList.ItemsSource = list;
        // Selecting the entry raises DestList_SelectionChanged, which sets _dest and reruns the
        // estimate.
        DestList.SelectedItem = picked;
    }

    void AdvancedLink_Click(object sender, RoutedEventArgs e)
    {
        AdvancedPanel.Visibility = AdvancedPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------------ estimate

    BackupOptions CurrentOptions()
    {
        // Reads the UI into BackupOptions on the UI thread, so background work never touches
        // controls. The mode falls back to Full when neither Quick nor Custom is checked.
        var o = new BackupOptions
        {
            Mode = ModeQuick.IsChecked == true ? BackupMode.Quick : ModeCustom.IsChecked == true ? BackupMode.Custom : BackupMode.Full,
            IncludeOst = OptOst.IsChecked == true,
            DownloadCloudFiles = OptCloud.IsChecked == true,
            SearchPst = OptPst.IsChecked == true,
            LowImpact = OptLowImpact.IsChecked == true,
            Sha256 = OptSha.IsChecked == true,
            ClientName = ClientName.Text.Trim(),
        };
        // Custom ids are copied even when another mode is active.
        foreach (var kv in _customChecks)
            if (kv.Value.IsChecked == true) o.CustomItems.Add(kv.Key);
        return o;
    }

    /// <summary>
    /// A user counts only when the box is both checked and enabled.
    /// </summary>
    List<UserProfile> SelectedUsers() =>
        _profiles.Where(p => _userChecks.TryGetValue(p.Sid, out var c) && c.IsChecked == true && c.IsEnabled).ToList();

    async void Estimate()
    {
        // async void because the debounce timer fires it. It does nothing before load and during a
        // run.
        if (!_ready || _running) return;
        _estimateCts?.Cancel();
        // The local cts lets every later step tell whether a newer estimate has replaced this one.
        var cts = _estimateCts = new CancellationTokenSource();
        var o = CurrentOptions();
        var users = SelectedUsers();
        // Profiles whose size is shown: the current user always, and every profile when elevated,
        // whether checked or not.
        var readable = _profiles.Where(p => p.IsCurrent || _isAdmin).ToList();
        var dest = _dest;

        // Start stays disabled until ShowEstimate reaches a decision for this estimate.
        StartButton.IsEnabled = false;
        EstimateBusy.Visibility = Visibility.Visible;
        EstimateText.Text = "מחשב נפח…";
        EstimateSub.Text = "";
        Warnings.Children.Clear();
        StartBlocked.Visibility = Visibility.Collapsed;

        try
        {
            // The Progress object is created on the UI thread, so reports made from the worker are
            // posted back there.
            IProgress<string> progress = new Progress<string>(s => EstimateSub.Text = s);
            var (plan, sizes) = await Task.Run(() =>
            {
                // The disk-wide PST search runs at most once. It is skipped when the option is off
                // or the current mode does not include the PstSearch item.
                if (o.SearchPst && o.Includes(Catalog.Get("PstSearch")) && _pstFound == null)
                {
                    progress.Report("מחפש קובצי PST בדיסקים…");
                    _pstFound = Planner.SearchPst(null, cts.Token);
                }

                // Per-user sizes are shown next to every readable user, selected or not.
                var perUser = new Dictionary<string, long>();
                foreach (var user in readable)
                {
                    // Each user's jobs are built without the PST search list that the combined
                    // plan receives.
                    var jobs = Planner.Build(new[] { user }, o, null);
                    lock (_scanCache)
                        Planner.Scan(jobs, _scanCache, cts.Token, s => progress.Report("סורק: " + s));
                    // Cloud-only files count only when downloading is enabled. For example, 3 GB
                    // local plus 1 GB cloud-only shows 3 GB while the cloud option is off.
                    perUser[user.Sid] = jobs.Sum(j => j.Files.Where(f => o.DownloadCloudFiles || !f.IsCloudOnly).Sum(f => f.Size));
                }

                // The combined plan covers only the checked users and includes the found PST
                // files.
                var built = Planner.Build(users, o, _pstFound);
                lock (_scanCache)
                    Planner.Scan(built, _scanCache, cts.Token, s => progress.Report("סורק: " + s));
                return (built, perUser);
            }, cts.Token);

            // A newer estimate may have started meanwhile; this result is then dropped, so an
            // older plan never overwrites a newer one.
            if (cts.IsCancellationRequested) return;
            _plan = plan;
            foreach (var kv in sizes)
                if (_userSizes.TryGetValue(kv.Key, out var label))
                    label.Text = Fmt.Size(kv.Value);
            ShowEstimate(o, users, dest);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure in a cancelled estimate is ignored the same way.
            if (cts.IsCancellationRequested) return;
            EstimateText.Text = "לא ניתן לחשב נפח";
            EstimateSub.Text = ex.Message;
        }
        finally
        {
            // Only the newest estimate hides the busy bar. A cancelled older one also reaches this
            // block and would otherwise hide the bar while the newer one still runs.
            if (_estimateCts == cts) EstimateBusy.Visibility = Visibility.Collapsed;
            // In snapshot mode, the first finished estimate on the backup page triggers the
            // capture.
            if (_estimateCts == cts && _snapshot != null && TabRestore.IsChecked != true)
                await TakeSnapshot();
        }
    }

    void ShowEstimate(BackupOptions o, List<UserProfile> users, Destination dest)
    {
        // Jobs whose source is missing are left out. `all` keeps cloud-only files for the
        // warnings, while `files` is what will actually be copied.
        var all = _plan.Where(j => !j.SourceMissing).SelectMany(j => j.Files).ToList();
        var files = all.Where(f => o.DownloadCloudFiles || !f.IsCloudOnly).ToList();
        var bytes = files.Sum(f => f.Size);
        var dirs = _plan.Where(j => j.RelDirs != null).Sum(j => j.RelDirs.Count);

        // The U+200F marks around the middle dot keep size and count in order inside the
        // right-to-left text.
        EstimateText.Text = users.Count == 0 ? "לא נבחרו משתמשים" : Fmt.Size(bytes) + "\u200F · \u200F" + Fmt.Num(files.Count) + " קבצים";
        EstimateSub.Text = users.Count == 0 ? "" : $"{Fmt.Num(dirs)} תיקיות\u200F · \u200F{users.Count} {(users.Count == 1 ? "משתמש" : "משתמשים")}";
        UsersSize.Text = users.Count > 0 ? "סה״כ " + Fmt.Size(bytes) : "";

        var cloud = all.Where(f => f.IsCloudOnly).ToList();
        var cloudBytes = cloud.Sum(f => f.Size);
        OptCloudText.Text = cloud.Count > 0
            ? "הורד " + Fmt.Num(cloud.Count) + " קבצים (" + Fmt.Size(cloudBytes) + ") שנמצאים רק בענן (OneDrive) וגבה גם אותם"
            : "הורד קבצים שנמצאים רק בענן (OneDrive) וגבה גם אותם";
        if (cloud.Count > 0 && !o.DownloadCloudFiles)
            Warn(Fmt.Num(cloud.Count) + " קבצים (" + Fmt.Size(cloudBytes) + ") נמצאים רק בענן של OneDrive ולא יגובו. כדי לכלול אותם: אפשרויות מתקדמות.");
        else if (cloud.Count > 0)
            Warn(Fmt.Num(cloud.Count) + " קבצים (" + Fmt.Size(cloudBytes) + ") יורדו מהענן במהלך הגיבוי.");

        // Open PST files matter only if the plan holds some: either from an Outlook-related job
        // that found files, or as any .pst path elsewhere in the plan.
        var hasPst = _plan.Any(j => (j.ItemId == "OutlookPst" || j.ItemId == "PstSearch" || j.ItemId == "OutlookOst") && j.Files?.Count > 0) ||
                     all.Any(f => f.Rel.EndsWith(".pst", StringComparison.OrdinalIgnoreCase));
        if (hasPst && Running("OUTLOOK"))
            Warn("Outlook פתוח — סגור אותו לפני הגיבוי, אחרת קובצי PST פתוחים לא יועתקו.");

        // Warns only when a browser job is in the plan and one of those browser processes is
        // running.
        if (_plan.Any(j => j.ItemId == "Chrome" || j.ItemId == "Edge" || j.ItemId == "Firefox") &&
            (Running("chrome") || Running("msedge") || Running("firefox")))
            Warn("דפדפן פתוח — מומלץ לסגור אותו כדי שהיסטוריה ומועדפים יגובו במלואם.");

        // Folders the scan could not read are counted across all jobs. The hint to run elevated
        // appears only when not elevated.
        var unreadable = _plan.Where(j => j.UnreadableDirs != null).Sum(j => j.UnreadableDirs.Count);
        if (unreadable > 0)
            Warn($"{unreadable} תיקיות לא נגישות ולא יגובו{(_isAdmin ? "" : " — הפעל כמנהל")}.");

        // Only the first problem is shown, in this order: no users, then no destination, then the
        // destination check.
        string blocked = null;
        if (users.Count == 0) blocked = "בחר לפחות משתמש אחד.";
        else if (dest == null) blocked = "בחר יעד לגיבוי.";
        else
        {
            // When resuming, only bytes beyond the earlier backup's recorded size are needed. For
            // example, 50 GB planned with 30 GB already backed up needs 20 GB, and the result
            // never drops below zero.
            var need = bytes;
            if (ResumeCheck.IsChecked == true && _resume != null)
                need = Math.Max(0L, bytes - _resume.Info.Bytes);
            // This is checked against the destination root with false as the last argument;
            // StartBackup checks again against the final folder with true.
            var check = Destinations.Validate(dest.Path, _plan, need, dest.FileSystem, false);
            foreach (var w in check.Warnings) Warn(w);
            // Validation warnings are listed but do not block; only the first error blocks.
            if (!check.Ok) blocked = check.Errors[0];
        }

        StartBlocked.Text = blocked ?? "";
        StartBlocked.Visibility = blocked == null ? Visibility.Collapsed : Visibility.Visible;
        // Start also needs something to copy. A plan of only empty folders still counts, because
        // directories are added to files.
        StartButton.IsEnabled = blocked == null && files.Count + dirs > 0;
        StartText.Text = ResumeCheck.IsChecked == true ? "המשך גיבוי" : "התחל גיבוי";
    }

    static bool Running(string name)
    {
        // Any failure while listing processes counts as not running, so the warning is simply left
        // out.
        try { return Process.GetProcessesByName(name).Length != 0; }
        catch { return false; }
    }

    void Warn(string text) => AddWarning(Warnings, text);

    /// <summary>
    /// Shared by the backup and restore warning panels. The icon is docked left and the text fills
    /// the rest of the row.
    /// </summary>
    void AddWarning(Panel panel, string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var icon = new TextBlock { Style = (Style)FindResource("Icon"), Text = "\uE7BA", Foreground = (Brush)FindResource("Warn"), Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Muted"), FontSize = 13 });
        panel.Children.Add(row);
    }

    // ------------------------------------------------------------------ backup run

    async void Start_Click(object sender, RoutedEventArgs e) =>
        await StartBackup(ResumeCheck.IsChecked == true ? _resume?.Folder : null);

    async Task StartBackup(string continueFolder)
    {
        // Nothing happens until an estimate has produced a plan and a destination is selected.
        if (_plan == null || _dest == null) return;
        var o = CurrentOptions();
        var users = SelectedUsers();
        // Covers callers that pass null while the resume box is checked, so they still continue
        // the earlier backup.
        if (continueFolder == null && ResumeCheck.IsChecked == true && _resume != null)
            continueFolder = _resume.Folder;

        // A fresh run gets a new folder under VELNENEX_Backups, named by BackupStore.FolderName
        // from the client name and the current time.
        var folder = continueFolder ?? Path.Combine(_dest.Path, BackupStore.RootName, BackupStore.FolderName(o.ClientName, DateTime.Now));
        // Uses the same filter as the estimate: no missing sources, and cloud-only files only when
        // downloading is on.
        var total = _plan.Where(j => !j.SourceMissing).SelectMany(j => j.Files)
            .Where(f => o.DownloadCloudFiles || !f.IsCloudOnly).Sum(f => f.Size);
        // Space needed for a resume is the planned total minus the folder's recorded bytes. An
        // unreadable or absent info file counts as zero.
        var need = continueFolder != null ? Math.Max(0L, total - (BackupInfo.Load(continueFolder)?.Bytes ?? 0L)) : total;

        // Validation runs on a worker because it may touch a slow network destination.
        var check = await Task.Run(() => Destinations.Validate(folder, _plan, need, _dest.FileSystem, true));
        if (!check.Ok)
        {
            // Errors stop the run. Warnings are shown together and the run continues only after an
            // explicit Yes.
            Ask(string.Join("\n", check.Errors), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        if (check.Warnings.Count > 0 &&
            Ask(string.Join("\n\n", check.Warnings) + "\n\nלהמשיך בכל זאת?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // _running is set first, so any estimate the debounce timer fires during the run returns
        // at once.
        _running = true;
        ShowPage(ProgressPage);
        Tabs.IsEnabled = false;
        StopButton.IsEnabled = true;
        PhaseText.Text = "מתכונן…";
        Bar.Value = 0;
        BarText.Text = "";
        BytesText.Text = "";
        StatsText.Text = "";
        CurFile.Text = "";
        CurFolder.Text = "";
        _runCts = new CancellationTokenSource();

        // The worker uses this local reference, not the field.
        var plan = _plan;
        // The worker publishes each progress snapshot with Volatile.Write, and the UI timer shows
        // whichever is newest every 250 ms. Intermediate updates are skipped and the dispatcher is
        // never flooded.
        ProgressInfo last = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, __) =>
        {
            var p = last;
            if (p != null) ShowProgress(p);
        };
        timer.Start();

        BackupResult result;
        try
        {
            result = await Task.Run(() =>
            {
                Volatile.Write(ref last, new ProgressInfo { Phase = "סורק את הקבצים…", CurrentFolder = "" });
                // The plan is rescanned with no cache, so the run copies what is on disk now
                // rather than what the estimate saw.
                Planner.Scan(plan, null, _runCts.Token, s => Volatile.Write(ref last, new ProgressInfo { Phase = "סורק את הקבצים…", CurrentFolder = s }));
                return new BackupEngine(users, plan, o, folder, p => Volatile.Write(ref last, p)).Run(_runCts.Token);
            });
        }
        catch (OperationCanceledException)
        {
            // A cancel that escapes the engine still produces a result record. Decide gets true
            // here and false in the failure path below.
            result = new BackupResult { Folder = folder, Started = DateTime.Now, Finished = DateTime.Now, Jobs = plan };
            BackupEngine.Decide(result, true);
        }
        catch (Exception ex)
        {
            // Any other exception becomes a result whose FatalReason carries the message.
            result = new BackupResult { Folder = folder, Started = DateTime.Now, Finished = DateTime.Now, Jobs = plan, FatalReason = ex.Message };
            BackupEngine.Decide(result, false);
        }

        // The timer is stopped before the result page is drawn, so a late tick cannot switch the
        // screen back to progress values.
        timer.Stop();
        _running = false;
        Tabs.IsEnabled = true;
        _lastBackup = result;
        _resultIsRestore = false;
        // Cleared so the next estimate reads the disk again instead of reusing sizes from before
        // the backup.
        _scanCache.Clear();
        ShowBackupResult(result);
    }

    void ShowProgress(ProgressInfo p)
    {
        // With both totals zero the bar runs as indeterminate and no percentage is shown.
        var known = p.BytesTotal > 0 || p.FilesTotal > 0;
        // The percentage is floored, so 67.9 shows as 67 and the display never reads 100 before
        // the work is done.
        PhaseText.Text = p.Phase + (known ? $"\u200F — {Math.Floor(p.Percent)}%" : "");
        Bar.IsIndeterminate = p.BytesTotal == 0 && p.FilesTotal == 0;
        Bar.Value = p.Percent;
        BarText.Text = Bar.IsIndeterminate ? "" : $"{Math.Floor(p.Percent)}%";
        BytesText.Text = p.BytesTotal > 0 ? Fmt.Size(p.BytesDone) + " מתוך " + Fmt.Size(p.BytesTotal) : "";

        var stats = new List<string>();
        if (p.FilesTotal > 0)
            stats.Add("קבצים: " + Fmt.Num(p.FilesDone) + " מתוך " + Fmt.Num(p.FilesTotal) + " (נותרו " + Fmt.Num(Math.Max(0, p.FilesTotal - p.FilesDone)) + ")");
        if (p.Speed > 0)
            stats.Add("מהירות " + Fmt.Speed(p.Speed));
        if (p.Eta.HasValue)
            stats.Add("נותרו כ-" + Fmt.Duration(p.Eta.Value));
        StatsText.Text = string.Join("\u200F · \u200F", stats);
        CurFile.Text = p.CurrentFile ?? "";
        CurFolder.Text = p.CurrentFolder ?? "";
    }

    void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Stopping needs confirmation. Cancelling only signals the token, so the worker stops at
        // its next check.
        if (Ask("לעצור את הפעולה? מה שהועתק נשמר ואפשר להמשיך אחר כך.", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The button is disabled so a second click cannot show the question again while the worker
        // stops.
        StopButton.IsEnabled = false;
        PhaseText.Text = "עוצר בבטחה…";
        _runCts?.Cancel();
    }

    // ------------------------------------------------------------------ result

    void ShowBackupResult(BackupResult r)
    {
        // Every status other than Success, Partial and Stopped is shown with the Bad brush.
        ShowPage(ResultPage);
        var (brush, icon) = r.Status switch
        {
            BackupStatus.Success => ("Ok", "\uE73E"),
            BackupStatus.Partial => ("Warn", "\uE7BA"),
            BackupStatus.Stopped => ("TextMuted", "\uE769"),
            _ => ("Bad", "\uE711"),
        };
        ResultCircle.Fill = (Brush)FindResource(brush);
        ResultIcon.Text = icon;
        ResultHeadline.Text = r.Headline;
        ResultExplain.Text = r.Explanation;

        ResultNums.Children.Clear();
        AddNum("קבצים שאומתו", Fmt.Num(r.Verified) + " / " + Fmt.Num(r.FilesTotal));
        AddNum("נפח בגיבוי", Fmt.Size(r.BytesVerified));
        // Cloud-only files are counted as not backed up, and the tile turns to the warning colour
        // when the sum is above zero.
        AddNum("לא גובו", Fmt.Num(r.NotBackedUp + r.CloudOnly), r.NotBackedUp + r.CloudOnly > 0 ? "Warn" : null);

        // The report button appears only when the file exists; the ?? "" keeps a null path from
        // reaching File.Exists.
        OpenReportButton.Visibility = File.Exists(r.ReportHtml ?? "") ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderButton.Visibility = Native.DirExists(r.Folder) ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderText.Text = "פתח את תיקיית הגיבוי";

        // Resume is offered for any non-success result whose folder still exists.
        var canResume = r.Status != BackupStatus.Success && Native.DirExists(r.Folder);
        // The button label is the second child of its StackPanel, and it is relabelled to a retry
        // text for partial results.
        ResumeButton.Visibility = canResume ? Visibility.Visible : Visibility.Collapsed;
        ((ResumeButton.Content as StackPanel).Children[1] as TextBlock).Text =
            r.Status == BackupStatus.Partial ? "נסה שוב את מה שחסר" : "המשך את הגיבוי";
    }

    /// <summary>
    /// Adds one tile to the result row. The value uses the given brush key, or TextMain when none
    /// is given.
    /// </summary>
    void AddNum(string label, string value, string brush = null)
    {
        var tile = new Border
        {
            Background = (Brush)FindResource("Tile"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 12, 8, 12),
            Margin = new Thickness(4, 0, 4, 0),
        };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = (Brush)FindResource(brush ?? "TextMain"),
        });
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = (Brush)FindResource("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center });
        tile.Child = stack;
        ResultNums.Children.Add(tile);
    }

    /// <summary>
    /// The same button opens either the restore report or the backup HTML report, depending on the
    /// last run.
    /// </summary>
    void OpenReport_Click(object sender, RoutedEventArgs e) =>
        Open(_resultIsRestore ? _lastRestore?.Report : _lastBackup?.ReportHtml);

    /// <summary>
    /// After a restore the user profile folder is opened, because that is where files were written.
    /// </summary>
    void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        Open(_resultIsRestore ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : _lastBackup?.Folder);

    async void ResumeNow_Click(object sender, RoutedEventArgs e)
    {
        if (_lastBackup == null) return;
        // Continues into the same folder, so StartBackup counts only the missing bytes as needed
        // space.
        await StartBackup(_lastBackup.Folder);
    }

    void BackHome_Click(object sender, RoutedEventArgs e)
    {
        // Going back from a restore result reloads the backup list without waiting.
        if (_resultIsRestore)
        {
            ShowPage(RestorePage);
            _ = LoadBackups();
            return;
        }
        ShowPage(BackupPage);
        // Going back from a backup result reruns UpdateDestination, so the new backup is offered
        // for resume and a fresh estimate starts.
        UpdateDestination();
    }

    // ------------------------------------------------------------------ restore

    async void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires for TabBackup while the XAML is loading, before BackupPage exists.
        if (BackupPage == null || _running) return;
        if (TabRestore.IsChecked == true)
        {
            ShowPage(RestorePage);
            var args = Environment.GetCommandLineArgs();
            // --backup-folder is used only on the first visit, while _backups is still null.
            var at = Array.IndexOf(args, "--backup-folder");
            if (_backups == null)
                await LoadBackups(at > 0 && at + 1 < args.Length ? args[at + 1] : null);
        }
        else
        {
            ShowPage(BackupPage);
        }
    }

    async Task LoadBackups(string extra = null)
    {
        var list = await Task.Run(() => BackupStore.Find(extra == null ? null : new[] { extra }));
        // A plain refresh keeps folders that were picked by hand earlier.
        if (_backups != null && extra == null)
            foreach (var old in _backups.Where(b => !list.Any(x => x.Folder == b.Folder) && Directory.Exists(b.Folder)))
                list.Add(old);

        _backups = list;
        BackupList.ItemsSource = list;
        NoBackups.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // After a folder is picked, the first backup for which FileScanner.IsInside(b.Folder,
        // extra) holds is selected; otherwise the first backup in the list is.
        BackupList.SelectedItem = (extra != null ? list.FirstOrDefault(b => FileScanner.IsInside(b.Folder, extra)) : null) ?? list.FirstOrDefault();
        // With no backups, both cards are hidden, so no stale user or category from an earlier
        // list stays visible.
        if (list.Count == 0)
        {
            RestoreUserCard.Visibility = Visibility.Collapsed;
            RestoreStartCard.Visibility = Visibility.Collapsed;
        }
        // With an empty list no analysis will run, so the snapshot is taken here instead.
        if (_snapshot != null && TabRestore.IsChecked == true && list.Count == 0)
            await TakeSnapshot();
    }

    async void RefreshBackups_Click(object sender, RoutedEventArgs e) => await LoadBackups();

    async void PickBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = FolderPicker.Pick(this, "בחר תיקיית גיבוי (או את VELNENEX_Backups)");
        if (!string.IsNullOrEmpty(path))
            await LoadBackups(path);
    }

    void BackupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selBackup = BackupList.SelectedItem as FoundBackup;
        // Clearing the selection leaves the cards as they were.
        if (_selBackup == null) return;

        var users = RestorePlanner.BackupUsers(_selBackup.Folder);
        RestoreUserCombo.ItemsSource = users;
        // A backed-up user whose name matches the current Windows user (ignoring case) is
        // preferred; otherwise the first user is chosen.
        RestoreUserCombo.SelectedItem = users.FirstOrDefault(u => u.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)) ?? users.FirstOrDefault();
        RestoreTarget.Text = "← יוחזר אל " + Environment.UserName + " (" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + ")";
        RestoreUserCard.Visibility = Visibility.Visible;
        // With no users the combo cannot select anything, so categories are loaded here directly.
        if (users.Count == 0) LoadCategories();
    }

    void RestoreUser_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadCategories();

    void LoadCategories()
    {
        if (_selBackup == null) return;
        // An empty name is passed when no backed-up user is selected.
        var user = RestoreUserCombo.SelectedItem as string ?? "";
        _cats = RestorePlanner.Categories(_selBackup.Folder, user);
        RestoreCats.Children.Clear();
        _catChecks.Clear();

        foreach (var cat in _cats)
        {
            // A category with a BlockedReason is disabled and never checked, whatever its
            // DefaultOn value.
            var check = new CheckBox
            {
                IsChecked = cat.DefaultOn && cat.BlockedReason == null,
                IsEnabled = cat.BlockedReason == null,
                Margin = new Thickness(0, 3, 0, 3),
                Tag = cat,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            var row = new DockPanel();
            // Placeholder size that AnalyzeRestore replaces once it knows the files.
            var size = new TextBlock { Style = (Style)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center, Text = "…" };
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);

            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock { Text = cat.Title, FontSize = 14 });
            // BlockedReason takes priority over Hint and is drawn in the warning colour.
            var note = cat.BlockedReason ?? cat.Hint;
            if (note != null)
                title.Children.Add(new TextBlock
                {
                    Text = " \u200F · \u200F" + note,
                    FontSize = 12,
                    Foreground = (Brush)FindResource(cat.BlockedReason != null ? "Warn" : "TextMuted"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            row.Children.Add(title);

            check.Content = row;
            check.Checked += (_, __) => UpdateRestoreSummary();
            check.Unchecked += (_, __) => UpdateRestoreSummary();
            RestoreCats.Children.Add(check);
            _catChecks[cat.Id] = check;
        }
        if (_cats.Count == 0)
            RestoreCats.Children.Add(new TextBlock { Text = "לא נמצא בגיבוי הזה מידע לשחזור עבור המשתמש שנבחר.", Style = (Style)FindResource("Muted") });

        RestoreStartCard.Visibility = Visibility.Visible;
        // Analysis is started without awaiting; a newer call cancels it through _analyzeCts.
        _ = AnalyzeRestore();
    }

    async Task AnalyzeRestore()
    {
        // Cancels any analysis still running for an earlier backup or user.
        _analyzeCts?.Cancel();
        var cts = _analyzeCts = new CancellationTokenSource();
        RestoreBusy.Visibility = Visibility.Visible;
        RestoreButton.IsEnabled = false;
        RestoreEstimate.Text = "בודק מה יש בגיבוי…";
        RestoreEstimateSub.Text = "";

        // Captured so the worker fills these exact categories even if the selection changes
        // meanwhile.
        var cats = _cats;
        var folder = _selBackup.Folder;
        try
        {
            await Task.Run(() => RestorePlanner.Analyze(folder, cats, cts.Token));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Any other failure hides the busy bar and says why; the restore button stays disabled.
            if (cts.IsCancellationRequested) return;
            RestoreBusy.Visibility = Visibility.Collapsed;
            RestoreEstimate.Text = "לא ניתן לבדוק את הגיבוי";
            RestoreEstimateSub.Text = ex.Message;
            return;
        }
        // A newer analysis owns the busy bar and labels, so this one leaves them alone.
        if (cts.IsCancellationRequested) return;

        RestoreBusy.Visibility = Visibility.Collapsed;
        foreach (var cat in cats)
        {
            if (!_catChecks.TryGetValue(cat.Id, out var check)) continue;
            // Children[0] of each row is the size label that LoadCategories docked first.
            var conflicts = cat.Files.Count(f => f.Action == RestoreAction.Conflict);
            ((TextBlock)((DockPanel)check.Content).Children[0]).Text = cat.Files.Count == 0
                ? "ריק"
                : Fmt.Size(cat.Bytes) + "\u200F · \u200F" + Fmt.Num(cat.Files.Count) + " קבצים" + (conflicts > 0 ? "\u200F · \u200F" + Fmt.Num(conflicts) + " קונפליקטים" : "");
            // Empty categories are unchecked so they do not count in the summary.
            if (cat.Files.Count == 0) check.IsChecked = false;
        }
        // The summary runs only after the busy bar is hidden, because UpdateRestoreSummary returns
        // while it is visible.
        UpdateRestoreSummary();
        if (_snapshot != null && TabRestore.IsChecked == true)
            await TakeSnapshot();
    }

    List<RestoreCategory> SelectedCats() =>
        _cats.Where(c => _catChecks.TryGetValue(c.Id, out var check) && check.IsChecked == true).ToList();

    /// <summary>
    /// Skip is the fallback when neither Rename nor Replace is checked.
    /// </summary>
    ConflictPolicy Policy =>
        PolicyRename.IsChecked == true ? ConflictPolicy.Rename :
        PolicyReplace.IsChecked == true ? ConflictPolicy.Replace :
        ConflictPolicy.Skip;

    void Policy_Checked(object sender, RoutedEventArgs e)
    {
        // PolicySkip is checked in XAML before RestoreButton exists, so the first Checked event
        // arrives too early.
        if (RestoreButton != null) UpdateRestoreSummary();
    }

    void UpdateRestoreSummary()
    {
        // File actions are unknown while analysis runs, so nothing is summarized yet.
        if (RestoreBusy.Visibility == Visibility.Visible) return;

        var files = SelectedCats().SelectMany(c => c.Files).ToList();
        var fresh = files.Count(f => f.Action == RestoreAction.New);
        var identical = files.Count(f => f.Action == RestoreAction.Identical);
        var conflicts = files.Count(f => f.Action == RestoreAction.Conflict);

        // Identical files are left out of both bytes and count. For example, 10 new, 5 identical
        // and 2 conflicts shows 12 files.
        RestoreEstimate.Text = Fmt.Size(files.Where(f => f.Action != RestoreAction.Identical).Sum(f => f.Size)) + "\u200F · \u200F" + Fmt.Num(fresh + conflicts) + " קבצים";
        RestoreEstimateSub.Text = "חדשים " + Fmt.Num(fresh) + "\u200F · \u200Fכבר קיימים " + Fmt.Num(identical) + "\u200F · \u200Fקונפליקטים " + Fmt.Num(conflicts);
        ConflictPanel.Visibility = conflicts > 0 ? Visibility.Visible : Visibility.Collapsed;
        ConflictTitle.Text = Fmt.Num(conflicts) + " קבצים כבר קיימים במחשב בגרסה אחרת. מה לעשות איתם?";
        PolicyHint.Text = Policy switch
        {
            ConflictPolicy.Skip => "הקבצים הקיימים נשארים כמו שהם; הגרסה מהגיבוי לא תשוחזר.",
            ConflictPolicy.Rename => "הגרסה מהגיבוי תישמר ליד הקיימת, בשם \"(מהגיבוי)\".",
            _ => "הקבצים הקיימים יגובו קודם לתיקייה VELNENEX_Restore_Backup בפרופיל, ואז יוחלפו.",
        };

        RestoreWarnings.Children.Clear();
        // Space problems depend on the policy, and any reported problem disables the restore
        // button.
        foreach (var problem in RestorePlanner.SpaceProblems(SelectedCats(), Policy))
            AddWarning(RestoreWarnings, problem);
        // Restore also needs at least one new or conflicting file.
        RestoreButton.IsEnabled = fresh + conflicts > 0 && RestoreWarnings.Children.Count == 0;
    }

    void ShowConflicts_Click(object sender, RoutedEventArgs e)
    {
        // Lists the target paths of conflicting files in the checked categories.
        var targets = SelectedCats().SelectMany(c => c.Files).Where(f => f.Action == RestoreAction.Conflict).Select(f => f.Target).ToList();
        new Window
        {
            Title = $"קונפליקטים ({targets.Count})",
            Owner = this,
            Width = 760,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = (FontFamily)FindResource("UiFont"),
            Content = new ListBox { ItemsSource = targets, FlowDirection = FlowDirection.LeftToRight, BorderThickness = new Thickness(0), Margin = new Thickness(8) },
        }.ShowDialog();
    }

    async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var cats = SelectedCats();
        // Confirmation is asked only when Replace is chosen and some checked category actually has
        // conflicts.
        if (Policy == ConflictPolicy.Replace &&
            cats.Any(c => c.Files.Any(f => f.Action == RestoreAction.Conflict)) &&
            Ask("קבצים קיימים יוחלפו בגרסה מהגיבוי (הקיימים יישמרו קודם בתיקייה VELNENEX_Restore_Backup). להמשיך?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _running = true;
        ShowPage(ProgressPage);
        Tabs.IsEnabled = false;
        StopButton.IsEnabled = true;
        PhaseText.Text = "משחזר…";
        Bar.Value = 0;
        _runCts = new CancellationTokenSource();

        ProgressInfo last = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, __) =>
        {
            var p = last;
            if (p != null) ShowProgress(p);
        };
        timer.Start();

        // Policy and folder are read on the UI thread before the worker starts.
        var policy = Policy;
        var folder = _selBackup.Folder;
        // Progress uses the same Volatile.Write and 250 ms timer pattern as the backup run.
        RestoreResult r;
        try
        {
            r = await Task.Run(() => RestoreEngine.Run(folder, cats, policy, p => Volatile.Write(ref last, p), _runCts.Token, null));
        }
        catch (Exception ex)
        {
            // A run that throws leaves the progress page and says why, so the restore can be tried
            // again.
            timer.Stop();
            _running = false;
            Tabs.IsEnabled = true;
            ShowPage(RestorePage);
            Ask(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        timer.Stop();
        _running = false;
        Tabs.IsEnabled = true;
        _lastRestore = r;
        _resultIsRestore = true;
        ShowPage(ResultPage);

        // A run counts as clean only with no failures and no stop. A stop takes priority over
        // failures in colour, icon and headline.
        var clean = r.Failed == 0 && !r.Stopped;
        ResultCircle.Fill = (Brush)FindResource(clean ? "Ok" : r.Stopped ? "TextMuted" : "Warn");
        ResultIcon.Text = clean ? "\uE73E" : r.Stopped ? "\uE769" : "\uE7BA";
        ResultHeadline.Text = clean ? "השחזור הושלם" : r.Stopped ? "השחזור נעצר" : "השחזור הושלם עם שגיאות";
        ResultExplain.Text =
            (r.Skipped > 0 ? Fmt.Num(r.Skipped) + " קבצים דולגו כי כבר קיימת גרסה אחרת. " : "") +
            (r.BackupOfReplaced != null ? "הקבצים שהוחלפו נשמרו ב-" + r.BackupOfReplaced + ". " : "") +
            (r.Failed > 0 ? Fmt.Num(r.Failed) + " קבצים לא שוחזרו — הפירוט בדוח." : "") +
            (cats.Any(c => c.Id == "Browsers") ? " מועדפי הדפדפנים נמצאים בתיקייה \"מועדפים מהמחשב הישן\" על שולחן העבודה — ייבא אותם בדפדפן." : "");

        ResultNums.Children.Clear();
        // Restored counts plain copies, renamed copies and replacements together.
        AddNum("שוחזרו", Fmt.Num(r.Copied + r.Renamed + r.Replaced));
        AddNum("נפח", Fmt.Size(r.Bytes));
        AddNum("נכשלו", Fmt.Num(r.Failed), r.Failed > 0 ? "Warn" : null);

        OpenReportButton.Visibility = File.Exists(r.Report ?? "") ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderButton.Visibility = Visibility.Visible;
        OpenFolderText.Text = "פתח את תיקיית המשתמש";
        // Resume applies only to backups, so it is hidden after a restore.
        ResumeButton.Visibility = Visibility.Collapsed;
    }

    // ------------------------------------------------------------------ shared

    void ShowPage(FrameworkElement page)
    {
        // Exactly one of the four pages is visible at a time, and the view is scrolled back to the
        // top.
        foreach (var p in new FrameworkElement[] { BackupPage, ProgressPage, ResultPage, RestorePage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// Every message box is owned by this window and uses right-aligned, right-to-left reading.
    /// </summary>
    MessageBoxResult Ask(string text, MessageBoxButton buttons, MessageBoxImage icon) =>
        MessageBox.Show(this, text, "VELNENEX – גיבוי פרופיל משתמש", buttons, icon, MessageBoxResult.None,
            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);

    static void Open(string path)
    {
        // A null or empty path is ignored, and any failure to open is swallowed.
        if (string.IsNullOrEmpty(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    void RunAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The same executable is restarted with the runas verb. If the elevation prompt is
            // declined, Process.Start throws and this window stays open.
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Shutdown();
        }
        catch { }
    }

    void Site_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    void OnClosing(object sender, CancelEventArgs e)
    {
        // Closing needs confirmation only during a run.
        if (!_running) return;
        if (Ask("פעולה עדיין רצה. לעצור ולצאת? מה שהועתק נשמר.", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        _runCts?.Cancel();
        // The 1.5 s pause gives the worker time to see the cancellation before the window closes.
        Thread.Sleep(1500);
    }

    // ------------------------------------------------------------------ screenshots

    async Task DemoPages(bool progress)
    {
        // Shows fixed sample data on either the progress page or a partial result page, without
        // scanning anything.
        if (progress)
        {
            ShowPage(ProgressPage);
            ShowProgress(new ProgressInfo
            {
                Phase = "מגבה מסמכים של David\u200F",
                Percent = 68,
                BytesDone = 25690112000L,
                BytesTotal = 37748736000L,
                FilesDone = 41230,
                FilesTotal = 60412,
                Speed = 89128960d,
                Eta = TimeSpan.FromMinutes(3),
                CurrentFile = "הצעת מחיר - לקוח.docx",
                CurrentFolder = @"C:\Users\David\Documents\לקוחות\2026",
            });
        }
        else
        {
            var r = new BackupResult
            {
                Status = BackupStatus.Partial,
                FilesTotal = 60412,
                Verified = 60398,
                NotBackedUp = 2,
                CloudOnly = 12,
                BytesVerified = 37748736000L,
                Folder = "x",
            };
            // Decide fills the headline and explanation for the sample result before it is shown.
            BackupEngine.Decide(r, false);
            ShowBackupResult(r);
        }
        if (_snapshot != null) await TakeSnapshot();
    }

    async Task TakeSnapshot()
    {
        // The field is cleared first, so callers that reach this method later (estimate, analysis,
        // backup loading) take no second snapshot.
        var path = _snapshot;
        _snapshot = null;
        // The short delay lets the new content finish layout and rendering before capture.
        await Task.Delay(400);
        UpdateLayout();

        var dpi = VisualTreeHelper.GetDpi(this);
        // Size in device pixels is DIPs times the DPI scale. For example, Root at 800 DIPs wide
        // with 150% scaling gives 1200 pixels.
        var width = (int)(Root.ActualWidth * dpi.DpiScaleX);
        var height = (int)(Root.ActualHeight * dpi.DpiScaleY);
        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(Root);
        // The window is right-to-left, so the rendered visual comes out mirrored.
        var flipped = new TransformedBitmap(bitmap, new ScaleTransform(-1, 1));

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(flipped));
        // File.Create overwrites any existing file at the snapshot path.
        using (var file = File.Create(path))
            encoder.Save(file);
        // The application exits as soon as the image is saved.
        Application.Current.Shutdown();
    }
}
