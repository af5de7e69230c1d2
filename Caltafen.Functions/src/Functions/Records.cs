/*
 * Helpers on records, meaning string-keyed IDictionary<string, object> values, including nested
 * records reached by slash-separated paths such as "a/b/c". Each field_ function validates the
 * root, walks every segment but the last through nested records, then acts on the last segment in
 * the innermost record. Key matching follows each dictionary's own comparer, so records built by
 * record_case_insensitive or record_copyex match keys regardless of case. record_copyex copies a
 * chosen subset of fields into another record, with optional renaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caltafen.Functions
{
  public class Records
  {
    /// <summary>
    /// Empties the record in place, so every other reference to it sees the cleared contents.
    /// </summary>
    public static void record_clear(object obj)
    {
      if (obj == null) throw new Exception("El objeto es null");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> l = (IDictionary<string, object>)obj;
      l.Clear();
    }

    // Create a case insensitive record
    public static object record_case_insensitive(object obj)
    {
      // Builds a new dictionary with an ordinal case-insensitive comparer and the source's
      // entries, leaving the source unchanged. Keys that differ only by case make the Dictionary
      // constructor throw ArgumentException.
      if (obj == null) return null;

      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto de origen no es válido.");
      return new Dictionary<string, object>((IDictionary<string, object>)obj, StringComparer.OrdinalIgnoreCase);
    }

    public static object record_copyex(object obj, object dest, String fields, String delimiter, String alias, String delimiteralias)
    {
      if (obj == null) throw new Exception("El objeto origen no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto de origen no es válido.");
      // Without a destination, a new case-insensitive record is created. A given destination is
      // written into and returned, and same-named keys in it are overwritten.
      if (dest == null) dest = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      if (!(dest is IDictionary<string, object>)) throw new Exception("El tipo del objeto de destino no es válido.");
      
      IDictionary<string, object> ov = (IDictionary<string, object>)obj;
      IDictionary<string, object> dv = (IDictionary<string, object>)dest;
      
      if (String.IsNullOrWhiteSpace(delimiter)) delimiter = ",";
      if (String.IsNullOrWhiteSpace(delimiteralias)) delimiteralias = ":";

      // Only the first character of each delimiter is used. If the first entry is "*", every
      // source key is copied and the rest of the list is ignored.
      String[] fl = fields.Split(delimiter[0]);
      if (fl.Length < 1) throw new Exception("Lista de campos '" + fields + "' " + "inválida con el delimitador '" + delimiter + "'");
      if (fl[0].Trim() == "*")
      {
          fl = ov.Keys.ToArray();
      }
     
      Dictionary<string, string> aliases = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

      if (!String.IsNullOrWhiteSpace(alias)) {
        // Aliases use the same field delimiter, each written as source:target; for example alias
        // "name:nombre" with fields "id,name" writes id and nombre. An entry without the alias
        // delimiter fails indexing and is reported as an invalid expression.
        String[] aArray = alias.Split(delimiter[0]);
        foreach (var item in aArray)
        {
          try
          {
            aliases[item.Split(delimiteralias[0])[0].Trim()] = item.Split(delimiteralias[0])[1].Trim();
          }
          catch (Exception)
          {
            throw new Exception("Expresión: '" + item + "'" + " inválida");
          }
        }
      }
            
      // A requested field that is missing from the source is still written to the destination,
      // with the value null.
      foreach (var f in fl)
      {
        String dkey = f.Trim();
        Object srcval = null;
        if (aliases.ContainsKey(f.Trim())) dkey = aliases[f.Trim()].Trim();
        if (ov.ContainsKey(f.Trim())) srcval = ov[f.Trim()];
        dv[dkey] = srcval;        
      }
      return dv;
    }

    // Elimina un campo del recocrd
    public static bool field_remove(object obj, String str)
    {
      // Validación inicial del primer parámetro.
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> o = (IDictionary<string, object>)obj;

      // Trabajando sobre los campos.
      String[] path = str.Split('/');
      String field = "";
      // A path like "a/b/c" reads o["a"] and then its ["b"], each of which must be a record or "No
      // es un record" is thrown, and leaves c as the field to remove. A path without slashes is
      // used as the field name directly.
      if (path.Length > 1)
      {
        field = path[path.Length - 1];
        for (int i = 0; i < path.Length - 1; i++)
        {
          if (!(o[path[i]] is IDictionary<string, object>)) throw new Exception("No es un record");
          o = (IDictionary<string, object>)o[path[i]];
        }
      }
      else { field = str; }
      // Con esto si es case insensitive
      if (o.ContainsKey(field))
      {
        // Returns true only when the key existed and was removed; an absent key is not an error.
        o.Remove(field);
        return true;
      }
      else
      {
        return false;
      }
    }
    /// <summary>
    /// Reports whether the last path segment is present; a key that holds null still counts as
    /// existing.
    /// </summary>
    public static bool field_exists(object obj, String str)
    {
      // Validación inicial del primer parámetro.
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> o = (IDictionary<string, object>)obj;

      // Trabajando sobre los campos.
      String[] path = str.Split('/');
      String field = "";
      if (path.Length > 1)
      {
        field = path[path.Length - 1];
        for (int i = 0; i < path.Length - 1; i++)
        {
          if (!(o[path[i]] is IDictionary<string, object>)) throw new Exception("No es un record");
          o = (IDictionary<string, object>)o[path[i]];
        }
      }
      else { field = str; }
      // Con esto si es case insensitive
      if (o.ContainsKey(field))
      {
        return true;
      }
      else
      {
        return false;
      }
    }
    /// <summary>
    /// Walks the path as field_remove does, then returns a category code: 0 absent, 1 string or
    /// DateTime, 2 any of the listed numeric types, 3 anything else, such as bool or a nested
    /// record.
    /// </summary>
    public static int field_typeof(object obj, String str)
    {
      // Validación inicial del primer parámetro.
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> o = (IDictionary<string, object>)obj;

      // Trabajando sobre los campos.
      String[] path = str.Split('/');
      String field = "";
      if (path.Length > 1)
      {
        field = path[path.Length - 1];
        for (int i = 0; i < path.Length - 1; i++)
        {
          if (!(o[path[i]] is IDictionary<string, object>)) throw new Exception("No es un record");
          o = (IDictionary<string, object>)o[path[i]];
        }
      }
      else { field = str; }
      // Con esto si es case insensitive
      if (o.ContainsKey(field))
      {
        // A field holding null is reported as another type, code 3.
        Type t = o[field]?.GetType() ?? typeof(object);
        if (t.Equals(typeof(string)) || t.Equals(typeof(DateTime)))
        {
          return 1; // Cadena
        }
        else if (t.Equals(typeof(byte)) ||
                t.Equals(typeof(SByte)) ||
                t.Equals(typeof(int)) ||
                t.Equals(typeof(uint)) ||
                t.Equals(typeof(Int16)) ||
                t.Equals(typeof(UInt16)) ||
                t.Equals(typeof(Int32)) ||
                t.Equals(typeof(UInt32)) ||
                t.Equals(typeof(Int64)) ||
                t.Equals(typeof(UInt64)) ||
                t.Equals(typeof(Single)) ||
                t.Equals(typeof(Double)) ||
                t.Equals(typeof(decimal)))
        {
          return 2; // Número
        }
        else
        {
          return 3; // Otro tipo de dato
        }
      }
      else
      {
        return 0; // No encontrado
      }
    }
    /// <summary>
    /// Works like field_exists but returns the stored value, which may be null, and throws when the
    /// last segment is absent.
    /// </summary>
    public static object field_val(object obj, String str)
    {
      // Validación inicial del primer parámetro.
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> o = (IDictionary<string, object>)obj;

      // Trabajando sobre los campos.
      String[] path = str.Split('/');
      String field = "";
      if (path.Length > 1)
      {
        field = path[path.Length - 1];
        for (int i = 0; i < path.Length - 1; i++)
        {
          if (!(o[path[i]] is IDictionary<string, object>)) throw new Exception("No es un record");
          o = (IDictionary<string, object>)o[path[i]];
        }
      }
      else { field = str; }
      // Con esto si es case insensitive
      if (o.ContainsKey(field))
      {
        return o[field];
      }
      else
      {
        throw new Exception("No se encontró la llave proporcionada");
      }
    }
    
    /// <summary>
    /// Returns val when the field is absent, holds null, or when any step of the path walk throws,
    /// for example at an intermediate segment that is not a record; otherwise returns the stored
    /// value.
    /// </summary>
    public static object field_default(object obj, String str, object val)
    {
      // Validación inicial del primer parámetro.
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> o = (IDictionary<string, object>)obj;

      // Trabajando sobre los campos.
      String[] path = str.Split('/');
      String field = "";
      try
      {
        if (path.Length > 1)
        {
          field = path[path.Length - 1];
          for (int i = 0; i < path.Length - 1; i++)
          {
            if (!(o[path[i]] is IDictionary<string, object>)) throw new Exception("No es un record");
            o = (IDictionary<string, object>)o[path[i]];
          }
        }
        else { field = str; }
        // Con esto si es case insensitive
        if (o.ContainsKey(field))
        {
          if (o[field] == null) return val;
          return o[field];
        }
        return val;
      }
      catch (Exception)
      {
        return val;
      }
    }

  }
}
