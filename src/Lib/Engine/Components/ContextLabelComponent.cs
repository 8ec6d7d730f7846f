/*
 * Writes the bound SourceText, after context processing, into a UILabel, optionally passing it
 * through StringUtil.SanitiseUserStringForDisplay first. SetText replaces the source and forces a
 * rebind, so the next update shows the new text. On the first update the label is fetched; if its
 * Localise flag is on, the component logs locally and remotely and switches the flag off, as the
 * logged message requires.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;

namespace Lib.Engine.Components
{
	[RequireComponent(typeof(UILabel))]
	[AddComponentMenu("Context/Context Label Component")]
	public class ContextLabelComponent : ContextBindComponent
	{
		[SerializeField]
		private bool SanitiseValue = false;

		/// <summary>
		/// Hidden in the inspector; it is read and written through SetText and GetText.
		/// </summary>
		[HideInInspector]
		[SerializeField]
		private string SourceText = string.Empty;
		private UILabel mLabel;

        private static Logger log = Log.GetLoggerForClass(typeof(ContextLabelComponent));

        public void SetText(string value)
		{
			SourceText = value;
            ForceFullRebind();
		}

		public string GetText()
		{
			return SourceText;
		}

		public override string GetBindString()
		{
			return SourceText;
		}

		protected override void UpdateValue(Context context)
		{
			// The label is fetched here, not in Awake, so the Localise check runs once, on the
			// first update.
			if(mLabel == null)
			{
				mLabel = GetComponent<UILabel>();
				if ( mLabel.Localise )
				{
                    log.Info("UILabel has localise enabled. Localise flag must be off if using a ContextLabelComponent: ",
                             StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/'));
                    log.Remote("ERROR.ContextLabelComponent.UpdateValue", "UILabel has localise enabled. Localise flag must be off if using a ContextLabelComponent: ", (gameObject != null?gameObject.name:"null"));
                    mLabel.Localise = false;
				}
			}
			string processedText = context.Process(SourceText);
			if (SanitiseValue)
			{
				processedText = StringUtil.SanitiseUserStringForDisplay(processedText, true);
			}
			mLabel.text = processedText;
		}
	}
}
