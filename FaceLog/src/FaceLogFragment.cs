/*
 * Builds the clocking screen from the facelog layout and sends all four buttons through Click by
 * resource id. m_nState switches between clocking staff in and out (0) and entering a customer ID
 * (1), and StateOfControls redraws the buttons after each switch. When the view is created, the
 * fragment stores itself in the static flf, starts a settings import from the saved preferences,
 * reads the saved unique identifier (calling CreateUniqueIdentifier when it is empty), and loads
 * and resends fail data. A failed clocking adds its fail data to Comms.fds and saves it. The
 * number box is edited through AddEdit, Clear and Delete, and messages appear in txtStatus or a
 * dialog.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;

namespace FaceLog
{
    /// <summary>
    /// The clocking screen. State 0 clocks staff in and out by number; state 1, behind the settings
    /// PIN, imports the customer's settings by customer ID.
    /// </summary>
    public class FaceLogFragment : AndroidX.Fragment.App.Fragment
    {
        public const int REQUEST_CAMERA_PERMISSION = 1;
        public const int REQUEST_MICROPHONE = 2;

        /// <summary>
        /// Set in OnViewCreated, so it holds whichever fragment created its view most recently.
        /// </summary>
        public static FaceLogFragment flf;
        /// <summary>
        /// These static settings are shared by every instance; of them, only m_szCustomer is
        /// written here, in Click when OK is pressed in state 1.
        /// </summary>
        public static string m_szFaceApi = "";
        public static string m_szVoiceApi = "";
        public static string m_szFaceEndpoint = "";
        public static string m_szCustomer = "";

        public string m_szServer = "";
        public int m_nProject = 0;
        public string m_szPIN = "";
        public string m_szImage = "";
        public string m_szFace = "";
        public string m_szVoice = "";
        public string m_szSpeech = "";
        public string m_szColour = "";
        /// <summary>
        /// 0 is the clocking screen and 1 is customer-ID entry; Click changes it and then always
        /// calls StateOfControls so the buttons match.
        /// </summary>
        public int m_nState = 0;

        public LinearLayout ll;
        public ImageView imf;
        public MySpeech ims;
        public Button btnIn;
        public Button btnOut;
        public Button btnOK;
        public Button btnCancel;
        TextView txtStatus;
        EditText txtNumber;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the returned view to the
            // container itself.
            View view = inflater.Inflate(Resource.Layout.facelog, container, false);
            ll = view.FindViewById<LinearLayout>(Resource.Id.ll);
            imf = view.FindViewById<ImageView>(Resource.Id.imf);
            txtStatus = view.FindViewById<TextView>(Resource.Id.txtStatus);
            txtNumber = view.FindViewById<EditText>(Resource.Id.txtNumber);
            btnIn = view.FindViewById<Button>(Resource.Id.btnIn);
            btnOut = view.FindViewById<Button>(Resource.Id.btnOut);
            btnOK = view.FindViewById<Button>(Resource.Id.btnOK);
            btnCancel = view.FindViewById<Button>(Resource.Id.btnCancel);
            // Each handler passes its own resource id, so Click can branch on a single int.
            btnIn.Click += (sender, e) => Click(Resource.Id.btnIn);
            btnOut.Click += (sender, e) => Click(Resource.Id.btnOut);
            btnOK.Click += (sender, e) => Click(Resource.Id.btnOK);
            btnCancel.Click += (sender, e) => Click(Resource.Id.btnCancel);
            return view;
        }

        public override async void OnViewCreated(View view, Bundle savedInstanceState)
        {
            flf = this;
            ims = new MySpeech(Activity, this);
            StateOfControls();

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity.ApplicationContext);
            // The import task starts here but is awaited only at the end, so the identifier,
            // fail-data and permission steps run while it is pending; a missing preference is read
            // as "".
            Task settings = new CommsImport(this).ForceSettings(prefs.GetString("IPAddress", ""), prefs.GetString("Project", ""), prefs.GetString("PIN", ""), prefs.GetString("Image", ""), prefs.GetString("FaceRecognition", ""), prefs.GetString("VoiceRecognition", ""), prefs.GetString("SpeechInterpretation", ""), prefs.GetString("Colour", ""));
            Comms comms = new Comms(this);
            Comms.m_szUnique = prefs.GetString("Unique", "");
            // An empty Unique preference means no identifier has been saved yet.
            if (Comms.m_szUnique == "")
                comms.CreateUniqueIdentifier();
            comms.LoadFailData();
            comms.SendFailData();

            // The dialog appears if either the camera or the microphone permission is missing.
            if (Activity.CheckSelfPermission(Manifest.Permission.Camera) != Permission.Granted ||
                Activity.CheckSelfPermission(Manifest.Permission.RecordAudio) != Permission.Granted)
                new ConfirmationDialog().Show(ChildFragmentManager, "dialog");
            await settings;
        }

        public void StateOfControls()
        {
            // Clearing on every switch keeps a PIN typed in state 0 from being sent as a customer
            // ID.
            txtNumber.Text = "";
            if (m_nState == 0)
            {
                btnIn.Text = "Clock In";
                btnOut.Text = "Clock Out";
                btnOK.Text = "OK";
                btnIn.Visibility = ViewStates.Visible;
                btnOut.Visibility = ViewStates.Visible;
                btnCancel.Visibility = ViewStates.Gone;
            }
            else
            {
                ShowStatus("Enter the customer ID", Color.Black);
                btnOK.Text = "OK";
                btnCancel.Text = "Cancel";
                btnIn.Visibility = ViewStates.Gone;
                btnOut.Visibility = ViewStates.Gone;
                btnCancel.Visibility = ViewStates.Visible;
            }
        }

        public void Click(int nId)
        {
            if (nId == Resource.Id.btnIn)
                Clock("ClockIn");
            else if (nId == Resource.Id.btnOut)
                Clock("ClockOut");
            else if (nId == Resource.Id.btnOK && m_nState == 0)
            {
                // An empty saved PIN lets OK open customer entry whatever has been typed; with PIN
                // "1234" only "1234" opens it, and any other text shows "Wrong PIN.".
                if (m_szPIN == "" || txtNumber.Text == m_szPIN)
                {
                    m_nState = 1;
                    StateOfControls();
                }
                else
                    ShowStatus("Wrong PIN.", Color.Red);
            }
            else if (nId == Resource.Id.btnOK)
            {
                // In state 1 the box holds the customer ID, which is stored in the static field
                // before the import call.
                m_szCustomer = txtNumber.Text;
                new CommsImport(this).CallServerFunctionRetry(m_szCustomer, txtStatus, btnOK, this);
            }
            else if (nId == Resource.Id.btnCancel)
            {
                m_nState = 0;
                StateOfControls();
            }
        }

        void Clock(string szFunction)
        {
            string szNumber = txtNumber.Text;
            // An empty number is rejected before any server call is made.
            if (szNumber == "")
            {
                ShowStatus("Enter your number first.", Color.Red);
                return;
            }
            // For number 42, Clock("ClockIn") gives "ClockIn?szNumber=42&szTime=…&szUnique=…",
            // with the time's space and colons URL-encoded.
            string szCall = szFunction + "?szNumber=" + WebUtility.UrlEncode(szNumber) +
                "&szTime=" + WebUtility.UrlEncode(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) +
                "&szUnique=" + WebUtility.UrlEncode(Comms.m_szUnique);
            new Comms(this).CallServerFunctionRetry(szCall, true, szReply =>
            {
                // The first cell of the first returned row is shown as the server's answer, and
                // the box is cleared for the next person.
                ShowDialog(Comms.getReturnedRows(szReply)[0][0]);
                txtNumber.Text = "";
                return Task.CompletedTask;
            }, fd =>
            {
                // The failed call's data is queued in the static list and saved at once, so it
                // survives until SendFailData runs on a later start.
                Comms.fds.Add(fd);
                new Comms(this).SaveFailData();
                ShowDialog("The server could not be reached. The clocking is saved and will be sent later.");
                return true;
            }, true);
        }

        void ShowDialog(string szMessage)
        {
            ErrorDialog.NewInstance(szMessage, "OK", "", "", 1, null, null, null).Show(ChildFragmentManager, "dialog");
        }

        void ShowStatus(string szStatus, Color colour)
        {
            txtStatus.SetTextColor(colour);
            txtStatus.Text = szStatus;
        }

        public void AddEdit(string sz)
        {
            txtNumber.Text += sz;
        }

        public void Clear()
        {
            txtNumber.Text = "";
        }

        public void Delete()
        {
            // Drops the last character, and does nothing when the box is empty.
            if (txtNumber.Text.Length > 0)
                txtNumber.Text = txtNumber.Text.Substring(0, txtNumber.Text.Length - 1);
        }

        public void ShowToast(string sz)
        {
            Toast.MakeText(Activity, sz, ToastLength.Short).Show();
        }
    }
}
