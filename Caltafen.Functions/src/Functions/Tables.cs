/*
 * Static helpers that read and edit System.Data.DataTable objects by zero-based row index and by
 * column index or name. They count rows and columns and read cells with DBNull handling. They add,
 * insert, update or delete rows from a dictionary of field values, create DKTable instances, and
 * pivot one column's distinct values into columns. Record parameters are typed object but are cast
 * to IDictionary<string, object>, so another type throws InvalidCastException. Indexes go straight
 * to the DataTable indexers, so an index out of range throws rather than giving a default. Only
 * Rows and Cols accept a null table.
 */
using System.Data;
using Caltafen;
using System.Collections;
using System.Collections.Generic;

namespace Caltafen.Functions
{
    public class Tables
    {
        /// <summary>
        /// Returning -1 tells a null table apart from an empty one, which gives 0.
        /// </summary>
        public static int Rows(DataTable table)
        {
            if (table == null)
                return -1;
            return table.Rows.Count;
        }

        public static int Cols(DataTable table)
        {
            if (table == null)
                return -1;
            return table.Columns.Count;
        }

        /// <summary>
        /// A DBNull cell throws InvalidCastException from Convert.ToDecimal; Cell_DNum supplies a
        /// default instead. Text cells are parsed with the current culture.
        /// </summary>
        public static decimal Cell_Num(DataTable table, int row, int col)
        {
            return System.Convert.ToDecimal(table.Rows[row][col]);
        }

        public static decimal Cell_Num(DataTable table, int row, string colname)
        {
            return System.Convert.ToDecimal(table.Rows[row][colname]);
        }

        /// <summary>
        /// Returns the caller's value only for DBNull, so a null cell with value 0 gives 0; any
        /// other content must still convert to decimal.
        /// </summary>
        public static decimal Cell_DNum(DataTable table, int row, int col, decimal value)
        {
            if (table.Rows[row][col] == System.DBNull.Value)
                return value;

            return System.Convert.ToDecimal(table.Rows[row][col]);
        }

        public static decimal Cell_DNum(DataTable table, int row, string colname, decimal value)
        {
            if (table.Rows[row][colname]== System.DBNull.Value)
                return value;

            return System.Convert.ToDecimal(table.Rows[row][colname]);
        }

        /// <summary>
        /// DBNull comes back as a C# null. Other values use ToString, so numbers and dates are
        /// formatted with the current culture.
        /// </summary>
        public static string Cell_Str(DataTable table, int row, int col)
        {
            if(table.Rows[row][col]== System.DBNull.Value)
                return null;
           
           return table.Rows[row][col].ToString();
        }

        public static string Cell_Str(DataTable table, int row, string colname)
        {
            if (table.Rows[row][colname] == System.DBNull.Value)
                return null;

            return table.Rows[row][colname].ToString();
        }

        /// <summary>
        /// Same as Cell_Str except that DBNull gives the caller's value instead of null.
        /// </summary>
        public static string Cell_DStr(DataTable table, int row, int col,string value)
        {
            if (table.Rows[row][col] == System.DBNull.Value)
                return value;

            return table.Rows[row][col].ToString();
        }

        public static string Cell_DStr(DataTable table, int row, string colname,string value)
        {
            if (table.Rows[row][colname] == System.DBNull.Value)
                return value;

            return table.Rows[row][colname].ToString();
        }

        /// <summary>
        /// Returns the boxed cell value unchanged, with DBNull mapped to null.
        /// </summary>
        public static object Cell_Obj(DataTable table, int row, int col)
        {
            if(table.Rows[row][col]== System.DBNull.Value)
                return null;

            return table.Rows[row][col];
        }

        public static object Cell_Obj(DataTable table, int row, string colname)
        {
            if (table.Rows[row][colname]== System.DBNull.Value)
                return null;

            return table.Rows[row][colname];
        }

        /// <summary>
        /// Only the display caption changes; the ColumnName used for lookups stays the same.
        /// </summary>
        public static void SetColCaption(DataTable table, int col ,string caption)
        {
            table.Columns[col].Caption = caption;
        }

