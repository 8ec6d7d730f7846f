using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers
{
	/// <summary>
	/// Tells the player what an accepted social code gave them: the prize type and how many.
	/// </summary>
	public class SocialCodeAcceptedDialogController : DialogController
	{
		private const string CONTEXT_STR = "dialog.socialCodeAccepted";

		public void Init(string prizeTypeContextPath, int quantity)
		{
			Context context = Context.Root.Get(CONTEXT_STR);
			context["prize"] = prizeTypeContextPath ?? string.Empty;
			context["quantity"] = quantity;
			gameObject.SetContext(CONTEXT_STR);
		}

		protected override void OnTaldevexDestroy()
		{
			Context.Root.ClearData(CONTEXT_STR);
			base.OnTaldevexDestroy();
		}
	}
}
