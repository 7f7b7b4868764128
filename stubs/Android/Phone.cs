// The stand-in phone: what Android and MAUI's Android platform do for TuneBit on a device, done
// on this machine. One UI thread with its dispatcher, Preferences in a data folder, Launcher,
// dialogs, plain handlers, the screen as text and commands on standard input. `dotnet run
// --project src` starts it; tests drive the same phone through the Phone class below.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace TuneBitPhone;

/// <summary>The phone's one UI thread: its SynchronizationContext and MAUI's dispatcher for it.</summary>
sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
                try { action(); } catch (Exception e) { Console.Error.WriteLine(e); }
        }) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Run(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Runs f on the UI thread, inline when already on it.</summary>
    public T Run<T>(Func<T> f)
    {
        if (!IsDispatchRequired) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }
}

sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _timer = new Timer(_ => ui.Dispatch(() =>
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop() { _timer?.Dispose(); _timer = null; }
}

/// <summary>Preferences kept as one JSON file in the phone's data folder.</summary>
sealed class FilePreferences(string file) : IPreferences
{
    /// <summary>
    /// Every sharedName argument in this class is ignored, so all callers read and write one set of
    /// keys, whereas MAUI's Preferences keeps each sharedName as a separate store.
    /// </summary>
    readonly Dictionary<string, string> _values = File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new() : new();

    public bool ContainsKey(string key, string? sharedName = null) { lock (_values) return _values.ContainsKey(key); }
    public void Remove(string key, string? sharedName = null) { lock (_values) { _values.Remove(key); Write(); } }
    public void Clear(string? sharedName = null) { lock (_values) { _values.Clear(); Write(); } }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            Write();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetValue(key, out var s) ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(_values));
    }
}

/// <summary>Opens nothing: prints the address it is asked to open.</summary>
sealed class PrintingLauncher : ILauncher
{
    /// <summary>
    /// CanOpenAsync always answers true and OpenAsync only prints the address, whereas MAUI's
    /// Launcher asks the platform whether an app can handle the address and then opens it in that
    /// app; TryOpenAsync therefore also always gives true here.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Console.WriteLine("» geopend: " + uri); return Task.FromResult(true); }
    /// <summary>
    /// A file request always gives false here without opening anything, whereas MAUI's Launcher
    /// hands the file to another app.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>
/// The mapper is empty and the platform view is a bare object, so setting a property draws nothing;
/// MAUI's Android handlers map each property onto a native view. The screen is read from the MAUI
/// element tree by Walk instead.
/// </summary>
sealed class PlainViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PlainViewHandler>())
{
    protected override object CreatePlatformView() => new();
}

sealed class PlainWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, PlainWindowHandler>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The services of the phone's handlers: its dialogs, then the app's own services.</summary>
sealed class PhoneServices(IServiceProvider app, Handset phone) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(phone.Alert),
        "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string?>>(phone.Prompt),
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException(serviceType + " " + serviceKey);
}

/// <summary>An open dialog; Answer returns false for an answer it does not take.</summary>
sealed record Dialog(string Title, string Message, string? Accept, string? Cancel, string? Value, Func<string, bool> Answer);

/// <summary>The phone running the app in this process.</summary>
public sealed class Handset
{
    internal static Handset Current { get; private set; } = null!;

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    readonly UiThread _ui = new();
    readonly List<(Element Target, string Kind, string[] Shown, string Own, string Text)> _items = new();
    IMauiContext? _context;
    Window? _window;
    Dialog? _dialog;

    /// <summary>Points this process's Preferences at a data folder, as the phone keeps them.</summary>
    public static void UseData(string dataDir)
    {
        SetDefault(typeof(Preferences), new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        SetDefault(typeof(Launcher), new PrintingLauncher());
    }

    static void SetDefault(Type type, object implementation)
        => type.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { implementation });

    /// <summary>
    /// Starts the app as Android does: the [Application] class and its OnCreate, then the
    /// [Activity(MainLauncher = true)] class, whose window the phone shows.
    /// </summary>
    public static Handset Start(string dataDir)
    {
        // The phone's network is this machine.
        foreach (var (name, value) in new[] { ("TUNEBIT_SSDP_ADDRESS", "127.0.0.1"), ("TUNEBIT_RADIOBROWSER", "http://127.0.0.1:8095") })
            Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);
        UseData(dataDir);
        var phone = Current = new Handset();
        DispatcherProvider.SetCurrent(phone._ui);
        var types = typeof(Handset).Assembly.GetTypes();
        phone._ui.Run(() =>
        {
            var app = (Android.App.Application)Activator.CreateInstance(
                types.Single(t => t.IsDefined(typeof(Android.App.ApplicationAttribute))),
                IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
            app.OnCreate();
            ((Application)Microsoft.Maui.MauiApplication.Current.Application).PageAppearing += (_, page) => phone.Attach(page);
            var main = types.Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            ((Android.App.Activity)Activator.CreateInstance(main)!).Create();
            return 0;
        });
        return phone;
    }

