using System;
using System.Collections.Generic;

namespace bririzoLib
{
   /// <summary>A recorded operation; it belongs to the list of the operation it is part of.</summary>
   public interface IAction
   {
      ActionsList Actions { get; set; }
   }

   /// <summary>
   /// The operations done on a document, in the order they were done. A list is itself an action:
   /// a compound operation records its steps in a list of its own, added to its parent list when done.
   /// </summary>
   public class ActionsList : IAction
   {
      public List<IAction> Items { get; } = new List<IAction>();
      public ActionsList ParentActionsList { get; set; }
      public ActionsList Actions { get; set; }

      /// <summary>Creates an action of the given type from its parameters (the type's one-argument constructor).</summary>
      public static IAction CreateAction(Type actionType, object prms)
      {
         return (IAction)Activator.CreateInstance(actionType, new object[] { prms });
      }

      /// <summary>Creates an empty list of the given type for a compound operation; it is added to parent when done.</summary>
      public static ActionsList CreateActionList(Type listType, ActionsList parent)
      {
         ActionsList list = (ActionsList)Activator.CreateInstance(listType);
         list.ParentActionsList = parent;
         return list;
      }

      /// <summary>Records an action after the given one (at the end when null); when unique, an action already listed is kept once.</summary>
      public void Add(IAction action, IAction after = null, bool unique = true)
      {
         if (action == null || (unique && Items.Contains(action)))
            return;
         int idx = after == null ? -1 : Items.IndexOf(after);
         Items.Insert(idx < 0 ? Items.Count : idx + 1, action);
         if (action.Actions == null)
            action.Actions = this;
      }
   }

   /// <summary>The controller of a sheet shown for measuring.</summary>
   public interface IDocMsrmnts2dCtrl
   {
      /// <summary>The operations done on the sheet.</summary>
      ActionsList m_ActionsList { get; }
      string SheetGID { get; }
      IDrawingOperations DrngOperations { get; }
      /// <summary>Shows or hides the layer of the measurement with the given id.</summary>
      void SetLayerVisibility(string msrmntId, bool visible);
   }

   /// <summary>Drawing operations of a sheet controller.</summary>
   public interface IDrawingOperations
   {
      /// <summary>Opens a measurement for editing; prms: "MeasurementGid=…;InstanceNo=…".</summary>
      void EditMeasurement(string prms, ActionsList actions);
   }
}
