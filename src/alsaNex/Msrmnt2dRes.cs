/*
 * Thirteen result codes, numbered 0 to 12 by declaration order, each line holding a base letter
 * and its variants.
 */
namespace alsaNex
{
    public enum Msrmnt2dRes
    {
        R, RL, RR,
        C, L, LL, LR,
        A, AL, AR,
        V, VL, VR
    }
}
