/*
 * Draws a square selection marker over each targeted entity, using a pool of hidden marker widgets
 * that grows by one with every AddTargeter call. Targets are kept in mTargets by id with a
 * reference count, so repeated AddTarget calls for one id share one marker, and RemoveTarget
 * returns the marker to the pool only when the count drops to zero. Markers are built from a
 * prefab that is loaded on first need and then kept in a static field. Whenever a marker enters
 * the pool, targets still lacking one receive it, and Update keeps each marker over its entity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Entity;
using Game.Utils;

/**
 * Manager class for displaying all the Targeting effects.
 **/
public class CombatTargetingManager : SyviTia
{
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(CombatTargetingManager));

    private const string TARGETING_RECT_PREFAB = "GameAssets/UI/Prefabs/Shared/CombatHUD/SelectionRectangleEnemy.prefab";

    /// <summary>
    /// A value type: a method that changes a copy taken from mTargets must store it back with
    /// mTargets[id] = t, or the change is lost.
    /// </summary>
    public struct Target
    {
        /// <summary>
        /// Number of AddTarget calls for this id not yet matched by a RemoveTarget call.
        /// </summary>
        public int count;
        public Entity entity;
        public AdjustWidgetSize mdisplay;

        public AdjustWidgetSize display
        {
            get
            {
                return mdisplay;
            }
            set
            {
                mdisplay = value;
            }
        }
    }



    private Dictionary<int, Target> mTargets = new Dictionary<int, Target>();

    //how many targeters we have out there.  we need to create the TargetingRects and use them in a pool.
    private int mTargeters = 0;

    public void Dispose()
    {
        Target t;
        foreach (KeyValuePair<int, Target> kvp in mTargets)
        {
            t = kvp.Value;
            if (t.display != null)
            {
                NGUITools.Destroy(t.display.gameObject);
            }

            t.entity = null;
        }
        mTargets.Clear();
        mTargets = null;

        if (mFreeMarkers != null)
        {
            // Runs once per pooled marker and always takes the front element, so the list ends up
            // empty.
            for (int i = mFreeMarkers.Count - 1; i >= 0; i--)
            {
                NGUITools.Destroy(mFreeMarkers[0].gameObject);
                mFreeMarkers.RemoveAt(0);
            }
            mFreeMarkers = null;
        }
    }

    public void Update()
    {
        Target t;
        foreach (KeyValuePair<int, Target> kvp in mTargets)
        {
            t = kvp.Value;
            if (t.display == null || t.entity == null)
                continue;

            NGUIHelper.AttachToWorldPosition(t.display.gameObject, t.entity.AbsArea.center);
            // The side is the mean of width and height plus 50, so a 100 by 60 area gives a 130 by
            // 130 marker.
            t.display.SetSize(new Vector2((t.entity.AbsArea.width + t.entity.AbsArea.height) / 2f + 50, 
                (t.entity.AbsArea.width + t.entity.AbsArea.height) / 2f + 50));
        }
    }

    
    public void AddTarget(int id, Entity e)
    {
        Target t;
        if (mTargets.ContainsKey(id))
        {
            t = mTargets[id];
        }
        else
        {
            t = new Target();
            t.entity = e;
        }

        t.count++;

        if (t.display == null)
        {
            // Null when the pool is empty; the target then waits until
            // ValidateAllTargetsHaveMarker gives it a marker.
            t.display = TakeFromPool();
        }

        mTargets[id] = t;
    }


    public void RemoveTarget(int id)
    {
        if(!mTargets.ContainsKey(id))
            return;

        Target t = mTargets[id];
        t.count--;

        // For example, two AddTarget calls for id 5 and then one RemoveTarget leave count 1, so
        // the marker stays.
        if (t.count < 1)
        {
            mTargets.Remove(id);

            if (t.display != null)
            {
                AddToFreeMarkers(t.display);
            }
        }
        else
        {
            mTargets[id] = t;
        }
    }

    

    public void AddTargeter(Entity obj)
    {
        // Only the first targeter creates the pool list, so AddTarget and TakeFromPool depend on
        // AddTargeter having been called first.
        if (mTargeters == 0)
        {
            //first new shooter, setup
            mFreeMarkers = new List<AdjustWidgetSize>();
        }

        mTargeters++;

        
        //check to see if we can create the rectangle type the shooter needs
        if (mTargetingRectPrefab == null)
        {
            //create new TargetingRectangle
            Singleton<DataManager>.Inst.Load(TARGETING_RECT_PREFAB, OnTargetingRectangleLoaded);
        }
        else
        {
            // The prefab was already loaded by an earlier call, so the marker is made at once
            // instead of through the loader callback.
            AddToFreeMarkers(CreateTargetingRectFromPrefab(mTargetingRectPrefab));
        }
    }


    private void OnTargetingRectangleLoaded(object obj)
    {
       
        DebugUtils.Assert(obj != null, "OnTargetingRectangleLoaded: obj is null");
        mTargetingRectPrefab = obj as GameObject;
        AddToFreeMarkers(CreateTargetingRectFromPrefab(mTargetingRectPrefab));
    }


    private AdjustWidgetSize CreateTargetingRectFromPrefab(GameObject prefab)
    {
        GameObject trgobj = NGUITools.AddChild(Game.Game.Inst.UIRoot, prefab);
        return trgobj.GetComponent<AdjustWidgetSize>();
    }


    private void AddToFreeMarkers(AdjustWidgetSize aws)
    {
        if (aws != null)
        {
            //new shooter free!
            ReturnToPool(aws);

            //create a target if we have any waiting.
            ValidateAllTargetsHaveMarker();
        }
        else
        {
            log.Warn("No AdjustWidgetSize found on TargetingRectangle.prefab");
        }
    }


    private bool ValidateAllTargetsHaveMarker()
    {
        Target t;
        // The keys are copied because assigning mTargets[id] while enumerating the dictionary
        // itself would invalidate the enumerator.
        foreach (int id in new List<int>(mTargets.Keys))
        {
            t = mTargets[id];

            if (t.display == null)
            {
                if (mFreeMarkers.Count > 0)
                {
                    t.display = TakeFromPool();
                    mTargets[id] = t;
                }
                else
                {
                    // Stops at the first target left without a marker once the pool is empty, and
                    // returns false.
                    return false;
                }
            }
        }

        return true;
    }

    
    private AdjustWidgetSize TakeFromPool()
    {
        if (mFreeMarkers.Count < 1)
        {
            return null;
        }

        
        AdjustWidgetSize trgt = mFreeMarkers[0];
        mFreeMarkers.RemoveAt(0);
        trgt.gameObject.SetActive(true);

        return trgt;
    }


    private void ReturnToPool(AdjustWidgetSize aws)
    {
        // Pooled markers are hidden, and TakeFromPool shows them again.
        aws.gameObject.SetActive(false);
        mFreeMarkers.Add(aws);
    }

    private static GameObject mTargetingRectPrefab = null;
    private List<AdjustWidgetSize> mFreeMarkers;
}
