/*
 * Shows spectators as avatars laid out in a table, one for each unique id. AddSpectator creates
 * the avatar prefab under the table, initialises its Spectator component and lays the table out at
 * once. RemoveSpectator destroys the avatar and lays the table out again. Ids are found by a
 * linear search of the tracked list.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Logging;

public class SpectatorContainer : Lib.Core.Components.TaldevexBehaviour
{
    #region Inspector Variables
    [SerializeField]
    UITable mTable;

    [SerializeField]
    GameObject AvatarPrefab;
    #endregion

    private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(SpectatorContainer));

    private List<Spectator> mSpectators = new List<Spectator>();

    public virtual void AddSpectator(int id, string name)
    {
        if (GetSpectatorIndex(id) == -1)
        {
            GameObject spectatorAvatar = NGUITools.AddChild(mTable.gameObject, AvatarPrefab);
            Spectator spectator = spectatorAvatar.GetComponent<Spectator>();

            if (spectator != null)
            {
                spectator.Init(id, name);
                mSpectators.Add(spectator);
                mTable.UpdateNow();
                log.Info("added spectator: ", id);
            }
        }
        else
        {
            log.Info("spectator already in list: " + id);
        }
    }

    public virtual void RemoveSpectator(int id)
    {
        int spectatorIndex = GetSpectatorIndex(id);

        if (spectatorIndex != -1)
        {
            // Destroyed immediately so the UpdateNow call below lays out the table without this
            // avatar.
            NGUITools.DestroyImmediate(mSpectators[spectatorIndex].gameObject);
            mSpectators.RemoveAt(spectatorIndex);
            mTable.UpdateNow();
            log.Info("removed spectator: ", id);
        }
        else
        {
            log.Info("trying to remove spectator that doesn't exist: ", id);
        }
    }

    protected void OnEnable()
    {
        if (mTable != null)
        {
            // Repositions the table each time the container is enabled.
            mTable.UpdateNow();
        }
    }

    private int GetSpectatorIndex(int id)
    {
        for (int i = 0; i < mSpectators.Count; i++)
        {
            if (mSpectators[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }
}
