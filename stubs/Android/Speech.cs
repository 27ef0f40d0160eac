// Stand-in for Android.Speech of Mono.Android: the recognizer that is listening hears the words the
// device's microphone is given (ActivityThread's Hear), reports them as its one result, then stops
// listening until it is started again; no words is Android's NoMatch error.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.Speech
{
    public enum SpeechRecognizerError
    {
        NetworkTimeout = 1,
        Network = 2,
        Audio = 3,
        Server = 4,
        Client = 5,
        SpeechTimeout = 6,
        NoMatch = 7,
        RecognizerBusy = 8,
        InsufficientPermissions = 9
    }

    /// <summary>
    /// Declares five callbacks, while Android's listener also has OnBufferReceived, OnEvent,
    /// OnPartialResults and OnRmsChanged; this stub never calls those.
    /// </summary>
    public interface IRecognitionListener
    {
        void OnReadyForSpeech(Bundle @params);
        void OnBeginningOfSpeech();
        void OnEndOfSpeech();
        void OnError(SpeechRecognizerError error);
        void OnResults(Bundle results);
    }

    public static class RecognizerIntent
    {
        public const string ActionRecognizeSpeech = "android.speech.action.RECOGNIZE_SPEECH";
        public const string ExtraLanguageModel = "android.speech.extra.LANGUAGE_MODEL";
        public const string LanguageModelFreeForm = "free_form";
        public const string ExtraSpeechInputCompleteSilenceLengthMillis = "android.speech.extras.SPEECH_INPUT_COMPLETE_SILENCE_LENGTH_MILLIS";
        public const string ExtraSpeechInputPossiblyCompleteSilenceLengthMillis = "android.speech.extras.SPEECH_INPUT_POSSIBLY_COMPLETE_SILENCE_LENGTH_MILLIS";
        public const string ExtraSpeechInputMinimumLengthMillis = "android.speech.extras.SPEECH_INPUT_MINIMUM_LENGTH_MILLIS";
        public const string ExtraMaxResults = "android.speech.extra.MAX_RESULTS";
        public const string ExtraLanguage = "android.speech.extra.LANGUAGE";
    }

    public class SpeechRecognizer : Java.Lang.Object
    {
        public const string ResultsRecognition = "results_recognition";

        private IRecognitionListener m_listener;

        /// <summary>The recognizer the microphone feeds, or null.</summary>
        internal static SpeechRecognizer Listening { get; set; }

        public static SpeechRecognizer CreateSpeechRecognizer(Context context)
        {
            return new SpeechRecognizer();
        }

        public void SetRecognitionListener(IRecognitionListener listener)
        {
            m_listener = listener;
        }

        public void StartListening(Intent recognizerIntent)
        {
            Listening = this;
            // The listener gets OnReadyForSpeech before StartListening returns, unlike Android,
            // which delivers recognition callbacks later on the main thread.
            m_listener.OnReadyForSpeech(new Bundle());
        }

        public void Cancel()
        {
            if (Listening == this)
            {
                Listening = null;
            }
        }

        public override void Dispose()
        {
            Cancel();
        }

        /// <summary>Releases the recognizer; it hears nothing after.</summary>
        public void Destroy()
        {
            Cancel();
        }

        /// <summary>The listening recognizer hears the words; false when none is listening.</summary>
        internal static bool Hear(string words)
        {
            var recognizer = Listening;
            if (recognizer == null)
            {
                return false;
            }
            Listening = null;
            recognizer.m_listener.OnBeginningOfSpeech();
            recognizer.m_listener.OnEndOfSpeech();
            if (words.Trim() == "")
            {
                recognizer.m_listener.OnError(SpeechRecognizerError.NoMatch);
                return true;
            }
            var results = new Bundle();
            // The heard words are the only result, whatever ExtraMaxResults or ExtraLanguage asked
            // for.
            results.PutStringArrayList(ResultsRecognition, new List<string> { words });
            recognizer.m_listener.OnResults(results);
            return true;
        }
    }
}
