/*
 * Serializable state entry; when an instance is built, Type decides whether Container or Display
 * is used.
 */
using System;

namespace Lib.Engine.Params
{
    [Serializable]
    public class StateParams
    {
        public enum StateType
        {
            Container,
            Display
        }

        public string Name;

        public StateType Type;

        public DisplayParams Display;

        public ContainerParams Container;
    }
}
