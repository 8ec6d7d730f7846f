/*
 * Row whose context path is taken from its data's text form.
 */
namespace Lib.Engine.Components.GUI
{
	public class DynamicTaldevexTableContextOnlyItem : DynamicTaldevexTableItem
	{
		protected override void OnCreate()
		{
			PathComponent.Path = Data.ToString();

			base.OnCreate();
		}
	}
}
