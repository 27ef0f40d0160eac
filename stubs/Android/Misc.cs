// Stand-in for small parts of Mono.Android: the platform's permission names and resource ids (their
// real numeric values), the binding attributes, Android.Util.Size, and one type for each namespace
// that the app imports without using (a namespace exists only through a type in it).
using System;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }

    public static class Resource
    {
        public static class String
        {
            public const int Cancel = 17039360;
            public const int Ok = 17039370;
        }

        public static class Id
        {
            public const int Content = 16908290;
            public const int Message = 16908299;
            public const int Button1 = 16908313;
            public const int Button2 = 16908314;
            public const int Button3 = 16908315;
        }
    }
}

namespace Android.Runtime
{
    /// <summary>Names the app's generated Resource class, as Resource.designer.cs declares it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }
}

namespace Android.Hardware
{
    /// <summary>The camera service; only its name is present.</summary>
    public class Camera : Java.Lang.Object
    {
    }
}

namespace Android.Net
{
    /// <summary>A URI reference; only its name is present.</summary>
    public class Uri : Java.Lang.Object
    {
    }
}

namespace Android.Opengl
{
    /// <summary>OpenGL ES 2.0; only its name is present.</summary>
    public static class GLES20
    {
    }
}
