// The phone that FaceLog runs on: starts the app on the Android stand-in with its data in a folder,
// then carries out typed commands as a user's taps, typing and speech, and prints the screen.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Preferences;
using Android.Views;
using Android.Widget;

namespace Device
{
    public class Phone
    {
        /// <summary>The dialog buttons by name, in the order of AlertDialog.GetButton's -1, -2, -3.</summary>
        private static readonly string[] s_buttons = { "positive", "negative", "neutral" };
        private readonly TextWriter m_output;

        public Phone(string szDataDirectory, TextWriter output)
        {
            m_output = output;
            ActivityThread.DataDirectory = szDataDirectory;
            ActivityThread.Output = output;
        }

        /// <summary>Starts the app, stores the given app preferences, then launches its MainLauncher activity.</summary>
        public void Start(params (string Key, string Value)[] preferences)
        {
            ActivityThread.Prepare(typeof(FaceLog.MainActivity).Assembly);
            var editor = PreferenceManager.GetDefaultSharedPreferences(Application.Context).Edit();
            foreach (var preference in preferences)
                editor.PutString(preference.Key, preference.Value);
            editor.Apply();
            ActivityThread.LaunchMainActivity();
        }

        public void Stop()
        {
            ActivityThread.Stop();
        }

        /// <summary>Carries out one command; false once the run is over (quit, or the app finished).</summary>
        public bool Execute(string szLine)
        {
            string[] words = szLine.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string szCommand = words.Length > 0 ? words[0] : "";
            if (szCommand == "quit")
            {
                return false;
            }
            if (szCommand == "wait" && words.Length > 1 && double.TryParse(words[1], out double seconds))
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(seconds));
                return true;
            }
            try
            {
                ActivityThread.Run(() => Carry(szCommand, words, szLine.Trim()));
            }
            catch (Exception e)
            {
                Print("Error: " + e.Message);
            }
            return !ActivityThread.Activity.IsFinishing;
        }

        private void Carry(string szCommand, string[] words, string szLine)
        {
            var dialog = ActivityThread.OpenDialog as AlertDialog;
            switch (szCommand)
            {
                case "show":
                    Print(Show());
                    break;
                case "tap" when words.Length == 2 && s_buttons.Contains(words[1]):
                    var button = dialog?.GetButton(-1 - Array.IndexOf(s_buttons, words[1]));
                    if (button == null)
                        Print("No dialog with a " + words[1] + " button is open.");
                    else
                        button.PerformClick();
                    break;
                case "tap" when words.Length == 2:
                    var view = Find(words[1], dialog);
                    if (view != null)
                        view.PerformClick();
                    break;
                case "type" when words.Length >= 2:
                    if (Find(words[1], dialog) is EditText edit)
                        edit.Text = words.Length == 3 ? words[2] : "";
                    else
                        Print(words[1] + " is no text field.");
                    break;
                case "say":
                    if (!ActivityThread.Hear(szLine.Substring(3).Trim()))
                        Print("Nobody is listening.");
                    break;
                default:
                    Print("Commands: show, tap ID, tap positive|negative|neutral, type ID TEXT, say WORDS, wait SECONDS, quit.");
                    break;
            }
        }

        /// <summary>The visible, enabled view of the screen with that id; null, with the reason printed, else.</summary>
        private View Find(string szId, Dialog dialog)
        {
            var activity = ActivityThread.Activity;
            var view = activity.FindViewById<View>(activity.Resources.GetIdentifier(szId, "id", null));
            string szProblem = dialog != null ? "A dialog is open." : view == null ? "No view " + szId + "." :
                view.Visibility != ViewStates.Visible ? szId + " is not visible." : !view.Enabled ? szId + " is disabled." : null;
            if (szProblem != null)
            {
                Print(szProblem);
                return null;
            }
            return view;
        }

        private string Show()
        {
            var text = new StringBuilder();
            var content = ActivityThread.Activity.FindViewById<ViewGroup>(Android.Resource.Id.Content);
            Describe(content, text);
            if (ActivityThread.OpenDialog is AlertDialog dialog)
            {
                text.AppendLine("Dialog: " + dialog.FindViewById<TextView>(Android.Resource.Id.Message).Text);
                for (int which = -1; which >= -3; which--)
                {
                    var button = dialog.GetButton(which);
                    if (button != null)
                        text.AppendLine("  " + s_buttons[-which - 1] + " \"" + button.Text + "\"");
                }
            }
            return text.ToString().TrimEnd();
        }

        private static void Describe(View view, StringBuilder text)
        {
            if (view.Id != Android.Resource.Id.Content)
            {
                text.Append(view.Context.Resources.GetResourceEntryName(view.Id) + " " + view.GetType().Name);
                if (view is TextView textView)
                    text.Append(" \"" + textView.Text + "\"");
                text.Append(" " + view.Visibility.ToString().ToLowerInvariant() + (view.Enabled ? " enabled" : " disabled"));
                if (view is TextView coloured)
                    text.Append(" text " + coloured.TextColor);
                if (view.BackgroundColor != null)
                    text.Append(" background " + view.BackgroundColor);
                if (view is ImageView image)
                    text.Append(" image " + (image.Image == "" ? "none" : image.Image));
                text.AppendLine();
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                    Describe(group.GetChildAt(i), text);
            }
        }

        private void Print(string szText)
        {
            lock (m_output)
            {
                m_output.WriteLine(szText);
                m_output.Flush();
            }
        }
    }
}
