/*
 * Holds an item pool, a context path and a free-form params string.
 */
using Lib.Core;
using Lib.Core.Components;
using Lib.Engine.Components.GUI;

public class TaldevexRowWithItemPoolAndParams : SyviTia
{
	public GenericUIPoolComponent ItemPool;
	public string ContextPath;
    public string Params;
}
