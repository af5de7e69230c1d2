/*
 * Text helpers built on System.String, System.Text encodings and System.Security.Cryptography:
 * searching, trimming, slicing, padding, tests against sets of characters and comma-separated
 * words, parsing of key/value argument lists into a dictionary, Base64 conversion, HMAC and MD5
 * hex digests, and AES encryption keyed by a password. The methods keep no shared state and can be
 * called in any order. EncodingByName chooses the text encoding for EncodeB64, DEncodeB64 and
 * md5e. ParseArguments feeds each entry through parseArgument, which asks shouldAsNum whether to
 * convert the value to decimal. Where a single character is passed as a string, only its first
 * character is read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Caltafen.Functions
{
    public  class Strings
    {
        /// <summary>
        /// Returns the zero-based position of cad2 in cad, or -1 when it is absent. The
        /// case-sensitive branch uses string.IndexOf(string), which compares with the current
        /// culture; the other branch compares ordinally and ignores case, so
        /// find("Hello","LL",false) gives 2.
        /// </summary>
        public static int find(string cad, string cad2,bool casesensitive)
        {
            if(casesensitive)
                return cad.IndexOf(cad2);
            else
                return cad.IndexOf(cad2,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both key and message are encoded as UTF-8, and the 32-byte digest comes back as 64
        /// lowercase hex characters.
        /// </summary>
        public static string hmacsha256(string message, string key)
        {
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            byte[] keyByte = encoding.GetBytes(key);
            
            using( HMACSHA256 hmacsha256 = new HMACSHA256(keyByte))
            {
                // The array that ComputeHash returns is ignored because the Hash property holds
                // the same digest once it has run.
                hmacsha256.ComputeHash(encoding.GetBytes(message));
                return ByteToString(hmacsha256.Hash);
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff".
        /// </summary>
        private static string ByteToString(byte[] buff)
        {
            string sbinary = "";
            for (int i = 0; i < buff.Length; i++)
                sbinary += buff[i].ToString("x2"); // hex format

            return sbinary;
        }

        /// <summary>
        /// Formats with the current culture, so the same fmt can give different separators on
        /// different machines.
        /// </summary>
        public static string format_num(decimal num,string fmt)
        {
            return num.ToString(fmt);
        }

        /// <summary>
        /// Each character of chars is replaced in turn by the first character of ch, so ch must not
        /// be empty. For example, ("a-b_c", "-_", "x") gives "axbxc".
        /// </summary>
        public static string ReplaceAnyChar(string cad , string chars, string ch )
        {
            string r = cad;

            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                r = r.Replace(c,ch[0]);
            }

            return r;
        }

        /// <summary>
        /// This is the inverse of ReplaceAnyChar: every character of cad that is not in chars
        /// becomes ch[0]. For example, ("a1b2", "0123456789", "*") gives "*1*2". The loop walks the
        /// original cad, so a character that appears many times is replaced again on each later
        /// pass, which does nothing more.
        /// </summary>
        public static string ReplaceAnyDiffChar(string cad, string chars, string ch)
        {
            string r = cad;

            for (int i = 0; i < cad.Length; i++)
            {
                char c = cad[i];
                if (chars.IndexOf(c) < 0)
                    r = r.Replace(c, ch[0]);
            }
            return r;
        }


        /// <summary>
        /// A null, empty or all-whitespace cad gives "". Otherwise the text is cut to at most ln
        /// characters. A negative ln reaches Substring and throws.
        /// </summary>
        public static string cut(string cad, int ln)
        {
            if (String.IsNullOrWhiteSpace(cad))
                return "";
            else if(cad.Length>ln)
                return cad.Substring(0, ln);
            else
                return cad;
        }

        /// <summary>
        /// Only the first character of c is tested, so IsAny("xyz", "abx") is true because 'x'
        /// occurs in cad. A null or blank c gives false.
        /// </summary>
        public static bool IsAny(string c, string cad)
        {
            if (String.IsNullOrWhiteSpace(c))
                return false;
            else
            {
                for (int i = 0; i < cad.Length; i++)
                {
                    char l = cad[i];
                    if (c[0] == l)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as any character of chars occurs in cad. An empty chars gives
        /// false.
        /// </summary>
        public static bool ContainsChar(string cad,string chars)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (cad.IndexOf(c) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The words are split on commas without trimming and matched as case-sensitive substrings,
        /// so "a, b" searches for " b". An empty entry such as the one in "a,,b" matches every cad,
        /// because Contains("") is true.
        /// </summary>
        public static bool ContainsWord(string cad, string words)
        {
            string[] cadenas = words.Split(',');
            foreach (string w in cadenas)
                if (cad.Contains(w))
                    return true;

            return false;
        }

        /// <summary>
        /// Unlike ContainsWord, this compares the whole value after trimming and lower-casing both
        /// sides, so (" Yes ", "no,yes") is true.
        /// </summary>
        public static bool IsAnyWord(string cad, string words)
        {
            string[] cadenas = words.Split(',');
            foreach (string w in cadenas)
                if (cad.Trim().ToLower() == w.Trim().ToLower())
                    return true;

            return false;
        }

        public static string Trim(string cadena)
        {
            return cadena.Trim();
        }

        public static string Ltrim(string cadena)
        {
            return cadena.TrimStart();
        }

        public static string Rtrim(string cadena)
        {
            return cadena.TrimEnd();
        }

        /// <summary>
        /// This wrapper and the ones around it pass straight to System.String, so a null cadena or
        /// an index out of range throws the framework exception.
        /// </summary>
        public static string SubString(string cadena, int inicio)
        {
            return cadena.Substring(inicio);
        }

        public static string SubString(string cadena, int inicio, int tamaño)
        {
            return cadena.Substring(inicio, tamaño);
        }

        public static string Remove(string cadena, int inicio)
        {
            return cadena.Remove(inicio);
        }

        public static string Remove(string cadena, int inicio, int tamaño)
        {
            return cadena.Remove(inicio, tamaño);
        }

        public static int Length(string cadena)
        {
            return cadena.Length;
        }

        public static string Upper(string cadena)
        {
            return cadena.ToUpper();
        }

        public static string Lower(string cadena)
        {
            return cadena.ToLower();
        }

        /// <summary>
        /// Splits on the first character of strChar and keeps empty pieces, so "a,,b" with ","
        /// gives three items: "a", "" and "b". The pieces are boxed into a List&lt;object&gt;.
        /// </summary>
        public static List<object> Split(string cadena, string strChar)
        {
            char c = strChar[0];

            List<object> lista = new List<object>();

            lista.AddRange(cadena.Split(c));
            return lista;
        }

        public static string Replace(string cadena, string busqueda, string reemplazo)
        {
            return cadena.Replace(busqueda, reemplazo);
        }

        /// <summary>
        /// Pads with valor[0] up to a total width of tamaño. A longer cadena comes back unchanged.
        /// </summary>
        public static string PadRight(string cadena, int tamaño, string valor)
        {
            char c = valor[0];

            return cadena.PadRight(tamaño, c);
        }

        public static string PadLeft(string cadena, int tamaño, string valor)
        {
            char c = valor[0];

            return cadena.PadLeft(tamaño, c);
        }

        public static bool Contains(string cadena, string contiene)
        {
            return cadena.Contains(contiene);
        }

        public static Object ParseArguments(Object args, string separator)
        {
            return ParseArguments(args, separator, "");
        }

        /// <summary>
        /// args must be an IEnumerable&lt;string&gt;, such as a string[] or a List&lt;string&gt;. A
        /// single string is IEnumerable&lt;char&gt; and throws, while null gives an empty
        /// dictionary. nums is a comma-separated list of keys whose values become decimals. For
        /// example, ["name:Ann", "age:30"] with ":" and "age" gives name="Ann" and age=30m.
        /// </summary>
        public static Object ParseArguments(Object args, string separator, string nums)
        {

            Dictionary<string, object> objeto = new Dictionary<string, object>();
            if (args == null)
                return objeto;

            if(!(args is IEnumerable<string>))
                throw new Exception("Debe proporcionar una lista de argumentos en un objeto IEnumerable<String>");


            string[] numargs= null;
            if (!string.IsNullOrWhiteSpace(nums))
            {
                numargs = nums.Split(',');
            }

            IEnumerable<string> Params = (IEnumerable<string>)args;

            foreach (string p in Params)
            {
                KeyValuePair<string, object> item= parseArgument(p,separator, numargs);
                
                // Blank keys come from blank entries and are skipped. A key that repeats
                // overwrites the earlier value, because the indexer is used and not Add.
                if(!string.IsNullOrWhiteSpace(item.Key))
                    objeto[item.Key] = item.Value;
            }


            return objeto;
        }


        /// <summary>
        /// Matching trims and lower-cases both sides. A null list means that no value is converted.
        /// </summary>
        private static bool shouldAsNum(string[] names, string name)
        {
            if (names == null)
                return false;

            foreach (string n in names)
            {
                if (name.Trim().ToLower() == n.Trim().ToLower())
                {
                    return true;
                }
            }

            return false;
            
        }


        private static KeyValuePair<string, object> parseArgument(string arg, string sep, string[] asNum)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return  new KeyValuePair<string, object>(string.Empty, null);

            // A null or blank sep falls back to a colon. Any separator longer than one character
            // is rejected.
            if (string.IsNullOrWhiteSpace(sep))
                sep = ":";

            if(sep.Length !=1 )
                throw new Exception("El separador clave/valor debe ser de solo un caracter");

            string clave = "";
            string valor = "";
            bool despues_sep = false;

            for (int i=0;i<arg.Length;i++)
            {
                if (arg[i] == sep[0] && !despues_sep)
                {
                    despues_sep = true;
                }
                else
                {
                    if (!despues_sep)
                        clave = clave + arg[i];
                    else
                        valor = valor + arg[i];
                }
            }

            // With an empty key but a value, as in ":abc", the value also serves as the key,
            // giving "abc" with value "abc".
            if (string.IsNullOrWhiteSpace(clave) && !string.IsNullOrWhiteSpace(valor)) 
                clave = valor;


            if (shouldAsNum(asNum, clave))
            {
                try
                {
                    // Convert.ToDecimal parses with the current culture. An empty or unparsable
                    // value lands in the catch and becomes 0.
                    return new KeyValuePair<string, object>(clave, Convert.ToDecimal(valor));
                }
                catch
                {
                    return new KeyValuePair<string, object>(clave, Decimal.Zero);
                }
            }
            else
                return new KeyValuePair<string, object>(clave,valor);
        }


        /// <summary>
        /// Names are trimmed and lower-cased before matching. Any unknown name falls back to UTF-8
        /// without a byte order mark. Only "utf8bom" emits one.
        /// </summary>
        public static Encoding EncodingByName(string name)
        {
            switch (name.Trim().ToLower())
            {
                case "utf7":
                    return new UTF7Encoding();

                case "utf8":
                    return new UTF8Encoding();

                case "utf32":
                    return new UTF32Encoding();

                case "unicode":
                    // "unicode" gives UTF-16 little-endian.
                    return new UnicodeEncoding();

                case "ascii":
                    return new ASCIIEncoding();

                case "utf8bom":
                    return new UTF8Encoding(true);

                default:
                    return new UTF8Encoding();
            }
        }

        /// <summary>
        /// The text is turned into bytes in the named encoding and then into Base64, so "hi" with
        /// "utf8" gives "aGk=". DEncodeB64 must be given the same encoding name to get the text
        /// back.
        /// </summary>
        public static string EncodeB64(string data, string encode)
        {
            System.Text.Encoding enc = Strings.EncodingByName(encode);

            return System.Convert.ToBase64String(enc.GetBytes(data));
        }

        /// <summary>
        /// Input that is not valid Base64 throws FormatException before any decoding.
        /// </summary>
        public static string DEncodeB64(string data, string encode)
        {
            System.Text.Encoding enc = Strings.EncodingByName(encode);
            return enc.GetString(System.Convert.FromBase64String(data));
        }


        /// <summary>
        /// The text is encoded as UTF-16 and encrypted with AES in the default CBC mode with PKCS7
        /// padding. Both key and IV come from the password through Rfc2898DeriveBytes, using the
        /// salt below, and the result is returned as Base64. One password always yields the same
        /// key and IV, which is how Decrypt rebuilds them.
        /// </summary>
        public static string Encrypt(string txtData, string key)
        {
            byte[] content = System.Text.Encoding.Unicode.GetBytes(txtData);

            using (Aes aes = Aes.Create())
            {
                byte[] sal = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                Rfc2898DeriveBytes KeyBytes = new Rfc2898DeriveBytes(key, sal);

                // Successive GetBytes calls continue one derived stream, so the IV is the 16 bytes
                // that follow the 32 key bytes, and the 32-byte key selects AES-256. Decrypt must
                // request them in the same order.
                aes.Key = KeyBytes.GetBytes(32);
                aes.IV = KeyBytes.GetBytes(16);

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(content, 0, content.Length);
                        // Closing writes the final padded block into ms. ToArray still works after
                        // the CryptoStream has closed the MemoryStream.
                        cs.Close();
                    }
                    txtData = System.Convert.ToBase64String(ms.ToArray());
                }
            }
            
            return txtData;
        }

        /// <summary>
        /// Reverses Encrypt with the same derivation and decodes the plaintext as UTF-16. A wrong
        /// key or altered data normally fails the padding check and throws CryptographicException
        /// when the stream closes.
        /// </summary>
        public static string Decrypt(string DataEncript, string key)
        {
            byte[] content = System.Convert.FromBase64String(DataEncript);

            using (Aes aes = Aes.Create())
            {
                byte[] sal = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                Rfc2898DeriveBytes KeyBytes = new Rfc2898DeriveBytes(key, sal);

                aes.Key = KeyBytes.GetBytes(32);
                aes.IV = KeyBytes.GetBytes(16);

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(content, 0, content.Length);
                        cs.Close();
                    }
                    DataEncript = System.Text.Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return DataEncript;
        }

        /// <summary>
        /// The text is encoded as ASCII, so any non-ASCII character becomes '?' before hashing. The
        /// result is 32 lowercase hex digits, and md5e(x, "ascii") gives the same result.
        /// </summary>
        public static string md5(string data)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();

            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            byte[] hash = md5.ComputeHash(ascii.GetBytes(data));

            for(int i = 0; i < hash.Length; i++)
              s.AppendFormat("{0:x2}",hash[i]);

            return s.ToString();
        }

        public static string md5e(string data,string encodingName)
        {
             MD5 md5 = System.Security.Cryptography.MD5.Create();

            System.Text.Encoding enc = Strings.EncodingByName(encodingName);
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            byte[] hash = md5.ComputeHash(enc.GetBytes(data));

            for(int i = 0; i < hash.Length; i++)
              s.AppendFormat("{0:x2}",hash[i]);

            return s.ToString();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        public static string uuid()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
