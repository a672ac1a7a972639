/*
 * Names the file encodings for Log. UTF8 is the only member, and Log maps it to UTF-8 without a
 * BOM.
 */
namespace ojo3Utility.Common.Data
{
    /// <summary>ファイルの文字コード</summary>
    public enum CharCode
    {
        UTF8,
    }
}
