using System;
using Android.Graphics;
using Android.Opengl;
using Android.Util;
using Java.Lang;
using Java.Util;

namespace FaceLog
{
    /** Compares two {@code Size}s based on their areas. */
    public class CompareSizesByArea : Java.Lang.Object, IComparator
    {

        public int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs)
        {
            // We cast here to ensure the multiplications won't overflow
            var lhsSize = (Android.Util.Size)lhs;
            var rhsSize = (Android.Util.Size)rhs;
            // Widths and heights are widened to long before multiplying so that large sizes cannot
            // overflow int; Signum then reduces the difference to -1, 0 or 1.
            return Java.Lang.Long.Signum(((long)lhsSize.Width * lhsSize.Height) - (long)rhsSize.Width * rhsSize.Height);
        }
    }
}
