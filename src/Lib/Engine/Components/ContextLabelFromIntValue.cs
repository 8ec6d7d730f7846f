/*
 * Shows label text picked by an integer context value from LookupArray. The matching entry's Value
 * is processed against the context. Start builds the bind string from ValueContext plus every
 * lookup value containing both '[' and ']', so bindings inside those texts also trigger updates.
 * If the value is missing or no key matches, the label keeps its text. When several keys match,
 * the last one wins.
 */
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	[RequireComponent(typeof(UILabel))]
	[AddComponentMenu("Context/Context Label Text From Int Value")]
	public class ContextLabelFromIntValue : ContextBindComponent
	{
		[SerializeField]
		private string ValueContext = "[cur]";

		[SerializeField]
		private EditorIntStringPair[] LookupArray;

		private UILabel mLabel;

		private string mBindString;

		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			mLabel = GetComponent<UILabel>();

			StringBuilder sb = StringUtil.EmptyStringBuilder
				                 .Append(ValueContext);
			
			for(int i = 0, icount = LookupArray.Length; i < icount; i++)
			{
				if(LookupArray[i].Value.IndexOf('[') >= 0 && LookupArray[i].Value.IndexOf(']') >= 0)
				{
					sb.Append(LookupArray[i].Value);
				}
			}
			
			mBindString = sb.ToString();
			// Brackets are stripped only after the bind string is built. The bracketed form is
			// needed for binding, while TryGetValue takes the bare key.
			ValueContext = RemoveContextStringBrackets(ValueContext);
			base.Start();
		}

		protected override void UpdateValue(Context context)
		{
            int value;
            if(!context.TryGetValue(ValueContext, out value))
            {
                return;
            }
			for(int i = 0, icount = LookupArray.Length; i < icount; i++)
			{
				if(LookupArray[i].Key == value)
				{
					mLabel.text = context.Process(LookupArray[i].Value);
				}
			}
		}
	}
}
