// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.XtraGrid.Views.Base
{
    /// <summary>A view of a GridControl: the main view or a level's detail view.</summary>
    public abstract class BaseView : Component, ISupportInitialize
    {
        public GridControl GridControl { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Empty in this stub; DevExpress holds back the view's updates until EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>The control that shows the view inside the GridControl.</summary>
        internal abstract Control ViewControl { get; }

        /// <summary>Shows a list (null: none), focusing its first row.</summary>
        internal abstract void SetDataSource(IList list);

        /// <summary>Reads the shown cells again.</summary>
        internal abstract void RefreshData();
    }
}
