#pragma warning disable 1591

namespace harmonizer_mobile {

	public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource () : base ()
		{
		}
	}
}
#pragma warning restore 1591
