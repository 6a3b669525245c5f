using System;
using System.Data;
using bririzoLib;
using HostServices;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMsrmntsBase
{
   /// <summary>Parameters of a measurement action.</summary>
   public class MsrmntActionParams
   {
      /// <summary>The measurement the action is about.</summary>
      public MsrmntBase Info { get; set; }
      /// <summary>The rows the measurement's save wrote (without the tables its values are worked out into).</summary>
      public DataSet Data { get; set; }
      /// <summary>The list the new action is recorded in.</summary>
      public ActionsList ParentActionsList { get; set; }
   }

   /// <summary>An operation done on a measurement, recorded in the list of the operation it belongs to.</summary>
   public class MsrmntAction : IAction
   {
      private ActionsList m_Actions;

      public MsrmntBase Info { get; set; }
      /// <summary>The rows the measurement's save wrote (without the tables its values are worked out into).</summary>
      public DataSet Data { get; set; }

      /// <summary>The list the action is recorded in; setting it records the action there.</summary>
      public ActionsList Actions
      {
         get { return m_Actions; }
         set
         {
            m_Actions = value;
            // Every set adds the action to the new list and never removes it from the old one, so
            // setting a list twice records the action twice.
            if (value != null)
               value.Add(this);
         }
      }

      public MsrmntAction(MsrmntActionParams prms)
      {
         // Null prms leaves an action with no measurement and no data, recorded in no list.
         if (prms == null)
            return;
         Info = prms.Info;
         Data = prms.Data;
         // The action is recorded in the parent list as soon as it is made.
         if (prms.ParentActionsList != null)
            Actions = prms.ParentActionsList;
      }
   }

   /// <summary>A measurement deleted.</summary>
   public class MsrmntDeleteAction : MsrmntAction
   {
      public MsrmntDeleteAction(MsrmntActionParams prms) : base(prms) { }
   }

   /// <summary>The steps of moving a figure (or a side of it) to another measurement.</summary>
   public class MoveFigureActionsList : ActionsList { }

   /// <summary>The steps of copying a figure (or a side of it) to another measurement.</summary>
   public class CopyFigureActionsList : ActionsList { }

   /// <summary>The steps of splitting a measurement into one measurement per figure.</summary>
   public class SplitMsrmntFiguresActionsList : ActionsList { }

   /// <summary>An operation on the sheet document shown in the project's 2D module.</summary>
   public class DocAction
   {
      protected IProjectDomainExt m_Proj;

      public DocAction(IProjectDomainExt proj)
      {
         m_Proj = proj;
      }

      /// <summary>The sheet document of the active 2D module.</summary>
      protected vdDocument vdDoc
      {
         get
         {
            // Null when there is no project UI or when the active module is not a 2D measurements
            // module.
            IProjectModuleMsrmnts2dUI module = m_Proj.ProjUI == null ? null : m_Proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI;
            return module == null ? null : module.CurDoc;
         }
      }

      public virtual bool Execute()
      {
         // The base does nothing and reports false.
         return false;
      }

      /// <summary>Moves a figure (and its labels) to a measurement layer; a figure with its own colour takes the layer's.</summary>
      protected void FigToLayer(vdFigure fig, vdLayer lr)
      {
         // The labels go to the figure's layer with the figure.
         foreach (vdInsert lbl in fig.GetFigureLabels())
            lbl.Layer = lr;
         fig.Layer = lr;
         // Figures drawn by layer keep that. Others get a copy of the layer's colour, so that they
         // look like the layer.
         if (!fig.PenColor.ByLayer)
            fig.PenColor = new vdColor(lr.PenColor);
      }
   }
}
