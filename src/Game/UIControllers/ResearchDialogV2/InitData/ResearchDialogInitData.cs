using Lib.Core.Process;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.InitData
{
    /// <summary>
    /// Init data class for the research dialog
    /// </summary>
    public sealed class ResearchDialogInitData : DialogInitProperties
    {
        //object id of the lab controller
        private string mLabId = string.Empty;

        /// <summary>
        /// Which research to open
        /// </summary>
        private string mResearchType = string.Empty;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="labId">The Lab obj controller id</param>
        public ResearchDialogInitData(string labId)
        {
            mLabId = labId;
        }
        
        public string LabId
        {
            get { return mLabId; }
        }

        public string ResearchType
        {
            get { return mResearchType; }
            set { mResearchType = value; }
        }
    }
}
