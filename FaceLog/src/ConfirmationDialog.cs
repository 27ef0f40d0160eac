/*
 * Asks the user to confirm a camera and microphone permission request. The dialog stores its
 * parent fragment in a static field when it is created, because the nested listeners hold no
 * reference to the dialog. OK requests both permissions through that parent, and Cancel finishes
 * the parent's activity.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Fragment.App;

namespace FaceLog
{
    public class ConfirmationDialog : AndroidX.Fragment.App.DialogFragment
    {
        /// <summary>
        /// Static so the nested listener classes can reach it; it holds the parent of the most
        /// recently created dialog.
        /// </summary>
        private static AndroidX.Fragment.App.Fragment mParent;
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            mParent = ParentFragment;
            AlertDialog ad = new AlertDialog.Builder(Activity)
			       .SetMessage(Resource.String.request_permission)
                   .SetPositiveButton(Android.Resource.String.Ok, new PositiveListener())
                   .SetNegativeButton(Android.Resource.String.Cancel, new NegativeListener())
                   .Create();
            // A touch outside the dialog does not dismiss it, so the choice is left to the two
            // buttons.
            ad.SetCanceledOnTouchOutside(false);
            return ad;
        }

        class PositiveListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public void OnClick(IDialogInterface dialog, int which)
            {
                // Camera and microphone are requested in one call, since Android cancels a request
                // made while another is waiting for its result.
                mParent.RequestPermissions(new string[] { Manifest.Permission.Camera, Manifest.Permission.RecordAudio }, FaceLogFragment.REQUEST_CAMERA_PERMISSION);
            }
        }

        class NegativeListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public void OnClick(IDialogInterface dialog, int which)
            {
                // The null-conditional skips Finish when the parent is no longer attached to an
                // activity.
                mParent.Activity?.Finish();
            }
        }
    }
}
