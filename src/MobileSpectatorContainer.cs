/*
 * Replaces the avatar list with a plain spectator count shown in a label. Both overrides keep only
 * a list of unique ids and do not call the base methods, so no avatars are created. Each call
 * refreshes the label, which Awake first sets to 0.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Logging;

public class MobileSpectatorContainer : SpectatorContainer
{
    #region Inspector Variables
    [SerializeField]
    UILabel SpectatorCountLabel;
    #endregion

    private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(MobileSpectatorContainer));

    protected virtual void Awake()
    {
        UpdateCount();
    }

    public override void AddSpectator(int id, string name)
    {
        if (mSpectatorIds.IndexOf(id) == -1)
        {
            mSpectatorIds.Add(id);
        }
        else
        {
            // A duplicate id is logged and not counted again, but the label is still refreshed.
            log.Warn("Spectator not added to container because id ", id, " already exists");
        }

        UpdateCount();
    }

    public override void RemoveSpectator(int id)
    {
        int index = mSpectatorIds.IndexOf(id);
        log.Info("RemoveSpectator. ID: ", id, " | Spectator Index: ", index, " | Spectators list length: ", mSpectatorIds.Count);
        if (index != -1)
        {
            mSpectatorIds.RemoveAt(index);
        }
        else
        {
            log.Warn("Spectator not removed from container because id ", id, " is not present");
        }

        UpdateCount();
    }

    private List<int> mSpectatorIds = new List<int>();

    private void UpdateCount()
    {
        SpectatorCountLabel.text = mSpectatorIds.Count.ToString();
    }
}
