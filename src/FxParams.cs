/*
 * Wraps one effect description and, on init, initializes it and names it after its resource.
 */
using Lib.Engine.Params;
using Game.Params;

public class FxParams : ParamsBase {
	public FxObjectDescrParams	Params;

	// _____________________________________________________________________

	public override void OnInit() {
		Params.Init();
		Params.Name	= ResourceName;
	}
}
