/// <summary>
/// Meta object parameters for fleets, adding a visual scale that defaults to 1.
/// </summary>
public class MetaFleetParams : MetaObjectParams {

	public float					VisualScale = 1f;
}
