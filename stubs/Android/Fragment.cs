// Stand-in for AndroidX.Fragment: fragments, dialog fragments, fragment managers and transactions,
// and the fragment activity. A committed transaction creates the fragment's view in its container.
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        private FragmentManager m_childFragmentManager;

        public FragmentActivity Activity { get; internal set; }
        public Fragment ParentFragment { get; internal set; }
        public Bundle Arguments { get; set; }
        public FragmentManager ChildFragmentManager => m_childFragmentManager ??= new FragmentManager(Activity, this);

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            ActivityThread.RequestPermissions(this, permissions, requestCode);
        }
    }

    public class DialogFragment : Fragment
    {
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog(Activity);
        }

        public void Show(FragmentManager manager, string tag)
        {
            manager.Attach(this);
            // The tag is ignored, and the dialog is created and shown before Show returns, unlike
            // AndroidX, where Show commits a transaction and the dialog appears later, when the
            // fragment manager runs it.
            OnCreateDialog(null).Show();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity m_activity;
        private readonly Fragment m_parent;

        internal FragmentManager(FragmentActivity activity, Fragment parent)
        {
            m_activity = activity;
            m_parent = parent;
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Attach(Fragment fragment)
        {
            fragment.Activity = m_activity;
            fragment.ParentFragment = m_parent;
        }

        internal void Replace(int containerViewId, Fragment fragment)
        {
            Attach(fragment);
            var container = m_activity.FindViewById<ViewGroup>(containerViewId);
            var view = fragment.OnCreateView(LayoutInflater.From(m_activity), container, null);
            // Every child view of the container is removed, and the fragment it held gets no
            // callbacks, unlike AndroidX, which removes only the fragments added to that
            // container.
            container.RemoveAllViews();
            if (view != null)
            {
                container.AddView(view);
                fragment.OnViewCreated(view, null);
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager m_manager;
        private int m_nContainerViewId;
        private Fragment m_fragment;

        internal FragmentTransaction(FragmentManager manager)
        {
            m_manager = manager;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            m_nContainerViewId = containerViewId;
            m_fragment = fragment;
            return this;
        }

        public int Commit()
        {
            // The replacement happens before Commit returns, and Commit always returns 0, unlike
            // AndroidX, which runs the transaction later and returns a negative number when it was
            // not added to the back stack.
            m_manager.Replace(m_nContainerViewId, m_fragment);
            return 0;
        }
    }

    public class FragmentActivity : Activity
    {
        private FragmentManager m_supportFragmentManager;

        public FragmentManager SupportFragmentManager => m_supportFragmentManager ??= new FragmentManager(this, null);
    }
}
