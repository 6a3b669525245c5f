/*
 * Three figure roles, main, left and right, numbered 0 to 2 by declaration order.
 */
namespace alsaNex
{
    public enum Msrmnt2dFigType
    {
        ftMain,
        ftLeft,
        ftRight
    }
}
