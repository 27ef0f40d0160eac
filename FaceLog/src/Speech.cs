/*
 * Runs speech recognition and turns what is heard into button presses and digit entry on
 * FaceLogFragment. MySpeech owns the Android SpeechRecognizer and one listener, ImplementSpeech,
 * which is reused each time the recognizer is recreated. After a result or a no-match error, the
 * listener starts listening again on the same recognizer. After any other error it destroys the
 * recognizer and creates a new one a second later, so listening keeps going from phrase to phrase.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Speech;
using System.Collections.Generic;

namespace FaceLog
{
    /// <summary>
    /// Create must be called to start listening, and calling it again replaces the recognizer.
    /// </summary>
    public class MySpeech
    {
        ImplementSpeech m_ims;
        FaceLogFragment m_flf;
        /// <summary>
        /// Null before Create and after Destroy. The listener checks it before restarting.
        /// </summary>
        public SpeechRecognizer speech;
        Context m_context;
        Intent speechIntent;
        public MySpeech(Context context, FaceLogFragment flf)
        {
            m_flf = flf;
            m_context = context;

            // One intent is reused for every StartListening call. It sets a free-form language
            // model, one second of silence to end input, at least half a second of input, a single
            // best result, and the device's default locale.
            speechIntent = new Intent(RecognizerIntent.ActionRecognizeSpeech);
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputCompleteSilenceLengthMillis, 1000);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputPossiblyCompleteSilenceLengthMillis, 1000);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputMinimumLengthMillis, 500);
            speechIntent.PutExtra(RecognizerIntent.ExtraMaxResults, 1);
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguage, Java.Util.Locale.Default);

            m_ims = new ImplementSpeech(speechIntent, m_flf, this);
        }
        /// <summary>
        /// Destroys and disposes any existing recognizer before creating a new one, so at most one
        /// is held. The new one starts listening at once with the shared listener.
        /// </summary>
        public void Create()
        {
            if (speech != null)
            {
                speech.Destroy();
                speech.Dispose();
            }
            speech = SpeechRecognizer.CreateSpeechRecognizer(m_context);
            speech.SetRecognitionListener(m_ims);
            speech.StartListening(speechIntent);
        }
        /// <summary>
        /// Cancel stops any session in progress before the recognizer is released. Setting the
        /// field to null keeps the listener from restarting it after a result or no-match.
        /// </summary>
        public void Destroy()
        {
            if (speech != null)
            {
                speech.Cancel();
                speech.Destroy();
                speech.Dispose();
                speech = null;
            }
        }
    }
    /// <summary>
    /// Listener given to every recognizer MySpeech creates. Only OnError and OnResults act.
    /// </summary>
    class ImplementSpeech : Java.Lang.Object, IRecognitionListener
    {
        FaceLogFragment m_flf;
        Intent m_speechIntent;
        MySpeech m_ms;
        /// <summary>
        /// Last recognized text, or the error name after an error.
        /// </summary>
        public string Words { get; private set; }

        public ImplementSpeech(Intent speechIntent, FaceLogFragment flf, MySpeech ms)
        {
            m_speechIntent = speechIntent;
            m_flf = flf;
            m_ms = ms;
        }

        public void OnBeginningOfSpeech()
        {
        }

        public void OnBufferReceived(byte[] buffer)
        {
        }

        public void OnEndOfSpeech()
        {
        }

        /// <summary>
        /// A no-match error, whose enum name lowercases to "nomatch", restarts listening on the
        /// same recognizer. Any other error destroys the recognizer, waits one second, then creates
        /// and starts a new one. Being async void, this returns to the recognizer before the delay
        /// ends.
        /// </summary>
        public async void OnError([GeneratedEnum] SpeechRecognizerError error)
        {
            Words = error.ToString();

            if (Words.ToLower() == "nomatch")
            {
                if (m_ms.speech != null)
                    m_ms.speech.StartListening(m_speechIntent);
            }
            else
            {
                m_ms.Destroy();
                await System.Threading.Tasks.Task.Delay(1000);
                m_ms.Create();
            }
        }

        public void OnEvent(int eventType, Bundle @params)
        {
        }

        public void OnPartialResults(Bundle partialResults)
        {
        }

        public void OnReadyForSpeech(Bundle @params)
        {
        }

        public void OnResults(Bundle results)
        {
            // Only the single best match is used. A null or empty list gives empty text, which
            // presses nothing but still restarts listening.
            IList<string> matches = results.GetStringArrayList(SpeechRecognizer.ResultsRecognition);

            if (matches == null) Words = "";
            else if (matches.Count == 0) Words = "";
            else Words = matches[0];

            string szTest = Words.ToLower();
            m_flf.ShowToast(szTest);
            // Each command is found anywhere in the text and checked on its own, so one phrase can
            // press several buttons, in this order. A button is pressed only when it is visible.
            // For btnIn and btnOut the label must also match, so "clock in" and "face" both press
            // btnIn but only when it shows the matching label.
            if (szTest.IndexOf("clock in") >= 0)
            {
                if (m_flf.btnIn.Visibility == Android.Views.ViewStates.Visible)
                {
                    if (m_flf.btnIn.Text == "Clock In" || m_flf.btnIn.Text == "Confirm Clock In")
                        m_flf.Click(Resource.Id.btnIn);
                }
            }
            if (szTest.IndexOf("clock out") >= 0)
            {
                if (m_flf.btnOut.Visibility == Android.Views.ViewStates.Visible)
                {
                    if (m_flf.btnOut.Text == "Clock Out" || m_flf.btnOut.Text == "Confirm Clock Out")
                        m_flf.Click(Resource.Id.btnOut);
                }
            }
            if (szTest.IndexOf("cancel") >= 0)
            {
                if (m_flf.btnCancel.Visibility == Android.Views.ViewStates.Visible)
                    m_flf.Click(Resource.Id.btnCancel);
            }
            if (szTest.IndexOf("ok") >= 0)
            {
                if (m_flf.btnOK.Visibility == Android.Views.ViewStates.Visible)
                    m_flf.Click(Resource.Id.btnOK);
            }
            if (szTest.IndexOf("face") >= 0)
            {
                if (m_flf.btnIn.Visibility == Android.Views.ViewStates.Visible)
                {
                    if (m_flf.btnIn.Text == "Face")
                        m_flf.Click(Resource.Id.btnIn);
                }
            }
            if (szTest.IndexOf("voice") >= 0)
            {
                if (m_flf.btnOut.Visibility == Android.Views.ViewStates.Visible)
                {
                    if (m_flf.btnOut.Text == "Voice")
                        m_flf.Click(Resource.Id.btnOut);
                }
            }
            // Each word adds its digit in the order spoken, and a number heard as figures adds
            // each figure; a word that only contains a digit's sound, such as "today", adds none.
            foreach (string szWord in szTest.Split(' '))
            {
                // For example, "four to 6" adds 4, 2 and 6 in that order.
                if (szWord == "one" ||
                    szWord == "won")
                    m_flf.AddEdit("1");
                if (szWord == "two" ||
                    szWord == "to" ||
                    szWord == "too")
                    m_flf.AddEdit("2");
                if (szWord == "three")
                    m_flf.AddEdit("3");
                if (szWord == "four" ||
                    szWord == "fur" ||
                    szWord == "for" ||
                    szWord == "fore")
                    m_flf.AddEdit("4");
                if (szWord == "five")
                    m_flf.AddEdit("5");
                if (szWord == "six")
                    m_flf.AddEdit("6");
                if (szWord == "seven")
                    m_flf.AddEdit("7");
                if (szWord == "eight" ||
                    szWord == "ate")
                    m_flf.AddEdit("8");
                if (szWord == "nine")
                    m_flf.AddEdit("9");
                if (szWord == "zero" ||
                    szWord == "nought")
                    m_flf.AddEdit("0");
                foreach (char c in szWord)
                {
                    if (c >= '0' && c <= '9')
                        m_flf.AddEdit(c.ToString());
                }
            }

            // Clear and delete run after the phrase's digits are added, so "five delete" adds 5
            // and then calls Delete.
            if (szTest.IndexOf("clear") >= 0)
                m_flf.Clear();
            if (szTest.IndexOf("delete") >= 0)
                m_flf.Delete();
            // Listens for the next phrase on the same recognizer unless Destroy has cleared it.
            if (m_ms.speech != null)
                m_ms.speech.StartListening(m_speechIntent);
        }

        public void OnRmsChanged(float rmsdB)
        {
        }
    }
}
