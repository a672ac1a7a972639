using System.Linq;

namespace ojo3Utility.Common
{
    /// <summary>リフレクション</summary>
    public static class Reflect
    {
        /// <summary>公開プロパティを一行ずつ [ 名前 ] 値 で表す</summary>
        public static string ViewProp(object obj, bool description) =>
            string.Join(Const.CRLF, obj.GetType().GetProperties()
                .Select(p => $"[ {(description ? p.GetPropDescription() ?? p.Name : p.Name)} ] {p.GetValue(obj)}"));
    }
}
