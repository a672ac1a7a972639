/*
 * Shared string constants. Reflect.ViewProp joins its lines with CRLF.
 */
namespace ojo3Utility.Common
{
    /// <summary>定数</summary>
    public static class Const
    {
        public const string CRLF = "\r\n";
    }
}
