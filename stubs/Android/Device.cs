// Stand-in for the phone itself: the state that the Android stand-in acts on (running services, notification
// shade, SMS outbox, sensors, battery, screen brightness, address book, permissions, settings screens,
// shared preferences, scheduled work) and the dialogs that wait for the user. Not Android API.
using System.Text.Json;
using Android.Hardware;
using Microsoft.Maui.Devices;

namespace StandIn;

public static class Device
{
    public const string PackageName = "com.companyname.liangleme";

    public static readonly object Lock = new();
    public static TextWriter Out = TextWriter.Synchronized(Console.Out);
    public static string DataFolder = "phone-data";
    public static string Manufacturer = "Google";
    public static int AndroidVersion = 14;
    public static bool HasGyroscope = true;
    public static Microsoft.Maui.Controls.Window? Window;
    // Counts everything that happens on the phone, so the console can tell when it has settled.
    public static int Changes;

    public static readonly Dictionary<Type, Android.App.Service> Services = new();
    public static readonly SortedDictionary<int, Android.App.Notification> Shade = new();
    public static readonly List<(string Number, string Text)> Outbox = new();
    public static readonly List<(ISensorEventListener Listener, Sensor Sensor, SensorDelay Delay)> SensorListeners = new();
    public static readonly Dictionary<string, Type> Work = new();
    public static readonly List<Microsoft.Maui.ApplicationModel.Communication.Contact> AddressBook = new();
    public static readonly List<Dialog> Dialogs = new();
    public static double BatteryLevel = 0.8;
    public static BatteryState BatteryState = BatteryState.Discharging;
    public static float Brightness = 0.5f;
    public static event Action<double, double, double>? GyroscopeReading;
    public static event Action? BatteryChanged;

    /// <summary>Switches the phone on with its data folder; what was running before is gone.</summary>
    public static void Reset(string dataFolder)
    {
        List<Android.App.Service> running;
        lock (Lock) running = Services.Values.ToList();
        foreach (var service in running)
            service.OnDestroy();
        lock (Lock)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Manufacturer = Environment.GetEnvironmentVariable("PHONE_MANUFACTURER") ?? "Google";
            AndroidVersion = int.TryParse(Environment.GetEnvironmentVariable("PHONE_ANDROID"), out var v) ? v : 14;
            HasGyroscope = Environment.GetEnvironmentVariable("PHONE_GYROSCOPE") != "0";
            Services.Clear(); Shade.Clear(); Outbox.Clear(); SensorListeners.Clear(); Work.Clear();
            AddressBook.Clear(); Dialogs.Clear(); PrefsFiles.Clear();
            BatteryLevel = 0.8; BatteryState = BatteryState.Discharging; Brightness = 0.5f;
            GyroscopeReading = null; BatteryChanged = null;
        }
    }

    public static void Print(string line)
    {
        Interlocked.Increment(ref Changes);
        Out.WriteLine(line);
    }

    public static void Changed() => Interlocked.Increment(ref Changes);

    // ---- sensors and battery ----

    public static void Gyro(double x, double y, double z)
    {
        Changed();
        List<(ISensorEventListener Listener, Sensor Sensor, SensorDelay Delay)> listeners;
        lock (Lock) listeners = SensorListeners.ToList();
        foreach (var l in listeners)
            l.Listener.OnSensorChanged(new SensorEvent(l.Sensor, new[] { (float)x, (float)y, (float)z }));
        GyroscopeReading?.Invoke(x, y, z);
    }

    public static void SetBattery(double level, BatteryState state)
    {
        BatteryLevel = level;
        BatteryState = state;
        Changed();
        BatteryChanged?.Invoke();
    }

    // ---- permissions: asked once, then remembered on the phone ----

    public static Microsoft.Maui.ApplicationModel.PermissionStatus PermissionStatus(string permission)
    {
        var stored = Prefs("phone.permissions").Get(permission);
        return stored == null ? Microsoft.Maui.ApplicationModel.PermissionStatus.Unknown
            : Enum.Parse<Microsoft.Maui.ApplicationModel.PermissionStatus>(stored);
    }

    public static void SetPermission(string permission, Microsoft.Maui.ApplicationModel.PermissionStatus status) =>
        Prefs("phone.permissions").Set(permission, status.ToString());

    public static Task<Microsoft.Maui.ApplicationModel.PermissionStatus> RequestPermission(string permission)
    {
        var status = PermissionStatus(permission);
        // A stored denial is returned without asking, whereas Android may show the prompt again
        // after one denial.
        if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Unknown)
            return Task.FromResult(status);
        return Ask($"?? PERMISSION {permission} | 允许 / 拒绝", input =>
        {
            input = input.Trim();
            if (input != "允许" && input != "拒绝")
                return (false, status);
            var answer = input == "允许" ? Microsoft.Maui.ApplicationModel.PermissionStatus.Granted
                : Microsoft.Maui.ApplicationModel.PermissionStatus.Denied;
            SetPermission(permission, answer);
            return (true, answer);
        });
    }

    // ---- dialogs waiting for the user ----

    public sealed record Dialog(string Line, Func<string, bool> Answer);

    public static Task<T> Ask<T>(string line, Func<string, (bool Answered, T Value)> answer)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new Dialog(line, input =>
        {
            var (answered, value) = answer(input);
            if (answered)
                done.TrySetResult(value);
            return answered;
        });
        lock (Lock) Dialogs.Add(dialog);
        Changed();
        return done.Task;
    }

    public static Dialog? OpenDialog
    {
        get { lock (Lock) return Dialogs.FirstOrDefault(); }
    }

    /// <summary>Answers the oldest open dialog; false when the input is none of its answers.</summary>
    public static bool AnswerDialog(string input)
    {
        var dialog = OpenDialog;
        if (dialog == null || !dialog.Answer(input))
            return false;
        lock (Lock) Dialogs.Remove(dialog);
        Changed();
        return true;
    }

    // ---- preferences, kept as files in the data folder ----

    static readonly Dictionary<string, PrefsFile> PrefsFiles = new();
    public static PrefsFile Prefs(string name)
    {
        lock (Lock)
        {
            if (!PrefsFiles.TryGetValue(name, out var file))
                PrefsFiles[name] = file = new PrefsFile(Path.Combine(DataFolder, "shared_prefs", name + ".json"));
            return file;
        }
    }

    public sealed class PrefsFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _values;

        public PrefsFile(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }

        public string? Get(string key)
        {
            lock (_values) return _values.TryGetValue(key, out var v) ? v : null;
        }

        public bool Contains(string key)
        {
            lock (_values) return _values.ContainsKey(key);
        }

        public void Set(string key, string? value)
        {
            lock (_values)
            {
                if (value == null) _values.Remove(key); else _values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_values));
            }
        }

        public void Clear()
        {
            lock (_values)
            {
                _values.Clear();
                File.Delete(_path);
            }
        }
    }
}
