// Stand-in for Mono.Android's Android.App: the application context, services, notifications, pending intents and
// the activity manager, acting on the phone stand-in (StandIn.Device).
using Android.Content;
using Android.OS;
using StandIn;

namespace Android.App
{
    public class Application : Context
    {
        /// <summary>
        /// Stays null in this stub until an Application's OnCreate runs, whereas on .NET for
        /// Android the runtime supplies the application context.
        /// </summary>
        public static Context Context { get; internal set; } = null!;

        public virtual void OnCreate() => Context = this;
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle? savedInstanceState) { }

        // What the system does when it launches the activity.
        public void PerformCreate(Bundle? savedInstanceState) => OnCreate(savedInstanceState);
    }

    public abstract class Service : Context
    {
        public abstract IBinder? OnBind(Intent? intent);
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) =>
            StartCommandResult.Sticky;
        public virtual void OnDestroy() { }

        /// <summary>
        /// Only posts the notification under the given id; unlike Android, it does not move the
        /// service to the foreground.
        /// </summary>
        public void StartForeground(int id, Notification notification) => NotificationManager.Post(id, notification);

        /// <summary>
        /// Removes notification 1 whatever id StartForeground used, whereas Android removes the
        /// notification that the service passed to StartForeground.
        /// </summary>
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
                NotificationManager.Remove(1);
        }
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public Android.Content.Pm.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string? Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }

    public class Notification
    {
        public string? ChannelId { get; init; }
        public string? Title { get; init; }
        public string? Text { get; init; }
        public IReadOnlyList<(string Title, PendingIntent Intent)> Actions { get; init; } = [];
        public bool Ongoing { get; init; }
        public int Priority { get; init; }
        public PendingIntent? ContentIntent { get; init; }
        public PendingIntent? FullScreenIntent { get; init; }
        public long[]? Vibrate { get; init; }

        public override string ToString() =>
            $"{Title} | {Text}" + (Actions.Count > 0 ? " | " + string.Join(" / ", Actions.Select(a => a.Title)) : "");
    }

    public enum NotificationImportance { Default = 3, High = 4 }

    public enum NotificationPriority { Default = 0, High = 1 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string? Description { get; set; }
    }

    public class NotificationManager
    {
        internal static readonly Dictionary<string, NotificationChannel> Channels = new();

        public static NotificationManager FromContext(Context context) => new();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Device.Lock) Channels[channel.Id] = channel;
        }

        public void CancelAll()
        {
            lock (Device.Lock) Device.Shade.Clear();
            Device.Print(">> NOTIFY-CANCEL all");
        }

        internal static void Post(int id, Notification notification)
        {
            lock (Device.Lock) Device.Shade[id] = notification;
            Device.Print($">> NOTIFY {id} {notification}");
        }

        internal static void Remove(int id)
        {
            bool removed;
            lock (Device.Lock) removed = Device.Shade.Remove(id);
            if (removed)
                Device.Print($">> NOTIFY-CANCEL {id}");
        }
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000 }

    public class PendingIntent
    {
        PendingIntent(Context context, Intent intent, bool broadcast)
        {
            Context = context;
            Intent = intent;
            IsBroadcast = broadcast;
        }

        public Context Context { get; }
        public Intent Intent { get; }
        public bool IsBroadcast { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new(context, intent, false);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new(context, intent, true);

        /// <summary>What the system does when the user presses a notification or its action.</summary>
        public void Send()
        {
            // A broadcast gets a new receiver created from the intent's class; an activity intent
            // is only printed, whereas Android would start the activity.
            if (IsBroadcast)
                ((BroadcastReceiver)Activator.CreateInstance(Intent.ComponentType!)!).OnReceive(Application.Context, Intent);
            else
                Device.Print($">> ACTIVITY {Intent.Component?.FlattenToString()}");
        }
    }

    public class ActivityManager
    {
        public IList<RunningServiceInfo>? GetRunningServices(int maxNum)
        {
            lock (Device.Lock)
                return Device.Services.Keys.Take(maxNum)
                    .Select(t => new RunningServiceInfo { Service = new ComponentName(Device.PackageName, t.FullName!) })
                    .ToList();
        }

        public class RunningServiceInfo
        {
            public ComponentName? Service { get; set; }
        }
    }
}
