/*
 * UTF8IfAt base64-decodes UTF-8 text only after a leading "@". Other text passes through
 * unchanged, and bad base64 throws.
 */
using Lib.Engine.Utils;

namespace Game.Tests.LibEngine;

public class EncodeTests
{
    [Fact]
    public void UTF8IfAtDecodesOnlyStringsMarkedWithAt()
    {
        Assert.Equal("héllo", Encode.UTF8IfAt("@" + Encode.base64("héllo")));
        Assert.Equal("plain", Encode.UTF8IfAt("plain"));
        Assert.Throws<FormatException>(() => Encode.UTF8IfAt("@not base64!"));
    }
}
