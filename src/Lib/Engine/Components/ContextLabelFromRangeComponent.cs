/*
 * Shows label text chosen by value range, through ContextRangeComponent. The chosen string is
 * processed against the context before it is displayed. GenerateBindString extends the base bind
 * string with every range value and the default text that contains '['. Their embedded bindings
 * then refresh the label too.
 */
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Label Text From Range")]
	[RequireComponent(typeof(UILabel))]
	public class ContextLabelFromRangeComponent : ContextRangeComponent<string, RangeString>
	{
		[SerializeField]
		private string DefaultText = string.Empty;

		private UILabel mLabel;

		/// <summary>
		/// The label is fetched before base.Awake is called.
		/// </summary>
		protected override void Awake()
		{
            mLabel = GetComponent<UILabel>();
			base.Awake();
		}

		protected override StringBuilder GenerateBindString(StringBuilder builder)
		{
			builder = base.GenerateBindString(builder);
			
			for(int i = 0, icount = Ranges.Length; i < icount; i++)
			{
				if(Ranges[i].Value.IndexOf('[') != -1)
				{
					builder.Append(Ranges[i].Value);
				}
			}
			
			if(DefaultText.IndexOf('[') != -1)
			{
				builder.Append(DefaultText);
				
			}
			
			return builder;
		}

		protected override string GetDefaultRangeResult()
		{
			return DefaultText;
		}

		protected override void SetRangeResult(Context context, string value)
		{
			mLabel.text = context.Process(value);
		}
	}
}
