/*
 * Sort field for RecordItem.GetAllRecordItems. FileName is the only member.
 */
namespace ojo3Utility.Items
{
    /// <summary>並べ替えの項目</summary>
    public enum OrderBy
    {
        FileName,
    }
}
