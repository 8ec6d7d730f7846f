using Game.Controllers.Base;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.FWRetention.InitData
{
    /// <summary>
    /// A simple initialisation data structure for passing the FWRController to the FWRetController
    /// </summary>
    public sealed class FWRDialogInitData : DialogInitProperties
    {
        /// <summary>
        /// Initialise the data ta accessing the FWRController
        /// </summary>
        /// <param name="controller">FWRController that manages data used across multiple dialogs</param>
        public FWRDialogInitData(FWRController controller)
        {
            Controller = controller;
        }

        /// <summary>
        /// Holds the controller as given; FWRetController closes itself if it is null or disposed.
        /// </summary>
        public FWRController Controller { get; private set; }
    }
}
