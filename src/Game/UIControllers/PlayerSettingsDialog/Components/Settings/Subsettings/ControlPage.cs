/*
 * Base page that points its UIStretch at a container object supplied through Init. Init applies
 * the container at once when the stretch exists, and Start applies it again if Init already set a
 * pivot. OnTabClosed is an empty hook subclasses can override.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings
{
  public class ControlPage : TaldevexBehaviour
  {
    [SerializeField]
    public UIStretch mStretch;
    private GameObject mPivot;

    private void Start()
    {
      if (!(this.mStretch != null) || !(this.mPivot != null))
        return;
      this.mStretch.container = this.mPivot;
    }

    public virtual void Init(GameObject stretchContainer)
    {
      this.mPivot = stretchContainer;
      if (!(this.mStretch != null))
        return;
      this.mStretch.container = this.mPivot;
    }

    public virtual void OnTabClosed()
    {
    }
  }
}
