// Stand-in for the MAUI platform (Windows / Mac Catalyst), which neither builds nor runs here: it
// does the platform's part for MelviTec with no screen. It gives MAUI a dispatcher (one UI thread),
// Preferences (a JSON file beside the database) and AppInfo, builds the app with
// MauiProgram.CreateMauiApp(), creates its window with a handler holding the app's services, and
// after each Shell navigation creates the current root page and raises Appearing, as a platform does.
// Run as a program it starts the app, prints what the write page shows once it has appeared, and ends.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using MelviTec;
using MelviTec.Pages;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MauiHost;

public sealed class Host
{
    public static Host? Current { get; private set; }

    public UiDispatcher Dispatcher { get; } = new();
    public MauiApp App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public AppShell Shell => (AppShell)Window.Page!;
    private Page? _shownPage;

    public static int Main()
    {
        var host = Start();
        var text = host.InvokeAsync(async () =>
        {
            var page = await host.WaitForPageAsync<WritePage>();
            var button = Views(page).OfType<Button>().Last();
            for (var i = 0; i < 50 && button.Text == "Write / 0 byte"; i++) await Task.Delay(100);
            return string.Join("\n", Views(page).Select(view => view switch
            {
                Button b => $"[{b.Text}]",
                Label l => l.Text,
                _ => null
            }).Where(line => !string.IsNullOrEmpty(line)));
        }).Result;
        Console.WriteLine(text);
        return 0;
    }

    /// <summary>Starts the app on the UI thread; one app runs in a process.</summary>
    public static Host Start()
    {
        if (Current is not null) return Current;
        var host = new Host();
        DispatcherProvider.SetCurrent(host.Dispatcher);
        SetDefault(typeof(Preferences), new JsonPreferences());
        SetDefault(typeof(AppInfo), new HostAppInfo());
        host.InvokeAsync(() =>
        {
            host.App = MauiProgram.CreateMauiApp();
            var context = new MauiContext(host.App.Services);
            var application = (Application)host.App.Services.GetRequiredService<IApplication>();
            application.Handler = new ElementHandler(context);
            host.Window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
            host.Window.Handler = new ElementHandler(context);
            host.Shell.Navigated += (_, _) => host.ShowCurrentPage();
            host.Shell.Navigating += (_, _) => host.Dispatcher.Dispatch(host.ShowCurrentPage);
            host.ShowCurrentPage();
            return Task.FromResult(0);
        }).Wait();
        return Current = host;
    }

    public Task<T> InvokeAsync<T>(Func<Task<T>> action) => Dispatcher.DispatchAsync(action);

    public Task InvokeAsync(Func<Task> action) => Dispatcher.DispatchAsync(action);

    /// <summary>Waits on the UI thread until the shown page is of the type.</summary>
    public async Task<T> WaitForPageAsync<T>() where T : Page
    {
        for (var i = 0; i < 100 && _shownPage is not T; i++) await Task.Delay(50);
        return _shownPage as T ?? throw new TimeoutException($"{typeof(T).Name} did not appear; {_shownPage?.GetType().Name} is shown");
    }

    /// <summary>The views of an element and all below it, in order.</summary>
    public static IEnumerable<Element> Views(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(child => Views(child).Prepend(child));

    private void ShowCurrentPage()
    {
        var content = (IShellContentController?)Shell.CurrentItem?.CurrentItem?.CurrentItem;
        content?.GetOrCreateContent();
        var page = Shell.CurrentPage;
        if (page == _shownPage) return;
        if (_shownPage is IPageController previous) previous.SendDisappearing();
        _shownPage = page;
        ((IPageController?)page)?.SendAppearing();
    }

    private static void SetDefault(Type type, object implementation) =>
        type.GetMethod(type == typeof(AppInfo) ? "SetCurrent" : "SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [implementation]);

    /// <summary>A platform handler with no platform view: it only carries the MauiContext.</summary>
    private sealed class ElementHandler(IMauiContext context) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; } = context;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// UpdateValue and Invoke do nothing, so property changes and commands reach no view; a
        /// MAUI platform handler applies them to its platform view.
        /// </summary>
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }

    private sealed class HostAppInfo : IAppInfo
    {
        private static readonly AssemblyName App = typeof(MauiProgram).Assembly.GetName();
        public string PackageName => App.Name!;
        public string Name => App.Name!;
        public string VersionString => Version.ToString(3);
        public Version Version => App.Version!;
        public string BuildString => Version.Build.ToString();
        /// <summary>
        /// ShowSettingsUI does nothing and the theme is always Light, whereas MAUI's AppInfo opens
        /// the app's settings and reports the system theme.
        /// </summary>
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>Preferences kept in a JSON file beside the app's database; safe on any thread.</summary>
    private sealed class JsonPreferences : IPreferences
    {
        private static readonly Lock Gate = new();

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelviTec", "preferences.json");

        private static Dictionary<string, JsonElement> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))!
            : [];

        private static void Save(Dictionary<string, JsonElement> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        private static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}/{key}";

        private static void Change(Action<Dictionary<string, JsonElement>> change)
        {
            lock (Gate)
            {
                var values = Load();
                change(values);
                Save(values);
            }
        }

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (Gate) return Load().ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null) => Change(values => values.Remove(Key(key, sharedName)));

        /// <summary>
        /// Clear empties the whole file whatever sharedName is, whereas MAUI's
        /// Preferences.Clear(sharedName) removes only that shared container's keys.
        /// </summary>
        public void Clear(string? sharedName = null) => Change(values => values.Clear());

        /// <summary>
        /// Any value that JsonSerializer can write is stored, whereas MAUI's Preferences accepts
        /// only a fixed set of simple types and throws NotSupportedException for others.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null) =>
            Change(values => values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (Gate) return Load().TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>()! : defaultValue;
        }
    }
}

/// <summary>One UI thread that runs what is dispatched to it, in order.</summary>
public sealed class UiDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _thread;

    public UiDispatcher()
    {
        _thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in _queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine($"UI thread: {ex}"); }
        });
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Returns this dispatcher on every thread, whereas MAUI's platform providers return null on a
    /// thread that has no dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    private sealed class Context(UiDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.Dispatch(() => callback(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
