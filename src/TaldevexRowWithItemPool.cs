/*
 * Holds an item pool plus a context path and a parent context path.
 */
using Lib.Core;
using Lib.Core.Components;
using Lib.Engine.Components.GUI;

public class TaldevexRowWithItemPool : SyviTia
{
	public GenericUIPoolComponent ItemPool;
	public string ContextPath;
	public string ParentContextPath;
}
