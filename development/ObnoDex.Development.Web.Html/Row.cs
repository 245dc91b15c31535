/*
 * Renders rows of cells as HTML table markup into a shared StringBuilder, with optional hidden
 * rows that the user opens by clicking. GenerateTableOuterHtml wraps the rows in a table element,
 * GenerateTableInnerHtml decides once whether any row has details, and GenerateTableRowHtml emits
 * each row. A row may carry a details row, toggled through ShowHideDetails, and a files row,
 * toggled through ShowHideFiles when a member type is given. Both kinds of row take numeric ids
 * from the IHtmlBuilderContext, so one context should serve a whole page to keep the ids apart.
 */
using System.Text;

namespace ObnoDex.Development.Web.Html
{
    public class Row
    {
        public readonly Cell[] Cells;
        public readonly Details[] Details;

        public Row(Cell[] cells, params Details[] details)
        {
            this.Cells = cells;
            this.Details = details;
        }

        public Row(params Cell[] cells)
            : this(cells, null)
        {
        }

        /// <summary>
        /// Rows built from plain strings leave Details null, so HasDetails is false for them.
        /// </summary>
        public Row(params string[] cellHtmls)
        {
            this.Cells = new Cell[cellHtmls.Length];
            for (int i = 0; i < cellHtmls.Length; i++)
                this.Cells[i] = new Cell(cellHtmls[i]);
        }

        public bool HasDetails
        {
            get { return this.Details != null && this.Details.Length > 0; }
        }

        public void GenerateTableRowHtml(
                        int index, int count, bool tableHasDetails, IHtmlBuilderContext context, StringBuilder html,
                        string memberType, string className)
        {
            // The dotted bottom border separates rows. It is left off the last row and off rows
            // with at most one cell; with count 3, index 2 gets no border.
            bool isLastRow = index == count - 1;
            string cellCss = string.Empty;

            if (!(isLastRow || this.Cells.Length <= 1))
                cellCss += "border-bottom: 1px dotted silver;";

            int detailsId = 0;
            int detailsClientId = 1;
            string detailsClientIdReference = string.Empty;
            string detailsClientIdReferenceF = string.Empty;

            if (this.HasDetails)
            {
                // A row with details always calls the context here without checking it for null,
                // so such rows need a context.
                detailsId = context.GenerateDetailsId();
                detailsClientIdReference =
                    " language=javascript onclick='ShowHideDetails(" + detailsId + ")'";
                cellCss += "cursor: pointer;";
            }
            if (!string.IsNullOrEmpty(memberType))
            {
                if (context != null)
                {
                    detailsClientId = context.GenerateDetailsId();
                }
                else
                {
                    // This fallback id is used only when there is no context. Index 5 gives 2005.
                    detailsClientId = index + 2000;
                }
                detailsClientIdReferenceF =
                    " language=javascript onclick='ShowHideFiles(" + detailsClientId + ")'";
                cellCss += "cursor: pointer;";
            }


            // Generate main row of the table.
            html.Append("<tr>");
            for (int i = 0; i < this.Cells.Length; i++)
            {
                string cellHtml = this.Cells[i].Html;
                // Every main cell gets the same css and the ShowHideDetails handler, so a click
                // anywhere in the row toggles its details. The files handler goes only on the
                // files expander cell.
                html.Append(
                    "<td valign=top style='" +
                    (i > 0 ? "padding-left: 4pt;" : string.Empty) + cellCss + "'" +
                    detailsClientIdReference + ">");
                html.Append(cellHtml);
                html.Append("</td>");
            }


            if (this.HasDetails)
            {
                // Additional cell for opening details.
                html.AppendFormat(
                    "<td valign='bottom' id=Expander{0} " +
                    "style='color: LightSteelBlue; font-size: 7pt; font-weight: normal;'{1}>" +
                    "&nbsp;&#x25BC;&nbsp;</td>",
                    detailsId, detailsClientIdReference);
            }
            else if (tableHasDetails)
            {
                // This blank cell keeps the column count even when other rows in the table have an
                // expander cell.
                html.Append("<td>&nbsp;</td>");
            }
            if (!string.IsNullOrEmpty(memberType))
            {
                html.AppendFormat(
                    "<td valign='bottom' id=Expander{0} " +
                    "style='color: LightSteelBlue; font-size: 7pt; font-weight: normal; cursor: pointer;'{1}>" +
                    "&nbsp;Файлы&#x25BC;&nbsp;</td>",
                    detailsClientId, detailsClientIdReferenceF);

            }
            html.Append("</tr>");

            if (this.HasDetails)
            {
                // Row for details.
                html.AppendFormat("<tr><td id='Details{0}' colspan={1} style='display:none; padding: 0'>" +
                    "<div class='details'>",
                    detailsId, this.Cells.Length);

                foreach (Details detail in this.Details)
                {
                    // Empty headers or bodies are skipped, so a detail may carry only one of the
                    // two.
                    GenerateDetailsSection(detail.HeaderHtml, "details-caption", html);
                    GenerateDetailsSection(detail.BodyHtml, "details-body", html);
                }

                html.Append("</div></td></tr>");
            }
            if (!string.IsNullOrEmpty(memberType))
            {
                // Additional row for opening folders containing files.
                string cellHtml = this.Cells[0].Html;
                // The text between the first '>' and the first "</" is used as the member name.
                // For "<b>Foo</b>" this is Substring(3, 6 - 2 - 1), which gives "Foo". Otherwise
                // the whole cell HTML is used.
                if (this.Cells[0].Html.IndexOf(">") > 0 && this.Cells[0].Html.IndexOf("</") > this.Cells[0].Html.IndexOf(">"))
                    cellHtml = this.Cells[0].Html.Substring(this.Cells[0].Html.IndexOf(">") + 1,
                        this.Cells[0].Html.IndexOf("</") - this.Cells[0].Html.IndexOf(">") - 1);
                html.AppendFormat(
                    "<tr><td id='Details{0}' colspan={1} style='display:none; padding: 0' ",
                    detailsClientId, this.Cells.Length);
                // The files row's div is left empty; class_name, memberType and memberName are
                // carried as attributes on the cell.
                html.AppendFormat(
                    "class_name='{0}' memberType='{1}' memberName='{2}'><div class='details'>",
                    className, memberType, cellHtml);
                html.Append("</div></td></tr>");
            }
        }

