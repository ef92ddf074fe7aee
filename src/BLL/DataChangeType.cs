/*
 * Enumerates four kinds of data change, valued zero to three in declaration order.
 */
namespace DataLoader.Common.BLL
{
    public enum DataChangeType
    {
        Insert,
        Update,
        Delete,
        ReInsert
    }
}
