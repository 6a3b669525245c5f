using System;
using System.Drawing;
using System.Windows.Forms;
using alsaNex;
using ILVSLib;
using vdControls;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   /// <summary>
   /// Edits a drawing in a view: the drawing comes from IDrawingIO.LoadDrawing; a click selects the figure under it and
   /// Delete removes it; OK gives the drawing back through IDrawingIO.SaveDrawing.
   /// </summary>
   public class EditDrawingFrm : ilFormDialog
   {
      private readonly vdFramedControl m_View = new vdFramedControl { Dock = DockStyle.Fill };
      private vdFigure m_Selected;

      public EditDrawingFrm(Guid operationId, IProjectDomainExt proj, IDrawingIO drawingIO)
         : base(operationId)
      {
         Text = "Edit drawing";
         Size = new Size(900, 650);
         KeyPreview = true;
         Controls.Add(m_View);
         m_View.BringToFront();
         vdDocument doc = m_View.BaseControl.ActiveDocument;
         drawingIO.LoadDrawing(doc);
         m_View.WorldClick += (s, pt, b) => m_Selected = m_View.FigureAt(pt);
         KeyDown += (s, e) =>
         {
            if ((e.KeyCode != Keys.Delete) || (m_Selected == null))
               return;
            m_Selected.Deleted = true;
            m_Selected = null;
            doc.ClearEraseItems();
            doc.Redraw(true);
         };
         FormClosed += (s, e) =>
         {
            if (DialogResult == DialogResult.OK)
               drawingIO.SaveDrawing(doc);
         };
      }
   }
}