    internal IMauiContext Context(IServiceProvider appServices) => _context = new MauiContext(new PhoneServices(appServices, this));

    internal void Show(IWindow window)
    {
        _window = (Window)window;
        var handler = new PlainWindowHandler();
        handler.SetMauiContext(_context!);
        _window.Handler = handler;
        // The window's page gets its handler after the window's, as on a phone; dialogs need that.
        Attach(_window.Page!);
        if (_window.Page is Shell shell) Attach(shell.CurrentPage);
    }

    void Attach(Page page)
    {
        if (page.Handler != null || _window?.Handler == null) return;
        var handler = new PlainViewHandler();
        handler.SetMauiContext(_context!);
        page.Handler = handler;
    }

    internal Task<bool> Alert(Page page, AlertArguments a)
    {
        var result = new TaskCompletionSource<bool>();
        // Instead of a native dialog, the alert is held in _dialog until Answer is called. Only
        // "accept", "cancel" or the exact button text is taken. For example, with Accept "Ja",
        // both "accept" and "Ja" complete the task with true, and any other text is refused and
        // leaves the dialog open.
        _dialog = new Dialog(a.Title, a.Message, a.Accept, a.Cancel, null, answer =>
        {
            bool accept = answer == "accept" || answer == a.Accept;
            if (!accept && answer != "cancel" && answer != a.Cancel) return false;
            _dialog = null;
            result.SetResult(accept);
            return true;
        });
        return result.Task;
    }

    internal Task<string?> Prompt(Page page, PromptArguments a)
    {
        var result = new TaskCompletionSource<string?>();
        // No text can be typed into this prompt, so "accept" or the accept button's text returns
        // the initial value unchanged. Any answer that is not a cancel is taken as the typed text:
        // answering "Radio 1" completes the task with "Radio 1". A native MAUI prompt returns
        // whatever the user edited into its field.
        _dialog = new Dialog(a.Title, a.Message, a.Accept, a.Cancel, a.InitialValue ?? "", answer =>
        {
            _dialog = null;
            result.SetResult(answer == "cancel" || answer == a.Cancel ? null
                : answer == "accept" || answer == a.Accept ? a.InitialValue ?? "" : answer);
            return true;
        });
        return result.Task;
    }

    /// <summary>The current page's visible tree as text; interactive items are numbered.</summary>
    public string Screen() => _ui.Run(() =>
    {
        _items.Clear();
        var page = _window!.Navigation.ModalStack.LastOrDefault()
                   ?? (_window.Page is Shell shell ? shell.CurrentPage : _window.Page)!;
        // The title bar, with the colour the page is drawn in.
        var sb = new StringBuilder($"== {page.Title} ==  {page.BackgroundColor?.ToArgbHex()}\n");
        Walk(page, sb, false);
        if (_dialog is { } d)
        {
            sb.Append($"┌ {d.Title}\n│ {d.Message}\n");
            if (d.Value != null) sb.Append($"│ \"{d.Value}\"\n");
            sb.Append($"└ [{d.Accept}] [{d.Cancel}]\n");
        }
        return sb.ToString();
    });

    void Walk(Element e, StringBuilder sb, bool inTap)
    {
        if (e is VisualElement { IsVisible: false }) return;
        if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
        {
            var texts = Texts(v).ToArray();
            Add(sb, v, "tap", "(" + string.Join(" | ", texts) + ")", texts);
            inTap = true;
        }
        switch (e)
        {
            case Label l:
                if (!inTap && !string.IsNullOrEmpty(l.Text)) sb.Append(l.Text).Append('\n');
                return;
            case Button b:
                Add(sb, b, "tap", $"[{b.Text}]" + (b.IsEnabled ? "" : " (uit)"), b.Text);
                return;
            case Entry en:
                Add(sb, en, "type", $"veld \"{en.Text}\" ({en.Placeholder})");
                return;
            case Switch sw:
                Add(sb, sw, "toggle", sw.IsToggled ? "schakelaar aan" : "schakelaar uit");
                return;
            case Slider sl:
                Add(sb, sl, "set", $"schuif {sl.Value:0}");
                return;
            case Picker p:
                Add(sb, p, "pick", $"keuze {p.Title}: {p.SelectedItem ?? "-"}  ({string.Join(" | ", p.Items.Select((x, i) => $"{i}={x}"))})");
                return;
            case CollectionView cv:
                // The items as the platform would realise them: the template with the item as BindingContext.
                foreach (var item in cv.ItemsSource ?? Array.Empty<object>())
                {
                    var view = (View)cv.ItemTemplate.CreateContent();
                    view.BindingContext = item;
                    Walk(view, sb, inTap);
                }
                return;
        }
        foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            Walk(child, sb, inTap);
    }

