/*
 * Order value passed to RecordItem.GetAllRecordItems. Default is the only member.
 */
namespace ojo3Utility.Items
{
    /// <summary>並べ替えの向き</summary>
    public enum SortKey
    {
        Default,
    }
}
