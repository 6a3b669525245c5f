/*
 * Declares a contract for loading and saving a VectorDraw document.
 */
using VectorDraw.Professional.vdObjects;

namespace alsaNex
{
    public interface IDrawingIO
    {
        void LoadDrawing(vdDocument doc);
        void SaveDrawing(vdDocument doc);
    }
}
