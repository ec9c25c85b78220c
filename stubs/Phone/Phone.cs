// Stand-in for the phone's screen and touch (PHONE.md): starts the app as Android does, prints the screen, the
// dialogs and the device events, and turns each command into the touch or device event it stands for.
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Reflection;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace StandIn;

public sealed class Phone
{
    readonly StringWriter? _capture;
    readonly MainThread _main = new();
    List<(string Text, object Element)> _items = new();

    Phone(StringWriter? capture) => _capture = capture;

    /// <summary>Switches the phone on and launches the app; with capture, output is kept for Run to return.</summary>
    public static Phone Start(string dataFolder, bool capture = false)
    {
        var phone = new Phone(capture ? new StringWriter() : null);
        Device.Reset(dataFolder);
        Device.Out = TextWriter.Synchronized(phone._capture ?? Console.Out);
        FreshProcess(typeof(liangleme.MainApplication).Assembly);

        // As Android does, on the main thread: the application class first, then the launcher activity.
        phone._main.Run(() =>
        {
            var app = new liangleme.MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            app.OnCreate();
            new liangleme.MainActivity().PerformCreate(null);
            return true;
        });

        phone.Settle();
        Device.Out.WriteLine(phone._main.Run(phone.Screen));
        if (Device.OpenDialog is { } dialog)
            Device.Out.WriteLine(dialog.Line);
        return phone;
    }

    /// <summary>The system ends the app's process: its services stop with it.</summary>
    public void Stop()
    {
        Device.Out = TextWriter.Null;
        Device.Reset(Device.DataFolder);
        _main.Quit();
    }

    /// <summary>Runs one command line; returns what was printed since the last call when capturing.</summary>
    public string Run(string line)
    {
        if (Device.OpenDialog != null)
        {
            if (!Device.AnswerDialog(line.TrimEnd('\r', '\n')))
                Device.Out.WriteLine($"!! not an answer: {line}");
        }
        else if (line.Trim().StartsWith("wait "))
        {
            // Time passes for the whole phone; the main thread goes on meanwhile.
            Thread.Sleep(TimeSpan.FromSeconds(Number(line.Trim()[5..])));
        }
        else
        {
            try
            {
                _main.Run(() => Command(line));
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException or IndexOutOfRangeException)
            {
                Device.Out.WriteLine($"!! {e.Message}");
            }
        }
        Settle();
        Device.Out.WriteLine(Device.OpenDialog?.Line ?? _main.Run(Screen));
        return Take();
    }

    /// <summary>What was printed since the last call, when capturing.</summary>
    public string Take()
    {
        if (_capture == null)
            return "";
        lock (Device.Out)
        {
            var text = _capture.ToString();
            _capture.GetStringBuilder().Clear();
            return text;
        }
    }

