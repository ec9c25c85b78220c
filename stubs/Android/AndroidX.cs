// Stand-in for AndroidX.Core (NotificationCompat, NotificationManagerCompat), AndroidX.Work and the resource
// designer that Android's build generates, acting on the phone stand-in (StandIn.Device).
using Android.App;
using Android.Content;
using StandIn;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder
        {
            readonly string _channelId;
            readonly List<(string, PendingIntent)> _actions = new();
            string? _title, _text;
            bool _ongoing;
            int _priority;
            PendingIntent? _contentIntent, _fullScreenIntent;
            long[]? _vibrate;

            public Builder(Context context, string channelId) => _channelId = channelId;

            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            /// <summary>
            /// The icon is dropped, so a notification without one still posts here, whereas Android
            /// rejects a notification that has no valid small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(PendingIntent? intent) { _contentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { _ongoing = ongoing; return this; }
            public Builder SetPriority(int priority) { _priority = priority; return this; }
            /// <summary>
            /// Ignored, so pressing the notification never removes it from the shade, as Android
            /// would.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder AddAction(int icon, string? title, PendingIntent? intent) { _actions.Add((title ?? "", intent!)); return this; }
            public Builder SetFullScreenIntent(PendingIntent? intent, bool highPriority) { _fullScreenIntent = intent; return this; }
            public Builder SetVibrate(long[]? pattern) { _vibrate = pattern; return this; }

            public Notification Build() => new()
            {
                ChannelId = _channelId,
                Title = _title,
                Text = _text,
                Actions = _actions.ToList(),
                Ongoing = _ongoing,
                Priority = _priority,
                ContentIntent = _contentIntent,
                FullScreenIntent = _fullScreenIntent,
                Vibrate = _vibrate
            };
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new();

        /// <summary>
        /// Posts without checking the notification permission that Android 13 and later need before
        /// showing a notification.
        /// </summary>
        public void Notify(int id, Notification notification) => NotificationManager.Post(id, notification);

        public void Cancel(int id) => NotificationManager.Remove(id);
    }
}

namespace AndroidX.Work
{
    public class WorkerParameters { }

    public abstract class ListenableWorker
    {
        protected ListenableWorker(Context context, WorkerParameters workerParams) => ApplicationContext = context;

        public Context? ApplicationContext { get; }

        public class Result
        {
            readonly string _name;

            Result(string name) => _name = name;

            public static Result InvokeSuccess() => new("success");
            public static Result InvokeRetry() => new("retry");
            public override string ToString() => _name;
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }

        public abstract Result DoWork();
    }

    public enum ExistingPeriodicWorkPolicy { Keep = 0, Replace = 1, Update = 2 }

    public class PeriodicWorkRequest
    {
        PeriodicWorkRequest(Type worker) => WorkerType = worker;

        public Type WorkerType { get; }

        public class Builder
        {
            readonly Type _worker;

            Builder(Type worker) => _worker = worker;

            /// <summary>
            /// The interval is ignored; the work runs only when RunDue is called.
            /// </summary>
            public static Builder From<TWorker>(TimeSpan repeatInterval) where TWorker : ListenableWorker => new(typeof(TWorker));

            public PeriodicWorkRequest Build() => new(_worker);
        }
    }

    public class WorkManager
    {
        public static WorkManager GetInstance(Context context) => new();

        public void EnqueueUniquePeriodicWork(string uniqueWorkName, ExistingPeriodicWorkPolicy policy, PeriodicWorkRequest request)
        {
            lock (Device.Lock)
            {
                if (policy == ExistingPeriodicWorkPolicy.Keep && Device.Work.ContainsKey(uniqueWorkName))
                    return;
                Device.Work[uniqueWorkName] = request.WorkerType;
            }
            Device.Print($">> WORK ENQUEUE {uniqueWorkName}");
        }

        public void CancelUniqueWork(string uniqueWorkName)
        {
            lock (Device.Lock)
            {
                if (!Device.Work.Remove(uniqueWorkName))
                    return;
            }
            Device.Print($">> WORK CANCEL {uniqueWorkName}");
        }

        /// <summary>What the system does when the work's interval comes: each enqueued worker runs once.</summary>
        public static void RunDue()
        {
            List<Type> due;
            lock (Device.Lock) due = Device.Work.Values.ToList();
            foreach (var type in due)
                ((Worker)Activator.CreateInstance(type, Android.App.Application.Context, new WorkerParameters())!).DoWork();
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public static class Resource
    {
        public static class Mipmap
        {
            public const int ok = 0x7f0d0000;
        }
    }
}
