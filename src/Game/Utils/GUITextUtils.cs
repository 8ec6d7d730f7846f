using UnityEngine;

namespace Game.Utils
{
    /// <summary>
    /// This hack is an attempt to prevent crashes that seem to occur on Mac OS X which crashes when
    /// a UILabel component is attempted to be removed off a game object that has is has had never
    /// been rendered or had a GUIText component attached.
    /// </summary>
    public class GUITextUtils : MonoBehaviour
    {
        /// <summary>
        /// The header keeps this component visible in the inspector with a warning not to remove
        /// it.
        /// </summary>
        [Header("Don't delete me")]
        [SerializeField]
        private bool m_IStopMacsCrashing;

        /// <summary>
        /// Gives the attached GUIText a real but invisible string and moves it far off-screen, then
        /// removes both the script and the object; this throws if no GUIText is attached.
        /// </summary>
        void Awake()
        {
            GUIText text = gameObject.GetComponent<GUIText>();
            text.text = ".";
            text.color = new Color32(0, 0, 0, 0);

            transform.position = new Vector3(0f, float.MaxValue, 0f);

            // Don't need this anymore...
            Destroy(this);

            // Remove this script and gameObject so they don't get in the way.
            Destroy(gameObject);
        }
    }
}
