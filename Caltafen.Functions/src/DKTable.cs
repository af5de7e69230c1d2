/*
 * Converts a DataTable to and from a brace-structured text document, and can carry a set of typed,
 * named properties alongside the columns and rows. TableToString writes pattern definitions, then
 * a table block holding property lines, a columns block with name, type and caption, and a rows
 * block with one quoted, escaped value per column. TableFromString parses such a document through
 * Document and rebuilds the properties, schema and rows in that order, replacing what the target
 * table held. Type names go out through SerializableType and come back in through typeByName. The
 * instance methods route through these statics and share the _prop dictionary, so properties
 * survive a round trip.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Caltafen
{
  //  Ejemplo de uso
  //
  //#def table(name) "table"
  //#def col(name, type, caption) "column"
  //#pattern col "'$name':'$type'"
  //#pattern col "'$name':'$type' ['@caption']"
  //
  //table("mi tabla")
  //{
  //  columns
  //  {
  //     id : Int [ "Identificador" ],
  //     name : String[ "Nombre" ],
  //     loginDate : DateTime[ "Fecha login" ]
  //  }
  //  rows
  //  {
  //    #def row(id, name, loginDate) "row"
  //  }
  //}
 
  public class DKTable : DataTable
  {
    /// <summary>
    /// Holds the properties read by FromString and FromXML and written by ToString. Properties
    /// exposes this same dictionary, so edits made through it are serialized.
    /// </summary>
    private Dictionary<string, Object> _prop = new Dictionary<string, object>();
    public DKTable() { }
    
    /// <summary>
    /// Crea una tabla con el nombre indicado.
    /// </summary>
    public DKTable(string name) : base(name) { }

    public IDictionary<string, object> Properties { get { return _prop; } }

    /// <summary>
    /// Replaces this table's name, columns and rows with the document's, and sets the properties
    /// the document names; keys absent from the document stay in _prop.
    /// </summary>
    public void FromString(string data)
    {
      TableFromString(this, data, _prop);
    }

    /// <summary>
    /// Works like FromString, except that Document.LoadXml parses the input as XML before the
    /// shared rebuild.
    /// </summary>
    public void FromXML(string xml)
    {
      Document d = new Document();
      d.LoadXml(xml);
      TableFromString(this, d, _prop);
    }

    /// <summary>
    /// Serializes to the text form first, then reparses it as a Document, so the XML comes from
    /// that parse; it throws wherever ToString throws, for example on a column type that can't be
    /// serialized.
    /// </summary>
    public string ToXML()
    {
      string str = this.ToString();
      Document d = new Document();
      d.Load(str);
      return d.GetXml();
    }

    public override string ToString()
    {
      return TableToString(this, _prop);
    }

    #region Métodos Estáticos

    // Creación de una tabla a partir de un documento
    private static DataTable TableFromString(string data)
    {
      Document d = new Document();
      d.Load(data);
      return TableFromString(null, d, null);
    }

    // Creación de una tabla a partir de un documento
    private static DataTable TableFromString(DataTable t, string data, IDictionary<string, object> prop)
    {
      Document d = new Document();
      d.Load(data);
      return TableFromString(t, d, prop);
    }

    // Creación de una tabla a partir de un documento
    private static DataTable TableFromString(DataTable t, Document d, IDictionary<string, object> prop)
    {
      // Only the root name is checked. The columns, rows and property children are each optional,
      // and a missing section leaves that part of the table empty.
      if (d.Root.Name != "table") throw new Exception("El documento no contiene un nodo raíz denominado 'table'");

      Element cols = NodeFind.First(d.Root.Childs, "columns"); // Secciones
      Element rows = NodeFind.First(d.Root.Childs, "rows");

      // A root without a name gets "Unknow", written into the document's attributes, so the table
      // name is set either way.
      if (!d.Root.Attributes.ContainsKey("name")) d.Root.Attributes["name"] = "Unknow";
      if (t == null) t = new DKTable(d.Root.Attributes["name"]);
      else
      {
        // An existing table is emptied of rows and columns, so the document replaces its schema
        // instead of merging with it.
        t.TableName = d.Root.Attributes["name"];
        t.Clear();
        t.Columns.Clear();
        t.Rows.Clear();
      }

      // Properties are read only when a dictionary is supplied; the one-argument overload passes
      // null and so ignores them.
      if (prop != null)
      {
        foreach (Element elem in NodeFind.ByName(d.Root.Childs, "property"))
        {
          if (!elem.Attributes.ContainsKey("name")) throw new Exception("La propiedad no tiene un nombre definido");
          Type propertyType = null;
          // A missing type means string, and an unknown type name also falls back to string
          // through typeByName.
          if (!elem.Attributes.ContainsKey("type")) propertyType = typeof(string); else propertyType = typeByName(elem.Attributes["type"]);
          // Any exception while reading or converting the value is swallowed, so that property is
          // skipped and any earlier entry under its name is kept. A blank value stores the type's
          // default, for example 0 for int or null for string.
          try
          {
            if (string.IsNullOrWhiteSpace(elem.Attributes["value"])) prop[elem.Attributes["name"]] = defaultValue(propertyType);
            else prop[elem.Attributes["name"]] = Convert.ChangeType(elem.Attributes["value"], propertyType, CultureInfo.InvariantCulture);
          }
          catch (Exception) { };
        }
      }

      if (cols != null)
      {
        foreach (IChild child in cols.Childs)
        {
          if (child.Type == childTypes.Node)
          {
            Element ec = (Element)child;
            if (ec.Name == "column")
            {
              // Each column must have a non-blank name. Only children named column count; other
              // nodes and non-node children are passed over.
              if (!ec.Attributes.ContainsKey("name")) throw new Exception("Definición de columna sin nombre");
              if (string.IsNullOrWhiteSpace(ec.Attributes["name"])) throw new Exception("Nombre de columna no definido");

              DataColumn c = null;
              // Without a type attribute, DataColumn defaults to string; with one such as
              // "Decimal", typeByName gives decimal.
              if (ec.Attributes.ContainsKey("type"))
                c = new DataColumn(ec.Attributes["name"], typeByName(ec.Attributes["type"]));
              else
                c = new DataColumn(ec.Attributes["name"]);
              if (ec.Attributes.ContainsKey("caption"))
                c.Caption = ec.Attributes["caption"];
              t.Columns.Add(c);
            }
          }
        }
      }

      if (rows != null)
      {
        foreach (IChild child in rows.Childs)
        {
          if (child.Type == childTypes.Node)
          {
            Element er = (Element)child;
            if (er.Name == "row")
            {
              // Each row attribute is matched to a column by name, and columns the row omits keep
              // the default NewRow gave them.
              DataRow r = t.NewRow();
              foreach (KeyValuePair<string, string> kv in er.Attributes)
                if (string.IsNullOrWhiteSpace(kv.Value))
                {
                  // A blank value becomes the empty string for string columns and the type default
                  // otherwise, for example 0 for Int or false for Bool.
                  if (t.Columns[kv.Key].DataType == typeof(string)) r[kv.Key] = ""; else r[kv.Key] = defaultValue(t.Columns[kv.Key].DataType);
                }
                else
                {
                  // A value that is exactly the NUL character, which TableToString emits (escaped)
                  // for null and DBNull, is taken as null; any exception from that assignment is
                  // ignored, leaving NewRow's value. Other values are converted with the invariant
                  // culture, so "1.5" reads as one and a half in a decimal column whatever the
                  // machine's culture.
                  if (kv.Value == "\0")
                    try
                    {
                      r[kv.Key] = null;
                    }
                    catch (Exception) { }
                  else
                    r[kv.Key] = Convert.ChangeType(kv.Value, t.Columns[kv.Key].DataType, CultureInfo.InvariantCulture);
                }
              t.Rows.Add(r);
            }
          }
        }
      }
      return t;
    }

    // Obtener Valor predeterminado
    private static object defaultValue(Type t)
    {
      // Value types get their zero value through Activator, for example 0 for int or false for
      // bool; reference types, string included, get null.
      if (t.IsValueType) return Activator.CreateInstance(t); else return null;
    }

    public static Type TypeByName(string typeName)
    {
      return typeByName(typeName);
    }

    /// <summary>
    /// The lookup trims and lower-cases the name, so " DateTime " and "datetime" both give
    /// DateTime. date, time and datetime all map to DateTime, and null or any unrecognized name
    /// gives string instead of an error.
    /// </summary>
    private static Type typeByName(string tp)
    {
      if (tp == null) return typeof(String);
      switch (tp.Trim().ToLower())
      {
        case "bool": return typeof(bool);
        case "short": return typeof(short);
        case "int": return typeof(int);
        case "long": return typeof(Int64);
        case "decimal": return typeof(decimal);
        case "date":
        case "time":
        case "datetime":
          return typeof(DateTime);
        case "string": return typeof(string);
        default: return typeof(string);
      }
    }

    // Creación de un documento a partir de una tabla
    private static string TableToString(DataTable table)
    {
      return TableToString(table, null);
    }

    // Creación de un documento a partir de una tabla
    private static string TableToString(DataTable table, IDictionary<string, object> properties)
    {
      StringBuilder str = new StringBuilder();
      string cols = "";
      // A null table yields null. A blank TableName is overwritten with "Unknow" on the table
      // itself before writing.
      if (table == null) return null;
      if (string.IsNullOrWhiteSpace(table.TableName)) table.TableName = "Unknow";
      // Definiciones básicas 
      str.AppendLine("#def table(name) \"table\"");
      str.AppendLine("#def col(name, type, caption) \"column\"");
      str.AppendLine("#pattern col \"'$name':'$type'\"");
      str.AppendLine("#pattern col \"'$name':'$type' ['@caption']\"");
      // The property pattern lines are written only when there is at least one property.
      if (properties != null)
        if (properties.Count>0) {
          str.AppendLine("#def property(name, type, value) \"property\"");
          str.AppendLine("#pattern property \"property '$name':'$type'['*value']\"");
        }
      str.AppendLine("");
      str.AppendLine("table(\"" + table.TableName + "\")");
      str.AppendLine("{");
      // Propiedades
      if (properties != null)
        if (properties.Count > 0)
        {
          // Null and DBNull properties are left out entirely, so on reading they are absent rather
          // than null. Each written property needs a serializable type and an identifier-like
          // name; otherwise the whole serialization throws.
          foreach (KeyValuePair<string, object> kv in properties)
            if (kv.Value!=null)
              if (kv.Value != DBNull.Value)
              {
                string tp = SerializableType(kv.Value.GetType());
                if (string.IsNullOrWhiteSpace(tp)) throw new Exception("La propiedad " + kv.Key + " contiene un tipo de datos no serializable por éste mecanismo.");
                if (!Strings.IsValidIdentifier(kv.Key)) throw new Exception("El de la propiedad '" + kv.Key + "' no es un identificado válido, use nombres que empiecen con una leta y que no contengan espacios en blanco, símbolos o caracteres especiales.");
                // StringExpr quotes and escapes strings and dates, and writes numbers and bools
                // bare in invariant form; for example 2.5m becomes 2.5.
                str.AppendLine("\tproperty " + kv.Key + " : " + tp + " [" + Strings.StringExpr(kv.Value) + "]");
              }
        }
      // Definición de columnas
      str.AppendLine("\tcolumns");
      str.AppendLine("\t{");
      foreach (DataColumn c in table.Columns)
      {
        // SerializableType narrows the type set: unsigned integers are written under their signed
        // counterparts' names, and float and double as Decimal. A round trip therefore reads them
        // back as short, int, long or decimal.
        string tp = SerializableType(c.DataType);
        if (string.IsNullOrWhiteSpace(tp)) throw new Exception("La columna " + c.ColumnName + " contiene un tipo de datos no serializable por éste mecanismo.");
        if (!Strings.IsValidIdentifier(c.ColumnName)) throw new Exception("El nombre de columna '" + c.ColumnName + "' no es un identificado válido, use nombres de columnas que empiecen con una leta y que no contengan espacios en blanco, símbolos o caracteres especiales.");
        if (string.IsNullOrWhiteSpace(c.Caption))
          str.AppendLine("\t\t" + c.ColumnName + " : " + tp);
        else
          str.AppendLine("\t\t" + c.ColumnName + " : " + tp + " [\"" + Strings.Encode(c.Caption) + "\"]");
        // Column names are collected to build the row definition; for example id, name and
        // loginDate give "id,name,loginDate,", which Trim(',') reduces to "id,name,loginDate".
        cols = cols + c.ColumnName + ",";
      }
      str.AppendLine("\t}");
      str.AppendLine("\trows");
      str.AppendLine("\t{");
      str.AppendLine("\t\t#def row(" + cols.Trim(',') + ") \"row\"");
      foreach (DataRow r in table.Rows)
      {
        string row = "";
        foreach (DataColumn c in table.Columns)
        {
          // Null and DBNull cells are written as the NUL character, which Encode turns into its
          // escape sequence. Other values use the invariant culture; for example 1234.5m becomes
          // "1234.5".
          string v = "\0";
          if (r[c.ColumnName] != null)
            if (r[c.ColumnName] != DBNull.Value)
            {
              v = Convert.ToString(r[c.ColumnName], CultureInfo.InvariantCulture);
            }
          // Every value, numbers included, is quoted and escaped, and values follow the column
          // order of the row definition.
          row = row + "\"" + Strings.Encode(v) + "\",";
        }
        row = row.Trim(',');
        str.AppendLine("\t\trow(" + row + ")");
      }
      str.AppendLine("\t}");
      str.AppendLine("}");
      return str.ToString();
    }

    /// <summary>
    /// Serializes without properties, so no property lines or property patterns are written.
    /// </summary>
    public static string ToString(DataTable table)
    {
      return TableToString(table);
    }

    // Creación de una tabla a partir de un documento
    public static DataTable CreateFromString(string data)
    {
      // Builds a DKTable, so the document's properties are kept in its Properties dictionary; the
      // table name comes from the document.
      DKTable t = new DKTable();
      t.FromString(data);
      return t;
    }

    /// <summary>
    /// Returns the type keyword for a column or property type, or null for anything else (for
    /// example byte or Guid), which the callers turn into an exception.
    /// </summary>
    private static string SerializableType(Type t)
    {
      if (t == typeof(Boolean) || t == typeof(Boolean?)) return "Bool";
      if (t == typeof(Int16) || t == typeof(Int16?) || t == typeof(UInt16) || t == typeof(UInt16?)) return "Short";
      if (t == typeof(Int32) || t == typeof(Int32?) || t == typeof(UInt32) || t == typeof(UInt32?)) return "Int";
      if (t == typeof(Int64) || t == typeof(Int64?) || t == typeof(UInt64) || t == typeof(UInt64?)) return "Long";
      if (t == typeof(float) || t == typeof(float?)) return "Decimal";
      if (t == typeof(double) || t == typeof(double?)) return "Decimal";
      if (t == typeof(decimal) || t == typeof(decimal?)) return "Decimal";
      if (t == typeof(DateTime) || t == typeof(DateTime?)) return "DateTime";
      if (t == typeof(string)) return "String";
      return null;
    }

    #endregion
  }
}
