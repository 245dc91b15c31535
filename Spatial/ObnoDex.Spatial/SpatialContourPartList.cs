/*
 * Keeps one SpatialContourPart wrapper per part of the owning contour, in index order. Wrapper
 * indices stay aligned with the underlying parts when parts are inserted or appended.
 */
namespace ObnoDex.Spatial
{
  using System.Collections;
  using System.Collections.Generic;
  using Ingeo;

  public class SpatialContourPartList : IEnumerable<SpatialContourPart> 
  {
    public readonly SpatialContour Contour;

    private List<SpatialContourPart> FItems = new List<SpatialContourPart>();

    internal SpatialContourPartList(SpatialContour contour)
    {
      Contour = contour;
      int parts = contour.IngeoContour.Count;
      // Wrappers start unresolved and fetch their Ingeo part on first use.
      for (int i = 0; i < parts; i++) {
        FItems.Add(new SpatialContourPart(contour, i));
      }
    }

    public int Count
    {
      get { return FItems.Count; }
    }

    public SpatialContourPart this[int index]
    {
      get { return FItems[index]; }
    }

    public SpatialContourPart Insert(int index)
    {
      // -1 means append. The new Ingeo part is created at that position and handed to the wrapper,
      // so this wrapper never looks it up by index.
      if (index == -1) {
        index = FItems.Count;
      }
      SpatialContourPart item = new SpatialContourPart(Contour, index, Contour.IngeoContour.Insert(index));
      FItems.Insert(index, item);
      // Later wrappers shift up by one. For example, inserting at 1 among three parts renumbers
      // the old parts 1 and 2 to 2 and 3.
      for (int i = index + 1; i < FItems.Count; i++) {
        FItems[i].SetIndex(i);
      }
      return item;
    }

    #region IEnumerable Members

    IEnumerator<SpatialContourPart> IEnumerable<SpatialContourPart>.GetEnumerator()
    {
      return FItems.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return FItems.GetEnumerator();
    }

    #endregion

    internal void AddPartsFrom(SpatialContour contour)
    {
      Contour.IngeoContour.AddPartsFrom(contour.IngeoContour);
      int parts = Contour.IngeoContour.Count;
      // New wrappers are created for the indices after the existing ones, which places the added
      // parts at the end of the contour.
      while (FItems.Count < parts) {
        FItems.Add(new SpatialContourPart(Contour, FItems.Count));
      }
    }
  }
}