    bool Command(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arg = words.Length > 1 ? words[1] : "";
        var rest = words.Length > 2 ? string.Join(' ', words.Skip(2)) : "";
        switch (words.FirstOrDefault())
        {
            case "tap":
                Tap(Find(arg));
                break;
            case "type":
                var field = (InputView)Find(arg);
                ((IView)field).IsFocused = true;
                // The whole text is set in one assignment between focusing and unfocusing, so
                // TextChanged fires once, where typing on a phone changes the text one character
                // at a time.
                field.Text = rest;
                ((IView)field).IsFocused = false;
                break;
            case "pick":
                var picker = (Picker)Find(arg);
                picker.SelectedIndex = picker.Items.IndexOf(rest) is >= 0 and var i ? i : throw new ArgumentException($"no item {rest}");
                break;
            case "toggle":
                switch (Find(arg))
                {
                    case Switch s: s.IsToggled = !s.IsToggled; break;
                    case CheckBox c: c.IsChecked = !c.IsChecked; break;
                    default: throw new ArgumentException($"{arg} is no switch");
                }
                break;
            case "time":
                ((TimePicker)Find(arg)).Time = TimeSpan.Parse(rest.Length > 0 ? rest : arg, CultureInfo.InvariantCulture);
                break;
            case "back":
                var window = Device.Window!;
                // The pop is started and not awaited, and no page's OnBackButtonPressed is asked
                // first, as Android's back button would ask it.
                if (window.Navigation.ModalStack.Count > 0)
                    window.Navigation.PopModalAsync();
                else
                    ((Shell)window.Page!).Navigation.PopAsync();
                break;
            case "gyro":
                Device.Gyro(Number(words[1]), Number(words[2]), Number(words[3]));
                break;
            case "battery":
                Device.SetBattery(Number(arg), Enum.Parse<BatteryState>(rest, ignoreCase: true));
                break;
            case "brightness":
                Device.Brightness = (float)Number(arg);
                Device.Changed();
                break;
            case "addressbook":
                lock (Device.Lock)
                    Device.AddressBook.Add(new Contact((Device.AddressBook.Count + 1).ToString(CultureInfo.InvariantCulture),
                        null, arg, null, null, null, words.Skip(2).Select(n => new ContactPhone(n)).ToList(),
                        new List<ContactEmail>(), arg));
                Device.Changed();
                break;
            case "notifications":
                lock (Device.Lock)
                    foreach (var (id, n) in Device.Shade)
                        Device.Out.WriteLine($"   {id} {n}");
                break;
            case "press":
                Android.App.Notification notification;
                lock (Device.Lock)
                    notification = Device.Shade.TryGetValue(int.Parse(arg, CultureInfo.InvariantCulture), out var found)
                        ? found : throw new ArgumentException($"no notification {arg}");
                notification.Actions.FirstOrDefault(a => a.Title == rest).Intent?.Send();
                break;
            case "sms":
                lock (Device.Lock)
                    foreach (var (number, text) in Device.Outbox)
                        Device.Out.WriteLine($"   {number} | {text}");
                break;
            case "work":
                AndroidX.Work.WorkManager.RunDue();
                break;
            case "kill":
                List<Type> running;
                lock (Device.Lock) running = Device.Services.Keys.ToList();
                foreach (var type in running)
                    Android.App.Application.Context.StopService(new Android.Content.Intent(Android.App.Application.Context, type));
                break;
            default:
                throw new ArgumentException($"unknown command: {line}");
        }
        return true;
    }

    static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    object Find(string name)
    {
        if (int.TryParse(name, out var n) && n >= 1 && n <= _items.Count)
            return _items[n - 1].Element;
        foreach (var (text, element) in _items)
            if (text.Contains(name, StringComparison.Ordinal))
                return element;
        throw new ArgumentException($"no element {name}");
    }

