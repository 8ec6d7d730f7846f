namespace Lib.Engine.Params
{
	/// <summary>
	/// A volume group of banks, muted with the music or the sounds.
	/// </summary>
	public class AudioCategoryParams : ParamsBase
	{
		public delegate void OnVolumeAdjust();

		/// <summary>Raised when Volume changes, so playing sounds take the new volume.</summary>
		public event OnVolumeAdjust onVolumeAdjust;

		public CategoryMuteGroup MuteGroup;

		/// <summary>The least time between two plays of one event; 0 lets events repeat at once.</summary>
		public float MinimumEventRepeatTime;

		[UnityEngine.SerializeField]
		private float mVolume = 1f;

		public float Volume
		{
			get { return mVolume; }
			set
			{
				if (mVolume == value)
				{
					return;
				}
				mVolume = value;
				if (onVolumeAdjust != null)
				{
					onVolumeAdjust();
				}
			}
		}
	}
}
