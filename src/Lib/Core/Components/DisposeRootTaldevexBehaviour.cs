namespace Lib.Core.Components
{
    /// <summary>
    /// Provides the ability to dispose of the whole hierarchy of components on the gameObject
    /// </summary>
    public class DisposeRootTaldevexBehaviour : TaldevexBehaviour
    {

        public DisposeRootTaldevexBehaviour()
        {
        }

        protected override void OnTaldevexDestroy()
        {
            // The flag is read before base sets it, so the hierarchy pass runs only on the first
            // dispose.
            var needsToDispose = !HasCalledTaldevexDestroy;
            base.OnTaldevexDestroy();
            if (needsToDispose)
            {
                TaldevexBehaviour.CallTaldevexDestroyOnHierarchy(gameObject);
            }
        }
    }
}
