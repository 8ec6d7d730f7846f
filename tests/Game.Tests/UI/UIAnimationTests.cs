using Game.UIControllers;
using Game.UIControllers.Common.Animation;
using Lib.Engine.Event;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// An animation is shown while it plays and hidden once its length has passed.
/// </summary>
public class UIAnimationTests : UITest
{
    [Fact]
    public void AnimationPlayedAgainAfterAStopStaysShownForItsWholeLength()
    {
        UIScene.Build();
        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("HUD"), "Animation");
        go.SetActive(false);
        var manager = go.AddComponent<UIAnimationManager>();
        Animator animator = UIScene.Child(go, "Animator").AddComponent<Animator>();
        UIScene.Set(manager, "m_Animation", animator);
        go.SetActive(true); // hidden until played; the default length is 2 seconds

        manager.Play();
        Scheduler.Inst.Update(1f);
        manager.StopAnimation();
        Assert.False(animator.gameObject.activeSelf);

        manager.Play();
        Scheduler.Inst.Update(1.5f); // the first play's end has passed, the second's not
        Assert.True(animator.gameObject.activeSelf);
        Scheduler.Inst.Update(0.6f);
        Assert.False(animator.gameObject.activeSelf);
    }
}
