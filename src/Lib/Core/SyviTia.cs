namespace Lib.Core
{
    /// <summary>
    /// Common base of the library's plain classes (not Unity objects). It holds no state and adds
    /// no behaviour; subclasses that own resources implement IDisposable themselves.
    /// </summary>
    public class SyviTia
    {
    }
}
