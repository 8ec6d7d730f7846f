/*
 * Shows a relocation blocker dialog whose message is chosen by the stage name passed to Init. Each
 * known stage maps to its own localised string, which is resolved through the root context before
 * it is put on the label.
 */
using UnityEngine;
using Lib.Engine.UIManagement;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

public class CanRelocateBlockController : DialogController {

    public UILabel mRelocateMessage;

    void Start()
    {
        
    }


    void Update () {
	}

    public void Init(string stage)
    {
        // Matching is exact and case-sensitive, so a stage outside "stage1" to "stage4", or a null
        // stage, leaves the label text as it was.
        switch(stage)
        {
            case "stage1":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_blocker_text]");
                break;
            case "stage2":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage2]");
                break;
            case "stage3":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage3]");
                break;
            case "stage4":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage4]");
                break;
        }
    }
}
