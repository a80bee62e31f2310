/*
 * Constructs a HashSet and a D3DImage, then returns zero.
 */
namespace melvimex
{
	public static class DotNetCheck
	{
		public static int check(string s)
		{
			var hashset = new System.Collections.Generic.HashSet<int>();
			var d3d = new System.Windows.Interop.D3DImage();
			// The set is new and empty, so this is always zero.
			return hashset.Count;
		}


	}
}