        private static void GenerateDetailsSection(string sectionHtml, string sectionCssClass, StringBuilder html)
        {
            if (!string.IsNullOrEmpty(sectionHtml))
            {
                html.AppendFormat("<div class={0}>", sectionCssClass);
                html.Append(sectionHtml);
                html.Append("</div>");
            }
        }

        public static void GenerateTableInnerHtml(
            Row[] rows, IHtmlBuilderContext context, StringBuilder html, string memberType, string className)
        {
        	// The table is scanned before rendering so that rows without details still get the
        	// padding cell whenever any row has one.
        	bool tableHasDetails = false;
            foreach (Row row in rows)
                if (row.HasDetails)
                {
               		tableHasDetails = true;
                    break;
                }

            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                Row row = rows[rowIndex];

                row.GenerateTableRowHtml(rowIndex, rows.Length, tableHasDetails, context, html, memberType, className);
            }
        }

        public static void GenerateTableOuterHtml(
            Row[] rows, IHtmlBuilderContext context, StringBuilder html, string memberType, string className)
        {
            html.Append("<table cellspacing='0' cellpadding='0'>");
            GenerateTableInnerHtml(rows, context, html, memberType, className);
            html.Append("</table>");
        }
        /// <summary>
        /// Перегрузка метода GenerateTableOuterHtml
        /// </summary>
        public static string GenerateTableOuterHtml(Row[] rows, IHtmlBuilderContext context)
        {
            StringBuilder html = new StringBuilder();            
            // The empty memberType and className strings mean no files expander or files row is
            // emitted.
            GenerateTableOuterHtml(rows, context, html, "", "");
            return html.ToString();
        }
        

    }
}
