// Stand-in for the Android side of MAUI Essentials: the phone's preferences, file system, device info, battery,
// gyroscope, address book and permissions, installed where MAUI would find them on a phone.
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;

namespace StandIn;

static class Essentials
{
    static Harmony? _permissions;

    /// <summary>Installs the phone's implementations through Essentials' internal setters.</summary>
    public static void Install()
    {
        // Any T is stored as its invariant-culture string and read back through
        // Convert.ChangeType, where MAUI's Preferences accepts only its listed types and throws
        // NotSupportedException for any other.
        Set(typeof(Preferences), "SetDefault", new PhonePreferences());
        Set(typeof(FileSystem), "SetCurrent", new PhoneFileSystem());
        Set(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
        Set(typeof(Battery), "SetDefault", new PhoneBattery());
        Set(typeof(Gyroscope), "SetDefault", new PhoneGyroscope());
        Set(typeof(Contacts), "SetDefault", new PhoneContacts());

        // Permissions has no setter: its platform check and request answer from the phone's permission state.
        if (_permissions == null)
        {
            _permissions = new Harmony("standin.permissions");
            var platform = typeof(Permissions.BasePlatformPermission);
            _permissions.Patch(platform.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)),
                prefix: new HarmonyMethod(typeof(Essentials), nameof(CheckStatus)));
            _permissions.Patch(platform.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)),
                prefix: new HarmonyMethod(typeof(Essentials), nameof(Request)));
        }
    }

    static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, new[] { implementation });

    static bool CheckStatus(object __instance, ref Task<PermissionStatus> __result)
    {
        var status = Device.PermissionStatus(__instance.GetType().Name);
        __result = Task.FromResult(status == PermissionStatus.Unknown ? PermissionStatus.Denied : status);
        return false;
    }

    static bool Request(object __instance, ref Task<PermissionStatus> __result)
    {
        __result = Device.RequestPermission(__instance.GetType().Name);
        return false;
    }

    sealed class PhonePreferences : IPreferences
    {
        static Device.PrefsFile File(string? sharedName) =>
            Device.Prefs(sharedName ?? Device.PackageName + ".microsoft.maui.essentials.preferences");

        public bool ContainsKey(string key, string? sharedName = null) => File(sharedName).Contains(key);
        public void Remove(string key, string? sharedName = null) => File(sharedName).Set(key, null);
        public void Clear(string? sharedName = null) => File(sharedName).Clear();

        public void Set<T>(string key, T value, string? sharedName = null) =>
            File(sharedName).Set(key, Convert.ToString(value, CultureInfo.InvariantCulture));

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            File(sharedName).Get(key) is { } v ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    sealed class PhoneFileSystem : IFileSystem
    {
        public string CacheDirectory => Path.Combine(Device.DataFolder, "cache");
        public string AppDataDirectory => Device.DataFolder;
        /// <summary>
        /// Every package file is missing in this stub: opening one throws FileNotFoundException at
        /// the call and the exists check gives false, unlike MAUI, which reads the app's bundled
        /// assets.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    sealed class PhoneDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Model and Name are fixed here, where MAUI on Android reads them from the device's build
        /// and settings.
        /// </summary>
        public string Model => "Phone";
        public string Manufacturer => Device.Manufacturer;
        public string Name => "Phone";
        public string VersionString => Device.AndroidVersion.ToString(CultureInfo.InvariantCulture);
        public Version Version => new(Device.AndroidVersion, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    sealed class PhoneBattery : IBattery
    {
        EventHandler<BatteryInfoChangedEventArgs>? _changed;

        public double ChargeLevel => Device.BatteryLevel;
        public BatteryState State => Device.BatteryState;
        /// <summary>
        /// Any charging or full state counts as AC here, where MAUI reports the real plug type,
        /// such as USB or wireless.
        /// </summary>
        public BatteryPowerSource PowerSource =>
            State is BatteryState.Charging or BatteryState.Full ? BatteryPowerSource.AC : BatteryPowerSource.Battery;
        /// <summary>
        /// The energy saver is always Off and its change event never fires in this stub, unlike
        /// MAUI, which follows the system's power saving mode.
        /// </summary>
        public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;

        public event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged
        {
            add
            {
                if (_changed == null)
                    Device.BatteryChanged += Raise;
                _changed += value;
            }
            remove => _changed -= value;
        }

        public event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged { add { } remove { } }

        void Raise() => _changed?.Invoke(this, new BatteryInfoChangedEventArgs(ChargeLevel, State, PowerSource));
    }

    sealed class PhoneGyroscope : IGyroscope
    {
        public bool IsSupported => Device.HasGyroscope;
        public bool IsMonitoring { get; private set; }
        public event EventHandler<GyroscopeChangedEventArgs>? ReadingChanged;

        /// <summary>
        /// The speed is ignored and nothing is checked here, where MAUI's Gyroscope throws
        /// FeatureNotSupportedException without a sensor and InvalidOperationException when it is
        /// already monitoring.
        /// </summary>
        public void Start(SensorSpeed sensorSpeed)
        {
            IsMonitoring = true;
            Device.GyroscopeReading += Raise;
        }

        public void Stop()
        {
            IsMonitoring = false;
            Device.GyroscopeReading -= Raise;
        }

        void Raise(double x, double y, double z) =>
            ReadingChanged?.Invoke(this, new GyroscopeChangedEventArgs(new GyroscopeData(x, y, z)));
    }

    sealed class PhoneContacts : IContacts
    {
        /// <summary>
        /// Picking throws in this stub, where MAUI opens the system's contact picker.
        /// </summary>
        public Task<Contact?> PickContactAsync() => throw new NotSupportedException();

        public Task<IEnumerable<Contact>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            if (Device.PermissionStatus(nameof(Permissions.ContactsRead)) != PermissionStatus.Granted)
                throw new PermissionException("ContactsRead permission was not granted: Denied");
            lock (Device.Lock) return Task.FromResult<IEnumerable<Contact>>(Device.AddressBook.ToList());
        }
    }
}