        public static void SetColCaption(DataTable table, string colname, string caption)
        {
            table.Columns[colname].Caption = caption;
        }

        public static object GetCol(DataTable table, int col)
        {
            return table.Columns[col];
        }

        /// <summary>
        /// Columns[string] gives null for an unknown name, while the integer overload above throws
        /// when the index is out of range.
        /// </summary>
        public static object GetCol(DataTable table, string colname)
        {
            return table.Columns[colname];
        }

        /// <summary>
        /// Keys compare without regard to case, so "Name" and "NAME" find the same field. Both
        /// DBNull and null are stored as null.
        /// </summary>
        public static IDictionary<string, object> GetRow(DataTable table, int row)
        {
            Dictionary<string, object> record = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

            foreach(DataColumn col in table.Columns){

                if (table.Rows[row][col.ColumnName] == null)
                    record.Add(col.ColumnName,null);
                else if (table.Rows[row][col.ColumnName]== System.DBNull.Value)
                    record.Add(col.ColumnName, null);
                else
                {
                    record.Add(col.ColumnName, table.Rows[row][col.ColumnName]);
                }
            }
            return record;  
        }
        
        /// <summary>
        /// Returns true whenever the assignment does not throw. The DataRow converts value to the
        /// column's type, and a value it cannot convert makes it throw.
        /// </summary>
        public static bool SetCell(DataTable table, int row, int col , object value)
        {
            table.Rows[row][col] = value;
            return true;
        }

        public static bool SetCell(DataTable table, int row, string colname, object value)
        {
            table.Rows[row][colname] = value;
            return true;
        }

        /// <summary>
        /// One column is created for each field with a non-null value, typed from that value's
        /// runtime type. Null fields are skipped because no type can be taken from them. For
        /// example, {id:5, name:"A", note:null} gives an Int32 column id and a String column name.
        /// No rows are added.
        /// </summary>
        public static DKTable CreateTable(object record)
        {
            DKTable newtbl = new DKTable();
            newtbl.TableName = "Table";
            
            IDictionary<string, object> fields = (IDictionary<string, object>)record;

            foreach (var v in fields)
            {
               if (v.Value != null)
                {
                    DataColumn newcol = new DataColumn(v.Key, v.Value.GetType());
                    newtbl.Columns.Add(newcol); 
                }   
            }
            return newtbl;
        }

        public static DKTable CreateTable()
        {
            DKTable newtbl = new DKTable();
            newtbl.TableName = "Table";

            return newtbl;
        }

        /// <summary>
        /// Rows after the removed one move up one index. The result is always 1.
        /// </summary>
        public static int DelRow(DataTable table, int row)
        {
            table.Rows.RemoveAt(row);
            return 1;   
        }

        /// <summary>
        /// Only keys that match existing columns are copied; other keys are ignored, and columns
        /// missing from the record keep their default or DBNull. Returns the index of the new last
        /// row.
        /// </summary>
        public static int AddRow(DataTable table, object record)
        {
           DataRow newrow = table.NewRow();

            IDictionary<string, object> fields = (IDictionary<string, object>)record;

             foreach (var v in fields)
            {
                if (table.Columns.Contains(v.Key))
                    newrow[v.Key] = v.Value;
            }
            
            table.Rows.Add(newrow);

            return table.Rows.Count - 1;
        }

        /// <summary>
        /// Inserts at position row and returns Count - 1, the index of the last row. That equals
        /// row only when the insert lands at the end.
        /// </summary>
        public static int InsRow(DataTable table , int row, object record)
        {
            DataRow newrow = table.NewRow();

            IDictionary<string, object> fields = (IDictionary<string, object>)record;

            foreach (var v in fields)
            {
                if (table.Columns.Contains(v.Key))
                    newrow[v.Key] = v.Value;
            }

            table.Rows.InsertAt(newrow,row);
            return table.Rows.Count - 1;
        }

