/*
 * Four label attributes, numbered 0 to 3 by declaration order.
 */
namespace alsaNex
{
    public enum LabelAttributte
    {
        Description,
        No,
        Value,
        Cntr
    }
}
