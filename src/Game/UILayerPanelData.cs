/*
 * Serializable pair of a name and a UIPanel, set in the inspector and exposed only through
 * getters.
 */
using Lib.Core;
using System;
using UnityEngine;

namespace Game
{
    [Serializable]
    public class UILayerPanelData : SyviTia 
    {
        [SerializeField]
        private string _Name;
        public string Name
        {
            get { return _Name; }
        }

        [SerializeField]
        private UIPanel _Panel;
        public UIPanel Panel 
        {
            get { return _Panel;}
        }
    }
}