        /// <summary>
        /// The row is edited in place with the same key filter as AddRow, and the given index is
        /// returned.
        /// </summary>
        public static int UpdRow(DataTable table , int row,object record)
        {
            DataRow updrow = table.Rows[row];

            IDictionary<string, object> fields = (IDictionary<string, object>)record;

            foreach (var v in fields)
            {
                if (table.Columns.Contains(v.Key))
                  updrow[v.Key] = v.Value;
            }
            
            return row;
        }

        /// <summary>
        /// Turns each distinct columnX value, in first-seen order, into a text column, and each
        /// distinct columnY value into an output row whose first column, named columnY, holds that
        /// value. Each cell takes columnZ from the matching source rows. For example, (Jan,A,5),
        /// (Feb,A,3) and (Jan,B,2) give columns [Y, Jan, Feb] and rows A: 5, 3 and B: 2 with Feb
        /// empty.
        /// </summary>
        public static DKTable Pivot(DataTable table, string columnX, string columnY, string columnZ, string nullValue , bool sumValues)
        {
            DKTable tbl = new DKTable();
            //Find and set first Column
            if (columnX == "")
                columnX = table.Columns[0].ColumnName;

            //Create new Pivot DataTable
            tbl.Columns.Add(columnY);
            // Adding an X value equal to a name the table already has, including columnY, throws
            // DuplicateNameException.
            List<string> ValuesX = new List<string>();
            
            foreach (DataRow row in table.Rows)
            {
                string newcol = row[columnX].ToString();
                if (!ValuesX.Contains(newcol))
                {
                    ValuesX.Add(newcol);
                    tbl.Columns.Add(newcol);
                }
            }

            // An empty columnY or columnZ throws here, after the X columns have already been
            // built.
            if (columnY != "" && columnZ != "")
            {

                // obtiene columna y
                List<string> ValuesY = new List<string>();

                foreach (DataRow row in table.Rows)
                {
                    // hay que obtener los valores de Y
                    if (!ValuesY.Contains(row[columnY].ToString()))
                        ValuesY.Add(row[columnY].ToString());
                }


                // rellena valores

                foreach (string c in ValuesY)
                {
                    // The new row stays detached until every cell is filled, and is then added.
                    DataRow row = tbl.NewRow();
                    row[0] = c;

                    // Single quotes are doubled so that a value such as O'Brien stays one string
                    // literal in the Select filter; the bracketed column name may hold spaces.
                    DataRow[] rows = table.Select("[" + columnY.Replace("\\", "\\\\").Replace("]", "\\]") + "]='" + c.Replace("'", "''") + "'");

                    foreach (DataRow r in rows)
                    {
                        // Finds the output column whose name equals this row's X text with an
                        // exact, case-sensitive match.
                        string col = r[columnX].ToString();
                        
                        foreach (DataColumn o in tbl.Columns)
                        {
                            if (o.ColumnName == col)
                            {
                                if (sumValues)
                                {
                                    try
                                    {
                                        // The first match sees DBNull and throws, so the catch
                                        // stores the raw value. Later matches add to it. For
                                        // example, 5 then 3 gives "5" and then "8", stored as text
                                        // because the pivot columns are string-typed. A later null or
                                        // non-numeric value leaves the total as it is.
                                        row[col] = System.Convert.ToDecimal(row[col]) + System.Convert.ToDecimal(r[columnZ]);
                                    }
                                    catch
                                    {
                                        if (row[col] == System.DBNull.Value) row[col] =  r[columnZ];
                                    }
                                }
                                else
                                {
                                    // Without summing, each later matching row overwrites the
                                    // cell, so the last match wins.
                                    row[col] = r[columnZ];
                                }
                            }
                        }
                    }
                    tbl.Rows.Add(row);
                }

            }
            else
            {
                throw new System.Exception("The columns to perform inversion are not provided");
            }



            // rellena null value

            if (nullValue!="")
            {
                // Any cell whose text is empty is set to nullValue. This covers cells no source
                // row matched, null source values and an empty Y value in the first column.
                foreach (DataRow row in tbl.Rows)
                {
                    foreach (DataColumn o in tbl.Columns)
                    {
                        if(row[o.ColumnName].ToString()=="")
                            row[o.ColumnName] = nullValue;
                    }
                }
            }

            return tbl;
        }
    }
}
