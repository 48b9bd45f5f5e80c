/*
 * Shows a searchable list of law or rule articles for the chosen project and server, plus a
 * favourites tab kept in the saved preferences. Every change of tab, project or server, and every
 * refresh, goes through LoadAsync. LoadAsync streams snapshots from the repository into the
 * articles field, and Filter then gives the search-filtered list to Results; the favourites tab
 * skips loading and filters the stored favourites instead. Preferences are saved after every user
 * change. A global hotkey registered on the window handle toggles the window, and an update check
 * after the first load can prepare a release, start the installer and shut the app down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MajesticRules.Models;
using MajesticRules.Services;
using MajesticRules.UI;

namespace MajesticRules;

public partial class MainWindow : Window
{
    const int HotkeyId = 1;
    const int WmHotkey = 0x0312;
    /// <summary>
    /// One shared client serves both the update check and the package download.
    /// </summary>
    static readonly HttpClient http = new();
    readonly LocalStore store = new();
    readonly Preferences preferences;
    readonly RuleRepository repository;
    readonly Button[] tabs;
    /// <summary>
    /// Compared with each tab button's Tag and passed to the repository as the kind; only
    /// "favorites" is handled specially.
    /// </summary>
    string kind = "law";
    List<Article> articles = [];
    /// <summary>
    /// Belongs to the most recent load; LoadAsync cancels it before starting a new one.
    /// </summary>
    CancellationTokenSource? loading;
    DesktopRelease? release;
    HwndSource? source;
    /// <summary>
    /// Holds a failed hotkey registration message; SetStatus appends it to every status text so
    /// later messages never hide it.
    /// </summary>
    string hotkeyError = "";

    public MainWindow()
    {
        InitializeComponent();
        // Must run before the repository and the controls below read the preferences.
        preferences = store.LoadPreferences();
        repository = new RuleRepository(store);
        // Removes update job folders left by earlier runs; the tests show it deletes only
        // Guid-named jobs whose success result is more than two minutes old.
        UpdateInstaller.CleanCompletedJobs(store);
        Topmost = preferences.AlwaysOnTop;
        TopmostBox.IsChecked = preferences.AlwaysOnTop;
        tabs = [LawsTab, RulesTab, FavoritesTab];
        NavigationState.SetIsActive(LawsTab, true);
        // These assignments raise the selection handlers, which return at once because IsLoaded is
        // still false, so nothing is saved or loaded during construction.
        ProjectBox.SelectedValue = preferences.Project;
        ServerBox.ItemsSource = repository.Servers(preferences.Project);
        ServerBox.SelectedItem = preferences.Server;
        // The first load uses refresh true to fetch the network copy, and the update check waits
        // until that load has finished.
        Loaded += async (_, _) =>
        {
            await LoadAsync(true);
            await CheckForUpdateAsync();
        };
    }

    /// <summary>
    /// A newer load cancels the one before it; a cancelled load leaves the list and the status
    /// line to the newer one.
    /// </summary>
    async Task LoadAsync(bool refresh)
    {
        // Cancelling makes the older call's await foreach throw; its catch sees its own token
        // cancelled and returns without touching the list or status.
        loading?.Cancel();
        // The local keeps this call's source, so a later reassignment of loading does not change
        // which token this call checks.
        var cancellation = loading = new CancellationTokenSource();
        Results.Tag = kind;
        // Favourites have no remote source: the status is cleared, leaving only any hotkey error,
        // and the stored favourites are filtered.
        if (kind == "favorites")
        {
            SetStatus("");
            Filter();
            return;
        }
        try
        {
            // The repository may yield more than once: the tests show a cached snapshot with
            // Refreshing true first, then the fresh one with an empty Error. Each snapshot
            // replaces the list and re-applies the current search text.
            await foreach (var snapshot in repository.LoadLiveAsync(preferences.Project, kind, preferences.Server, refresh, cancellation.Token))
            {
                articles = snapshot.Articles;
                SetStatus(snapshot.Refreshing ? "Идёт обновление…" : snapshot.Error);
                Filter();
            }
        }
        catch (Exception ex)
        {
            // Other failures, such as no saved data and no network, empty the list and show the
            // exception message.
            if (cancellation.IsCancellationRequested) return;
            articles = [];
            SetStatus(ex.Message);
            Filter();
        }
    }

    /// <summary>
    /// Per the tests, Search needs every word of the query, ranks code matches before title and
    /// text matches, and keeps everything for a blank query.
    /// </summary>
    void Filter() =>
        Results.ItemsSource = RuleRepository.Search(kind == "favorites" ? preferences.Favorites : articles, SearchBox.Text).ToList();

    /// <summary>
    /// Drops empty parts before joining: ("", "X") gives "X" and ("A", "X") gives "A; X".
    /// </summary>
    void SetStatus(string text) => Status.Text = string.Join("; ", new[] { text, hotkeyError }.Where(s => s.Length > 0));

    async void Tab_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // Clicking the tab that is already active does nothing.
        if ((string)button.Tag == kind) return;
        // The new tab's index minus the old one's, computed before kind changes: from Laws (0) to
        // Favourites (2) gives 2, and moving left gives a negative value.
        var direction = Array.IndexOf(tabs, button) - Array.FindIndex(tabs, tab => (string)tab.Tag == kind);
        foreach (var tab in tabs) NavigationState.SetIsActive(tab, tab == button);
        kind = (string)button.Tag;
        Motion.Swap(Results, direction);
        // Switching tabs does not force a download.
        await LoadAsync(false);
    }

    async void Project_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events before the window is loaded and when nothing is selected.
        if (!IsLoaded || ProjectBox.SelectedValue is not string project) return;
        preferences.Project = project;
        var servers = repository.Servers(project);
        // Falls back to the first server when the old one does not exist in the new project;
        // servers[0] requires the list to be non-empty.
        if (!servers.Contains(preferences.Server)) preferences.Server = servers[0];
        // This raises Server_SelectionChanged, which returns because the server already equals
        // preferences.Server, so saving and loading happen only once, below.
        ServerBox.ItemsSource = servers;
        ServerBox.SelectedItem = preferences.Server;
        store.SavePreferences(preferences);
        await LoadAsync(false);
    }

    async void Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The equality check drops the events raised by Project_SelectionChanged and re-selections
        // of the same server.
        if (!IsLoaded || ServerBox.SelectedItem is not string server || server == preferences.Server) return;
        preferences.Server = server;
        store.SavePreferences(preferences);
        await LoadAsync(false);
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(true);

    void Search_TextChanged(object sender, TextChangedEventArgs e) => Filter();

    void Topmost_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // IsChecked is nullable, so only true turns the option on.
        Topmost = preferences.AlwaysOnTop = TopmostBox.IsChecked == true;
        store.SavePreferences(preferences);
    }

    void Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The panel keeps the last article while it collapses, so its content does not vanish
        // mid-animation.
        if (Results.SelectedItem is Article article)
        {
            DetailsPanel.DataContext = article;
            // The Open button is hidden when the article has no URL, because Open_Click passes
            // that URL straight to the shell.
            OpenButton.Visibility = string.IsNullOrEmpty(article.Url) ? Visibility.Collapsed : Visibility.Visible;
            FavoriteButton.Content = FavoriteLabel(article);
        }
        // The panel expands while an item is selected and collapses when there is none.
        Motion.SetExpanded(DetailsPanel, Results.SelectedItem != null);
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copy and Open read the article from the panel's DataContext, which holds the last
        // selected article.
        Clipboard.SetText(((Article)DetailsPanel.DataContext).FullText);
        SetStatus("Текст скопирован.");
    }

    void Open_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(((Article)DetailsPanel.DataContext).Url) { UseShellExecute = true });

    void Favorite_Click(object sender, RoutedEventArgs e) => ToggleFavorite((Article)DetailsPanel.DataContext);

    /// <summary>
    /// The per-row button's DataContext is that row's article, which need not be the selected one.
    /// </summary>
    void ItemFavorite_Click(object sender, RoutedEventArgs e) => ToggleFavorite((Article)((Button)sender).DataContext);

    /// <summary>
    /// Favourites are matched by Id, not by reference, because they are deserialized from
    /// preferences.
    /// </summary>
    string FavoriteLabel(Article article) =>
        preferences.Favorites.Any(f => f.Id == article.Id) ? "Убрать из избранного" : "В избранное";

    /// <summary>
    /// The whole article is stored, so a favourite still shows when its data cannot be loaded.
    /// </summary>
    void ToggleFavorite(Article article)
    {
        // A RemoveAll result of 0 means the article was not a favourite, so it is added; otherwise
        // every entry with that Id is removed.
        if (preferences.Favorites.RemoveAll(f => f.Id == article.Id) == 0) preferences.Favorites.Add(article);
        store.SavePreferences(preferences);
        // Refreshes the label for the shown article, which can differ from the toggled one when a
        // row button was used.
        if (DetailsPanel.DataContext is Article shown) FavoriteButton.Content = FavoriteLabel(shown);
        // On the favourites tab, filtering again removes an unfavourited article from the list at
        // once.
        if (kind == "favorites") Filter();
    }

    async Task CheckForUpdateAsync()
    {
        try
        {
            // Kept in the field for Update_Click; null means no newer version.
            release = await DesktopUpdater.CheckAsync(http, preferences.Backend, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // An unreachable or odd update server only means that no update is offered.
            Trace.TraceWarning("Не удалось проверить обновления: {0}", ex.Message);
            return;
        }
        if (release == null) return;
        UpdateButton.Content = "Обновить до " + release.Version;
        UpdateButton.Visibility = Visibility.Visible;
    }

    async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Stops a second update from starting while this one runs; the button is re-enabled only
        // on failure.
        UpdateButton.IsEnabled = false;
        try
        {
            // release! relies on the button becoming visible only after CheckForUpdateAsync has
            // set release.
            var update = await DesktopUpdater.PrepareAsync(http, store, release!, CancellationToken.None);
            var ready = UpdateInstaller.Start(update);
            // The updater writes the ready file once it has checked the payload; only then may
            // this process exit.
            var deadline = DateTime.UtcNow.AddMinutes(1);
            // Polls every 250 ms for up to a minute, about 240 checks; on timeout the IOException
            // reaches the message box and the app stays open.
            while (!File.Exists(ready))
            {
                if (DateTime.UtcNow > deadline) throw new IOException("Программа обновления не ответила в течение минуты.");
                await Task.Delay(250);
            }
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось установить обновление.\n\n" + ex.Message, "Majestic Rules",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateButton.IsEnabled = true;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hotkey needs a window handle, and the handle exists only from OnSourceInitialized
        // on.
        source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source.AddHook(WndProc);
        try
        {
            // ModifierKeys values are the MOD_ flags RegisterHotKey takes.
            var gesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(preferences.GlobalHotkey)!;
            // A gesture string that does not parse, a null conversion result and a registration
            // refused by the system all end up in the catch.
            if (!RegisterHotKey(source.Handle, HotkeyId, (uint)gesture.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch (Exception ex)
        {
            hotkeyError = $"Горячая клавиша {preferences.GlobalHotkey} недоступна: {ex.Message}";
            // An empty text makes the status line show only the hotkey message.
            SetStatus("");
        }
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages are passed through untouched.
        if (msg != WmHotkey || wParam.ToInt32() != HotkeyId) return IntPtr.Zero;
        handled = true;
        // The hotkey toggles the window: an active window that is not minimized gets minimized;
        // otherwise the window is restored, shown and activated, and the search text is selected
        // so typing replaces it.
        if (IsActive && WindowState != WindowState.Minimized)
        {
            WindowState = WindowState.Minimized;
            return IntPtr.Zero;
        }
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        SearchBox.Focus();
        SearchBox.SelectAll();
        return IntPtr.Zero;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels a running load so it stops feeding the closed window.
        loading?.Cancel();
        if (source != null)
        {
            // Runs even when registration failed; the result is ignored.
            UnregisterHotKey(source.Handle, HotkeyId);
            source.RemoveHook(WndProc);
        }
        base.OnClosed(e);
    }
}
