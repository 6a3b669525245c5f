using System;
using System.Windows.Forms;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoProject;
using ILVSLib;

namespace alsaNex
{
   static class Program
   {
      private static readonly ApplicationContext s_Context = new ApplicationContext();

      /// <summary>Opens the project file given as the argument (asks for one without it) and runs its 2D window.</summary>
      [STAThread]
      static void Main(string[] args)
      {
         Application.EnableVisualStyles();
         string fileName = args.Length > 0 ? args[0] : AskProjectFile(null);
         if (fileName == "")
            return;
         Open(fileName);
         Application.Run(s_Context);
      }

      /// <summary>Opens the project and shows its 2D window as the main window, in place of the one shown before.</summary>
      internal static void Open(string fileName)
      {
         ProjectDomain proj = ProjectDomain.Open(fileName);
         ProjectModule frm = (ProjectModule)proj.MdtrExec(ProjMdtrActions.ViewProject2D, new CreateProjectModulePrms { Proj = proj });
         Form old = s_Context.MainForm;
         ilLIB.MainForm = s_Context.MainForm = frm;
         ilLIB.MainFrmIntfc = frm;
         frm.Show();
         if (old != null)
            old.Close();
      }

      /// <summary>The project file the user chooses, "" when cancelled.</summary>
      internal static string AskProjectFile(IWin32Window owner)
      {
         using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Projects (*.xml)|*.xml|All files (*.*)|*.*" })
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : "";
      }
   }
}
