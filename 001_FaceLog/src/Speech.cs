using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Speech;
using System.Collections.Generic;

namespace FaceLog
{
    public class MySpeech
    {
        ImplementSpeech m_ims;
        FaceLogFragment m_flf;
        public SpeechRecognizer speech;
        Context m_context;
        Intent speechIntent;
        public MySpeech(Context context, FaceLogFragment flf)
        {
            m_flf = flf;
            m_context = context;

            speechIntent = new Intent(RecognizerIntent.ActionRecognizeSpeech);
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputCompleteSilenceLengthMillis, 1000);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputPossiblyCompleteSilenceLengthMillis, 1000);
            speechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputMinimumLengthMillis, 500);
            speechIntent.PutExtra(RecognizerIntent.ExtraMaxResults, 1);
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguage, Java.Util.Locale.Default);

            m_ims = new ImplementSpeech(speechIntent, m_flf, this);
        }
        public void Create()
        {
            if (speech != null) speech.Dispose();
            speech = SpeechRecognizer.CreateSpeechRecognizer(m_context);
            speech.SetRecognitionListener(m_ims);
            speech.StartListening(speechIntent);
        }
        public void Destroy()
        {
            if (speech != null)
            {
                speech.Cancel();
                speech.Dispose();
                speech = null;
            }
        }
    }
    class ImplementSpeech : Java.Lang.Object, IRecognitionListener
    {
        FaceLogFragment m_flf;
        Intent m_speechIntent;
        MySpeech m_ms;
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
            IList<string> matches = results.GetStringArrayList(SpeechRecognizer.ResultsRecognition);

            if (matches == null) Words = "";
            else if (matches.Count == 0) Words = "";
            else Words = matches[0];

            string szTest = Words.ToLower();
            m_flf.ShowToast(szTest);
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
            if (szTest.IndexOf("one") >= 0 ||
                szTest.IndexOf("won") >= 0 ||
                szTest.IndexOf("1") >= 0)
                m_flf.AddEdit("1");
            if (szTest.IndexOf("two") >= 0 ||
                szTest.IndexOf("to") >= 0 ||
                szTest.IndexOf("too") >= 0 ||
                szTest.IndexOf("2") >= 0)
                m_flf.AddEdit("2");
            if (szTest.IndexOf("three") >= 0 ||
                szTest.IndexOf("3") >= 0)
                m_flf.AddEdit("3");
            if (szTest.IndexOf("four") >= 0 ||
                szTest.IndexOf("fur") >= 0 ||
                szTest.IndexOf("for") >= 0 ||
                szTest.IndexOf("fore") >= 0 ||
                szTest.IndexOf("4") >= 0)
                m_flf.AddEdit("4");
            if (szTest.IndexOf("five") >= 0 ||
                szTest.IndexOf("5") >= 0)
                m_flf.AddEdit("5");
            if (szTest.IndexOf("six") >= 0 ||
                szTest.IndexOf("6") >= 0)
                m_flf.AddEdit("6");
            if (szTest.IndexOf("seven") >= 0 ||
                szTest.IndexOf("7") >= 0)
                m_flf.AddEdit("7");
            if (szTest.IndexOf("eight") >= 0 ||
                szTest.IndexOf("ate") >= 0 ||
                szTest.IndexOf("8") >= 0)
                m_flf.AddEdit("8");
            if (szTest.IndexOf("nine") >= 0 ||
                szTest.IndexOf("9") >= 0)
                m_flf.AddEdit("9");
            if (szTest.IndexOf("zero") >= 0 ||
                szTest.IndexOf("0") >= 0 ||
                szTest.IndexOf("nought") >= 0)
                m_flf.AddEdit("0");

            if (szTest.IndexOf("clear") >= 0)
                m_flf.Clear();
            if (szTest.IndexOf("delete") >= 0)
                m_flf.Delete();
            if (m_ms.speech != null)
                m_ms.speech.StartListening(m_speechIntent);
        }

        public void OnRmsChanged(float rmsdB)
        {
        }
    }
}
