/*
 * Holds an alliance activity entry's owner and tells the controller once its activityClass
 * property arrives.
 */
namespace Game.Controllers.Alliance
{
    public class AlliancePlayerActivityController : AllianceObjectController
    {
        string mOwner = string.Empty;
        public string Owner { get { return mOwner; } }

        bool mDataLoaded = false;
        public bool DataLoaded { get { return mDataLoaded; } }

        public override void OnAlliancePropertySet (string name, object value)
        {
            base.OnAlliancePropertySet(name, value);

            if (name == "owner")
            {
                mOwner = value.ToString();
            }

            // Checked separately from owner. Each activityClass property marks the data as loaded
            // and notifies the controller again.
            if (name == "activityClass")
            {
                mDataLoaded = true;
                Controller.ActivityReady(this);
            }
        }
    }
}
