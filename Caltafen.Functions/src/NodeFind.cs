using System;
using System.Collections.Generic;

namespace Caltafen
{
  public class NodeFind
  {
    // Busca el primer nodo con el nombre indicado
    public static Element First(IEnumerable<IChild> col, string name)
    {
      if (col == null) return null;
      foreach (IChild ch in col)
        if (ch.Type == childTypes.Node)
          if (((Element)ch).Name == name) return (Element)ch;
      return null;
    }

    // Busca todos los nodo con el nombre indicado
    public static List<Element> ByName(IEnumerable<IChild> col, string name)
    {
      List<Element> l = new List<Element>();
      // The list is created first, but a null source still returns null, not an empty list.
      if (col == null) return null;
      foreach (IChild ch in col)
        if (ch.Type == childTypes.Node)
          if (((Element)ch).Name == name) l.Add((Element)ch);
      return l;
    }
  }
}
