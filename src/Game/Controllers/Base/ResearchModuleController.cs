/*
 * Sets the "labAvailable" context flag for a research module and chooses its context menu tag.
 * TriggerContextMenuStateChange writes the flag from the power state and current state tag before
 * calling the base, so the base works with the updated value. GetContextMenuTag maps the tech type
 * code to a menu tag.
 */
namespace Game.Controllers.Base
{
    using Lib.Engine.GameData;

    public class ResearchModuleController : ModuleController
    {
        private const string mLabAvailContext = "labAvailable";

        public ResearchModuleController() : base() 
        {
        }

        public override void TriggerContextMenuStateChange()
        {
            // Trigger change to custom designer context menu depending on the current status
            if (this.IsPowered)
            {
                string tag = this.GetCurrentStateTag();
                if (tag == "idle")
                {
                    // When idle, the lab counts as available only if a tech type is set. For
                    // example, a missing or empty type.techType gives 0.
                    this.CurrentContext[mLabAvailContext] = string.IsNullOrEmpty(this.CurrentContext.GetValueOrElse<string>("type.techType", string.Empty)) ? 0 : 1;
                }
                else if (tag == "research")
                {
                    this.CurrentContext[mLabAvailContext] = 1;
                }
                else
                {
                    this.CurrentContext[mLabAvailContext] = 0;
                }
            }
            else
            {
                this.CurrentContext[mLabAvailContext] = 0;
            }

            base.TriggerContextMenuStateChange();
        }

        public override string GetContextMenuTag()
        {
            // Falls back to type.tag and then to "Research". Any value other than WEL, TAL or NAL,
            // including those fallbacks, ends up as "Research".
            string techType = this.CurrentContext.GetValueOrElse<string>("type.techType", this.CurrentContext.GetValueOrElse<string>("type.tag", "Research"));
            if (techType == "WEL")
            {
                techType = "Research_Weapon";
            }
            else if (techType == "TAL")
            {
                techType = "Research_Tech";
            }
            else if (techType == "NAL")
            {
                techType = "Research_Ship";
            }
            else
            {
                techType = "Research";
            }

            return techType;
        }
    }
}
