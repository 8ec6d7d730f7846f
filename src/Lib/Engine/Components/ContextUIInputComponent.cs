/*
 * Pushes the processed SourceText into the UIInput on the same object on each context update.
 * SetText swaps the source and calls ForceFullRebind so the new text gets processed. GetText
 * returns the unprocessed source, not the value shown in the input.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Input Component")]
    [RequireComponent(typeof(UIInput))]
    public class ContextUIInputComponent : Lib.Engine.Components.ContextBindComponent
    {
        #region Private Variable
        private UIInput mInput;

        [SerializeField]
        private string SourceText = string.Empty;

        #endregion

        #region Public Methods
        public void SetText(string value)
        {
            SourceText = value;
            ForceFullRebind();
        }

        public string GetText()
        {
            return SourceText;
        }
        #endregion

        #region Public Overrides
        public override string GetBindString()
        {
            return SourceText;
        }

        protected override void UpdateValue(Context context)
        {
            // The UIInput is looked up lazily here, so it is found on the first update whenever
            // that happens.
            if (mInput == null)
                mInput = GetComponent<UIInput>();
            
            // Using the provided context, parse our text and process it
            string newValue = context.Process(SourceText);

            mInput.value = newValue;
        }
        #endregion
    }
}
