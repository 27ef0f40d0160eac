[assembly: global::Android.Runtime.ResourceDesignerAttribute("FaceLog.Resource", IsApplication=true)]

namespace FaceLog
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int facelogpuzzle50 = 2130837504;
		}

		public partial class Id
		{
			public const int btnCancel = 2131165190;
			public const int btnIn = 2131165187;
			public const int btnOK = 2131165189;
			public const int btnOut = 2131165188;
			public const int imf = 2131165185;
			public const int ll = 2131165184;
			public const int txtNumber = 2131165191;
			public const int txtStatus = 2131165186;
		}

		public partial class Layout
		{
			public const int facelog = 2130903040;
		}

		public partial class String
		{
			public const int app_name = 2131034112;
			public const int request_permission = 2131034113;
		}
	}
}
