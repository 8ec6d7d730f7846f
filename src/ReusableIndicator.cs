/*
 * Reusable pop-up indicator. Reset reactivates it at a world position and restarts its tweens, and
 * OnFinished hides it so it can be reused.
 */
using Lib.Core.Components;
using UnityEngine;
using Game.Utils;

public class ReusableIndicator : TaldevexBehaviour
{
    public TweenScale mTweenScale;
    public TweenAlpha mTweenAlpha;

    public void Reset(Vector3 spawnPosition)
    {
        gameObject.SetActive(true);
        NGUIHelper.AttachToWorldPosition(gameObject, spawnPosition);
        // The tweens restart only when mTweenScale is assigned.
        if (mTweenScale != false)
        {
            mTweenScale.ResetToBeginning();
            mTweenScale.PlayForward();
            mTweenAlpha.ResetToBeginning();
            mTweenAlpha.PlayForward();
        }
    }

    public void OnFinished()
    {
        gameObject.SetActive(false);
    }
}
