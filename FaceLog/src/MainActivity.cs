/*
 * Launches as the main activity and, on creation, puts a new FaceLogFragment in place of the
 * window's content view.
 */
using Android.App;
using Android.OS;
using AndroidX.Fragment.App;

namespace FaceLog
{
    [Activity(Label = "FaceLog", MainLauncher = true)]
    public class MainActivity : FragmentActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportFragmentManager.BeginTransaction().Replace(Android.Resource.Id.Content, new FaceLogFragment()).Commit();
        }
    }
}
