namespace Game.Controllers.Base
{
	public class BaseQueueAgent : Lib.Core.Process.Disposable
	{
	}
}
