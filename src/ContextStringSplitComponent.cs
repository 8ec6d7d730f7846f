using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

/// <summary>
/// Based off the ContextFloatToString Component
/// 
/// Splits a string into multiple labels. 
/// </summary>
[AddComponentMenu("Context/Context String Split Component")]
public class ContextStringSplitComponent : Lib.Engine.Components.ContextBindComponent
{
    #region Unity Content

    /// <summary>
    /// Text is spread across these labels only when the split gives exactly this many pieces, or a
    /// single piece.
    /// </summary>
    [SerializeField]
    private UILabel[] mLabels; // Draw Back from using an array, not 1 to 1 so can't mark data as dirty

    [SerializeField]
    private string mSplitCharacter;

    // Sanitise the user input
    [SerializeField]
    bool SanitiseValue;

    // Underlying Text from which we get our instructions and filling the data
    [HideInInspector, SerializeField]
    private string SourceText = string.Empty;
    #endregion

    #region Private Variables

    private static readonly Logger log = Log.GetLoggerForClass(typeof(ContextStringSplitComponent));
    /// <summary>
    /// Holds the processed and, if enabled, sanitised text, so an unchanged result skips
    /// relabelling.
    /// </summary>
    private string mPreviousValue = string.Empty;
    private string mReplaceLast = string.Empty;
    #endregion



    #region Public Methods
    public void SetText(string value)
    {
        SetText(value, string.Empty);
    }

    public void SetText(string value, string lastItemReplace)
    {
        // Stored before the rebind so that the update it triggers already applies the replacement.
        mReplaceLast = lastItemReplace;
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
        // Using the provided context, parse our text and process it
        string newValue = context.Process(SourceText);

        // Sanitise the user input - doing it here saves us running it on every single update
        if (SanitiseValue) newValue = StringUtil.SanitiseUserStringForDisplay(newValue, true);        

        // Don't do anything if the value hasn't changed
        if (newValue != mPreviousValue)
        {
            // our delimeter can be ":"
            // if we are using the game language then which is different than ":"
            if (this.mSplitCharacter.Contains(":") &&
                !this.mSplitCharacter.Contains("："))
            {
                // Adds the full-width colon alongside ':' so both forms split. This changes the
                // field itself; the Contains check stops it being appended twice.
                this.mSplitCharacter = this.mSplitCharacter + "：";
            }

            // Try to split the new value by the spliter character, and if it's not valid, just put all the text into the first label
            string[] values = newValue.Split(mSplitCharacter.ToCharArray());
            // Split treats every character of mSplitCharacter as its own separator. Text with no
            // separator, including empty text, gives one piece.
            if (values.Length == mLabels.Length)
            {
                for (int i = 0; i < mLabels.Length; ++i)
                {
                    mLabels[i].text = values[i];
                }

                //Replace last
                if (!string.IsNullOrEmpty(mReplaceLast))
                {
                    // The last-item replacement applies only when the piece count matches the
                    // label count.
                    mLabels[mLabels.Length - 1].text = mReplaceLast;
                }
            }
            else if (values.Length == 1 && mLabels.Length >= 1)
            {
                // Unsplit text goes whole into the first label, and the rest are blanked.
                mLabels[0].text = newValue;

                // For now just clear the other labels
                for (int i = 1; i < mLabels.Length; ++i)
                {
                    mLabels[i].text = string.Empty;
                }
            }
            else
            {
                // On a count mismatch the labels keep their previous text.
                log.Error("String Split Length (", values.Length, ") doesn't match Label Length (", mLabels.Length, ")");
            }
        }

        // caching the previous result
        mPreviousValue = newValue;
    }
    #endregion
}
