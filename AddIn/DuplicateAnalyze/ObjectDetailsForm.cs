/*
 * Shows a window listing every object returned by each external-links entry passed in, one row per
 * object with its id, class caption and default view. The first entry's object identifies the
 * form. The caller supplies a list of open detail forms, and when this form closes, entries for
 * the same object are removed from that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Sydaza.ObnoDex.Runtime;
using DataObject = Sydaza.ObnoDex.Runtime.DataObject;

namespace DuplicateAnalyze
{
    public class ObjectDetailsForm : Form
    {
        private ListView DetailsListView;
        /// <summary>
        /// Owned by the caller and shared between detail forms; only the close handler changes it.
        /// </summary>
        private System.Collections.Generic.List<ObjectDetailsForm> shownForms = null;

        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private Container components = null;
        /// <summary>
        /// Public so the close handler can compare other forms in the shared list against it.
        /// </summary>
        public DataObject dataObject = null;

        public ObjectDetailsForm(DataObjectExternalLinks[] Links, System.Collections.Generic.List<ObjectDetailsForm> list)
        {
            //
            // Требуемый метод для конструктора
            //
            InitializeComponent();
            // Links must hold at least one element, or indexing throws before any row is built.
            dataObject = Links[0].Object;
            shownForms = list;
            DetailsListView.Columns.Add("ИД", 100, HorizontalAlignment.Left);
            DetailsListView.Columns.Add("Имя класса", 100, HorizontalAlignment.Left);
            DetailsListView.Columns.Add("Представление", 300, HorizontalAlignment.Left);
            foreach (DataObjectExternalLinks l in Links)
            {
                DataObject[] links = l.GetObjects();
                foreach (DataObject o in links)
                {
                    ListViewItem li = DetailsListView.Items.Add(o.Id.ToString());
                    li.SubItems.Add(o.Class.Caption);
                    string objectView;
                    try
                    {
                        // If building the view throws, the row still gets its third column with an
                        // error text naming the class and id, so the rest of the list is still
                        // filled.
                        objectView = o.GetView("default");
                    }
                    catch (Exception )
                    {
                        objectView = string.Format("Ошибка получения default object view объекта {0}[{1}]", o.Class.Name, o.Id );
                    }
                    li.SubItems.Add(objectView);
                }
            }
        }

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
        	if( disposing )
        	{
        		if(components != null)
        		{
        			components.Dispose();
        		}
        	}
        	base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void  InitializeComponent()
        {
        DetailsListView = new System.Windows.Forms.ListView();
        this.SuspendLayout();
          // 
          // DetailsListView
          // 
          this.DetailsListView.Dock = System.Windows.Forms.DockStyle.Fill;
          this.DetailsListView.FullRowSelect = true;
          this.DetailsListView.Location = new System.Drawing.Point( 0, 0 );
          this.DetailsListView.MultiSelect = false;
          this.DetailsListView.Name = "DetailsListView";
          this.DetailsListView.Size = new System.Drawing.Size( 1041, 350 );
          this.DetailsListView.TabIndex = 1;
          this.DetailsListView.UseCompatibleStateImageBehavior = false;
          this.DetailsListView.View = System.Windows.Forms.View.Details;
          // 
          // ObjectDetailsForm
          // 
          this.AutoScaleBaseSize = new System.Drawing.Size( 6, 15 );
          this.ClientSize = new System.Drawing.Size( 1041, 350 );
          this.Controls.Add( this.DetailsListView );
          this.Name = "ObjectDetailsForm";
          this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
          this.Text = "Детализация входящих связей";
          this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.ObjectDetailsForm_FormClosed );
          this.ResumeLayout( false );
        }
        #endregion

        private void  ObjectDetailsForm_FormClosed( object sender, System.Windows.Forms.FormClosedEventArgs e )
        {
          for (int i = 0; i < shownForms.Count; i++)
          {
            // Matches by SameObject on the stored objects rather than by form reference.
            if (shownForms[i].dataObject.SameObject(dataObject))
              shownForms.RemoveAt(i);
          }
        }
    }
}
