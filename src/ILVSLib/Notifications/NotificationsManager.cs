using System;
using System.Collections.Generic;

namespace ILVSLib.Notifications
{
   /// <summary>A message sent through NotificationsManager (the concrete messages are in HostServices).</summary>
   public interface INotificationMessage
   {
   }

   /// <summary>Delivers each message to every registered handler: the project's mediator and the main window.</summary>
   public static class NotificationsManager
   {
      private static readonly List<Func<INotificationMessage, bool>> m_Handlers = new List<Func<INotificationMessage, bool>>();

      public static void Register(Func<INotificationMessage, bool> handler)
      {
         m_Handlers.Add(handler);
      }

      public static void Unregister(Func<INotificationMessage, bool> handler)
      {
         m_Handlers.Remove(handler);
      }

      public static void SendNotification(INotificationMessage message)
      {
         foreach (Func<INotificationMessage, bool> handler in m_Handlers.ToArray())
            handler(message);
      }
   }
}
