// Stand-in for the VectorDraw CAD engine: colours, XProperty values, hatch properties, layouts, command actions, constants, rendering palette.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.vdObjects
{
   public class vdColor
   {
      [Flags]
      public enum ColorType { None = 0, ByLayer = 1, ByBlock = 2, colorFlagTransparent = 4, colorFlagTransparencyABlend = 8 }

      /// <summary>A "by layer" colour.</summary>
      public vdColor() { ColorFlag = ColorType.ByLayer; SystemColor = Color.Black; }
      public vdColor(Color c) { SystemColor = c; }
      public vdColor(ColorType flag) : this() { ColorFlag = flag; }
      public vdColor(vdColor c) { CopyFrom(c); }

      public ColorType ColorFlag { get; set; }
      public Color SystemColor { get; set; }
      public byte AlphaBlending { get; set; } = 255;
      public bool ByLayer { get { return (ColorFlag & ColorType.ByLayer) != 0; } }
      public bool ByBlock { get { return (ColorFlag & ColorType.ByBlock) != 0; } }

      public void CopyFrom(vdColor c) { ColorFlag = c.ColorFlag; SystemColor = c.SystemColor; AlphaBlending = c.AlphaBlending; }
      /// <summary>"flag,argb,alpha".</summary>
      public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", (int)ColorFlag, SystemColor.ToArgb(), AlphaBlending); }
      public static vdColor Parse(string s)
      {
         string[] a = (s ?? "").Split(',');
         if (a.Length < 3) return new vdColor();
         return new vdColor(Color.FromArgb(int.Parse(a[1], CultureInfo.InvariantCulture))) { ColorFlag = (ColorType)int.Parse(a[0], CultureInfo.InvariantCulture), AlphaBlending = byte.Parse(a[2], CultureInfo.InvariantCulture) };
      }
   }

   /// <summary>A named value kept on a primary.</summary>
   public class vdXProperty
   {
      public string Name { get; set; }
      public object PropValue { get; set; }
   }

   public class vdHatchProperties
   {
      public vdHatchProperties() { }
      public vdHatchProperties(Constants.VdConstFill fillMode) { FillMode = fillMode; }
      public Constants.VdConstFill FillMode { get; set; }
      public vdColor FillColor { get; set; } = new vdColor();
   }

   public class StringArray : List<string>
   {
      public void AddItem(string s) { Add(s); }
   }

   /// <summary>The drawing space: its figures in drawing order.</summary>
   public class vdLayout
   {
      internal vdLayout(vdDocument doc) { Entities.SetUnRegisterDocument(doc); Entities.m_Registers = true; }
      public string Name { get; set; } = "Model";
      public vdEntities Entities { get; } = new vdEntities();
      /// <summary>The running user action; the stand-in runs none, so this is the idle action.</summary>
      public VectorDraw.Actions.BaseAction ActiveAction { get; } = new VectorDraw.Actions.BaseAction();
   }

   public class vdPalette
   {
      public Color Background { get; set; } = Color.White;
   }

   /// <summary>Commands on a document.</summary>
   public class vdCommandAction
   {
      readonly vdDocument m_Doc;
      internal vdCommandAction(vdDocument doc) { m_Doc = doc; }

      /// <summary>Number of user actions waiting for input (none in the stand-in).</summary>
      public int OpenLoops { get { return 0; } }
      public void Cancel() { }
      public void RegenAll() { foreach (vdFigure f in m_Doc.ActiveLayOut.Entities) f.Update(); m_Doc.Redraw(true); }
      /// <summary>Moves the figures (a figure or a collection of figures) by the displacement from-to.</summary>
      public bool CmdMove(object figures, object from, object to)
      {
         Geometry.gPoint p1 = from as Geometry.gPoint, p2 = to as Geometry.gPoint;
         if (p1 == null || p2 == null) return false;
         Geometry.Matrix m = new Geometry.Matrix();
         m.TranslateMatrix(p2 - p1);
         if (figures is vdFigure) (figures as vdFigure).Transformby(m);
         else if (figures is vdEntities) (figures as vdEntities).Transformby(m);
         else return false;
         m_Doc.Redraw(true);
         return true;
      }
      /// <summary>Prints the whole drawing on the default printer.</summary>
      public static void PrintEx(vdDocument doc)
      {
         vdPrint p = new vdPrint();
         p.SetUnRegisterDocument(doc);
         p.SetLayout(doc.ActiveLayOut);
         p.PrintWindow = doc.ActiveLayOut.Entities.GetBoundingBox(true);
         p.PrintOutPage();
      }
   }

   /// <summary>Paper units per drawing units.</summary>
   public class PrinterScale
   {
      public PrinterScale(double printerUnits, double drawingUnits) { Printer = printerUnits; Drawing = drawingUnits; }
      public double Printer { get; set; }
      public double Drawing { get; set; }
   }

   /// <summary>Undo recording switch; the stand-in records no undo steps, it only keeps the switch stack.</summary>
   public class vdUndoHistory
   {
      readonly Stack<bool> m_Enabled = new Stack<bool>();
      public bool Enabled { get { return m_Enabled.Count == 0 || m_Enabled.Peek(); } }
      public void PushEnable(bool enable) { m_Enabled.Push(enable); }
      public void PopEnable() { if (m_Enabled.Count > 0) m_Enabled.Pop(); }
   }

   /// <summary>A push/pop switch (freezing of actions or of modify events).</summary>
   public class vdFreezeStack
   {
      readonly Stack<bool> m_Items = new Stack<bool>();
      public bool IsFrozen { get { return m_Items.Count > 0 && m_Items.Peek(); } }
      public void Push(bool freeze) { m_Items.Push(freeze); }
      public bool Pop() { return m_Items.Count > 0 && m_Items.Pop(); }
   }
}

namespace VectorDraw.Professional.Constants
{
   public enum VdConstPlineFlag { PlFlagOPEN = 0, PlFlagCLOSE = 1 }
   public enum VdConstSplineFlag { SFlagSTANDARD = 0, SFlagFITTING = 1, SFlagCONTROLPOINTS = 2, SFlagQUADRATIC = 3 }
   /// <summary>Line weights in hundredths of a millimetre.</summary>
   public enum VdConstLineWeight { LW_DEFAULT = -3, LW_BYBLOCK = -2, LW_BYLAYER = -1, LW_0 = 0, LW_15 = 15, LW_30 = 30, LW_60 = 60 }
   public enum VdConstHorJust { VdTextHorLeft = 0, VdTextHorCenter = 1, VdTextHorRight = 2 }
   public enum VdConstFill { VdFillModeSolid = 1 }
}

namespace VectorDraw.Render
{
   public static class vdRender
   {
      public enum ColorDisplay { TrueColor = 0, Gray = 1 }
   }
}

namespace VectorDraw.Actions
{
   public class BaseAction
   {
      public void CancelAction(BaseAction action) { }
   }
}

namespace VectorDraw
{
   public class WinMessages
   {
      public class MessageManager
      {
         /// <summary>A window message handed to action loop events.</summary>
         public class MSG
         {
         }
      }
   }
}
