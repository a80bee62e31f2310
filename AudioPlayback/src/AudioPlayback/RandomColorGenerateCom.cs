/*
 * A GenerateCom that spawns once, like its base class, but with random ColorMod switched on.
 */
using AudioPlayback;

namespace AudioPlayback
{
	public class RandomColorGenerateCom : GenerateCom
	{
		public RandomColorGenerateCom( string name_, long time_ ):base( name_, time_ ){
			rdmCol = true;
		}
	}
}
