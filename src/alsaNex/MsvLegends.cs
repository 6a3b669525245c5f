/*
 * Builds the legend tree for a measurement table from the GUIDs that CollectMsrmnts puts into
 * Measurements, so that list must be filled before BuildItems is called. BuildItems clears Items
 * and then, depending on the mode, creates top-level measurement nodes, measurement nodes with
 * label children, or work-item nodes that may have measurement children. Any other mode leaves
 * Items empty. Once the nodes are built, they are sorted with comparers driven by the spec's
 * sorting field and direction.
 */
namespace alsaNex {
    using bririzoLib;
    using bririzoLibrary;
    using HostServices;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using ILVSLib;
    using VectorDraw.Professional.vdCollections;
    using VectorDraw.Professional.vdFigures;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;

    public class MsvLegends {
        // properties
        private IProjectDomainExt Proj { get; set; }
        public List<Guid> Measurements { get; set; }
        public List<MsvLegendNode> Items { get; set; }

        // constructor
        public MsvLegends(IProjectDomainExt proj) {
            Proj = proj;
            Items = new List<MsvLegendNode>();
            Measurements = new List<Guid>();
        }

        //methodss
        private int GetItem(Guid nodeId) {
            // Linear search by id that returns the index, or -1 when the id is absent.
            for(int ii = 0; ii < Items.Count; ii++)
                if(Items[ii].Id == nodeId)
                    return ii;
            return -1;
        }

        public void BuildItems(vdDocument doc, MsvBuildMode bm, Msrmnts2dTableSpec mts) {
            // Only Items is cleared here, so calling this again rebuilds the tree from the same
            // Measurements list.
            Items.Clear();
            switch(bm) {
                case MsvBuildMode.bmMeasurements:
                    PrepareMsrmnts(doc, mts);
                    break;
                case MsvBuildMode.bmMeasurementLabels:
                    PrepareMeasurementLabels(doc, mts);
                    break;
                case MsvBuildMode.bmItemMeasurements:
                case MsvBuildMode.bmItems:
                    PrepareMeasurementItems(bm, doc, mts);
                    break;
            }
        }

        private void PrepareMsrmnts(vdDocument doc, Msrmnts2dTableSpec mts) {
            foreach(Guid msrmntId in Measurements) {
                Items.Add(new MsvMeasurement(Proj, doc, msrmntId, null));
            }
            //sortiraj tu, jer na razini msrmnta nemaju svi svojstvo po kojem se sortira
            Items.Sort(new OrderMsrmnts(mts.Params.SortingField, mts.Params.SortDescending == 0));
        }

