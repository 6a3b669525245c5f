/*
 * Four move or copy actions, numbered 0 to 3 by declaration order, so reordering them changes
 * their values.
 */
namespace alsaNex
{
    public enum FigureActionType
    {
        fatMoveFigureSide,
        fatMoveFigure,
        fatCopyFigureSide,
        fatCopyFigure
    }
}
