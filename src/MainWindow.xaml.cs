/*
 * Hosts a tabbed browser window in which every tab is a TabItem whose Tag holds a WebView2
 * control, and all of those controls share one WebView2 environment and one user-data folder. The
 * WebView2 of the selected tab is shown in the shared TabContent panel, and the other views there
 * are hidden. A small pool of pre-initialised WebView2 controls lets a new tab skip
 * initialisation. Tabs can be reordered, dragged between windows or torn off into a new window.
 * Zoom is kept per monitor in a static cache and in the saved settings, and pushed to the visible
 * tab of every window on that monitor. A WM_GETMINMAXINFO hook sizes the maximised borderless
 * window to the monitor's work area.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace NordaVo
{
    public partial class MainWindow : Window
    {
        // ===== Settings / zoom commun =====
        private AppSettings _settings;
        /// <summary>
        /// Every live window registers itself here in its constructor and is removed on Closed;
        /// cross-window lookups such as drag and drop, settings propagation and zoom broadcast all
        /// scan this list.
        /// </summary>
        internal static readonly List<MainWindow> OpenWindows = new();
        /// <summary>
        /// Zoom factor per monitor id, shared by all windows; ids are compared case-insensitively,
        /// and values are clamped to ZOOM_MIN..ZOOM_MAX when they are stored.
        /// </summary>
        private static readonly Dictionary<string, double> s_ZoomByMonitor = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A zoom of 0.25 means 25 %; 1.0 is the default returned for a monitor that has no entry.
        /// </summary>
        private const double ZOOM_MIN = 0.25;
        private const double ZOOM_MAX = 3;

        // ===== Partage WebView2 =====
        private static readonly string USER_DATA_ROOT = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordaVo", "WebView2Data");
        /// <summary>
        /// Started once, when the class is first used; every window and tab awaits this same task,
        /// so all WebView2 controls share one browser environment.
        /// </summary>
        private static readonly Task<CoreWebView2Environment> _sharedEnvTask = CreateSharedEnvAsync();

        /// <summary>
        /// The browser switches keep timers and rendering running while a window is in the
        /// background or covered, and let media play without a user gesture.
        /// </summary>
        private static CoreWebView2EnvironmentOptions MakeEnvOptions() =>
            new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments =
                    "--disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows " +
                    "--autoplay-policy=no-user-gesture-required " +
                    "--disable-features=CalculateNativeWinOcclusion"
            };

        /// <summary>
        /// Ensures the user-data folder exists before the environment is created in it; a null
        /// browser folder selects the installed WebView2 runtime.
        /// </summary>
        private static async Task<CoreWebView2Environment> CreateSharedEnvAsync()
        {
            Directory.CreateDirectory(USER_DATA_ROOT);
            var options = MakeEnvOptions();
            return await CoreWebView2Environment.CreateAsync(null, USER_DATA_ROOT, options);
        }

        // ===== Pré-chauffe =====
        private const int PREWARM_COUNT = 2;
        /// <summary>
        /// A hidden, zero-size panel inside Root, so pooled WebView2 controls are part of the
        /// visual tree while they initialise.
        /// </summary>
        private StackPanel _prewarmHost;
        /// <summary>
        /// Pooled, already-initialised WebView2 controls; AddTab takes from this queue and starts a
        /// replacement warm-up after each tab it creates.
        /// </summary>
        private readonly ConcurrentQueue<WebView2> _wvPool = new();
        /// <summary>
        /// Tracks the WebView2 controls whose CoreWebView2 events are already attached, so AddTab
        /// subscribes to each control only once.
        /// </summary>
        private readonly HashSet<WebView2> _wired = new();

        /// <summary>
        /// Runs at Background priority on the UI thread so warm-up does not delay input or layout;
        /// any failure is swallowed and the pool simply has one control fewer.
        /// </summary>
        private async Task WarmOneAsync()
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var env = await _sharedEnvTask;
                    var wv = new WebView2 { Visibility = Visibility.Collapsed };
                    _prewarmHost.Children.Add(wv);
                    // The control must be in the tree before initialisation; it is queued only
                    // after initialisation has succeeded.
                    await wv.EnsureCoreWebView2Async(env);
                    _wvPool.Enqueue(wv);
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Warm-ups run one after another, not in parallel.
        /// </summary>
        private async Task PrewarmPoolAsync(int count)
        {
            for (int i = 0; i < count; i++) await WarmOneAsync();
        }

        // ===== Zoom helpers =====
        private static bool AlmostEquals(double a, double b, double eps = 0.001) => Math.Abs(a - b) < eps;

        /// <summary>
        /// Finds the monitor nearest to the window and returns its device name; if the name cannot
        /// be read, the handle value as text is used as the key instead.
        /// </summary>
        private string GetCurrentMonitorId()
        {
            IntPtr hMon = MonitorFromWindow(new WindowInteropHelper(this).Handle, MONITOR_DEFAULTTONEAREST);
            var mi = new MONITORINFOEXW();

            // mi is a class, so GetMonitorInfoEx fills the same instance that is read here.
            if (GetMonitorInfoEx(hMon, mi) && !string.IsNullOrWhiteSpace(mi.szDevice))
            {
                return mi.szDevice; // ex: \\.\DISPLAY2
            }

            return hMon.ToString();
        }

        /// <summary>
        /// A monitor with no stored entry is treated as 100 % zoom.
        /// </summary>
        private static double GetZoomForMonitor(string monId)
            => s_ZoomByMonitor.TryGetValue(monId, out var z) ? z : 1.0;

        private static void SetZoomForMonitor(string monId, double z)
            => s_ZoomByMonitor[monId] = Math.Clamp(z, ZOOM_MIN, ZOOM_MAX);

        /// <summary>
        /// Only the selected tab of each window gets the new zoom here; other tabs receive it from
        /// RebindSelectedWebView when they become selected.
        /// </summary>
        private static void ApplyZoomToVisibleTabsForMonitor(string monId)
        {
            foreach (var win in OpenWindows)
            {
                // Windows on other monitors are skipped, so zooming on one screen does not change
                // the zoom on another.
                if (win.GetCurrentMonitorId() != monId) continue;
                var wv = win.GetCurrentWebView();
                if (wv == null) continue;

                var z = GetZoomForMonitor(monId);
                // The 0.001 tolerance avoids writing the same zoom back, which would raise
                // ZoomFactorChanged again.
                if (!AlmostEquals(wv.ZoomFactor, z))
                {
                    try { wv.ZoomFactor = z; } catch { }
                }
            }
        }

        /// <summary>
        /// Called on state and location changes, so a window moved to another monitor takes on that
        /// monitor's zoom.
        /// </summary>
        private void ApplyWindowMonitorZoom()
        {
            var wv = GetCurrentWebView();
            if (wv == null) return;

            var zoom = GetZoomForMonitor(GetCurrentMonitorId());
            if (!AlmostEquals(wv.ZoomFactor, zoom))
            {
                try { wv.ZoomFactor = zoom; } catch { }
            }
        }

        // ===== Onglets : comptage et fermeture segments =====
        private int RealTabCount() => Tabs.Items.OfType<TabItem>().Count(t => t != AddTabButton);

        /// <summary>
        /// The close is deferred and the count is checked again, because moving a tab inside the
        /// same window removes it before inserting it; for that moment the count is 0 and an
        /// immediate close would end the window.
        /// </summary>
        private void CloseIfEmpty()
        {
            if (RealTabCount() == 0)
            {
                Dispatcher.BeginInvoke(new Action(() => { if (RealTabCount() == 0) Close(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        // --------- Construction ---------
        public MainWindow() : this(true) { }

        /// <summary>
        /// Root margins for the normal and the maximised state, switched by ApplyChromeForState;
        /// the maximised margin leaves a 2 px gap at the sides and 4 px at the top.
        /// </summary>
        private Thickness _normalResize = new Thickness(0);
        private Thickness _maxResize = new Thickness(0);
        private Thickness _normalRootMargin = new Thickness(0);
        private Thickness _maxRootMargin = new Thickness(2, 4, 2, 0);

        /// <summary>
        /// When createInitialTab is false the window opens empty and its first tab comes from
        /// AttachTabFromOtherWindow, as in a tear-off.
        /// </summary>
        public MainWindow(bool createInitialTab)
        {
            // Later windows reuse the settings object of the first open window, so all windows
            // read and change the same instance.
            _settings = OpenWindows.FirstOrDefault()?._settings ?? AppSettings.Load();

            // Hydrater le cache mémoire
            s_ZoomByMonitor.Clear();
            // Every new window reloads the static zoom cache from the settings, replacing what
            // earlier windows stored; this keeps the cache equal to what was last saved.
            foreach (var kv in _settings.ZoomByMonitor)
                s_ZoomByMonitor[kv.Key] = Math.Clamp(kv.Value, ZOOM_MIN, ZOOM_MAX);

            // InitializeComponent creates Root, Tabs, AddTabButton and TabContent, which the steps
            // below depend on.
            InitializeComponent();

            // Important : initialiser le prev state avant les StateChanged
            _prevWindowState = WindowState;

            // Pré-chauffe UI Host
            _prewarmHost = new StackPanel { Visibility = Visibility.Collapsed, Width = 0, Height = 0, Focusable = false, IsHitTestVisible = false };
            // The pre-warm host is added to Root, so pooled controls live inside this window.
            Root.Children.Add(_prewarmHost);

            // Pre-warming starts only after Loaded, once the window and its host panel are in the
            // visual tree.
            Loaded += (_, __) => { _ = PrewarmPoolAsync(PREWARM_COUNT); };

            // Ouvrir les paramètres
            KeyDown += (s, e) =>
            {
                // Ctrl+comma opens the settings; if they are accepted, the current tab reloads the
                // new URL, or a home tab is created when no tab exists.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.OemComma)
                {
                    if (ShowSettingsDialog())
                    {
                        var wv = GetCurrentWebView();
                        if (wv != null) wv.Source = new Uri(_settings.Url);
                        else _ = AddTab(_settings.Url, "Accueil");
                    }
                    e.Handled = true;
                }
            };

            // Enregistrer la fenêtre
            OpenWindows.Add(this);
            // Removal on Closed keeps closed windows out of drag targets, zoom broadcasts and
            // settings propagation.
            Closed += (_, __) => OpenWindows.Remove(this);

            // Chrome / états
            StateChanged += (_, __) => { ApplyChromeForState(); ApplyWindowMonitorZoom(); };
            LocationChanged += (_, __) => ApplyWindowMonitorZoom();
            // The hook can be attached only after SourceInitialized, because the window handle
            // does not exist before then.
            SourceInitialized += (_, __) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);

            // Bouton + custom
            AddTabButton.Header = "＋";
            AddTabButton.MinWidth = 36; AddTabButton.Width = 36;
            // Preview with Handled=true keeps the "+" item from being selected as a tab; a click
            // only adds a new tab.
            AddTabButton.PreviewMouseLeftButtonDown += async (s, e) => { e.Handled = true; await AddTab(_settings.Url, "Nouvel onglet"); };

            // Drop sur la barre
            Tabs.AllowDrop = true;
            // Drops on the bar itself append the tab at the end; drops on a tab are handled by the
            // handlers AddTab attaches to each tab.
            Tabs.DragOver += Tabs_DragOver;
            Tabs.Drop += Tabs_Drop;

            // Rebinds et largeurs
            Tabs.SelectionChanged += (_, __) => { RebindSelectedWebView(); UpdateTabWidths(); };
            // Widths are recomputed whenever the bar, the window or the tab set changes size.
            Tabs.SizeChanged += (_, __) => UpdateTabWidths();
            this.SizeChanged += (_, __) => UpdateTabWidths();

            // Fermer si plus d'onglet réel
            ((System.Collections.Specialized.INotifyCollectionChanged)Tabs.Items).CollectionChanged +=
                (_, __) => { CloseIfEmpty(); UpdateTabWidths(); };

            // The initial tab is added on Loaded so that the bar has a real width when
            // UpdateTabWidths runs after it.
            if (createInitialTab)
            {
                Loaded += async (_, __) =>
                {
                    await AddTab(_settings.Url, "Accueil");
                    UpdateTabWidths();
                };
            }
        }

        // ================== Paramètres ==================
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (ShowSettingsDialog())
            {
                var wv = GetCurrentWebView();
                if (wv != null) wv.Source = new Uri(_settings.Url);
                else _ = AddTab(_settings.Url, "Accueil");
            }
        }

        private bool ShowSettingsDialog()
        {
            var dlg = new SettingsWindow(_settings) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // The accepted settings object is assigned to every open window, so all windows
                // share it from then on.
                foreach (var w in OpenWindows) w._settings = dlg.Settings;
                return true;
            }
            return false;
        }

        // ======== WM_MINMAXINFO : on utilise l’écran courant entier + on évite double marge ========
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_GETMINMAXINFO is sent before a maximise or resize; its MINMAXINFO is read,
            // changed and written back to the same pointer.
            if (msg == WM_GETMINMAXINFO)
            {
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                var hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (hMon != IntPtr.Zero)
                {
                    // cbSize must be set before GetMonitorInfo, which uses it to tell which
                    // structure it is filling.
                    var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                    if (GetMonitorInfo(hMon, ref mi))
                    {
                        // Maximising to the work area keeps the borderless window from covering
                        // the taskbar.
                        var work = mi.rcWork;       // zone utile (sans barres système) – souvent acceptée
                        var mon = mi.rcMonitor;     // plein écran du moniteur

                        // coordonnées relatives au moniteur
                        int relX = work.left - mon.left;
                        // The position is taken relative to the monitor's own top-left corner,
                        // which is how Windows reads ptMaxPosition for the window's monitor.
                        int relY = work.top - mon.top;
                        int relW = work.right - work.left;
                        int relH = work.bottom - work.top;

                        // Si la fenêtre a déclaré une marge métier (ex: 4), on étend en haut
                        if (relY > 0)
                        {
                            // With a taskbar at the top the window starts 1 px higher and grows 1
                            // px taller; for example relY 40 and relH 1000 on a 1080 px monitor
                            // become relY 39 and relH 1001, capped at 1080 - 39 = 1041.
                            int expandedTop = Math.Max(0, relY - 1);
                            int delta = relY - expandedTop;
                            relY = expandedTop;
                            relH = Math.Min(relH + delta, mon.bottom - mon.top - relY);
                        }

                        // Appliquer en coordonnées absolues (les clamp seront relatifs au moniteur)
                        mmi.ptMaxPosition.X = relX;
                        // ptMaxTrackSize is set to the same size so a drag-resize cannot grow the
                        // window past the work area.
                        mmi.ptMaxPosition.Y = relY;
                        mmi.ptMaxSize.X = relW;
                        mmi.ptMaxSize.Y = relH;
                        mmi.ptMaxTrackSize = mmi.ptMaxSize;

                        // The changed structure must be written back into lParam, or Windows keeps
                        // its own values; handled stops WPF's default processing.
                        Marshal.StructureToPtr(mmi, lParam, true);
                        handled = true;
                    }
                }
                // For this message zero is returned, whether or not the structure was changed.
                return IntPtr.Zero;
            }

            // On a DPI change the message is only observed, not handled, so default DPI processing
            // continues after the max size and margins are refreshed.
            if (msg == 0x02E0) // WM_DPICHANGED
            {
                // Resynchroniser les marges/chrome et clamp au nouveau DPI
                ClampToWorkArea();
                ApplyChromeForState();
            }

            return IntPtr.Zero;
        }

        // ======== + basculer les marges et la chrome ========
        private void ApplyChromeForState()
        {
            // Margins are switched only when the window uses a WindowChrome.
            var chrome = WindowChrome.GetWindowChrome(this);
            if (chrome == null) return;

            // The maximised margin pulls content in from the screen edges; the normal state uses
            // no margin.
            bool isMax = (WindowState == WindowState.Maximized);

            if (Root != null)
                Root.Margin = isMax ? _maxRootMargin : _normalRootMargin;
        }

        /// <summary>
        /// Mouse position when the left button went down on a tab, in window coordinates; MouseMove
        /// compares against it to decide when a drag begins.
        /// </summary>
        private Point _dragStart;

        // --------- Drag & Drop onglets ---------
        private void StartTabDrag(TabItem tab)
        {
            // Curseur "Move"
            GiveFeedbackEventHandler? gfh = (s, e) =>
            {
                // The size-all cursor is shown during the tab drag instead of the system drag
                // cursors.
                e.UseDefaultCursors = false;
                Mouse.SetCursor(Cursors.SizeAll);
                e.Handled = true;
            };
            tab.GiveFeedback += gfh;

            // The TabItem is stored under the custom "WpfTabItem" format, which every drop handler
            // in this window checks for.
            var dataObj = new DataObject("WpfTabItem", tab);
            // DoDragDrop blocks until the drop finishes; the feedback handler is removed right
            // after so it does not stay on the tab.
            var result = DragDrop.DoDragDrop(tab, dataObj, DragDropEffects.Move);
            tab.GiveFeedback -= gfh;

            // None means no drop target accepted the tab; only if the cursor is also outside every
            // window's tab strip is the tab torn off.
            if (result == DragDropEffects.None)
            {
                if (!IsOverAnyTabStrip())
                {
                    // Déchirement → nouvelle fenêtre
                    var newWin = new MainWindow(false);
                    // The new window is shown before the tab is attached, so it has a handle and a
                    // layout for its monitor and zoom.
                    newWin.Show();
                    newWin.AttachTabFromOtherWindow(tab);
                    newWin.Activate();
                }
            }
        }

        /// <summary>
        /// Accepting the drag over the bar turns on the move cursor and enables the Drop handler.
        /// </summary>
        private void Tabs_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("WpfTabItem"))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A drop on the bar, outside any tab, moves the tab to the end, just before "+".
        /// </summary>
        private void Tabs_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("WpfTabItem")) return;

            var moved = e.Data.GetData("WpfTabItem") as TabItem;
            if (moved == null || moved == AddTabButton) return;

            EnsurePlusIsLast();
            // With "+" last, Count - 1 is the index just before it; for an empty bar Math.Max
            // keeps it at 0.
            int insertIndex = Math.Max(0, Tabs.Items.Count - 1);

            AttachTabFromOtherWindow(moved, insertIndex);
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Déplace un onglet vers 'this' (déjà existant dans une autre fenêtre ou fraîchement créé).
        /// </summary>
        internal void AttachTabFromOtherWindow(TabItem tab, int? insertIndex = null)
        {
            // The owning window is found through its TabControl; a freshly created TabItem has no
            // parent and skips the removal step.
            var parentTabControl = tab.Parent as TabControl;
            var srcWin = OpenWindows.FirstOrDefault(w => w.Tabs == parentTabControl);

            // ---- Retrait propre
            int srcSelectedIndex = -1;
            bool wasSelected = false;

            if (parentTabControl != null)
            {
                // The index and selected state are read before removal, so the source can select a
                // nearby tab afterwards.
                srcSelectedIndex = parentTabControl.Items.IndexOf(tab);
                wasSelected = object.ReferenceEquals(parentTabControl.SelectedItem, tab);

                // The WebView2 is detached from the source panel first, so it can be added to the
                // destination panel, because a WPF element can have only one parent.
                if (srcWin != null && tab.Tag is WebView2 oldWv)
                {
                    srcWin.TabContent.Children.Remove(oldWv);
                }
                parentTabControl.Items.Remove(tab);
            }

            // Fermer la source si plus d’onglet réel
            if (srcWin != null)
            {
                // Once its last real tab is gone the source window closes through its deferred
                // check; otherwise, if the moved tab was selected, the tab at the same index, or
                // the last real one, is selected. For example, moving the third of three tabs
                // leaves "+" at 2, so index 1 is selected.
                srcWin.EnsurePlusIsLast();
                if (srcWin.RealTabCount() == 0)
                {
                    srcWin.CloseIfEmpty();
                }
                else
                {
                    if (wasSelected)
                    {
                        int plusIndex = srcWin.Tabs.Items.IndexOf(srcWin.AddTabButton);
                        int lastRealIdx = Math.Max(0, plusIndex - 1);
                        int targetIdx = Math.Max(0, Math.Min(srcSelectedIndex, lastRealIdx));
                        srcWin.Tabs.SelectedIndex = targetIdx;
                        srcWin.RebindSelectedWebView();
                    }
                    srcWin.UpdateTabWidths();
                }
            }

            // ---- Insertion dans la destination
            EnsurePlusIsLast();

            // finalCount is the number of real tabs, so the highest valid position sits just
            // before "+".
            int finalCount = Tabs.Items.Contains(AddTabButton)
                ? Math.Max(0, Tabs.Items.Count - 1)   // insertion avant AddTabButton
                : Tabs.Items.Count;

            // A missing index appends the tab; out-of-range values are clamped to 0..finalCount.
            int idx = insertIndex ?? finalCount;
            if (idx < 0) idx = 0;
            if (idx > finalCount) idx = finalCount;

            // Selecting the inserted tab triggers SelectionChanged, which rebinds the view; the
            // call below repeats this after the WebView2 is in TabContent.
            Tabs.Items.Insert(idx, tab);
            Tabs.SelectedItem = tab;

            // WebView partagé
            if (tab.Tag is WebView2 wvShared)
            {
                // The WebView2 travels in the tab's Tag, so moving the tab also moves its page
                // with its state.
                if (!TabContent.Children.Contains(wvShared))
                    TabContent.Children.Add(wvShared);

                RebindSelectedWebView();
            }

            EnsurePlusIsLast();
            UpdateTabWidths();
        }

        /// <summary>
        /// GetCursorPos and PointToScreen both give screen pixels, so the cursor and the tab-strip
        /// rectangles can be compared directly.
        /// </summary>
        private bool IsOverAnyTabStrip()
        {
            GetCursorPos(out var pt);
            var p = new Point(pt.X, pt.Y);
            foreach (var win in OpenWindows)
                if (GetScreenRect(win.Tabs).Contains(p))
                    return true;
            return false;
        }

        private Rect GetScreenRect(FrameworkElement fe)
        {
            // Hidden or unmeasured strips return Rect.Empty, which contains no point.
            if (!fe.IsVisible || fe.ActualWidth <= 0 || fe.ActualHeight <= 0) return Rect.Empty;
            var p = fe.PointToScreen(new Point(0, 0));
            return new Rect(p.X, p.Y, fe.ActualWidth, fe.ActualHeight);
        }

        // ===== Vue partagée =====
        private void RebindSelectedWebView()
        {
            // Makes the selected tab's WebView2 the only visible child of TabContent and adds it
            // to the panel if it is missing.
            var target = GetCurrentWebView();
            if (target == null) return;

            if (!TabContent.Children.Contains(target))
                TabContent.Children.Add(target);

            // Other views are Hidden rather than Collapsed, so they keep their place and size in
            // the panel.
            foreach (UIElement el in TabContent.Children)
                el.Visibility = (el == target) ? Visibility.Visible : Visibility.Hidden;

            try
            {
                // The view is resumed and given this monitor's zoom; errors from a view that is
                // not yet initialised are ignored.
                target.CoreWebView2?.Resume();
                // ➜ forcer le zoom du moniteur courant de cette fenêtre
                var zoom = GetZoomForMonitor(GetCurrentMonitorId());
                if (!AlmostEquals(target.ZoomFactor, zoom)) target.ZoomFactor = zoom;
            }
            catch { }
        }

        /// <summary>
        /// "+" is a TabItem too, so it is excluded; null means no real tab is selected.
        /// </summary>
        private TabItem GetCurrentTab()
        {
            if (Tabs.SelectedItem is TabItem ti && ti != AddTabButton) return ti;
            return null;
        }

        private WebView2 GetCurrentWebView() => GetCurrentTab()?.Tag as WebView2;

        /// <summary>
        /// Cuts a title longer than max and appends an ellipsis, for example 130 characters with
        /// max 128 give 128 characters plus "…"; null or empty gives "".
        /// </summary>
        private string Trunc(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s.Substring(0, max) + "…" : s);

        /// <summary>
        /// Keeps "+" as the last item, which index math across the file depends on (Count - 1 is
        /// the slot before "+").
        /// </summary>
        private void EnsurePlusIsLast()
        {
            if (Tabs.Items.Count == 0) return;
            if (!ReferenceEquals(Tabs.Items[Tabs.Items.Count - 1], AddTabButton))
            {
                Tabs.Items.Remove(AddTabButton);
                Tabs.Items.Add(AddTabButton);
            }
        }

        // ===== Ajout d’onglet (version partagée) =====
        public async Task AddTab(string url, string header = "Onglet")
        {
            // The whole tab creation runs on the UI thread at Background priority, so callers from
            // WebView2 events and other windows can call this method.
            await Dispatcher.InvokeAsync(async () =>
            {
                EnsurePlusIsLast();

                // Onglet
                var tab = new TabItem();
                SetTabHeader(tab, header);

                // The new tab goes just before "+"; for an empty bar the index stays 0.
                int pos = Math.Max(0, Tabs.Items.Count - 1);
                Tabs.Items.Insert(pos, tab);
                Tabs.SelectedItem = tab;

                // réutiliser un WebView si dispo
                bool reused = _wvPool.TryDequeue(out var wv);
                // A pooled control is already initialised; otherwise a new one is created and
                // initialised below with the shared environment.
                if (!reused) wv = new WebView2();

                // A pooled control still sits in the pre-warm host and must be removed from any
                // parent before it can be added to TabContent.
                if (reused && wv.Parent is DependencyObject oldParent)
                {
                    if (oldParent is Panel panel) panel.Children.Remove(wv);
                    else if (oldParent is System.Windows.Controls.ContentControl cc) cc.Content = null;
                    else if (oldParent is Decorator dec) dec.Child = null;
                }

                // The TabItem's Tag is how every other method finds the tab's WebView2.
                tab.Tag = wv;

                // mettre en conteneur partagé
                if (!TabContent.Children.Contains(wv)) TabContent.Children.Add(wv);

                // Init
                if (!reused)
                {
                    // A control that is not from the pool is initialised now, after it has been
                    // added to TabContent.
                    var env = await _sharedEnvTask;
                    await wv.EnsureCoreWebView2Async(env);
                }
                else
                {
                    // Pooled controls were created Collapsed, so they are made visible here.
                    wv.Visibility = Visibility.Visible;
                }

                // réglages
                var settings = wv.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = true;
                settings.AreDevToolsEnabled = false; // F12 désactivé

                // ➜ appliquer le zoom du moniteur sur CE WebView (pool)
                try
                {
                    // A new tab starts at the zoom of the monitor this window is on.
                    var zoomForWv = GetZoomForMonitor(GetCurrentMonitorId());
                    if (!AlmostEquals(wv.ZoomFactor, zoomForWv)) wv.ZoomFactor = zoomForWv;
                }
                catch { }

                // ➜ écouter les changements de zoom réels
                wv.ZoomFactorChanged += (_, __) =>
                {
                    try
                    {
                        // The window is found when the event fires, so a tab dragged into another
                        // window updates that window's monitor; a user zoom in the page becomes
                        // the monitor's zoom, is broadcast, and is saved only when it differs from
                        // the stored value.
                        var win = Window.GetWindow(wv) as MainWindow ?? this;
                        string monId = win.GetCurrentMonitorId();
                        var clamped = Math.Clamp(wv.ZoomFactor, ZOOM_MIN, ZOOM_MAX);

                        if (!AlmostEquals(GetZoomForMonitor(monId), clamped))
                        {
                            SetZoomForMonitor(monId, clamped);
                            ApplyZoomToVisibleTabsForMonitor(monId);

                            win._settings.ZoomByMonitor[monId] = clamped;
                            AppSettings.Save(win._settings);
                        }
                    }
                    catch { }
                };

                // Events (une seule fois)
                if (!_wired.Contains(wv))
                {
                    // These handlers are attached once per WebView2, and they keep the TabItem
                    // from this call.
                    wv.CoreWebView2InitializationCompleted += (_, e) =>
                    {
                        if (!e.IsSuccess) MessageBox.Show("WebView2 init error:\n" + e.InitializationException, "BELNEVIK ERP", MessageBoxButton.OK, MessageBoxImage.Error);
                    };
                    wv.CoreWebView2.ServerCertificateErrorDetected += (_, e) =>
                    {
                        // Certificate errors on the configured host get the default action; on any
                        // other host the request is cancelled.
                        if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var u) &&
                            u.Host.Equals(_settings.Host, StringComparison.OrdinalIgnoreCase))
                            e.Action = CoreWebView2ServerCertificateErrorAction.Default;
                        else
                            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    };
                    // The tab header shows the page title cut to 128 characters, while the tooltip
                    // keeps the full title.
                    wv.CoreWebView2.DocumentTitleChanged += (_, __) =>
                    {
                        var title = wv.CoreWebView2.DocumentTitle;
                        SetTabHeader(tab, Trunc(title, 128));
                        tab.ToolTip = title;
                    };
                    wv.CoreWebView2.NewWindowRequested += async (_, e) =>
                    {
                        // The URI is copied before Handled is set; Handled stops WebView2 from
                        // opening its own popup window, and the link opens as a tab in the window
                        // that now holds this tab.
                        var saveUrl = e.Uri;
                        e.Handled = true;
                        var win = OpenWindows.FirstOrDefault(w => w.Tabs == tab.Parent) ?? this;
                        await Dispatcher.InvokeAsync(async () => { await win.AddTab(saveUrl, "Nouveau"); });
                    };

                    // The page opens the settings dialog with either a JSON object whose "type" is
                    // "open-settings" or the plain string "open-settings", in any letter case.
                    wv.CoreWebView2.WebMessageReceived += (_, e) =>
                    {
                        bool isOpenSettings = false;
                        try
                        {
                            // Parsing errors are swallowed, so any non-JSON message falls through
                            // to the plain-string test.
                            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                                doc.RootElement.TryGetProperty("type", out var t) &&
                                string.Equals(t.GetString(), "open-settings", StringComparison.OrdinalIgnoreCase))
                            {
                                isOpenSettings = true;
                            }
                        }
                        catch { }

                        if (!isOpenSettings)
                        {
                            // TryGetWebMessageAsString throws when the message is not a string;
                            // that is caught and the message is ignored.
                            try { isOpenSettings = string.Equals(e.TryGetWebMessageAsString(), "open-settings", StringComparison.OrdinalIgnoreCase); }
                            catch { }
                        }

                        if (isOpenSettings)
                        {
                            // The dialog is shown by the window that now holds the tab; after it
                            // is accepted the page is told by message and, if the settings are
                            // valid, reloaded at the new URL.
                            var win = OpenWindows.FirstOrDefault(w => w.Tabs == tab.Parent) ?? this;
                            Dispatcher.Invoke(() =>
                            {
                                if (win.ShowSettingsDialog())
                                {
                                    try { wv.CoreWebView2.PostWebMessageAsString("{\"type\":\"settings-opened\"}"); } catch { }
                                    if (win._settings.IsValid())
                                    {
                                        try { wv.Source = new Uri(win._settings.Url); } catch { }
                                    }
                                }
                            });
                        }
                    };

                    // The control is marked only after all its handlers are attached.
                    _wired.Add(wv);
                }

                // naviguer
                wv.Source = new Uri(url);

                // Drag & drop onglets
                tab.AllowDrop = true;
                // The drag start is stored per window; a drag starts once the mouse moves past the
                // system drag distance with the button down.
                tab.PreviewMouseLeftButtonDown += (s, e) => _dragStart = e.GetPosition(null);
                tab.MouseMove += (s, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        var pos = e.GetPosition(null);
                        if (Math.Abs(pos.X - _dragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(pos.Y - _dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            StartTabDrag(tab);
                        }
                    }
                };
                // Every tab accepts a drop, so the move cursor shows while the dragged tab is over
                // any tab.
                tab.DragOver += (s, e) =>
                {
                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                };
                // On a drop onto a tab, the dragged tab is placed at that tab's index; the window
                // is found through the target tab's parent, and drops onto "+" or onto the tab
                // itself are ignored.
                tab.Drop += (s, e) =>
                {
                    if (!e.Data.GetDataPresent("WpfTabItem")) return;
                    var moved = e.Data.GetData("WpfTabItem") as TabItem ?? tab;
                    var target = tab;
                    var win = OpenWindows.FirstOrDefault(w => w.Tabs == tab.Parent) ?? this;
                    if (moved == null || target == null || moved == target) return;
                    if (moved == win.AddTabButton || target == win.AddTabButton) return;

                    // The target index is kept before "+"; if "+" is absent, every index up to
                    // Count is allowed.
                    int plusIdx = win.Tabs.Items.IndexOf(win.AddTabButton);
                    if (plusIdx < 0) plusIdx = win.Tabs.Items.Count;
                    int targetIdx = win.Tabs.Items.IndexOf(target);
                    if (targetIdx < 0) targetIdx = 0;
                    if (targetIdx >= plusIdx) targetIdx = plusIdx - 1;

                    // In the same window, removing a tab that sits before the target shifts the
                    // target down by one; for example moving index 1 onto index 3 inserts at 2,
                    // which is the target's index once the tab has been removed.
                    if (moved.Parent == win.Tabs && win.Tabs.Items.IndexOf(moved) < targetIdx)
                        targetIdx--;

                    win.AttachTabFromOtherWindow(moved, targetIdx);
                    e.Effects = DragDropEffects.Move; e.Handled = true;
                };

                // pré-chauffer 1
                _ = WarmOneAsync();

                // Visibilité & layout
                EnsurePlusIsLast();
                // A replacement warm-up was just started; "+" is moved back to the end and widths
                // are recomputed for the new count.
                UpdateTabWidths();

                // Only the new tab's view stays visible in TabContent.
                foreach (UIElement el in TabContent.Children)
                    el.Visibility = (el == wv) ? Visibility.Visible : Visibility.Hidden;

            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // ===== Header onglet =====
        private void SetTabHeader(TabItem tab, string title)
        {
            // The first call builds the header; later calls only change the text, found through
            // the grid's Tag, so the close button and the middle-click handler are attached just
            // once.
            if (tab.Header is Grid g && g.Tag is TextBlock tbReuse)
            {
                tbReuse.Text = title;
                return;
            }

            // The grid's width follows the tab's actual width, so the close button stays at the
            // right edge as tab widths change.
            var grid = new Grid { Margin = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            grid.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = tab });

            // The 24 px right margin leaves room for the 18 px close button and its 6 px margin,
            // and longer titles end with an ellipsis.
            var tb = new TextBlock
            {
                Text = title,
                Margin = new Thickness(8, -3, 24, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var close = new Button
            {
                Content = "✕",
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(0, -2, 6, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Opacity = 0.8
            };
            close.MouseEnter += (_, __) => close.Opacity = 1.0;
            close.MouseLeave += (_, __) => close.Opacity = 0.8;
            close.Click += (s, e) => CloseTab(tab);

            // A middle click anywhere on the tab also closes it.
            tab.MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Middle) CloseTab(tab); };

            grid.Children.Add(tb);
            grid.Children.Add(close);
            grid.Tag = tb;

            tab.Header = grid;
        }

        // ===== Fermeture d’onglet (WebView partagé) =====
        private void CloseTab(TabItem tab)
        {
            // Works for a tab in any window: the owner is found through the tab's parent
            // TabControl, and this window is the fallback.
            if (tab == null || tab == AddTabButton) return;

            var parentTC = tab.Parent as TabControl;
            var ownerWin = OpenWindows.FirstOrDefault(w => w.Tabs == parentTC) ?? this;

            bool wasSelected = object.ReferenceEquals(ownerWin.Tabs.SelectedItem, tab);

            // The page is stopped, moved to about:blank and disposed, so a closed tab's WebView2
            // is never reused; each failing step is ignored.
            if (tab.Tag is WebView2 wv)
            {
                try { ownerWin.TabContent.Children.Remove(wv); } catch { }
                try { wv.CoreWebView2?.Stop(); } catch { }
                try { wv.CoreWebView2?.Navigate("about:blank"); } catch { }
                try { wv.Dispose(); } catch { }
            }

            if (parentTC != null && parentTC.Items.Contains(tab))
                parentTC.Items.Remove(tab);

            // The selection and the close test are deferred to a Background dispatch, after the
            // collection change has been processed.
            ownerWin.EnsurePlusIsLast();

            ownerWin.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A window left with no real tab closes; otherwise, if the closed tab was
                // selected, the last real tab becomes the selection.
                if (ownerWin.RealTabCount() == 0)
                {
                    ownerWin.Close();
                    return;
                }

                if (wasSelected)
                {
                    int plusIndex = ownerWin.Tabs.Items.IndexOf(ownerWin.AddTabButton);
                    int lastRealIdx = Math.Max(0, plusIndex - 1);
                    ownerWin.Tabs.SelectedIndex = lastRealIdx;
                    ownerWin.RebindSelectedWebView();
                }

                ownerWin.UpdateTabWidths();

            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ===== Layout onglets =====
        private void UpdateTabWidths()
        {
            // Nothing is done before Loaded, while the sizes are still 0.
            if (!IsLoaded) return;

            int count = Tabs.Items.Count;
            if (count <= 1) return;
            // Count includes "+", so real is the number of real tabs, and at least 1 to avoid
            // dividing by zero.
            int real = Math.Max(1, count - 1);

            double barWidth = Tabs.ActualWidth;
            if (barWidth <= 0) return;

            // Before "+" is measured its fixed width of 36 is used.
            double plusW = AddTabButton.ActualWidth > 0 ? AddTabButton.ActualWidth : 36;
            double spacing = 8;
            double avail = Math.Max(0, barWidth - plusW - spacing);
            double raw = avail / real;
            // Each tab gets an equal share of the bar, capped at TAB_MAX_WIDTH; for example a 1000
            // px bar leaves 1000 - 36 - 8 = 956, which for 10 tabs gives 95.6 each, while 3 tabs
            // would get 318.7 and are capped at 260.
            double w = Math.Min(TAB_MAX_WIDTH, raw);

            foreach (var item in Tabs.Items)
            {
                if (item is TabItem ti && ti != AddTabButton)
                    ti.Width = w;
            }
        }

        // ===== Raccourcis =====
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            // Ctrl+T, Ctrl+W and Ctrl+P act on the selected tab or add a tab; each shortcut marks
            // the key handled and stops.
            if (ctrl && e.Key == Key.T) { _ = AddTab(_settings.Url, "Nouvel onglet"); e.Handled = true; return; }
            if (ctrl && e.Key == Key.W) { CloseTab(GetCurrentTab()); e.Handled = true; return; }
            if (ctrl && e.Key == Key.P) { GetCurrentWebView()?.CoreWebView2.ExecuteScriptAsync("window.print()"); e.Handled = true; return; }
            if (ctrl && e.Key == Key.Tab)
            {
                int dir = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
                // Ctrl+Tab wraps around the real tabs, Shift reverses; for example with 3 tabs at
                // index 0, Shift gives (0 - 1 + 3) % 3 = 2.
                var real = Tabs.Items.Cast<object>().Where(it => it != AddTabButton).ToList();
                int cur = real.IndexOf(GetCurrentTab());
                if (cur >= 0 && real.Count > 0)
                    Tabs.SelectedItem = real[(cur + dir + real.Count) % real.Count];
                e.Handled = true; return;
            }

            // Ctrl+Alt+I : DevTools
            if (e.Key == Key.I && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Alt))
            {
                // DevTools are opened on request even though the built-in F12 shortcut was turned
                // off in AddTab.
                var wv = GetCurrentWebView();
                try { wv?.CoreWebView2?.OpenDevToolsWindow(); } catch { }
                e.Handled = true; return;
            }

            // ZOOM par moniteur (pas Ctrl+Alt – réservé AltGr FR)
            if (ctrl && !alt)
            {
                // Zoom + (Ctrl + + et Ctrl + NumPad+)
                if (e.Key == Key.OemPlus || e.Key == Key.Add)
                {
                    // Each step changes the monitor's zoom by 0.1 within 0.25..3; at a bound the
                    // target equals the current value, so nothing is applied or saved.
                    var monId = GetCurrentMonitorId();
                    var before = GetZoomForMonitor(monId);
                    var target = Math.Clamp(before + 0.1, ZOOM_MIN, ZOOM_MAX);

                    // On a change the cache, the visible tabs on that monitor and the saved
                    // settings are all updated.
                    if (!AlmostEquals(before, target))
                    {
                        SetZoomForMonitor(monId, target);
                        ApplyZoomToVisibleTabsForMonitor(monId);

                        _settings.ZoomByMonitor[monId] = target;
                        AppSettings.Save(_settings);
                    }
                    e.Handled = true; return;
                }

                // Zoom - (Ctrl + - et Ctrl + NumPad-)
                if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                {
                    var monId = GetCurrentMonitorId();
                    var before = GetZoomForMonitor(monId);
                    var target = Math.Clamp(before - 0.1, ZOOM_MIN, ZOOM_MAX);

                    if (!AlmostEquals(before, target))
                    {
                        SetZoomForMonitor(monId, target);
                        ApplyZoomToVisibleTabsForMonitor(monId);

                        _settings.ZoomByMonitor[monId] = target;
                        AppSettings.Save(_settings);
                    }
                    e.Handled = true; return;
                }

                // Reset zoom : Ctrl + 0 (et NumPad 0)
                if (e.Key == Key.D0 || e.Key == Key.NumPad0)
                {
                    // Ctrl+0 resets the monitor to 100 % and saves only if it was not already
                    // there.
                    var monId = GetCurrentMonitorId();
                    const double target = 1.0;

                    if (!AlmostEquals(GetZoomForMonitor(monId), target))
                    {
                        SetZoomForMonitor(monId, target);
                        ApplyZoomToVisibleTabsForMonitor(monId);

                        _settings.ZoomByMonitor[monId] = target;
                        AppSettings.Save(_settings);
                    }
                    e.Handled = true; return;
                }
            }
        }

        // ===== Boutons barre custom =====
        private void BtnMin_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        /// <summary>
        /// Switches between maximised and normal, updates the margins and sets the glyph of the
        /// icon element if it exists.
        /// </summary>
        private void BtnMax_Click(object sender, RoutedEventArgs e)
        {
            WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
            ApplyChromeForState();

            if (FindName("BtnMaxIcon") is TextBlock tb)
                tb.Text = (WindowState == WindowState.Maximized) ? "❐" : "▢"; // restore | maximize
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        // ===== Drag & maximize =====
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on a tab are ignored here, so a press on a tab starts a tab drag, not a
            // window move.
            if (FindAncestor<TabItem>(e.OriginalSource as DependencyObject) != null) return;

            // A double click on the empty title bar toggles maximise, as a standard title bar
            // does.
            if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left)
            {
                BtnMax_Click(sender, new RoutedEventArgs());
                return;
            }

            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the left button is no longer pressed; the error is ignored.
                try { DragMove(); } catch { } // seulement fenêtre normale
            }
        }

        // Premier parent visuel de type T (null si aucun)
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Walks up the visual tree until it finds a T or reaches the top; the start element
            // itself counts if it is a T.
            while (current != null && current is not T)
                current = VisualTreeHelper.GetParent(current);
            return current as T;
        }

        // ===== Menu système =====
        private void TitleBar_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The system menu opens at the cursor, converted to screen coordinates.
            var screenPos = PointToScreen(e.GetPosition(this));
            SystemCommands.ShowSystemMenu(this, screenPos);
        }

        /// <summary>
        /// Matches the Win32 MINMAXINFO layout of five POINT fields, read from and written back to
        /// the message's lParam.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int left, top, right, bottom; }

        /// <summary>
        /// cbSize must equal the size of this structure for GetMonitorInfo to accept it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// The extended form adds the monitor's device name; cbSize is computed from this class, so
        /// the API fills in szDevice as well.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MONITORINFOEXW
        {
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFOEXW));
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;

            /// <summary>
            /// The device name is a fixed buffer of 32 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice = string.Empty;
        }

        /// <summary>
        /// The same user32 function is bound under a second name, so it can take the extended
        /// structure passed as a class.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfoEx(IntPtr hMonitor, [In, Out] MONITORINFOEXW lpmi);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// The message number of WM_GETMINMAXINFO, checked in WndProc.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Monitor lookups fall back to the nearest monitor, so an off-screen window still gets a
        /// valid handle.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Set to the initial state in the constructor before any StateChanged event.
        /// </summary>
        private WindowState _prevWindowState;
        private bool _restoringFromMinimize;

        /// <summary>
        /// Holds a normal-state position and size relative to a monitor's work area, together with
        /// that monitor's id.
        /// </summary>
        private sealed class NormalSnapshot
        {
            public double RelX;   // position relative au work-area du moniteur
            public double RelY;
            public double RelW;   // dimensions
            public double RelH;
            public string MonitorId = "";
        }

        private NormalSnapshot? _savedNormalSnap;
        private const double TAB_MIN_WIDTH = 64;   // plus petit à l’init (resserré)
        /// <summary>
        /// The widest a tab may be, whatever space the bar has.
        /// </summary>
        private const double TAB_MAX_WIDTH = 260;  // plafond
        private bool _fixingMaximize;
        private bool _wasMaxBeforeMinimize;

        /// <summary>
        /// Limits the window to the work area of its current monitor after a DPI change, without
        /// changing its current size.
        /// </summary>
        private void ClampToWorkArea()
        {
            var hMon = MonitorFromWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, MONITOR_DEFAULTTONEAREST);
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(hMon, ref mi)) return;

            // Without a composition target the device-to-DIP transform is unknown, so nothing is
            // changed.
            var src = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (src?.CompositionTarget == null) return;

            // The work area is in physical pixels and MaxWidth/MaxHeight are in device-independent
            // units; for example a 2560 x 1400 work area at 150 % scaling becomes about 1706.7 x
            // 933.3.
            var m = src.CompositionTarget.TransformFromDevice;
            var size = m.Transform(new System.Windows.Vector(
                mi.rcWork.right - mi.rcWork.left,
                mi.rcWork.bottom - mi.rcWork.top));

            // Ne pas modifier Width/Height ici : seulement borner les dimensions max
            MaxWidth = Math.Max(0, size.X);
            MaxHeight = Math.Max(0, size.Y);
        }
    }
}
