using System;
using System.Collections.Generic;
using System.Data;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using HostServices;
using ILVSLib.Notifications;

namespace bririzoMediatorLib
{
   /// <summary>
   /// A mediator: executes an action by asking the interfaces registered with it in turn (the first non-null result
   /// wins) and passes notifications on to all of them. The project's mediator is a plain MediatorBase; the module
   /// interfaces derive from it and register themselves with it.
   /// </summary>
   public class MediatorBase
   {
      private readonly List<MediatorBase> m_Intfcs = new List<MediatorBase>();

      public void Register(MediatorBase intfc)
      {
         m_Intfcs.Add(intfc);
      }

      public virtual object IntfcExec(ProjMdtrActions actionId, object prms)
      {
         foreach (MediatorBase intfc in m_Intfcs)
         {
            object res = intfc.IntfcExec(actionId, prms);
            if (res != null)
               return res;
         }
         return null;
      }

      public virtual bool HandleNotification(INotificationMessage message)
      {
         bool handled = false;
         foreach (MediatorBase intfc in m_Intfcs)
            handled |= intfc.HandleNotification(message);
         return handled;
      }
   }

   /// <summary>Base of a measurements module interface: its project, a DataSet for its cached tables, the measurement hyperlinks.</summary>
   public abstract class MsrmntsBaseIntfc : MediatorBase
   {
      protected IProjectDomainExt m_Proj;
      protected DataSet m_DataSet = new DataSet();

      protected MsrmntsBaseIntfc(MediatorBase mediatorBase, IProjectDomainExt proj)
      {
         m_Proj = proj;
         mediatorBase.Register(this);
      }

      /// <summary>Loads the cached tables again.</summary>
      protected abstract void Refresh();

      /// <summary>The project's measurements (cached).</summary>
      protected abstract DataTable MsrmntsDt { get; }

      public abstract override object IntfcExec(ProjMdtrActions actionId, object prms);

      /// <summary>The hyperlink kept in the measurement's MSRMNTHyperlink column ("" when none).</summary>
      public string GetMsrmntHyperlink(Guid msrmntId)
      {
         DataRow[] drs = MsrmntsDt.Select(string.Format("MSRMNTGID = '{0}'", msrmntId));
         return (drs.Length == 1) ? drs[0]["MSRMNTHyperlink"].ToString() : "";
      }

      public void StoreMsrmntHyperlink(HyperlinkPrms prms)
      {
         DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { DataItem.Measurements }, new[] { prms.MsrmntId.ToString() },
            new object[] { new MsrmntsLoadParams() { FieldsToLoad = "MSRMNTGID,MSRMNTHyperlink" } });
         foreach (DataRow dr in ds.Tables[0].Rows)
            dr["MSRMNTHyperlink"] = prms.Hyperlink;
         m_Proj.Services.SaveData(m_Proj.OperationId, ds, null);
         foreach (DataRow dr in MsrmntsDt.Select(string.Format("MSRMNTGID = '{0}'", prms.MsrmntId)))
         {
            dr["MSRMNTHyperlink"] = prms.Hyperlink;
            dr.AcceptChanges();
         }
      }
   }

   /// <summary>Parameters of the batch recalculation (CalcMsrmnts): it covers the whole project.</summary>
   public class CalcMsrmntsPrms
   {
   }
}
