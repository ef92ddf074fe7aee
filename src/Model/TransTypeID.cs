/*
 * Names two transaction types with explicit values one and two, so a default zero matches neither.
 */
namespace DataLoader.Common.Model
{
    public enum TransTypeID
    {
        Resale = 1,
        Lettings = 2
    }
}
