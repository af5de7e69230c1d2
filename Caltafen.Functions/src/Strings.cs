/*
 * Escaping helpers for the text table format. Char pairs each special character with its backslash
 * sequence; Encode replaces characters with those sequences, and Decode turns known sequences back
 * into characters. IsValidIdentifier and StringExpr support writing names and literal values.
 */
using System;
using System.Globalization;

namespace Caltafen
{
  public class Char
  {
    public string Sequense { get; set; }
    public char   Character { get; set; }

    public Char() {  }
    public Char(char c, string s) {
      Character = c;
      Sequense = s;
    }

    /// <summary>
    /// Scans a freshly built table from the start; characters with no entry come back unchanged, so
    /// 'a' stays "a" while a double quote becomes a backslash followed by a quote.
    /// </summary>
    public static string Replace(char c)
    {
      foreach (Char c1 in Equivalences()) {
        if (c == c1.Character) return c1.Sequense;
      }
      return c.ToString();
    }

    public static Char[] Equivalences()
    {
      return new Char[] {
        new Char( '\0',  @"\0"  ),
        new Char( '\n',  @"\n"  ),
        new Char( '\t',  @"\t"  ),
        new Char( '\v',  @"\v"  ),
        new Char( '\b',  @"\b"  ),
        new Char( '\r',  @"\r"  ),
        new Char( '\f',  @"\f"  ),
        new Char( '\a',  @"\a"  ),
        new Char( '\\',  @"\\"  ),
        new Char( '\'',  @"\'"  ),
        new Char( '\"',  @"\"""  ), // COMILLA
      };
    }

  }

  public class Strings
  {
    public static bool IsValidIdentifier(string cad)
    {
      if (string.IsNullOrWhiteSpace(cad)) return false;
      // The first character must be an ASCII letter or underscore, and later characters only need
      // to avoid the listed symbols. Digits are therefore allowed after the first character, so
      // "col1" passes and "1col" fails.
      if ("abcdefghijklmnopqrstuvwxyz_".IndexOf(cad.ToLower()[0]) < 0) return false;
      if (cad.IndexOfAny(" :,.+-*/=!\"#%&/()=?¡\\{}´<>|".ToCharArray()) >= 0) return false; 
      return true;
    }

    public static string Encode(string s)
    {
      string s1 = "";
      if (s == null) return null;
      foreach (char c in s) {
        s1 = s1 + Char.Replace(c);
      }
      return s1;
    }

    public static string Decode(string s)
    {
      if (s == null) return null;
      // One pass from the left, so the second backslash of an escaped one never starts a sequence.
      return System.Text.RegularExpressions.Regex.Replace(s, @"\\.", m => {
        foreach (Char c in Char.Equivalences()) {
          if (m.Value == c.Sequense) return c.Character.ToString();
        }
        // Unknown sequences, such as a backslash followed by x, are kept as they are.
        return m.Value;
      });
    }

    public static string StringExpr(object v) {
      string v1 = Convert.ToString(v, CultureInfo.InvariantCulture);
      // Strings and DateTime values are quoted and escaped; other values, such as numbers, are
      // written bare in invariant form.
      if (v.GetType() == typeof(string) || v.GetType() == typeof(DateTime) || v.GetType()==typeof(DateTime?))
        v1 = "\"" + Encode(v1) + "\"";
      return v1;

   }

  }
}
