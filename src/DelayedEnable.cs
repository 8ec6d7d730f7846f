/*
 * Hides a set of GameObjects when the component starts, turns them back on after a number of
 * Update calls, then destroys itself. Start and Update both do nothing in the editor unless
 * RunInEditor is set.
 */
using System;
public class DelayedEnable : Lib.Core.Components.TaldevexBehaviour
{
    #region Constructor

    /// <summary>
    /// Counted down once per Update. A value below zero makes Start activate the objects at once.
    /// Example: 3 makes the fourth Update, which sees 0, activate them.
    /// </summary>
    public int NumFrames = 3;
    public int NumFramesWeb;
    public int NumFramesEditor;
    public UnityEngine.GameObject[] Objects;
    [UnityEngine.SerializeField]
    public bool RunInEditor;
    #endregion

    #region Public Override

    private void Start()
    {
        if (!UnityEngine.Application.isEditor || RunInEditor)
        {
            if (NumFrames < 0)
            {
                ActivateObjects();
            }
            else
            {
                foreach (UnityEngine.GameObject go in Objects)
                {
                    if (go != null && go)
                    {
                        try
                        {
                            go.SetActive(false);
                        }
                        catch { };
                    }
                }
            }
        }
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Activates each object that still exists, then removes this component, which ends the Update
    /// countdown.
    /// </summary>
    private void ActivateObjects()
    {
        foreach (UnityEngine.GameObject go in Objects)
        {
            if (go != null && go)
            {
                try
                {
                    go.SetActive(true);
                }
                catch { };
            }
        }

        // Remove Ourselves
        UnityEngine.Object.Destroy(this);
    }

    private void Update()
    {
        if (!UnityEngine.Application.isEditor || RunInEditor)
        {
            // The post-decrement compares the old value, so 3, 2 and 1 pass and 0 activates.
            if (NumFrames-- == 0)
                ActivateObjects();
        }
    }
    #endregion
}
