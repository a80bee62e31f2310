/*
 * A GenerateCom that turns livingScl off and RandomSclEnabled on when constructed.
 */
using AudioPlayback;

namespace AudioPlayback
{
	public class RandomSizeGenerateCom : GenerateCom
	{
		public RandomSizeGenerateCom( string name_, long time_ ):base( name_, time_ ){
			livingScl = false;
	        RandomSclEnabled = true;
	    }
	}
}
