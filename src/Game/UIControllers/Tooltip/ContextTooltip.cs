/*
 * Holds a tooltip string that can be overridden, but binds no context keys and ignores updates. In
 * Start it destroys itself, so it lasts only until it is first started.
 */
namespace Game.UIControllers.Tooltip
{
    using Lib.Core.Logging;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    [AddComponentMenu("Context/Context Tooltip String")]
    public sealed class ContextTooltip : ContextBindComponent
    {
        static readonly Logger log = Log.GetLoggerForClass(typeof(ContextTooltip));

        [SerializeField]
        string TooltipText = string.Empty;

        public ContextTooltip()
        {
            // Purposefully left empty
        }

        /// <summary>
        /// Only stores the text; nothing in this class reads it.
        /// </summary>
        public void OverrideTooltipText(string value)
        {
            TooltipText = value;
        }

        protected override void Start()
        {
            Destroy(this);
        }

		public override string GetBindString()
        {
            return string.Empty;
        }

        protected override void UpdateValue(Context context)
        {
            // This is purposefully left empty
        }
    }
}
