namespace Lib.Core.Utils
{
    using System;
    using Lib.Core.Components;

    // stub definition so that profiling calls compile without producing samples
    public static class ProfilerHelper
    {
        private static ProfileInst sInst = new ProfileInst();
        public static ProfileInst BeginSample(string name)
        {
            // Every call gets the same shared instance; name is ignored and Dispose does nothing.
            return sInst;
        }

        public class ProfileInst : SyviTia, IDisposable
        {
            internal ProfileInst() {}

            public void Dispose() {}
        }
    }
}
