/*
 * Hosts one toast prefab and runs its lifetime as a state machine driven by Update. PlayToast
 * loads the prefab from Resources, attaches it as a child and enters Init. After a half-second
 * delay, StartToastAnimation registers for input, shows the widget, starts the ToastController and
 * moves to Running. Running counts down the display time, which a tap can cut short; either way
 * Close moves to Removing, which fades the widget and the toast's effects each frame and then
 * destroys the object, and destruction disposes the controller and notifies UIManager.
 */
namespace Game.UIControllers.Toasts
{
  using Lib.Core;
  using Lib.Core.Components;
  using Lib.Core.Utils;
  using Lib.Engine.Event;
  using Lib.Engine.UIManagement;
  using UnityEngine;

  /// <summary>
  /// Base toast dialog on which multiple rewards can be displayed.
  /// </summary>
  public class ToastDialog : TaldevexBehaviour, IKeyboardEvent, IEvent
  {
    private const float START_DELAY = 0.5f;
    private const float MIN_DISPLAY_TIME = 0.5f;

    protected enum ToastState { Init, Running, Removing, None }

    [HideInInspector]
    public string DialogTag = string.Empty;

    private float mStartDelay = ToastDialog.START_DELAY;

    /// <summary>
    /// Display time in seconds; mTotalToastTime keeps the full value so elapsed time can be derived
    /// as total minus remaining.
    /// </summary>
    private float mTotalToastTime = 20;
    private float mToastTime = 20;
    private bool mAllowToastClose = true;

    /// <summary>
    /// Alpha lost per frame while removing, so the fade is tied to frame count: at 0.1 it drops
    /// below the 0.05 cutoff after about ten frames.
    /// </summary>
    private float mAlphaDecayRate = 0.1f;
    private float mAlpha = 1;

    /// <summary>
    /// The toast this dialog displays.
    /// </summary>
    protected ToastController mToastController = null;

    /// <summary>
    /// The current state.
    /// </summary>
    protected ToastState mState = ToastState.None;

    private UIWidget mWidget = null;
    
    /// <summary>
    /// Property for ToastTime
    /// </summary>
    public float ToastTime
    {
      set
      {
        // Both values are reset together, so setting this during Running restarts the countdown
        // and the elapsed time.
        this.mTotalToastTime = value;
        this.mToastTime = value;
      }
    }

    /// <summary>
    /// Property for AllowToastClose
    /// </summary>
    public bool AllowToastClose
    {
      set
      {
        this.mAllowToastClose = value;
      }
    }

    /// <summary>
    /// Property for AlphaDecayRate.
    /// </summary>
    public float AlphaDecayRate
    {
      set
      {
        this.mAlphaDecayRate = value;
      }
    }

    /// <summary>
    /// Gets called when the object has started.
    /// </summary>
    protected virtual void Awake()
    {
      this.mWidget = base.GetComponent<UIWidget>();
      DebugUtils.Assert(this.mWidget != null, "No Widget found on root element.  Toast dialogs require one");
      // The dialog stays invisible through the start delay and is shown by StartToastAnimation.
      this.mWidget.alpha = 0;

      // Initialize vars that need deferred init.
      this.mStartDelay = ToastDialog.START_DELAY;
      this.mState = ToastState.None;
    }

    protected override void OnTaldevexDestroy()
    {
      this.mState = ToastState.None;
      if (this.mToastController != null)
      {
        this.mToastController.Dispose();
        this.mToastController = null;
      }

      // UIManager is notified on every destruction, whichever state the dialog was in.
      Singleton<UIManager>.Inst.OnToastClose(this);

      base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Gets called every frame.
    /// </summary>
    protected virtual void Update()
    {
      if (this.mState == ToastState.Init)
      {
        // The delay counts down by Time.deltaTime, and the animation starts on the first frame
        // after it reaches zero or below.
        if (this.mStartDelay > 0)
        {
          this.mStartDelay -= Time.deltaTime;
        }
        else
        {
          this.StartToastAnimation();
        }
      }
      else if (this.mState == ToastState.Running)
      {
        this.mToastTime -= Time.deltaTime;
        if (this.mToastTime <= 0)
        {
          Close();
        }
      }
      else if (this.mState == ToastState.Removing)
      {
        this.mAlpha -= this.mAlphaDecayRate;
        if (this.mWidget != null)
        {
          this.mWidget.alpha = this.mAlpha;
        }

        if (this.mToastController != null)
        {
          this.mToastController.SetAlpha(this.mAlpha);
        }

        // The 0.05 cutoff, not zero, ends the fade; destroying the object leads to
        // OnTaldevexDestroy for the cleanup.
        if (this.mAlpha < 0.05f)
        {
          // Remove this from the UI and let the children clean themselves up.
          NGUITools.Destroy(this.gameObject);
        }
      }
    }

    public virtual void Close()
    {
      // Input is released as soon as removal begins, so taps during the fade no longer reach this
      // dialog.
      Singleton<InputManager>.Inst.Unregister(this);

      this.mState = ToastState.Removing;
      this.mToastTime = 1;
    }

    public void PlayToast(string url)
    {
      var obj = Resources.Load(url) as GameObject;
      if (obj != null)
      {
        GameObject rewardToast = NGUITools.AddChild(this.gameObject, obj);
        if (rewardToast != null)
        {
          this.mToastController = rewardToast.GetComponent<ToastController>();
        }
      }

      this.mState = ToastState.Init;
    }

    public void PlayToast(string url, Vector3 offset)
    {
      this.PlayToast(url);
      if (this.mToastController != null)
      {
        Vector3 pos = this.mToastController.transform.localPosition;
        this.mToastController.transform.localPosition = pos + offset;
      }
    }

    public virtual void StartToastAnimation()
    {
      // Only a call made in Init takes effect, so repeated calls once Running are ignored.
      if (this.mState != ToastState.Init)
      {
        return;
      }

      Singleton<InputManager>.Inst.Register(this);
      this.mWidget.alpha = 1;
      this.mToastController.StartToast();
      this.mState = ToastState.Running;
    }

    #region IKeyboardEvent Interface
    public bool OnKeyDown(KeyboardEvent k)
    {
      return false;
    }

    public bool OnKeyUp(KeyboardEvent k)
    {
      return false;
    }
    #endregion

    #region IEvent Interface
    public bool OnResize()
    {
      return false;
    }

    public bool OnDelay()
    {
      return false;
    }

    public bool OnEnter()
    {
      return false;
    }

    public bool OnLeave()
    {
      return false;
    }

    public void OnLockedUpdate() 
    {
    }

    public bool OnInputChanged(int action)
    {
      return false;
    }

    public bool OnLockRemoved()
    {
      return false;
    }
    #endregion

    #region IPickingEvent Interface
    public void OnMove()
    {
    }

    public void OnUp()
    {
    }

    public void OnNGUIEnd()
    {
    }

    public void OnDown()
    {
      // Elapsed time is total minus remaining: with a 20 s toast, a tap at 0.3 s gives 0.3, which
      // is not above 0.5 and is ignored, while a tap at 1 s closes it.
      if (this.mState == ToastState.Running && this.mTotalToastTime - this.mToastTime > MIN_DISPLAY_TIME && this.mAllowToastClose)
      {
        Close();
      }
    }

    public void OnNGUIPress(Collider collider) 
    {
      if (this.mState == ToastState.Running && this.mTotalToastTime - this.mToastTime > MIN_DISPLAY_TIME && this.mAllowToastClose)
      {
        Close();
      }
    }
    #endregion
  }
}