    static void Tap(object element)
    {
        switch (element)
        {
            case Button button:
                // Only Clicked and the button's command run; Pressed and Released, which a real
                // touch also raises, do not.
                button.SendClicked();
                break;
            case ToolbarItem item:
                ((IMenuItemController)item).Activate();
                break;
            case (ListView list, object item):
                // Setting SelectedItem raises ItemSelected but not ItemTapped, and choosing the
                // row that is already selected changes nothing, where a touch on a phone's
                // ListView raises ItemTapped each time.
                list.SelectedItem = item;
                break;
            case (SelectableItemsView list, object item):
                list.SelectedItem = item;
                break;
            case View view:
                // Only the first TapGestureRecognizer of the view is fired, without any touch
                // position, whatever number of taps it requires.
                var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().First();
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, new object?[] { view, null });
                break;
            default:
                throw new ArgumentException("not something to tap");
        }
    }

    // ---- the screen ----

    static Page? TopPage()
    {
        var window = Device.Window;
        var page = window?.Navigation.ModalStack.LastOrDefault() ?? window?.Page;
        return page switch
        {
            Shell shell => shell.CurrentPage,
            NavigationPage navigation => navigation.CurrentPage,
            _ => page
        };
    }

    /// <summary>The top page: its title, toolbar items, then its elements in visual order.</summary>
    string Screen()
    {
        var page = TopPage();
        var items = new List<(string, object)>();
        var lines = new List<string> { $"== {page?.Title} ==" };
        if (page != null)
        {
            foreach (var tool in page.ToolbarItems)
                Item(lines, items, $"Tool: {tool.Text}", tool, tool.IsEnabled);
            Walk(page, lines, items);
        }
        _items = items;
        return string.Join(Environment.NewLine, lines);
    }

    static void Item(List<string> lines, List<(string, object)> items, string text, object element, bool enabled)
    {
        items.Add((text, element));
        lines.Add($"[{items.Count}] {text}" + (enabled ? "" : " (disabled)"));
    }

    static void Walk(Element element, List<string> lines, List<(string, object)> items)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var enabled = element is not VisualElement { IsEnabled: false };
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
        {
            Item(lines, items, "Tap: " + string.Join(" ", Texts(view)), view, enabled);
            return;
        }
        switch (element)
        {
            case Label label:
                if (!string.IsNullOrEmpty(label.Text))
                    lines.Add("    " + label.Text);
                break;
            case Button button:
                Item(lines, items, $"Button: {button.Text}", button, enabled);
                break;
            case Entry entry:
                Item(lines, items, $"Entry({entry.Placeholder}): {entry.Text}", entry, enabled);
                break;
            case Editor editor:
                Item(lines, items, $"Editor({editor.Placeholder}): {editor.Text}", editor, enabled);
                break;
            case SearchBar search:
                Item(lines, items, $"Search({search.Placeholder}): {search.Text}", search, enabled);
                break;
            case Picker picker:
                Item(lines, items, $"Picker({picker.Title}): {picker.SelectedItem}", picker, enabled);
                break;
            case Switch toggle:
                Item(lines, items, $"Switch: {(toggle.IsToggled ? "on" : "off")}", toggle, enabled);
                break;
            case CheckBox check:
                Item(lines, items, $"Check: {(check.IsChecked ? "on" : "off")}", check, enabled);
                break;
            case TimePicker time:
                Item(lines, items, $"Time: {time.Time:hh\\:mm\\:ss}", time, enabled);
                break;
            case ListView list:
                foreach (var item in list.ItemsSource?.Cast<object>().ToList() ?? new())
                    Item(lines, items, "Row: " + Row(list.ItemTemplate, item, list), (list, item), enabled);
                break;
            case SelectableItemsView list:
                foreach (var item in list.ItemsSource?.Cast<object>().ToList() ?? new())
                    Item(lines, items, "Row: " + Row(list.ItemTemplate, item, list), (list, item), enabled);
                break;
            default:
                foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                    Walk(child, lines, items);
                break;
        }
    }

    /// <summary>One list item as its item template shows it.</summary>
    static string Row(DataTemplate? template, object item, BindableObject list)
    {
        if (template == null)
            return item.ToString() ?? "";
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, list);
        var content = template.CreateContent();
        var view = content is ViewCell cell ? cell.View : (View)content;
        view.BindingContext = item;
        return string.Join(" | ", Texts(view));
    }

    static IEnumerable<string> Texts(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        if (element is Label { Text.Length: > 0 } label)
            yield return label.Text;
        if (element is Image { Source: FileImageSource file })
            yield return file.File;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var text in Texts(child))
                yield return text;
    }

    /// <summary>Waits until nothing new happens on the phone for a moment.</summary>
    void Settle()
    {
        string? last = null;
        var quiet = 0;
        var clock = Stopwatch.StartNew();
        // An event handler of the app still running, and not waiting for the user, may be waiting for slow work.
        while (quiet < (_main.Running > 0 && Device.OpenDialog == null ? 40 : 8) && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Thread.Sleep(50);
            var now = _main.Run(() => $"{Device.Changes} {_main.Posted}\n{Device.OpenDialog?.Line}\n{Screen()}");
            quiet = now == last ? quiet + 1 : 0;
            last = now;
        }
    }

    /// <summary>The phone's main thread: the app's UI work and its awaits come back here, one at a time.</summary>
    sealed class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new();
        public int Posted;
        // The app's async event handlers started here and not finished yet.
        public int Running;

        public MainThread()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in _queue.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true, Name = "main" }.Start();
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            Interlocked.Increment(ref Posted);
            _queue.Add(() =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    // On a phone the app would crash here.
                    Device.Print($"!! app error: {e}");
                }
            });
        }

        public T Run<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            _queue.Add(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public override void OperationStarted() => Interlocked.Increment(ref Running);
        public override void OperationCompleted() => Interlocked.Decrement(ref Running);

        public void Quit() => _queue.CompleteAdding();
    }

    /// <summary>The values the app's own initializers gave its static fields at the first start.</summary>
    static Dictionary<FieldInfo, object?>? _firstValues;

    /// <summary>
    /// A new start is a new process: the app's static fields go back to their first values. The runtime
    /// runs a type initializer only once, so the first start remembers what they gave.
    /// </summary>
    static void FreshProcess(Assembly app)
    {
        // Readonly and constant statics are not reset, and a restored value is the same object the
        // first start held, so changes made to that object stay; a real new process builds every
        // static afresh.
        if (_firstValues == null)
            _firstValues = app.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsLiteral && !field.IsInitOnly)
                .ToDictionary(field => field, field => field.GetValue(null));
        else
            foreach (var (field, value) in _firstValues)
                field.SetValue(null, value);
    }
}
