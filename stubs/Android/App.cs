// Stand-in for Android.App of Mono.Android: the application and its manifest, activities, dialogs and
// alert dialogs, and the activity thread: the app's main thread with its message queue, which launches
// the MainLauncher activity, runs posted work and await continuations in order, keeps the open dialogs,
// answers permission requests as the user allowing them (permissions the manifest declares; they are
// kept in the device's data folder), one request at a time as Android does, and prints toasts and
// requests on the device's output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
        private static readonly XNamespace s_android = "http://schemas.android.com/apk/res/android";
        internal Application(Assembly app)
        {
            AppResources = new Resources(app);
            var manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(app.Location), "Properties", "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            DeclaredPermissions = manifest.Elements("uses-permission").Select(e => (string)e.Attribute(s_android + "name")).ToList();
            Assembly = app;
        }

        public static Application Context { get; internal set; }

        public override Context ApplicationContext => this;
        public string PackageName { get; }
        internal Resources AppResources { get; }
        internal List<string> DeclaredPermissions { get; }
        internal Assembly Assembly { get; }
    }

    public class Activity : Context
    {
        private ViewGroup m_content;

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public T FindViewById<T>(int id) where T : View
        {
            return m_content.FindViewById<T>(id);
        }

        public void Finish()
        {
            IsFinishing = true;
            ActivityThread.Print("Activity finished.");
        }

        internal void Create()
        {
            m_content = new ViewGroup(this) { Id = Android.Resource.Id.Content };
            OnCreate(null);
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Content = new LinearLayout(context);
        }

        internal ViewGroup Content { get; }

        public void Show()
        {
            ActivityThread.Dialogs.Add(this);
        }

        public void Dismiss()
        {
            ActivityThread.Dialogs.Remove(this);
        }

        /// <summary>The device has no touch outside a dialog, so there is nothing to cancel.</summary>
        public void SetCanceledOnTouchOutside(bool cancel)
        {
        }

        public T FindViewById<T>(int id) where T : View
        {
            return Content.FindViewById<T>(id);
        }
    }

    public class AlertDialog : Dialog
    {
        private static readonly int[] s_buttonIds = { Android.Resource.Id.Button1, Android.Resource.Id.Button2, Android.Resource.Id.Button3 };

        private AlertDialog(Context context) : base(context)
        {
        }

        /// <summary>The button of a kind: -1 positive, -2 negative, -3 neutral; null when not set.</summary>
        public Button GetButton(int whichButton)
        {
            return FindViewById<Button>(s_buttonIds[-whichButton - 1]);
        }

        public class Builder
        {
            private readonly Context m_context;
            private string m_szMessage = "";
            private readonly SortedDictionary<int, (string, IDialogInterfaceOnClickListener)> m_buttons = new SortedDictionary<int, (string, IDialogInterfaceOnClickListener)>();

            public Builder(Context context)
            {
                m_context = context;
            }

            public Builder SetMessage(string message)
            {
                m_szMessage = message;
                return this;
            }

            public Builder SetMessage(int messageId)
            {
                return SetMessage(m_context.GetString(messageId));
            }

            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener)
            {
                m_buttons[-1] = (text, listener);
                return this;
            }

            public Builder SetPositiveButton(int textId, IDialogInterfaceOnClickListener listener)
            {
                return SetPositiveButton(m_context.GetString(textId), listener);
            }

            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener)
            {
                m_buttons[-2] = (text, listener);
                return this;
            }

            public Builder SetNegativeButton(int textId, IDialogInterfaceOnClickListener listener)
            {
                return SetNegativeButton(m_context.GetString(textId), listener);
            }

            public Builder SetNeutralButton(string text, IDialogInterfaceOnClickListener listener)
            {
                m_buttons[-3] = (text, listener);
                return this;
            }

            /// <summary>Back is never pressed on the device, so there is nothing to cancel.</summary>
            public Builder SetCancelable(bool cancelable)
            {
                return this;
            }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(m_context);
                dialog.Content.AddView(new TextView(m_context) { Id = Android.Resource.Id.Message, Text = m_szMessage });
                foreach (var button in m_buttons.Reverse())
                {
                    int which = button.Key;
                    var (szText, listener) = button.Value;
                    var view = new Button(m_context) { Id = s_buttonIds[-which - 1], Text = szText };
                    view.Click += (sender, e) =>
                    {
                        listener?.OnClick(dialog, which);
                        dialog.Dismiss();
                    };
                    dialog.Content.AddView(view);
                }
                return dialog;
            }
        }
    }

    /// <summary>The device's side of the app: its main thread, launch, dialogs, permissions, output.</summary>
    public static class ActivityThread
    {
        private static BlockingCollection<Action> s_queue;
        private static Thread s_thread;

        public static TextWriter Output { get; set; } = Console.Out;
        public static string DataDirectory { get; set; } = "facelog-data";
        public static Activity Activity { get; private set; }
        internal static List<Dialog> Dialogs { get; } = new List<Dialog>();

        /// <summary>The dialog on top, or null.</summary>
        public static Dialog OpenDialog => Dialogs.LastOrDefault();

        /// <summary>Loads the app's manifest and resources and starts its main thread.</summary>
        public static void Prepare(Assembly app)
        {
            Application.Context = new Application(app);
            Activity = null;
            Dialogs.Clear();
            Android.Speech.SpeechRecognizer.Listening = null;
            s_bPermissionRequest = false;
            s_queue = new BlockingCollection<Action>();
            s_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            s_thread.Start(s_queue);
        }

        /// <summary>Creates the activity marked MainLauncher and runs its OnCreate.</summary>
        public static void LaunchMainActivity()
        {
            var type = Application.Context.Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Run(() =>
            {
                Activity = (Activity)Activator.CreateInstance(type);
                Print(type.GetCustomAttribute<ActivityAttribute>().Label + " started.");
                Activity.Create();
            });
        }

        /// <summary>Runs the action on the main thread and waits for it; its exception is rethrown.</summary>
        public static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
        }

        public static void Post(Action action)
        {
            Post(s_queue, action);
        }

        /// <summary>Work for a main thread that has ended is dropped.</summary>
        private static void Post(BlockingCollection<Action> queue, Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>The microphone hears the words; false when no recognizer is listening.</summary>
        public static bool Hear(string words)
        {
            return Android.Speech.SpeechRecognizer.Hear(words);
        }

        /// <summary>Ends the main thread after the work already queued.</summary>
        public static void Stop()
        {
            s_queue.CompleteAdding();
            s_thread.Join();
        }

        internal static void Print(string szLine)
        {
            lock (Output)
            {
                Output.WriteLine(szLine);
                Output.Flush();
            }
        }

        internal static HashSet<string> GrantedPermissions()
        {
            string szPath = Path.Combine(DataDirectory, "permissions");
            return new HashSet<string>(File.Exists(szPath) ? File.ReadAllLines(szPath) : new string[0]);
        }

        /// <summary>Whether a permission request is waiting for its result.</summary>
        private static bool s_bPermissionRequest;

        internal static void RequestPermissions(AndroidX.Fragment.App.Fragment fragment, string[] permissions, int requestCode)
        {
            // Android takes one set of permissions at a time: a request made while another waits
            // for its result is cancelled, with empty results.
            if (s_bPermissionRequest)
            {
                Print("Permission request " + requestCode + ": cancelled, another request is waiting");
                Post(() => fragment.OnRequestPermissionsResult(requestCode, new string[0], new Permission[0]));
                return;
            }
            s_bPermissionRequest = true;
            var results = permissions.Select(p => Application.Context.DeclaredPermissions.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            for (int i = 0; i < permissions.Length; i++)
            {
                Print("Permission request " + requestCode + ": " + permissions[i] + (results[i] == Permission.Granted ? " granted" : " denied (not in the manifest)"));
            }
            Directory.CreateDirectory(DataDirectory);
            File.AppendAllLines(Path.Combine(DataDirectory, "permissions"), permissions.Where((p, i) => results[i] == Permission.Granted));
            Post(() =>
            {
                s_bPermissionRequest = false;
                fragment.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }

        private static void Loop(object queue)
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext((BlockingCollection<Action>)queue));
            foreach (var action in ((BlockingCollection<Action>)queue).GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Print("FATAL EXCEPTION: " + e);
                }
            }
        }

        /// <summary>Sends await continuations back to the main thread they started on.</summary>
        private class MainThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> m_queue;

            public MainThreadContext(BlockingCollection<Action> queue)
            {
                m_queue = queue;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                ActivityThread.Post(m_queue, () => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