        private void PrepareMeasurementLabels(vdDocument doc, Msrmnts2dTableSpec mts) {
            // iDt lists measurement instances, and mDt supplies each measurement's 2D type.
            DataTable iDt = Proj.Services.LoadData(Guid.Empty, null, new DataItem[] { DataItem.MeasurementInstances }, null, new object[1], ObjectUseMode.View, null).Tables[0];


            DataTable mDt = (Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false)) as DataTable;
            foreach(Guid msrmntId in Measurements) {
                vdLayer msLr = doc.GetLayerOnXProp("MSRMNTGID", msrmntId.ToString());
                // A measurement with no layer tagged with its GUID gets no node at all.
                if(msLr == null) {
                    continue;
                }
                MsvMeasurement msrmt = new MsvMeasurement(Proj, doc, msrmntId, null);
                Items.Add(msrmt);
                vdEntities ents = msLr.GetReferenceObjects();

                DataRow[] rows = mDt.Select(String.Format("MSRMNTGID = '{0}'", msrmntId));
                int msrmntTp = ilLIB.ToInt(rows[0]["MSRMNTType"], 0);

                // Instances are taken in MIId order, so labels are added in instance order before
                // the final sort.
                DataRow[] instanceRows = iDt.Select(String.Format("MIMeasurementGID = '{0}'", msrmntId), "MIId");
                foreach(DataRow instanceRow in instanceRows) {
                    int tagId = ilLIB.ToInt(instanceRow["MIId"], 0);
                    int tagType = ilLIB.ToInt(instanceRow["MIJobType"], 0);
                    bool isTagMsrmntTextOrValue = tagType == (int)MlItemTag.MeasurementText || tagType == (int)MlItemTag.MeasurementValueText ||
                                                  tagType == (int)MlItemTag.Measurement || tagType == (int)MlItemTag.MeasurementValue;
                    bool isTag2ForItm = tagType == (int)MlItemTag.ItemMeasurement2 || tagType == (int)MlItemTag.ItemMeasurementValue2 ||
                                        tagType == (int)MlItemTag.ItemMeasurementS || tagType == (int)MlItemTag.ItemMeasurementValueS;
                    // On area and volume measurements, the item tags of the "2" and "S" kinds are
                    // handled like composite measurements.
                    bool isTextRect = (msrmntTp == (int)Msrmnt2dType.Area || msrmntTp == (int)Msrmnt2dType.Volume) && isTag2ForItm;
                    foreach(vdFigure ent in ents) {
                        // Only figures that CalcFig accepts for this instance id contribute
                        // labels.
                        if(!Msrmnt2dUtils.CalcFig(ent, tagId))
                            continue;
                        // FigLabelIds lists label figure ids separated by semicolons, and each id
                        // is looked up on the figure's layer as a vdInsert.
                        string tags = ent.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelIds).Trim();
                        string[] tagsArr = tags.Split(';');
                        List<vdInsert> tagsSet = new List<vdInsert>();
                        foreach(string tag in tagsArr) {
                            tagsSet.Add(ent.Layer.GetFigByLrFigId(ilLIB.ToULong(tag, 0ul)) as vdInsert);
                        }

                        if(msrmntTp == (int)Msrmnt2dType.Composite || isTextRect) {
                            for(int ii = 0; ii < tagsSet.Count; ii++) {
                                if(MlLabelSheet.FigLabelType(tagsSet[ii]) != FigDtlType.area)
                                    continue;
                                // On a rectangle, an area label that has a following label yields
                                // one child whose value joins both labels, e.g. "2.00/3.00", and
                                // the figure's remaining labels are skipped; on other figures,
                                // every area label becomes its own child.
                                if(ent is vdRect && ii + 1 < tagsSet.Count) {
                                    new MsvLabel(Proj, doc, msrmntId, msrmt, ent, tagsSet[ii],
                                        tagsSet[ii].GetMsrmntXPropStr(MsrmntXPropsEnum.FigValue) + "/" +
                                        tagsSet[ii + 1].GetMsrmntXPropStr(MsrmntXPropsEnum.FigValue));
                                    break;
                                } else {
                                    new MsvLabel(Proj, doc, msrmntId, msrmt, ent, tagsSet[ii]);
                                }
                            }
                        } else if(msrmntTp == (int)Msrmnt2dType.Area || msrmntTp == (int)Msrmnt2dType.Volume) {
                            for(int ii = 0; ii < tagsSet.Count; ii++) {
                                // Plain area and volume measurements contribute only length
                                // labels, and only for instance tags of the measurement text or
                                // value kinds.
                                if(isTagMsrmntTextOrValue && MlLabelSheet.FigLabelType(tagsSet[ii]) == FigDtlType.length) {
                                    new MsvLabel(Proj, doc, msrmntId, msrmt, ent, tagsSet[ii]);
                                }
                            }
                        }
                    }
                }

                // Children are sorted within each measurement, because the top-level sort below
                // orders measurements only.
                if(msrmt.Children.Count > 1) {
                    msrmt.Children.Sort(new OrderMsrmntLabels());
                }
            }
            //sortiraj tu, jer na razini msrmnta nemaju svi svojstvo po kojem se sortira
            Items.Sort(new OrderMsrmnts(mts.Params.SortingField, mts.Params.SortDescending == 0));
        }

        private void PrepareMeasurementItems(MsvBuildMode bm, vdDocument doc, Msrmnts2dTableSpec mts) {

            foreach(Guid msrmntId in Measurements) {
                // A measurement can appear under several work items, with ObjParentGID giving the
                // parent item on each row.
                DataRow[] rows = Msrmnts2dIntfc.WBSMeasurementsTree(Proj).Select(String.Format("MSRMNTGID = '{0}'", msrmntId));
                foreach(DataRow row in rows) {
                    Guid itemId = new Guid(row["ObjParentGID"].ToString());
                    int index = GetItem(itemId);
                    MsvItem it;
                    // Each item is created once and reused by later measurements that share it.
                    if(index == -1) {
                        it = new MsvItem(Proj, doc, itemId, null);
                        Items.Add(it);
                        index = Items.Count - 1;
                    } else
                        it = Items.Where(itm => itm.Id == itemId).FirstOrDefault() as MsvItem;
                    // Only in bmItemMeasurements does a measurement node go under the item, where
                    // its constructor attaches it; bmItems leaves items without children.
                    if(bm == MsvBuildMode.bmItemMeasurements) {
                        MsvMeasurement msrmt = new MsvMeasurement(Proj, doc, msrmntId, it);
                        msrmt.ItemId = itemId;

                    }
                }
            }
            // Items are ordered by WBS, and then each item's measurements are ordered by the
            // spec's sorting field.
            Items.Sort(new OrderWBSItems());
            foreach(MsvLegendNode ln in Items) {
                if(ln.Children.Count > 1) ln.Children.Sort(
                    new OrderMsrmnts(mts.Params.SortingField, mts.Params.SortDescending == 0));
            }
        }
    }
}
