// Stand-in for the VectorDraw CAD engine: the collections (entities, selections, layers, blocks, text styles, XProperties, curves).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.vdCollections
{
   /// <summary>Ordered list; enumeration walks a snapshot, so items may be moved or removed while iterating.</summary>
   public class vdList<T> : IEnumerable<T> where T : class
   {
      protected readonly List<T> m_Items = new List<T>();

      public int Count { get { return m_Items.Count; } }
      public T this[int index] { get { return m_Items[index]; } }
      public virtual void Add(T item) { if (item != null) m_Items.Add(item); }
      public bool AddItem(T item) { if (item == null || m_Items.Contains(item)) return false; Add(item); return true; }
      public bool RemoveItem(T item) { return m_Items.Remove(item); }
      public void RemoveAll() { m_Items.Clear(); }
      public bool FindItem(T item) { return m_Items.Contains(item); }
      public void Reverse() { m_Items.Reverse(); }
      public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)m_Items.ToArray()).GetEnumerator(); }
      IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
   }

   /// <summary>Figures of a layout, block or selection; a figure added to the layout or a block of a document gets a handle (and a layer) there.</summary>
   public class vdEntities : vdList<vdFigure>
   {
      internal bool m_Registers;
      public vdDocument Document { get; private set; }
      public void SetUnRegisterDocument(vdDocument doc) { Document = doc; }

      public override void Add(vdFigure fig)
      {
         if (fig == null) return;
         if (Document != null && fig.Document == null) fig.SetUnRegisterDocument(Document);
         if (m_Registers && Document != null && fig.Document == Document)
         {
            Document.Register(fig);
            if (fig.Layer == null) fig.Layer = Document.ActiveLayer;
            else if (fig.Layer.Document != Document) fig.Layer = Document.Layers.FindOrAdd(fig.Layer.Name, fig.Layer);
         }
         base.Add(fig);
      }
      public void InsertAt(int index, vdFigure fig) { Add(fig); m_Items.Remove(fig); m_Items.Insert(Math.Min(index, m_Items.Count), fig); }
      /// <summary>Moves the figure to the back (drawn first) or to the front.</summary>
      public void ChangeOrder(vdFigure fig, bool toBack) { if (m_Items.Remove(fig)) { if (toBack) m_Items.Insert(0, fig); else m_Items.Add(fig); } }
      public vdFigure FindFromId(int id) { return m_Items.FirstOrDefault(f => f.Id == id); }
      /// <summary>Box of the figures (of the visible ones only, when onlyVisible: not erased, not hidden, layer on and not frozen).</summary>
      public Box GetBoundingBox(bool onlyVisible, bool ignoreEmpty = true)
      {
         Box b = new Box();
         foreach (vdFigure f in m_Items)
            if (!onlyVisible || IsShown(f)) b.AddBox(f.BoundingBox);
         return b;
      }
      internal static bool IsShown(vdFigure f)
      {
         return !f.Deleted && f.visibility == vdFigure.VisibilityEnum.Visible && (f.Layer == null || !f.Layer.Frozen && !f.Layer._LayerOff);
      }
      public void Transformby(Matrix m) { foreach (vdFigure f in m_Items) f.Transformby(m); }
   }

   public class vdSelection : vdEntities
   {
   }

   public class vdCurves : vdList<vdCurve>
   {
   }

   public class vdXProperties : vdList<vdXProperty>
   {
      public vdXProperty Add(string name) { vdXProperty xp = new vdXProperty { Name = name }; Add(xp); return xp; }
      public vdXProperty FindName(string name) { return m_Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); }
      public void Clear() { RemoveAll(); }
      /// <summary>Adds a copy of each of source's XProperties.</summary>
      internal void AddCopies(vdXProperties source) { foreach (vdXProperty xp in source) Add(xp.Name).PropValue = xp.PropValue; }
   }

   public class vdLayers : vdList<vdLayer>
   {
      readonly vdDocument m_Doc;
      public vdLayers(vdDocument doc) { m_Doc = doc; }

      public vdLayer this[string name] { get { return FindName(name); } }
      public vdLayer FindName(string name) { return m_Items.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)); }
      public vdLayer Add(string name) { vdLayer l = FindName(name); if (l == null) Add(l = new vdLayer(m_Doc, name)); return l; }
      public override void Add(vdLayer l) { if (l != null && l.Document == null) l.SetUnRegisterDocument(m_Doc); base.Add(l); }
      internal vdLayer FindOrAdd(string name, vdLayer like)
      {
         vdLayer l = FindName(name);
         if (l == null) { l = Add(name); if (like != null) l.CopyProps(like); }
         return l;
      }
   }

   public class vdTextstyles : vdList<vdTextstyle>
   {
      readonly vdDocument m_Doc;
      public vdTextstyles(vdDocument doc) { m_Doc = doc; }

      public vdTextstyle FindName(string name) { return m_Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
      public vdTextstyle Add(string name) { vdTextstyle s = FindName(name); if (s == null) Add(s = new vdTextstyle(m_Doc, name)); return s; }
   }

   public class vdBlocks : vdList<vdBlock>
   {
      readonly vdDocument m_Doc;
      public vdBlocks(vdDocument doc) { m_Doc = doc; }

      public vdBlock FindName(string name) { return m_Items.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)); }
      public vdBlock Add(string name) { vdBlock b = FindName(name); if (b == null) Add(b = new vdBlock(m_Doc, name)); return b; }
      public override void Add(vdBlock b) { if (b != null && b.Document == null) b.SetUnRegisterDocument(m_Doc); if (b != null && !m_Items.Contains(b)) base.Add(b); }

      /// <summary>A block named blockName of the source document's model figures (with the blocks and layers they use); replaces a block of that name when overwrite.</summary>
      public vdBlock AddFromDocument(string blockName, vdDocument source, bool overwrite)
      {
         vdBlock b = FindName(blockName);
         if (source == null || source == m_Doc || b != null && !overwrite) return b;
         return Copy(blockName, source.Model.Entities, new gPoint(), null);
      }
      /// <summary>The block of src's name, copied from src (with the blocks and layers it uses) when missing.</summary>
      internal vdBlock AddCopy(vdBlock src) { return FindName(src.Name) ?? Copy(src.Name, src.Entities, src.Origin, src.XProperties); }
      vdBlock Copy(string name, vdEntities ents, gPoint origin, vdXProperties xps)
      {
         vdBlock b = FindName(name);
         if (b != null) RemoveItem(b);
         b = new vdBlock(m_Doc, name) { Origin = new gPoint(origin) };
         if (xps != null) b.XProperties.AddCopies(xps);
         Add(b);
         foreach (vdFigure f in ents) if (!f.Deleted) b.Entities.AddItem((vdFigure)f.Clone(m_Doc));
         return b;
      }
      /// <summary>Reads a drawing file of the stand-in format as a block named after the file (its model figures, with its layers and blocks).</summary>
      public vdBlock AddFromFile(string fileName, bool overwrite)
      {
         string name = Path.GetFileNameWithoutExtension(fileName);
         vdBlock b = FindName(name);
         if (b != null && !overwrite) return b;
         vdDocument src = new vdDocument();
         if (!src.Open(fileName)) return null;
         if (b != null) RemoveItem(b);
         b = new vdBlock(m_Doc, name);
         Add(b);
         foreach (vdFigure f in src.Model.Entities) b.Entities.AddItem((vdFigure)f.Clone(m_Doc));
         return b;
      }
   }
}
