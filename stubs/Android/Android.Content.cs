// Stand-in for Mono.Android's Android.Content (and Android.Content.Pm): contexts, intents, receivers and shared
// preferences, acting on the phone stand-in (StandIn.Device).
using StandIn;

namespace Android.Content
{
    public abstract class Context
    {
        public const string SensorService = "sensor";
        public const string PowerService = "power";
        public const string WindowService = "window";
        public const string ActivityService = "activity";
        public const string NotificationService = "notification";

        public string PackageName => Device.PackageName;
        public ContentResolver ContentResolver { get; } = new();
        public Context ApplicationContext => Android.App.Application.Context;

        public object? GetSystemService(string name) => name switch
        {
            SensorService => new Android.Hardware.SensorManager(),
            PowerService => new Android.OS.PowerManager(),
            WindowService => new Android.Views.WindowManager(),
            ActivityService => new Android.App.ActivityManager(),
            NotificationService => new Android.App.NotificationManager(),
            _ => null
        };

        /// <summary>
        /// Does the same as StartService here; Android also requires the service to call
        /// StartForeground within a few seconds, which this stub never checks.
        /// </summary>
        public ComponentName? StartForegroundService(Intent service) => StartService(service);

        /// <summary>Creates the service named in the intent once, then hands it each start.</summary>
        public ComponentName? StartService(Intent service)
        {
            // An implicit intent throws InvalidOperationException here; Android throws
            // IllegalArgumentException for it.
            var type = service.ComponentType ?? throw new InvalidOperationException("implicit service intent");
            Android.App.Service? instance;
            bool created = false;
            lock (Device.Lock)
            {
                if (!Device.Services.TryGetValue(type, out instance))
                {
                    Device.Services[type] = instance = (Android.App.Service)Activator.CreateInstance(type)!;
                    created = true;
                }
            }
            Device.Print($">> SERVICE START {type.Name} | {service.DescribeExtras()}");
            if (created)
                instance.OnCreate();
            // Flags are always 0 and startId is always 1, whereas Android passes a new startId on
            // each start.
            instance.OnStartCommand(service, 0, 1);
            return service.Component;
        }

        public bool StopService(Intent service)
        {
            var type = service.ComponentType!;
            Android.App.Service? instance;
            lock (Device.Lock)
            {
                if (!Device.Services.Remove(type, out instance))
                    return false;
            }
            Device.Print($">> SERVICE STOP {type.Name}");
            instance.OnDestroy();
            return true;
        }

        /// <summary>Settings screens open by action; an explicit component only if this phone has it.</summary>
        public void StartActivity(Intent intent)
        {
            // A component not built from a type counts as present only if its package starts with
            // the prefix paired with Device.Manufacturer; Android instead looks among the
            // installed apps.
            if (intent.Component != null && intent.ComponentType == null)
            {
                var vendor = Device.Manufacturer.ToLowerInvariant() switch
                {
                    "xiaomi" or "redmi" => "com.miui.",
                    "huawei" or "honor" => "com.huawei.",
                    "oppo" or "realme" => "com.coloros.",
                    "vivo" => "com.vivo.",
                    "samsung" => "com.samsung.",
                    _ => null
                };
                if (vendor == null || !intent.Component.PackageName.StartsWith(vendor))
                    throw new ActivityNotFoundException($"No Activity found to handle {intent.Component.FlattenToString()}");
            }
            var target = intent.Component?.FlattenToString() ?? intent.Action;
            Device.Print($">> ACTIVITY {target} {intent.Data}".TrimEnd());
        }

        public ISharedPreferences? GetSharedPreferences(string? name, FileCreationMode mode) =>
            new SharedPreferences(Device.Prefs(name ?? PackageName));
    }

    public class ContentResolver { }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class ComponentName
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }
        public string FlattenToString() => $"{PackageName}/{ClassName}";
    }

    public class Intent
    {
        readonly Dictionary<string, object?> _extras = new();

        public Intent() { }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext.PackageName, type.FullName!);
        }

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; private set; }
        public ComponentName? Component { get; private set; }
        public ActivityFlags Flags { get; private set; }
        // The class this intent names, for the stand-in to create it.
        public Type? ComponentType { get; }

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
        public Intent SetComponent(ComponentName? component) { Component = component; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, double value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }

        public double GetDoubleExtra(string name, double defaultValue) =>
            _extras.TryGetValue(name, out var v) && v is double d ? d : defaultValue;
        public int GetIntExtra(string name, int defaultValue) =>
            _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string? GetStringExtra(string name) =>
            _extras.TryGetValue(name, out var v) ? v as string : null;

        internal string DescribeExtras() => string.Join(", ",
            (Action == null ? Array.Empty<string>() : new[] { "action=" + Action })
            .Concat(_extras.Select(e => $"{e.Key}={Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture)}")));
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public interface ISharedPreferences
    {
        string? GetString(string? key, string? defValue);
        float GetFloat(string? key, float defValue);
        int GetInt(string? key, int defValue);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor? PutFloat(string? key, float value);
        ISharedPreferencesEditor? PutInt(string? key, int value);
        void Apply();
    }

    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
        readonly Device.PrefsFile _file;

        public SharedPreferences(Device.PrefsFile file) => _file = file;

        public string? GetString(string? key, string? defValue) => _file.Get(key!) ?? defValue;
        public float GetFloat(string? key, float defValue) => _file.Get(key!) is { } v ? float.Parse(v, Invariant) : defValue;
        public int GetInt(string? key, int defValue) => _file.Get(key!) is { } v ? int.Parse(v, Invariant) : defValue;
        /// <summary>
        /// Returns the same object, so puts are visible before Apply, whereas an Android editor
        /// keeps its changes pending until Apply or Commit.
        /// </summary>
        public ISharedPreferencesEditor? Edit() => this;

        // Each put is written at once, so Apply has nothing left to do.
        public ISharedPreferencesEditor? PutFloat(string? key, float value) { _file.Set(key!, value.ToString(Invariant)); return this; }
        public ISharedPreferencesEditor? PutInt(string? key, int value) { _file.Set(key!, value.ToString(Invariant)); return this; }
        public void Apply() { }
    }
}

namespace Android.Content.Pm
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }
}
