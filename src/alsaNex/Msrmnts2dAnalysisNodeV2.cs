/*
 * Plain data node for the measurement analysis tree, with only auto-properties and an empty
 * constructor; parent links are kept as Guid values, and measurement and WBS expressions and
 * quantities are carried as separate text and number fields.
 */
using EvaluateOnXls;
using bririzoLib;
using HostServices;
using ILStandardLIB;
using System;
using System.Windows;

namespace alsaNex
{
  public class Msrmnts2dAnalysisNodeV2 : IMsrmnts2dAnalysisNodeV2
  {
    public Guid Id { get; set; }
    public Guid ParentId { get; set; }
    public Guid NodeId { get; set; }

    public Msrmnts2dAnalysisNodeTypeV2 NodeType { get; set; }

    public string L { get; set; }
    public string LL { get; set; }
    public string LR { get; set; }
    public int Sign { get; set; }

    public double MsrmnQnt { get; set; }
    public string MsrmntExpression { get; set; }
    public string WbsExpression { get; set; }
    public string WbsFormulaParams { get; set; }
    public double WbsQnt { get; set; }
    public string Label { get; set; }
    public FigItemAnalysisType FigItemAnlssType { get; set; }
    public bool ChildrenSumDiffers { get; set; }

    public string MsrmntPath { get; set; }

    public Msrmnts2dAnalysisNodeV2() : base()
    {
    }
  }
}
