/*
 * Tracks a base feed object's last-read time by parsing the lastRead property string into a long
 * each time it is set.
 */
namespace Game.Controllers.Base
{
    public class BaseFeedController : BaseObjectController
    {
        public long LastReadTime { get; private set; }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            if (name == "lastRead")
            {
                LastReadTime = long.Parse((string)value);
            }
        }
    }
}
