/*
 * The codes start at 1, so the enum's default value 0 matches no member.
 */
namespace alsaNex
{
    public enum QuantityDisplayMode
    {
        qdmNoQuantity =1,
        qdmQuantity = 2,
        qdmQuantityWithUnit = 3
    }
}
