/*
 * Empty dialog controller whose Start and Update do nothing.
 */
using UnityEngine;
using Lib.Engine.UIManagement;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

public class RelocationAttempt : DialogController {

     void Start()
    {
    }


	void Update () 
    {
	}
}
