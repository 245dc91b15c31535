/*
 * Runs a single caller-supplied SELECT statement against the session database and writes a window
 * of its rows into the response, either as XML row elements or as one CSV text block.
 * HandleRequest reads typed parameters and paging attributes from the request and rejects any text
 * that is not one SELECT. It then streams the reader through a RowWriter chosen by the return-as
 * attribute. The writer is called in a fixed order: BeginWrite once with the column names,
 * WriteRow for each row inside the window, and EndWrite once with the total number of rows read.
 */
using System;
using System.Text;
using System.Xml;
using System.Data;
using System.Runtime.InteropServices;

using Sydaza.Utils;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    [ ComVisible( false ) ]
    public class CustomSqlSelectHandler : MethodHandler
    {
        public override void HandleRequest()
        {
            // The start attribute is 1-based, so subtracting one gives the number of rows to skip:
            // the default 1 skips nothing, and start=3 skips two rows.
            int start = Int32.Parse( GetRequestAttribute( "start", "1" ) ) - 1;
            // A count of -1, the default, means no limit on the rows written.
            int count = Int32.Parse( GetRequestAttribute( "count", "-1" ) );

            XmlNodeList paramNodes = Request.SelectNodes( "param" );
            // With no param elements, both arrays stay null and are passed to the command and the
            // reader as null.
            DataType[] dataTypes = paramNodes.Count > 0 ? new DataType[ paramNodes.Count ] : null;
            object[] paramValues = paramNodes.Count > 0 ? new object[ paramNodes.Count ] : null;

            for( int i = 0; i < paramNodes.Count; i++ )
            {
                XmlElement paramNode = (XmlElement)paramNodes[ i ];
                // Each param's data-type attribute, defaulting to string, selects the type used
                // both for the command's parameter declaration and for converting the element's
                // own text into a value.
                dataTypes[ i ] = InDbUtils.ObnoDexDataTypeToDataType( XmlUtils.GetAttr( paramNode, "data-type", "string" ) );
                paramValues[ i ] = XStrUtils.ToObject( XmlUtils.GetOwnText( paramNode ), InDbUtils.DataTypeToTypeCode( dataTypes[ i ] ) );
            }

            string commandText = XmlUtils.GetOwnText( Request );
            // The text passes only if, after trimming, it begins with select in any case and no
            // semicolon remains once trailing semicolons are removed: "select 1;" passes, while
            // "select 1; select 2" fails.
            bool isSelectOnly = !String.IsNullOrEmpty( commandText ) && commandText.Trim().StartsWith( "select", StringComparison.InvariantCultureIgnoreCase )
                && commandText.Trim().TrimEnd( ';' ).IndexOf( ';' ) < 0; // только одна инструкция
            if( !isSelectOnly )
            {
                throw new ObnoDexException( "Обработчик custom-sql-select допускает использование только запросов SELECT." );
            }
            int totalCount = 0;

            RowWriter writer;
            // Any return-as value other than csv, compared without case, falls back to XML output.
            if( String.Equals( GetRequestAttribute( "return-as", "xml" ), "csv" , StringComparison.InvariantCultureIgnoreCase ) )
                writer = new CsvRowWriter();
            else
                writer = new XmlRowWriter();

            using( InDbCommand command = this.Session.Db.CreateCommand( commandText, dataTypes ) )
            {
                using( IDataReader reader = command.ExecuteReader( paramValues ) )
                {
                    string[] names = new string[reader.FieldCount];
                    for( int i = 0; i < names.Length; i++ )
                    {
                        names[ i ] = reader.GetName( i );
                    }
                    object[] values = new object[ reader.FieldCount ];

                    writer.BeginWrite( Response, names );

                    // Skipped rows still add to totalCount, so the total reports every row the
                    // query returned.
                    while( start > 0 && reader.Read() )
                    {
                        totalCount++;
                        start--;
                    }

                    while( reader.Read() )
                    {
                        // Rows past the window are read and counted but not written, so the total
                        // stays complete; a count of 0 writes no rows.
                        if( count == -1 || count > 0 )
                        {
                            reader.GetValues( values );
                            writer.WriteRow( Response, names, values );
                            if( count != -1 )
                                count--;
                        }
                        totalCount++;
                    }

                    writer.EndWrite( Response, names, totalCount );
                }
            }
        }

        internal abstract class RowWriter
        {
            /// <summary>
            /// The default BeginWrite and EndWrite do nothing, so a writer overrides only the
            /// stages it needs.
            /// </summary>
            public virtual void BeginWrite( XmlElement response, string[] names )
            {

            }
            public abstract void WriteRow( XmlElement response, string[] names, object[] values );
            public virtual void EndWrite( XmlElement response, string[] names, int totalCount )
            {

            }
        }

        internal class XmlRowWriter : RowWriter
        {
            public override void WriteRow( XmlElement response, string[] names, object[] values )
            {
                // Each row becomes a row element with one child per column, named after the column
                // as it stands and holding the value's string form.
                XmlElement objectElem = AppendElement( response, "row", null );
                for( int i = 0; i < values.Length; i++ )
                {
                    AppendElement( objectElem, names[ i ], XStrUtils.ToXStr( values[ i ] ) );
                }
            }
            public override void EndWrite( XmlElement response, string[] names, int totalCount )
            {
                // The total is written as an attribute after all rows, counting skipped and
                // unwritten rows too.
                response.SetAttribute( "total-count", totalCount.ToString() );
            }
        }

        internal class CsvRowWriter : RowWriter
        {
            /// <summary>
            /// Accumulates the whole CSV text across calls, so one instance serves a single
            /// request; EndWrite emits everything gathered so far.
            /// </summary>
            readonly StringBuilder FCsv = new StringBuilder();

            void WriteCsvValue( object value )
            {
                FCsv.Append( '"' );
                // Every value is wrapped in double quotes and inner quotes are doubled, so a"b is
                // written as "a""b".
                FCsv.Append( XStrUtils.ToXStr( value ).Replace( "\"", "\"\"" ) );
                FCsv.Append( '"' );
            }
            void WriteCsvRow( object[] values )
            {
                // A line break goes before every row except the first, so the text has no trailing
                // newline.
                if( FCsv.Length > 0 )
                {
                    FCsv.AppendLine();
                }
                for( int i = 0; i < values.Length; i++ )
                {
                    if( i > 0 ) // значения разделяются запятой
                    {
                        FCsv.Append( ',' );
                    }
                    WriteCsvValue( values[ i ] );
                }
            }

            public override void BeginWrite( XmlElement response, string[] names )
            {
                // The header row of column names is written first and quoted like the data.
                WriteCsvRow( names );
            }
            public override void WriteRow( XmlElement response, string[] names, object[] values )
            {
                WriteCsvRow( values );
            }
            public override void EndWrite( XmlElement response, string[] names, int totalCount )
            {
                // The full CSV is appended as one text node under the response; totalCount does
                // not appear in CSV output.
                response.AppendChild( response.OwnerDocument.CreateTextNode( FCsv.ToString() ) );
            }
        }

    }
}
