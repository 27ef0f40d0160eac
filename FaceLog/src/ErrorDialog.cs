/*
 * Builds a message dialog with one, two or three buttons whose clicks run caller-supplied
 * callbacks. NewInstance puts the message in the fragment's arguments bundle but keeps the labels,
 * button count and callbacks in static fields. OnCreateDialog reads those statics to build the
 * AlertDialog, and the nested listeners read them again when a button is clicked. Because the
 * statics are shared, each NewInstance call replaces the labels and callbacks of any dialog
 * created earlier.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Java.Lang;
using AndroidX.Fragment.App;

namespace FaceLog
{
    public class ErrorDialog : AndroidX.Fragment.App.DialogFragment
    {
        private static Activity mActivity;

        private static readonly string ARG_MESSAGE = "message";
        public static int m_nButtons = 1;
        public static Func<string, int> m_positiveOutcome = null;
        public static Func<string, int> m_negativeOutcome = null;
        public static Func<string, int> m_neutralOutcome = null;
        public static string m_positive = "";
        public static string m_negative = "";
        public static string m_neutral = "";
        /// <summary>
        /// Only the message travels in Arguments; everything else is written to the statics, so a
        /// later NewInstance call changes what an earlier instance shows and does.
        /// </summary>
        public static ErrorDialog NewInstance(string message, string positive, string negative, string neutral, int nButtons, Func<string, int> positiveOutcome, Func<string, int> negativeOutcome, Func<string, int> neutralOutcome)
        {
            var arguments = new Bundle();
            arguments.PutString(ARG_MESSAGE, message);
            var errDialog = new ErrorDialog { Arguments = arguments };
            m_positiveOutcome = positiveOutcome;
            m_negativeOutcome = negativeOutcome;
            m_neutralOutcome = neutralOutcome;
            m_nButtons = nButtons;
            m_positive = positive;
            m_negative = negative;
            m_neutral = neutral;
            return errDialog;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            mActivity = Activity;
            // More than two buttons gives positive, negative and neutral; exactly two gives
            // positive and negative; one, zero or a negative count gives only the positive button.
            if (m_nButtons > 2)
            {
                AlertDialog ad = new AlertDialog.Builder(mActivity)
                   .SetMessage(Arguments.GetString(ARG_MESSAGE))
                   .SetPositiveButton(m_positive, new PositiveListener())
                   .SetNegativeButton(m_negative, new NegativeListener())
                   .SetNeutralButton(m_neutral, new NeutralListener())
                   .SetCancelable(false)
                   .Create();
                ad.SetCanceledOnTouchOutside(false);
                return ad;
            }
            else if (m_nButtons > 1)
            {
                AlertDialog ad = new AlertDialog.Builder(mActivity)
                   .SetMessage(Arguments.GetString(ARG_MESSAGE))
                   .SetPositiveButton(m_positive, new PositiveListener())
                   .SetNegativeButton(m_negative, new NegativeListener())
                   .SetCancelable(false)
                   .Create();
                ad.SetCanceledOnTouchOutside(false);
                return ad;
            }
            else
            {
                AlertDialog ad = new AlertDialog.Builder(mActivity)
                   .SetMessage(Arguments.GetString(ARG_MESSAGE))
                   .SetPositiveButton(m_positive, new PositiveListener())
                   .SetCancelable(false)
                   .Create();
                ad.SetCanceledOnTouchOutside(false);
                return ad;
            }
        }

        class PositiveListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public void OnClick(IDialogInterface dialog, int which)
            {
                // A null callback means the click only closes the dialog; the callback receives an
                // empty string and its int result is ignored.
                if(m_positiveOutcome != null)
                m_positiveOutcome("");
            }
        }
        class NegativeListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public void OnClick(IDialogInterface dialog, int which)
            {
                if (m_negativeOutcome != null)
                    m_negativeOutcome("");
            }
        }
        class NeutralListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public void OnClick(IDialogInterface dialog, int which)
            {
                if (m_neutralOutcome != null)
                    m_neutralOutcome("");
            }
        }
    }
}
