/*
 * Drives a MultiStateButton from context conditions: the base class picks a result from the
 * ContextConditionString entries, or Default when none applies, and SetResult passes it to the
 * button as a state name.
 */
using UnityEngine;

using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[RequireComponent( typeof(MultiStateButton) )]
	[AddComponentMenu( "Context/Context Multi State Switch" )]
	public class ContextMultiStateSwitchComponent : ContextConditionalComponent
	{
		protected override ContextCondition[] AllConditions
		{
			get { return Conditions; }
		}

		[SerializeField] protected ContextConditionString[] Conditions;
		[SerializeField] private string Default = string.Empty;

		private MultiStateButton mMultiStateButton;

		protected override object GetDefaultResult()
		{
			return Default;
		}

		protected override void SetResult(Context context, object value)
		{
			DebugUtils.Assert( value is string, "Value is not a string" );

			// Fetched on first use and cached; RequireComponent keeps a MultiStateButton on the
			// same object.
			if( mMultiStateButton == null )
			{
				mMultiStateButton = GetComponent<MultiStateButton>();
			}

			string state = value.ToString();
			mMultiStateButton.SetState( state );
		}

		protected override void CopyFrom( ContextCondition[] otherConditions )
		{
			// Copied conditions are cloned as string conditions to match the Conditions array
			// type.
			Conditions = CloneConditions<ContextConditionString>( otherConditions );
		}
	}
}
