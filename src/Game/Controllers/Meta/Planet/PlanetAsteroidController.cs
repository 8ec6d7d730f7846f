/*
 * Extends the spawner with asteroid values: level and boost from constant attributes; player id,
 * spawn level and an optional level range from variable attributes; and a remaining time read from
 * the first spawn slot.
 */
using Lib.Core.Utils;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetAsteroidController : MetaSpawnerController
	{
		private static readonly string[] FIRST_TIMER_LOOKUP = new string[] {"0", "timer","rem"};
		
		public override float RemainingTime {
			get 
			{ 
				if(mSpawnerInfoContext != null)
				{
					// Reads "timer.rem" of slot "0" in the spawn list; the unboxing cast needs
					// that value stored as a float, and with no value the base remaining time is
					// used.
					object timer = mSpawnerInfoContext.GetData(FIRST_TIMER_LOOKUP);
					if(timer != null)
					{
						return (float)timer;
					}
				}

				return base.RemainingTime; 
			}
		}
		public override void Init(MetaController controller, string contextStr)
		{
			base.Init (controller, contextStr);
			
			var context = CurrentContext;
			context ["timer.rem"] = -1f;
			context ["level"] = 0;
			context ["spawnlevel"] = "0";
			context ["playerId"] = "1";
			context ["lowRange"] = 0;
			context ["highRange"] = 0;
		}
		
		protected override void ResponseOnConstAttr(string[] tokens)
		{
			Level = int.Parse(tokens [2]);
			CurrentContext["boost"] = tokens [3];
		}
		
		protected override void ResponseOnVarAttr (string[] tokens)
		{
			PlayerId = tokens [2];
			CurrentContext["spawnlevel"] = tokens [3];

			//This is the level range
			if(tokens.Length > 6)
			{
				int low = 0;
				int high = 0;
				// The range is written only if tokens[5] and tokens[6] both parse; otherwise the
				// previous range, zero after Init, stays.
				if(int.TryParse(tokens[5], out low) && int.TryParse(tokens[6], out high))
				{
					CurrentContext["lowRange"] = low;
					CurrentContext["highRange"] = high;
				}
				
			}
		}
		
		public void SetMaxElapsedTimer(float max)
		{
			if(mTimerProcess != null)
				mTimerProcess.MaxElapsed = max;
		}
	}
}
