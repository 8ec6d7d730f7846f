/*
 * Holds the two context path bindings of one prerequisite row and exposes its met and not-met
 * labels; both Init overloads set the details path before the base path.
 */
using Lib.Core.Components;
using Lib.Engine.Components;
using UnityEngine;

using Game.Utils;

namespace Game.UIControllers.ShipFactory.Components
{
    public class PrerequisiteItem : TaldevexBehaviour
    {
        public ContextPathComponent mBasePath;
        public ContextPathComponent mItemDetailsPath;

        [SerializeField]
        UILabel m_MetLabel;

        [SerializeField]
        UILabel m_NotMetLabel;

        public UILabel MetLabel
        {
            get
            {
                return m_MetLabel;
            }
        }

        public UILabel NotMetLabel
        {
            get
            {
                return m_NotMetLabel;
            }
        }
        /// <summary>
        /// Sets the bindings from raw paths: detailspath goes to the details binding and path to
        /// the base binding.
        /// </summary>
        public void Init(string path, string detailspath)
        {
            mItemDetailsPath.Path = detailspath;
            mBasePath.Path = path;
        }

        /// <summary>
        /// Same as the string overload, but it takes the paths from RequirementData's Details and
        /// Context.
        /// </summary>
        public void Init(RequirementData data)
        {
            mItemDetailsPath.Path = data.Details;
            mBasePath.Path = data.Context;
        }
    }
}
