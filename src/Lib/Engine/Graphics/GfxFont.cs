/*
 * Holds a font descriptor created with the object and exposes it read-only as Descr.
 */
namespace Lib.Engine.Graphics
{
    using Lib.Core;
    using UnityEngine;

    public class GfxFont : SyviTia
    {
        protected GfxFontParams mDescriptor = new GfxFontParams();

        public GfxFontParams Descr =>
            this.mDescriptor;
    }
}