    static IEnumerable<string> Texts(Element e) => e switch
    {
        VisualElement { IsVisible: false } => [],
        Label l => string.IsNullOrEmpty(l.Text) ? [] : [l.Text],
        _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Texts),
    };

    void Add(StringBuilder sb, Element target, string kind, string display, params string[] shown)
    {
        // A control is also found by the text around it: its card (Border), else its layout. A
        // tappable area is found by the text inside it.
        var card = kind == "tap" && target is not Button ? null : Parents(target).OfType<Border>().FirstOrDefault() ?? target.Parent;
        _items.Add((target, kind, shown, display, display + (card == null ? "" : " " + string.Join(" ", Texts(card)))));
        sb.Append($"[{_items.Count}] {display}\n");
    }

    static IEnumerable<Element> Parents(Element e)
    {
        for (var p = e.Parent; p != null; p = p.Parent) yield return p;
    }

    /// <summary>Item N, else the shortest that shows exactly that text, else the shortest whose
    /// own text holds every word, else the shortest whose text with that around it does.</summary>
    Element Find(string kind, string target)
    {
        Screen();
        if (int.TryParse(target, out var n) && n >= 1 && n <= _items.Count) return _items[n - 1].Target;
        var words = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Holds(string text) => words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        var items = _items.Where(i => i.Kind == kind).ToList();
        return (items.Where(i => i.Shown.Contains(target.Trim(), StringComparer.OrdinalIgnoreCase)).OrderBy(i => i.Own.Length).FirstOrDefault().Target
                ?? items.Where(i => Holds(i.Own)).OrderBy(i => i.Own.Length).FirstOrDefault().Target
                ?? items.Where(i => Holds(i.Text)).OrderBy(i => i.Text.Length).FirstOrDefault().Target)
               ?? throw new InvalidOperationException("niet op het scherm: " + target);
    }

    public void Tap(string target)
    {
        var e = Find("tap", target);
        _ui.Run(() =>
        {
            if (e is Button b)
            {
                if (!b.IsEnabled) throw new InvalidOperationException("knop staat uit: " + b.Text);
                ((IButton)b).Clicked();
            }
            else
                foreach (var tap in ((View)e).GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    SendTapped.Invoke(tap, new object?[] { e, null });
            return 0;
        });
    }

    public void Type(string target, string value) => Do("type", target, e => ((Entry)e).Text = value);

    public void Set(string target, double value) => Do("set", target, e =>
    {
        var slider = (Slider)e;
        ((ISlider)slider).DragStarted();
        slider.Value = value;
        ((ISlider)slider).DragCompleted();
    });

    public void Toggle(string target) => Do("toggle", target, e => ((Switch)e).IsToggled = !((Switch)e).IsToggled);

    public void Pick(string target, int index) => Do("pick", target, e => ((Picker)e).SelectedIndex = index);

    void Do(string kind, string target, Action<Element> act)
    {
        var e = Find(kind, target);
        _ui.Run(() => { act(e); return 0; });
    }

    public void Answer(string answer) => _ui.Run(() =>
        _dialog?.Answer(answer) == true ? 0 : throw new InvalidOperationException("geen dialoog met: " + answer));

    /// <summary>The back key.</summary>
    public void Back() => _ui.Run(() => _window!.Page!.SendBackButtonPressed());

    /// <summary>The app comes back to the front.</summary>
    public void Resume() => _ui.Run(() => { ((IWindow)_window!).Resumed(); return 0; });

    /// <summary>The screen once it shows text, at most 30 s; null when it never did.</summary>
    public string? Wait(string text)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(100))
            if (Screen() is var s && s.Contains(text, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>One command line as typed on standard input; returns what the phone then shows.</summary>
    public string Command(string line)
    {
        var (verb, rest) = Split(line.Trim());
        try
        {
            switch (verb)
            {
                case "tap": Tap(Unquote(rest)); break;
                case "toggle": Toggle(Unquote(rest)); break;
                case "answer": Answer(rest); break;
                case "back": Back(); break;
                case "resume": Resume(); break;
                case "show": case "": break;
                case "wait": return Wait(rest) ?? "! niet gezien: " + rest + "\n" + Screen();
                case "type" or "set" or "pick":
                    var (target, value) = rest.StartsWith('"') ? (rest[1..rest.IndexOf('"', 1)], rest[(rest.IndexOf('"', 1) + 1)..].Trim()) : Split(rest);
                    if (verb == "type") Type(target, value);
                    else if (verb == "set") Set(target, double.Parse(value, CultureInfo.InvariantCulture));
                    else Pick(target, int.Parse(value));
                    break;
                default: return "! onbekend: " + verb + " (tap, type, set, toggle, pick, answer, back, resume, wait, show, quit)\n";
            }
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or InvalidCastException)
        {
            return "! " + e.Message + "\n" + Screen();
        }
        return Screen();
    }

    static (string, string) Split(string s) => s.IndexOf(' ') is var i and >= 0 ? (s[..i], s[(i + 1)..].Trim()) : (s, "");

    static string Unquote(string s) => s.Length > 1 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    public static void Main(string[] args)
    {
        var data = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault()
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TuneBit", "phone");
        var phone = Start(data);
        Console.Write(phone.Screen() + "> ");
        for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            Console.Write(phone.Command(line) + "> ");
        Environment.Exit(0);
    }
}

/// <summary>
/// The phone as tests drive it: the app in a process of its own, as a phone starts it, with the
/// same verbs as standard input. Each returns the screen that follows; a refused command throws.
/// </summary>
public sealed class Phone : IDisposable
{
    readonly System.Diagnostics.Process _process;
    readonly BlockingCollection<string> _replies = new();

    Phone(string dataDir, IDictionary<string, string>? env)
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        // The app runs on the calling program's dependencies, which hold the app's own.
        var deps = ((string)AppContext.GetData("APP_CONTEXT_DEPS_FILES")!).Split(';')[0];
        foreach (var a in new[] { "exec", "--depsfile", deps, "--runtimeconfig", deps.Replace(".deps.json", ".runtimeconfig.json"),
                                  typeof(Phone).Assembly.Location, "--data", dataDir })
            start.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) start.Environment[k] = v;
        _process = System.Diagnostics.Process.Start(start)!;
        _process.StandardInput.AutoFlush = true;
        new Thread(() =>
        {
            var sb = new StringBuilder();
            for (int c; (c = _process.StandardOutput.Read()) >= 0;)
            {
                sb.Append((char)c);
                if (sb.Length >= 2 && sb[^2] == '>' && sb[^1] == ' ' && (sb.Length == 2 || sb[^3] == '\n'))
                {
                    _replies.Add(sb.ToString(0, sb.Length - 2));
                    sb.Clear();
                }
            }
            _replies.CompleteAdding();
        }) { IsBackground = true }.Start();
        Reply();
    }

    /// <summary>Starts the app on a phone whose data folder is dataDir.</summary>
    public static Phone Launch(string dataDir, IDictionary<string, string>? env = null) => new(dataDir, env);

    string Reply()
    {
        if (!_replies.TryTake(out var reply, TimeSpan.FromSeconds(60)))
            throw new TimeoutException("de telefoon antwoordt niet");
        return reply.StartsWith('!') ? throw new InvalidOperationException(reply) : reply;
    }

    string Send(string line) { _process.StandardInput.WriteLine(line); return Reply(); }

    static string Q(string target) => "\"" + target + "\"";

    public string Screen() => Send("show");
    public string Tap(string target) => Send("tap " + target);
    public string Type(string target, string value) => Send($"type {Q(target)} {value}");
    public string Set(string target, double value) => Send($"set {Q(target)} {value.ToString(CultureInfo.InvariantCulture)}");
    public string Toggle(string target) => Send("toggle " + target);
    public string Pick(string target, int index) => Send($"pick {Q(target)} {index}");
    public string Answer(string answer) => Send("answer " + answer);
    public string Back() => Send("back");
    public string Resume() => Send("resume");
    public string Wait(string text) => Send("wait " + text);

    public void Stop()
    {
        if (_process.HasExited) return;
        _process.StandardInput.WriteLine("quit");
        if (!_process.WaitForExit(5000)) _process.Kill();
    }

    public void Dispose() => Stop();
}
