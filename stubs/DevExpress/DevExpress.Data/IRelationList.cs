// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Collections;

namespace DevExpress.Data
{
    /// <summary>
    /// A master list whose rows have detail lists. The grid asks it for the relation name of a master row and shows
    /// GetDetailList in the view that its LevelTree registers under that name.
    /// </summary>
    public interface IRelationList
    {
        int RelationCount { get; }
        string GetRelationName(int index, int relationIndex);
        IList GetDetailList(int index, int relationIndex);
        bool IsMasterRowEmpty(int index, int relationIndex);
    }
}
