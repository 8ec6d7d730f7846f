using System;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Components;

using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.Utils;

/// <summary>
/// A component class for the Mid-section of the Request list
/// </summary>
[RequireComponent(typeof(ContextPathComponent))]
public class HelpRowController : TaldevexBehaviour
{
    [SerializeField]
    ContextLabelComponent mProcessNameLabel;

    private ContextPathComponent mPathComponent;


    private string mLastPath;
    private Context mLastContext;

    public event Action<HelpRowController> OnHelp;

    private string mPlayerId;
    private string mActivityId;

    

    /// <summary>
    /// Accelerator or ProcessName.  PlayerId to accelerate.
    /// </summary>
    public string PlayerId
    {
        get { return mPlayerId; }
        set { mPlayerId = value; }
    }

    /// <summary>
    /// Process Name.  ActivityId that is being processed.
    /// </summary>
    public string ActivityId
    {
        get { return mActivityId; }
        set { mActivityId = value; }
    }

    /// <summary>
    /// Hydra context we are currently pulling our data from
    /// </summary>
    public Context CurrentContext
    {
        get
        {
            string path = mPathComponent.FullContextPath;

            // The cached context is reused only while the path stays the same. mLastPath is never
            // assigned, though, so in practice the lookup runs on every access.
            if (mLastPath != path)
            {
                mLastContext = Context.Root.Get(path);
            }

            return mLastContext;
        }
    }

    /// <summary>
    /// Caches the ContextPathComponent this row requires
    /// </summary>
    void Awake()
    {
        mPathComponent = GetComponent<ContextPathComponent>();

        DebugUtils.Assert((mPathComponent != null), "Help row requires a ContextPathComponent");
    }


    /// <summary>
    /// Init this help row's data 
    /// </summary>
    /// <param name="playerId"></param>
    /// <param name="playerName"></param>
    /// <param name="activityId"></param>
    public void Init(string playerId, string playerName, string activityId)
    {
        // Writes the player data into the row's context first, so that the "[playerName:N]" label
        // markup can read it.
        mActivityId = activityId;
        mPlayerId = playerId;

        //Store the information on the context
        CurrentContext["playerName"] = playerName;
        CurrentContext["playerId"] = playerId;

        string activityName;
        string moduleClass;
        string activityClass;


        // The label is only built when the activity name, module class and activity class are all
        // present in the context. Otherwise it keeps its previous text.
        if (CurrentContext.TryGetValue("activityName", out activityName) &&
            CurrentContext.TryGetValue("moduleClass", out moduleClass) &&
            CurrentContext.TryGetValue("activityClass", out activityClass))
        {
            Context context = CurrentContext.Get("building");

            // The ">!" prefix stores a reference path into the objects data rather than a literal
            // value.
            context["type"] = (">!/objects." + moduleClass);

            string processString = "";

            //Init the name for the left hand label
            switch (activityName)
            {
                case "upgrade":
                    processString = "[/s.activity_upgrade]";

                    break;

                case "build":
                    processString = "[/s.activity_construct]";

                    break;

                case "concomp":
                    processString = "[/s.activity_equip]";
                    break;

                case "research":
                    context["researching"] = ">!/objects." + activityClass;
                    processString = "[/s.activity_research]";

                    break;

                case "conship":
                    context["constructing"] = ">!/objects." + activityClass;
                    processString = "[/s.activity_construct_ship]";
                    
                    break;

                case "repairfleet":
                    context["repairing.name"] = playerName;
                    processString = "[/s.activity_repair]";

                    break;

                case "craft":
                    string productType = "/objects." + activityClass + ".productType";
                    Context productTypeContext = Context.Root.Get(productType);
                    // The crafting label is resolved against the product type's context, not
                    // against the row's own context.
                    processString = productTypeContext.Process("[/s.activity_crafting]");
                    break;

                default:
                    //do nothing
                    break;
            }

            mProcessNameLabel.SetText("<font color='#FFB659'>[playerName:N]</font> " + processString);
        }
    }


    /// <summary>
    /// When someone hits help, register it into the data
    /// </summary>
    public void OnHelpButtonClick()
    {
        //Notify anyone who might care that we helped.
        if (OnHelp != null)
            OnHelp(this);
    }

    /// <summary>
    /// Lets the foggy thing at the top set the width of the columns to match the phantom row
    /// </summary>
    /// <param name="widget"></param>
    public void UpdateWidth(UIWidget widget)
    {
        // Get the UIWidget on ourself
        UIWidget thisWidget = GetComponent<UIWidget>();

        DebugUtils.Assert(thisWidget, "Can't find a UIWidget on HelpRowContainer");

        if (thisWidget != null)
        {
            thisWidget.width = widget.width;

            // Workaround for NGUI bug, tells the UIWidget to update any attached panels, which will cause the grid to properly resize the rows
            thisWidget.gameObject.SetActive(false);
            // Switching the object off and on makes NGUI refresh any attached panels, which lets
            // the grid resize its rows to the new width.
            thisWidget.gameObject.SetActive(true);
        }
    }
}
