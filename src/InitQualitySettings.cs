/*
 * Applies the shared graphics quality settings singleton once, when Start runs.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Graphics;

public class InitQualitySettings : TaldevexBehaviour
{
	#region MonoBehaviour
	private void Start()
	{
		Singleton<GfxQualitySettings>.Inst.ApplySettings();
	}
	#endregion
}
