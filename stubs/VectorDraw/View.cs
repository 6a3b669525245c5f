// Stand-in for the VectorDraw CAD engine: the view control (painting with System.Drawing, clicks as world points) and printing.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace vdControls
{
   public delegate void InitializeDocumentEventHandler(vdDocument document);
   public delegate void WorldClickEventHandler(object sender, gPoint point, MouseButtons button);

   /// <summary>The view with its frame; the drawing surface is BaseControl.</summary>
   public class vdFramedControl : UserControl
   {
      public vdFramedControl()
      {
         BaseControl = new vdBaseControl { Dock = DockStyle.Fill };
         Controls.Add(BaseControl);
      }
      public vdBaseControl BaseControl { get; private set; }
      /// <summary>A click on the view, at the world point under the mouse.</summary>
      public event WorldClickEventHandler WorldClick { add { BaseControl.WorldClick += value; } remove { BaseControl.WorldClick -= value; } }
      public vdFigure FigureAt(gPoint pt) { return BaseControl.FigureAt(pt); }
   }

   /// <summary>Paints the active document's figures (zoomed to the document's view box) and reports clicks in world coordinates.</summary>
   public class vdBaseControl : Control
   {
      vdDocument m_Doc;

      public vdBaseControl() { DoubleBuffered = true; ResizeRedraw = true; }

      public event InitializeDocumentEventHandler InitializeDocument;
      /// <summary>A click on the view, at the world point under the mouse.</summary>
      public event WorldClickEventHandler WorldClick;

      public vdDocument ActiveDocument
      {
         get { if (m_Doc == null) ActiveDocument = new vdDocument(); return m_Doc; }
         set
         {
            if (m_Doc != null) m_Doc.Redrawn -= Doc_Redrawn;
            m_Doc = value;
            if (m_Doc == null) return;
            m_Doc.Redrawn += Doc_Redrawn;
            InitializeDocument?.Invoke(m_Doc);
            Invalidate();
         }
      }
      void Doc_Redrawn(object sender, EventArgs e) { Invalidate(); }

      /// <summary>World to pixels for the current size.</summary>
      public Matrix ToPixels
      {
         get
         {
            Box b = ActiveDocument.ViewBox;
            if (b.IsEmpty) b = ActiveDocument.ActiveLayOut.Entities.GetBoundingBox(true);
            return vdDocument.FitMatrix(b, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
         }
      }
      public gPoint PixelToWorld(Point p) { return ToPixels.GetInvertion().Transform(new gPoint(p.X, p.Y)); }

      /// <summary>The topmost shown figure within a few pixels of the world point (or enclosing it), else null.</summary>
      public vdFigure FigureAt(gPoint pt)
      {
         double tol = 4 / Math.Max(1e-12, ToPixels.TransformLength(1));
         return Enumerable.Reverse(ActiveDocument.ActiveLayOut.Entities)
            .Where(f => VectorDraw.Professional.vdCollections.vdEntities.IsShown(f))
            .Select(f => new { f, d = f.DistanceTo(pt) })
            .Where(x => x.d <= tol).OrderBy(x => x.d > 0 ? 0 : 1).Select(x => x.f).FirstOrDefault();
      }

      protected override void OnPaint(PaintEventArgs e)
      {
         e.Graphics.Clear(ActiveDocument.Palette.Background);
         ActiveDocument.Render(e.Graphics, ToPixels);
      }
      protected override void OnMouseClick(MouseEventArgs e)
      {
         base.OnMouseClick(e);
         WorldClick?.Invoke(this, PixelToWorld(e.Location), e.Button);
      }
   }
}

namespace VectorDraw.Professional.vdObjects
{
   /// <summary>Prints a window of a document's layout through System.Drawing.Printing; with no printer installed the setup is cancelled and a page is drawn into a bitmap.</summary>
   public class vdPrint
   {
      vdDocument m_Doc;
      PrinterSettings m_Settings = new PrinterSettings();

      public Box PrintWindow { get; set; }
      public PrinterScale PrintScale { get; set; }
      public VectorDraw.Render.vdRender.ColorDisplay ColorPalette { get; set; }
      /// <summary>The last page printed when no printer is installed (A4 at 1/100 inch).</summary>
      public Bitmap LastPage { get; private set; }
      static bool HasPrinter { get { try { return PrinterSettings.InstalledPrinters.Count > 0; } catch (Exception) { return false; } } }

      public void SetUnRegisterDocument(vdDocument doc) { m_Doc = doc; }
      public void SetLayout(vdLayout layout) { }
      public void Update() { }
      public DialogResult PrinterSetup()
      {
         if (!HasPrinter) return DialogResult.Cancel;
         using (PrintDialog d = new PrintDialog { PrinterSettings = m_Settings, UseEXDialog = true })
            return d.ShowDialog();
      }
      public PrintDocument UpdatePrinterFromProperties() { return new PrintDocument { PrinterSettings = m_Settings }; }
      public void UpdatePropertiesFromPrinter(PrintDocument pd) { m_Settings = pd.PrinterSettings; }

      public void PrintOutPage()
      {
         if (m_Doc == null) return;
         Box win = PrintWindow == null || PrintWindow.IsEmpty ? m_Doc.ActiveLayOut.Entities.GetBoundingBox(true) : PrintWindow;
         if (!HasPrinter)
         {
            LastPage?.Dispose();
            LastPage = new Bitmap(827, 1169);
            using (Graphics g = Graphics.FromImage(LastPage)) { g.Clear(Color.White); DrawPage(g, win, new Rectangle(50, 50, 727, 1069)); }
            return;
         }
         using (PrintDocument pd = UpdatePrinterFromProperties())
         {
            pd.PrintPage += (s, e) => DrawPage(e.Graphics, win, e.MarginBounds);
            pd.Print();
         }
      }
      /// <summary>Draws the window at the print scale (paper millimetres per drawing unit), shrunk to the margins if larger.</summary>
      void DrawPage(Graphics g, Box win, Rectangle margins)
      {
         double perUnit = PrintScale != null && PrintScale.Drawing != 0 ? PrintScale.Printer / PrintScale.Drawing * 100 / 25.4 : double.MaxValue;
         double s = Math.Min(perUnit, Math.Min(margins.Width / Math.Max(win.Width, 1e-9), margins.Height / Math.Max(win.Height, 1e-9)));
         Matrix m = new Matrix();
         m.TranslateMatrix(-win.Left, -win.Top, 0);
         m.ScaleMatrix(s, -s, 1);
         m.TranslateMatrix(margins.Left, margins.Top, 0);
         var state = g.Save();
         g.SetClip(margins);
         if (ColorPalette == VectorDraw.Render.vdRender.ColorDisplay.Gray)
         {
            using (Bitmap bmp = new Bitmap(margins.Right, margins.Bottom))
            {
               using (Graphics bg = Graphics.FromImage(bmp)) { bg.Clear(Color.White); m_Doc.Render(bg, m); }
               for (int y = margins.Top; y < bmp.Height; y++)
                  for (int x = margins.Left; x < bmp.Width; x++)
                  {
                     Color c = bmp.GetPixel(x, y);
                     int l = (c.R * 30 + c.G * 59 + c.B * 11) / 100;
                     bmp.SetPixel(x, y, Color.FromArgb(l, l, l));
                  }
               g.DrawImage(bmp, 0, 0);
            }
         }
         else
            m_Doc.Render(g, m);
         g.Restore(state);
      }
   }
}
