// Stand-in for Android.Content, Android.Content.PM, Android.Content.Res, Android.OS and
// Android.Preferences of Mono.Android: contexts, intents, bundles, the app's resources read from its
// Resources folder, permissions kept in the device's data folder, and default shared preferences kept
// there as Android keeps them (shared_prefs/<package>_preferences.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void PutString(string key, string value)
        {
            m_values[key] = value;
        }

        public string GetString(string key)
        {
            return m_values.TryGetValue(key, out object value) ? value as string : null;
        }

        public void PutStringArrayList(string key, IList<string> value)
        {
            m_values[key] = value;
        }

        public IList<string> GetStringArrayList(string key)
        {
            return m_values.TryGetValue(key, out object value) ? value as IList<string> : null;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public virtual Context ApplicationContext => Application.Context;

        public Resources Resources => Application.Context.AppResources;

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        /// <summary>Granted once a request for it was granted, in this run or an earlier one.</summary>
        public Permission CheckSelfPermission(string permission)
        {
            return ActivityThread.GrantedPermissions().Contains(permission) ? Permission.Granted : Permission.Denied;
        }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, object> m_extras = new Dictionary<string, object>();

        /// <summary>
        /// The action argument is ignored here and not stored, unlike Android's Intent, which keeps
        /// it as the intent's action.
        /// </summary>
        public Intent(string action)
        {
        }

        public Intent PutExtra(string name, object value)
        {
            m_extras[name] = value;
            return this;
        }
    }

    public interface IDialogInterface
    {
        void Dismiss();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    /// <summary>One preferences file: read once, written whole on every Apply.</summary>
    internal class SharedPreferences : ISharedPreferences
    {
        private readonly string m_szPath;
        private readonly Dictionary<string, string> m_values;

        public SharedPreferences(string szPath)
        {
            m_szPath = szPath;
            m_values = File.Exists(szPath)
                ? XDocument.Load(szPath).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
                : new Dictionary<string, string>();
        }

        public string GetString(string key, string defValue)
        {
            lock (m_values)
            {
                return m_values.TryGetValue(key, out string value) ? value : defValue;
            }
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        private class Editor : ISharedPreferencesEditor
        {
            private readonly SharedPreferences m_prefs;
            private readonly Dictionary<string, string> m_changes = new Dictionary<string, string>();

            public Editor(SharedPreferences prefs)
            {
                m_prefs = prefs;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                m_changes[key] = value;
                return this;
            }

            /// <summary>
            /// This stub updates the values and writes the whole file at once, under the lock;
            /// Android's Apply updates memory at once but writes to disk in the background.
            /// </summary>
            public void Apply()
            {
                lock (m_prefs.m_values)
                {
                    foreach (var change in m_changes)
                    {
                        m_prefs.m_values[change.Key] = change.Value;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(m_prefs.m_szPath));
                    new XDocument(new XElement("map", m_prefs.m_values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value)))).Save(m_prefs.m_szPath);
                }
            }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources: ids from its Resource class (named by ResourceDesignerAttribute),
    /// strings from Resources/values/strings.xml, layouts from Resources/layout, beside the app's
    /// assembly; the platform's own strings and ids from Android.Resource.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        private static readonly Dictionary<int, string> s_platformStrings = new Dictionary<int, string>
        {
            { Android.Resource.String.Ok, "OK" },
            { Android.Resource.String.Cancel, "Cancel" }
        };

        private readonly Type m_resourceClass;
        private readonly Dictionary<string, string> m_strings;

        internal Resources(Assembly app)
        {
            var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
            m_resourceClass = app.GetType(designer.FullName, true);
            Folder = Path.Combine(Path.GetDirectoryName(app.Location), "Resources");
            m_strings = XDocument.Load(Path.Combine(Folder, "values", "strings.xml")).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
        }

        internal string Folder { get; }

        public string GetString(int id)
        {
            if (s_platformStrings.TryGetValue(id, out string value))
            {
                return value;
            }
            // A string id that is missing from strings.xml throws KeyNotFoundException here,
            // whereas Android throws Resources.NotFoundException; platform strings other than OK
            // and Cancel fail the same way.
            return m_strings[GetResourceEntryName(id)];
        }

        /// <summary>The id of a named resource of a type ("id", "layout", "string", "drawable"), or 0.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var field = Entries(defType).FirstOrDefault(f => f.Name == name);
            return field == null ? 0 : (int)field.GetRawConstantValue();
        }

        public string GetResourceEntryName(int resid)
        {
            var field = m_resourceClass.GetNestedTypes().SelectMany(t => t.GetFields()).FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == resid);
            if (field == null)
            {
                throw new Resources.NotFoundException("Resource ID #0x" + resid.ToString("x"));
            }
            return field.Name;
        }

        private IEnumerable<FieldInfo> Entries(string defType)
        {
            var nested = m_resourceClass.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, defType, StringComparison.OrdinalIgnoreCase));
            return nested == null ? Enumerable.Empty<FieldInfo>() : nested.GetFields().Where(f => f.IsLiteral);
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        private static readonly Dictionary<string, SharedPreferences> s_files = new Dictionary<string, SharedPreferences>();

        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            string szPath = Path.GetFullPath(Path.Combine(ActivityThread.DataDirectory, "shared_prefs", Application.Context.PackageName + "_preferences.xml"));
            lock (s_files)
            {
                if (!s_files.TryGetValue(szPath, out SharedPreferences prefs))
                {
                    s_files[szPath] = prefs = new SharedPreferences(szPath);
                }
                return prefs;
            }
        }
    }
}
