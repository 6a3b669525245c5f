/*
 * Defines the codes and message classes the host sends through NotificationsManager. Each message
 * pairs a code with the id of the project it concerns. View and sheet messages add a payload whose
 * meaning depends on the code. Handlers tell messages apart by their class, then by Code.
 */
using System;
using ILVSLib.Notifications;
using VectorDraw.Professional.vdObjects;

namespace HostServices
{
   public enum ProjectDomainNotificationCode
   {
      /// <summary>The WBS changed: the WBS ↔ measurement tree must be loaded again.</summary>
      MeasurementsWBSChanged
   }

   public enum ProjectViewNotificationCode
   {
      RefreshPrj,
      RefreshViews,
      ProjectViewSetLayerVisibility
   }

   public enum DrawingNotificationCode
   {
      SelectSheet,
      NEW_STATUS,
      drfFigureActionFailed
   }

   public class ProjectDomainNotificationMessage : INotificationMessage
   {
      public ProjectDomainNotificationMessage(ProjectDomainNotificationCode code, Guid projId)
      {
         Code = code;
         ProjId = projId;
      }

      /// <summary>
      /// The setters are private, so a domain message cannot change after construction, unlike
      /// SheetNotificationMessage.
      /// </summary>
      public ProjectDomainNotificationCode Code { get; private set; }
      public Guid ProjId { get; private set; }
   }

   /// <summary>Data: pncRefreshViewsInfo for RefreshViews, "MSRMNTGID=…;IsVisible=1" for ProjectViewSetLayerVisibility.</summary>
   public class ProjectViewNotificationMessage : INotificationMessage
   {
      public ProjectViewNotificationMessage(ProjectViewNotificationCode code, Guid projId, object data)
      {
         Code = code;
         ProjId = projId;
         Data = data;
      }

      public ProjectViewNotificationCode Code { get; private set; }
      public Guid ProjId { get; private set; }
      public object Data { get; private set; }
   }

   public class pncRefreshViewsInfo
   {
      public bool Is2d { get; set; }
   }

   public class SheetNotificationMessage : INotificationMessage
   {
      /// <summary>
      /// With this constructor, Code stays at its default value SelectSheet and ProjId stays
      /// Guid.Empty until the settable properties are assigned.
      /// </summary>
      public SheetNotificationMessage()
      {
      }

      public SheetNotificationMessage(DrawingNotificationCode code, Guid projId, SheetSpecNtfMsg sheetSpec)
      {
         Code = code;
         ProjId = projId;
         SheetSpec = sheetSpec;
      }

      public DrawingNotificationCode Code { get; set; }
      public Guid ProjId { get; set; }
      public SheetSpecNtfMsg SheetSpec { get; set; }
      /// <summary>
      /// Neither constructor sets Data, so it stays null unless the sender assigns it.
      /// </summary>
      public object Data { get; set; }
   }

   public class SheetSpecNtfMsg
   {
      public vdDocument SheetDoc { get; set; }
   }
}
