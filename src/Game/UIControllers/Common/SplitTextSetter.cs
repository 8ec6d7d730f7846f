/*
 * Pushes a serialized context string into a ContextStringSplitComponent once, at Start, so the
 * split text is filled in without further calls.
 */
namespace Game.UIControllers.Common
{
	public class SplitTextSetter : Lib.Core.Components.TaldevexBehaviour {

        [UnityEngine.SerializeField]
        private string mContextString;
        [UnityEngine.SerializeField]
        private ContextStringSplitComponent mSplitComponent;

        private void Start()
        {
            mSplitComponent.SetText( mContextString );
        }
	}
}
