// Stand-in for Android.Views and Android.Widget of Mono.Android: views with ids, visibility, enabled
// state, colours and click events; a layout inflater that builds them from the app's layout XML; toasts,
// which are printed on the device's output as they show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public event EventHandler Click;

        public Context Context { get; }
        /// <summary>
        /// Views start with id 0, and FindViewById(0) finds the first view that has no id, unlike
        /// Android, where such a view has View.NO_ID (-1) and looking up NO_ID gives null.
        /// </summary>
        public int Id { get; set; }
        public ViewStates Visibility { get; set; } = ViewStates.Visible;
        public bool Enabled { get; set; } = true;

        /// <summary>The colour last set, or null while the view has no background of its own.</summary>
        public Color? BackgroundColor { get; private set; }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        /// <summary>Calls the click handlers, as a tap does; true when there was one.</summary>
        public bool PerformClick()
        {
            if (Click == null)
            {
                return false;
            }
            Click(this, EventArgs.Empty);
            return true;
        }

        public virtual View FindViewById(int id)
        {
            return Id == id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> m_children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => m_children.Count;

        public View GetChildAt(int index)
        {
            return m_children[index];
        }

        public void AddView(View child)
        {
            m_children.Add(child);
        }

        public void RemoveAllViews()
        {
            m_children.Clear();
        }

        public override View FindViewById(int id)
        {
            return base.FindViewById(id) ?? m_children.Select(child => child.FindViewById(id)).FirstOrDefault(view => view != null);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace s_android = "http://schemas.android.com/apk/res/android";
        private readonly Context m_context;

        private LayoutInflater(Context context)
        {
            m_context = context;
        }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        /// <summary>Builds the views of Resources/layout/NAME.xml: element names are widget classes.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var resources = m_context.Resources;
            var element = XDocument.Load(System.IO.Path.Combine(resources.Folder, "layout", resources.GetResourceEntryName(resource) + ".xml")).Root;
            View view = Build(element);
            if (attachToRoot && root != null)
            {
                root.AddView(view);
            }
            // Returns the inflated view even when it was attached, unlike Android, which returns
            // root when root is given and attachToRoot is true.
            return view;
        }

        private View Build(XElement element)
        {
            // Only classes in Android.Widget are found, and only the android id, text, visibility
            // and src attributes are read; layout attributes, include and merge elements, and full
            // class names, all of which Android handles, are ignored or fail here.
            var type = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName) ?? throw new InvalidDataException("Unknown view " + element.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, m_context);
            var resources = m_context.Resources;
            foreach (var attribute in element.Attributes().Where(a => a.Name.Namespace == s_android))
            {
                string szValue = attribute.Value;
                string szName = szValue.Substring(szValue.IndexOf('/') + 1);
                switch (attribute.Name.LocalName)
                {
                    case "id":
                        view.Id = resources.GetIdentifier(szName, "id", null);
                        break;
                    case "text":
                        ((Android.Widget.TextView)view).Text = szValue.StartsWith("@string/") ? resources.GetString(resources.GetIdentifier(szName, "string", null)) : szValue;
                        break;
                    case "visibility":
                        view.Visibility = Enum.Parse<ViewStates>(szValue, true);
                        break;
                    case "src":
                        ((Android.Widget.ImageView)view).SetImageResource(resources.GetIdentifier(szName, "drawable", null));
                        break;
                }
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";
        public Color TextColor { get; private set; } = Color.Black;

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>What the view shows: "drawable NAME", "bitmap WxH", or "" when empty.</summary>
        public string Image { get; private set; } = "";

        public void SetImageBitmap(Bitmap bm)
        {
            Image = "bitmap " + bm.Width + "x" + bm.Height;
        }

        public void SetImageResource(int resId)
        {
            Image = "drawable " + Context.Resources.GetResourceEntryName(resId);
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string m_szText;

        private Toast(string szText)
        {
            m_szText = szText;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            // Prints the text at once and ignores the duration, unlike Android, which queues the
            // toast and shows it for a short or long time.
            ActivityThread.Print("Toast: " + m_szText);
        }
    }
}
