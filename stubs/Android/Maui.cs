// Stand-in for MAUI's Android layer (MauiApplication, MauiAppCompatActivity): builds the app, installs the
// dispatcher and the phone's Essentials, makes the window with handlers that draw nothing, and routes the
// pages' dialogs to the phone (StandIn.Device), as MAUI's Android platform does on a phone.
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using StandIn;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            base.OnCreate();
            DispatcherProvider.SetCurrent(new PhoneDispatcherProvider());
            StandIn.Essentials.Install();
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var context = new MauiContext(new PhoneServices(MauiApplication.Current.Services));
            var window = (Controls.Window)MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
            Device.Window = window;

            Attach(new PhoneWindowHandler(), window, context);
            window.DescendantAdded += (_, e) =>
            {
                if (e.Element is Controls.VisualElement element && element.Handler == null)
                    Attach(new PhoneViewHandler(), element, context);
            };
            Attach(new PhoneViewHandler(), window.Page!, context);
            if (window.Page is Controls.Shell shell)
            {
                var page = ((Controls.IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
                if (page.Handler == null)
                    Attach(new PhoneViewHandler(), page, context);
            }
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
        }

        static void Attach(IElementHandler handler, Controls.Element element, IMauiContext context)
        {
            handler.SetMauiContext(context);
            element.Handler = handler;
        }
    }

    sealed class PhoneWindowHandler : ElementHandler<IWindow, object>
    {
        public PhoneWindowHandler() : base(new PropertyMapper<IWindow, PhoneWindowHandler>()) { }
        /// <summary>
        /// The platform element is a bare object and the mappers are empty, so no property reaches
        /// any native view, unlike MAUI's Android handlers, which build and update real views.
        /// </summary>
        protected override object CreatePlatformElement() => new();
    }

    sealed class PhoneViewHandler : ViewHandler<IView, object>
    {
        public PhoneViewHandler() : base(new PropertyMapper<IView, PhoneViewHandler>()) { }
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, plus the phone's dialogs where MAUI looks them up.</summary>
    sealed class PhoneServices : IServiceProvider, IKeyedServiceProvider
    {
        readonly IServiceProvider _services;

        public PhoneServices(IServiceProvider services) => _services = services;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IServiceProvider) ? this : _services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Controls.Page, AlertArguments, Task<bool>>(Alert),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Controls.Page, ActionSheetArguments, Task<string>>(Sheet),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Controls.Page, PromptArguments, Task<string>>(Prompt),
            _ => (_services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} {serviceKey}");

        static string Line(string? text) => (text ?? "").Replace("\n", "\\n");

        static Task<bool> Alert(Controls.Page page, AlertArguments a) =>
            Device.Ask($"?? ALERT {Line(a.Title)} | {Line(a.Message)} | " + (a.Accept == null ? a.Cancel : $"{a.Accept} / {a.Cancel}"),
                input => input.Trim() == a.Accept ? (true, true) : input.Trim() == a.Cancel ? (true, false) : (false, false));

        static Task<string> Sheet(Controls.Page page, ActionSheetArguments a)
        {
            var buttons = new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).Where(b => b != null).ToList();
            return Device.Ask($"?? SHEET {Line(a.Title)} | " + string.Join(" / ", buttons),
                input => buttons.Contains(input.Trim()) ? (true, input.Trim()) : (false, input));
        }

        static Task<string> Prompt(Controls.Page page, PromptArguments a) =>
            Device.Ask($"?? PROMPT {Line(a.Title)} | {Line(a.Message)} | {a.Accept} / {a.Cancel}",
                input => (true, input.Trim() == a.Cancel ? null! : input));
    }

    sealed class PhoneDispatcherProvider : IDispatcherProvider
    {
        static readonly PhoneDispatcher Dispatcher = new();

        /// <summary>
        /// Every thread gets this same dispatcher here, where MAUI on Android gives null on a
        /// thread with no looper.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => Dispatcher;
    }

    /// <summary>Runs actions at once on the calling thread, delayed ones on a timer.</summary>
    sealed class PhoneDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        /// <summary>
        /// The action runs at once on the calling thread and is never queued, where MAUI on Android
        /// posts it to the main looper and returns.
        /// </summary>
        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            // The action runs on a thread-pool thread after the delay, not back on the
            // dispatcher's thread as MAUI's Android dispatcher would run it.
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => new PhoneDispatcherTimer();
    }

    sealed class PhoneDispatcherTimer : IDispatcherTimer
    {
        Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            // Ticks come on a thread-pool thread here, where MAUI's dispatcher timer ticks on its
            // dispatcher's thread.
            _timer = new Timer(_ =>
            {
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
