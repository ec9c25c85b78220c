// Stand-in for Mono.Android's hardware, OS, settings, telephony and runtime types that the app calls, acting on
// the phone stand-in (StandIn.Device).
using Android.Content;
using StandIn;

namespace Android.Hardware
{
    public enum SensorType { Gyroscope = 4 }

    public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }

    public enum SensorStatus { Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

    public class Sensor
    {
        public SensorType Type { get; init; }
    }

    public class SensorEvent
    {
        public SensorEvent(Sensor sensor, IList<float> values)
        {
            Sensor = sensor;
            Values = values;
        }

        public Sensor Sensor { get; }
        public IList<float> Values { get; }
    }

    public interface ISensorEventListener
    {
        void OnSensorChanged(SensorEvent e);
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
    }

    public class SensorManager
    {
        static readonly Sensor Gyroscope = new() { Type = SensorType.Gyroscope };

        public Sensor? GetDefaultSensor(SensorType type) =>
            type == SensorType.Gyroscope && Device.HasGyroscope ? Gyroscope : null;

        /// <summary>
        /// Always returns true without checking the sensor, whereas Android returns false when it
        /// cannot register the listener.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriod)
        {
            lock (Device.Lock) Device.SensorListeners.Add((listener, sensor, samplingPeriod));
            Device.Changed();
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (Device.Lock) Device.SensorListeners.RemoveAll(l => l.Listener == listener);
            Device.Changed();
        }
    }
}

namespace Android.OS
{
    public interface IBinder { }

    public class Bundle { }

    public enum BuildVersionCodes { O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            // The API level of the phone's Android version.
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)(Device.AndroidVersion switch
            {
                8 => 26,
                9 => 28,
                10 => 29,
                11 => 30,
                12 => 31,
                var v => v + 20
            });
        }
    }

    public class PowerManager
    {
        /// <summary>
        /// Always true here, whereas Android reports whether the device is interactive.
        /// </summary>
        public bool IsScreenOn => true;
    }
}

namespace Android.Views
{
    public class WindowManager { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _text;

        Uri(string text) => _text = text;

        /// <summary>
        /// Joins the parts without the encoding that Android's Uri.FromParts applies to them.
        /// </summary>
        public static Uri FromParts(string scheme, string ssp, string? fragment) =>
            new($"{scheme}:{ssp}" + (fragment == null ? "" : "#" + fragment));

        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";

        public static class System
        {
            public const string ScreenBrightness = "screen_brightness";

            /// <summary>Android keeps the brightness setting as a whole number 0..255; the console sets it as 0..1.</summary>
            public static float GetFloat(ContentResolver? cr, string? name, float def) =>
                name == ScreenBrightness ? MathF.Round(Device.Brightness * 255) : def;
        }
    }
}

namespace Android.Telephony
{
    public class SmsManager
    {
        public static SmsManager Default { get; } = new();

        /// <summary>
        /// Puts the message in the outbox; without the SMS permission Android refuses it. A text longer than one
        /// SMS (160 characters of plain ASCII, else 70) has no PDU, and Android drops it with no exception.
        /// </summary>
        public void SendTextMessage(string? destinationAddress, string? scAddress, string? text,
            Android.App.PendingIntent? sentIntent, Android.App.PendingIntent? deliveryIntent)
        {
            if (DivideMessage(text ?? "").Count == 1)
                SendMultipartTextMessage(destinationAddress, scAddress, new[] { text ?? "" }, null, null);
        }

        /// <summary>Parts of at most 153 ASCII characters or 67 others, or one part when the text fits one SMS.</summary>
        public IList<string> DivideMessage(string text)
        {
            int single = text.All(char.IsAscii) ? 160 : 70, part = single == 160 ? 153 : 67;
            if (text.Length <= single)
                return new List<string> { text };
            return text.Chunk(part).Select(c => new string(c)).ToList();
        }

        /// <summary>The parts reach the recipient as one message.</summary>
        public void SendMultipartTextMessage(string? destinationAddress, string? scAddress, IList<string> parts,
            IList<Android.App.PendingIntent>? sentIntents, IList<Android.App.PendingIntent>? deliveryIntents)
        {
            if (Device.PermissionStatus("Sms") != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                throw new Java.Lang.SecurityException("Sending SMS message: uid does not have android.permission.SEND_SMS.");
            if (string.IsNullOrEmpty(destinationAddress))
                throw new ArgumentException("Invalid destinationAddress");
            var text = string.Concat(parts);
            // The sent and delivery intents are never fired here, whereas Android sends them as
            // the message is sent and delivered.
            lock (Device.Lock) Device.Outbox.Add((destinationAddress, text));
            Device.Print($">> SMS {destinationAddress} | {text}");
        }
    }
}

namespace Java.Lang
{
    public class SecurityException : global::System.Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}
