namespace Game.Utils
{
	/// <summary>
	/// Context paths of shared dialog texts.
	/// </summary>
	public static class GlobalConsts
	{
		public const string DIALOG_RESEARCH_CANCEL = "/dialog.messagebox.researchCancel";
		public const string DIALOG_PROCESSMODULE_CANCEL = "/dialog.messagebox.processModuleCancel";
	}
}
