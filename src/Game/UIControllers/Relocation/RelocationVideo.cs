/*
 * Empty relocation video dialog; its lifecycle methods and Init do nothing.
 */
using UnityEngine;
using Lib.Engine.UIManagement;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.Relocation
{
    public class RelocationVideo : DialogController
    {

        void Start()
        {
        }

        void Update()
        {

        }

        public void Init()
        {
        }
    }
}
