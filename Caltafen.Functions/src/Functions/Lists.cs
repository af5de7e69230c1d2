/*
 * Static list helpers that take the list as a plain object and cast it to IList<object>, so an
 * argument of any other type fails with InvalidCastException. Add, Ins and Del return the new
 * count, and Set returns the position it wrote.
 */
using System;
using System.Collections.Generic;

namespace Caltafen.Functions
{
  public class Lists
  {
    public static List<object> CreateList()
    {
      return new List<object>();
    }

    /// <summary>
    /// Copies the keys of a string-keyed record into a new list; later changes to the record don't
    /// affect the list.
    /// </summary>
    public static List<object> CreateFromRecKeys(object obj)
    {
      if (obj == null) throw new Exception("El objeto recibido no puede ser nulo.");
      if (!(obj is IDictionary<string, object>)) throw new Exception("El tipo del objeto no es válido.");
      IDictionary<string, object> dic = (IDictionary<string, object>)obj;
      return new List<object>(dic.Keys);
    }

    public static int Count(object list)
    {
      // Only Count tolerates null. It returns -1, which differs from the 0 of an empty list.
      if (list == null) return -1;
      IList<object> l = (IList<object>)list;
      return l.Count;
    }

    public static int Add(object list, object value)
    {
      IList<object> l = (IList<object>)list;
      l.Add(value);
      return l.Count;
    }

    public static int Ins(object list, int pos, object value)
    {
      IList<object> l = (IList<object>)list;
      l.Insert(pos, value);
      return l.Count;
    }

    public static int Set(object list, int pos, object value)
    {
      IList<object> l = (IList<object>)list;
      l[pos] = value;
      return pos;
    }

    public static object Get(object list, int pos)
    {
      IList<object> l = (IList<object>)list;
      return l[pos];
    }

    public static int Del(object list, int pos)
    {
      IList<object> l = (IList<object>)list;
      l.RemoveAt(pos);
      return l.Count;
    }

    public static void Clear(object list)
    {
      IList<object> l = (IList<object>)list;
      l.Clear();
    }

  }
}
