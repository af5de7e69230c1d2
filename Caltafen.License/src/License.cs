/*
 * Packs a dictionary of license fields into an AES-encrypted text string, reads such a string
 * back, and builds a License object from the result, filling in defaults. It also checks a host
 * name against a comma-separated allow list. Write joins the pairs as key=value with ';' and
 * prefixes the plain license id and '|'. The encryption password is the MD5 of the license id and
 * the caller's key. Read splits at the first '|', derives the same password, decrypts, and
 * rebuilds the pairs. Its result feeds the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Caltafen
{
    public class License
    {
        /// <summary>
        /// These public static defaults can be changed at runtime. The constructor copies their
        /// current values each time it runs.
        /// </summary>
        public static int DefaultMaxConnections = 3;
        public static string DefaultHosts = "localhost,127.0.0.1";
        public static string DefaultCaption = "Invalid or Demo License";
        public static int DefaultInstances = 1;

        public static string LicenseFile = "caltafen.license";
        public License(IDictionary<string, object> data)
        {
            Instances = DefaultInstances;
            Hosts = DefaultHosts;
            Connections = DefaultMaxConnections;
            Caption = DefaultCaption;
            // With null data the constructor returns early. Expires then stays at
            // default(DateTime), because the one-day grace below is never set.
            if (data == null)
            {
                return;
            }

            // Expires defaults to one day from now when the data has no "expires" key.
            Expires = DateTime.Now.AddDays(1);
            try
            {
                if (data.ContainsKey("hosts")) if (data["hosts"] != null) Hosts = data["hosts"].ToString();
                if (data.ContainsKey("owner_name")) if (data["owner_name"] != null) OwnerName = data["owner_name"].ToString();
                // Runs after "hosts" is read, so a blank or whitespace hosts value falls back to
                // DefaultHosts.
                if (string.IsNullOrWhiteSpace(Hosts)) Hosts = DefaultHosts;
                if (data.ContainsKey("caption")) if (data["caption"] != null) Caption = data["caption"].ToString();
                if (data.ContainsKey("license")) if (data["license"] != null) LicenseId = data["license"].ToString();

            }
            catch (Exception)
            {
                
            }
            try
            {
                // Convert.ToInt32 throws on text such as "abc". The catch then restores
                // DefaultInstances.
                if (data.ContainsKey("instances")) if (data["instances"] != null) Instances = Convert.ToInt32(data["instances"].ToString());

            }
            catch (Exception)
            {
                Instances = DefaultInstances;
            }
            try
            {
                if (data.ContainsKey("expires")) if (data["expires"] != null) Expires = Convert.ToDateTime(data["expires"].ToString());
            }
            catch (Exception)
            {
                // An unparsable date sets Expires to yesterday, so the license counts as already
                // expired.
                Expires = DateTime.Now.AddDays(-1);
            }

            try
            {
                if (data.ContainsKey("connections"))
                    if (data["connections"] != null)
                        Connections = Convert.ToInt32(data["connections"].ToString());
            }
            catch (Exception)
            {
                Connections = DefaultMaxConnections;

            }
            Data = data;
        }
        /// <summary>
        /// Matching ignores case and surrounding spaces. A "*" entry allows every host. An entry
        /// containing '*' has the stars removed and matches as a substring anywhere in the host.
        /// For example, "*.local" becomes ".local", which matches "db.local". Any other entry must
        /// equal the host exactly.
        /// </summary>
        public static bool HostAllowed(string host, string alloweds)
        {
            foreach (var f in alloweds.Split(','))
            {

                if (f.Trim() == "*") return true;
                if (f.Contains("*"))
                {
                    if (host.Trim().ToLower().Contains(f.Replace("*", "").Trim().ToLower())) return true;
                }
                else
                {
                    if (f.Trim().ToLower() == host.Trim().ToLower()) return true;
                }
            }
            return false;
        }
        public string OwnerName { get; set; }
        public string Hosts { get; set; }
        public int Instances { get; set; }
        public int Connections { get; set; }
        public DateTime Expires { get; set; }    
        public string Caption { get; set; }    
        public string LicensePID { get
            {
                // Returns the license id as a 32-character lowercase hex MD5 hash.
                return md5(LicenseId);
            }
        }
        public string LicenseId { get; set; }
        public IDictionary<string, object> Data { get; set; }
        public static IDictionary<string, object> Read(string ckey, string buffer)
        {
            try
            {
                // Read returns null for blank input, and for any exception caught below.
                if (string.IsNullOrWhiteSpace(buffer) || string.IsNullOrWhiteSpace(ckey)) return null;
                string LIC = "";
                int i = 0;
                // Collects the license id up to the first '|'. The loop stops before the last
                // character, so without a '|' the text passed to Decrypt is empty.
                for (; i < buffer.Length - 1; i++)
                {
                    if (buffer[i] == '|')
                    {
                        break;
                    }
                    else
                    {
                        LIC += buffer[i];
                    }
                }



                // Uses the same password format as Write. With license "A1" and key "k", the
                // password is the MD5 of "||A1|k||".
                var d = Decrypt(buffer.Substring(i + 1), md5("||" + LIC + "|" + ckey + "||")).Trim().Replace("\r", "").Replace("\n", "").Replace("\t", "");
                var r = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Keys ignore case, and a repeated key keeps its last value. A pair without '='
                // throws, which makes Read return null. Text after a second '=' is dropped.
                foreach (var q in d.Split(';')) r[q.Split('=')[0]] = q.Split('=')[1];
                // The id inside the encrypted text must equal the plain prefix. A missing
                // "license" key throws, which also returns null.
                if (r["license"].ToString() != LIC) return null;
                return r;
            }
            catch {
                return null; 
            }
        }

        public static string Write(IDictionary<string, object> data, string key, string license)
        {
            var row = "";
            // This adds or overwrites "license" in the caller's dictionary.
            data["license"] = license;
            foreach (var item in data)
            {
                // '=' and ';' in values become '_' so that Read's splits stay unambiguous. A null
                // value throws here.
                if (row != "") row += ";" + item.Key + "=" + item.Value.ToString().Replace('=', '_').Replace(';', '_');
                else row = item.Key + "=" + item.Value.ToString().Replace('=', '_').Replace(';', '_');
            }
            return Write(row,key, license);
        }
        public static string Write(string txt, string key, string license)
        {
            return license+"|"+Encrypt(txt, md5("||" + license + "|" + key + "||"));
        }
        private static string md5(string data)
        {
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            ASCIIEncoding ascii = new ASCIIEncoding();
            byte[] hash = null;
            StringBuilder builder = new StringBuilder();
            // ASCII encoding turns any non-ASCII character into '?' before hashing.
            hash = md5Hasher.ComputeHash(ascii.GetBytes(data));

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return builder.ToString();
        }


        private static string Encrypt(string txtData, string key)
        {
            string strPassword = key;

            // The text is encrypted as UTF-16 bytes. Decrypt decodes it the same way.
            byte[] txtBytes = System.Text.Encoding.Unicode.GetBytes(txtData);

            using (Aes encryptor = Aes.Create())
            {
                // PBKDF2 runs with a fixed salt, so the same password always yields the same key
                // and IV. That is how Decrypt reproduces them.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(strPassword, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));

                encryptor.Key = pdb.GetBytes(32);

                // The IV is taken from the derivation stream after the 32 key bytes, so Encrypt
                // and Decrypt must request them in this order.
                encryptor.IV = pdb.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())

                {

                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))

                    {

                        cs.Write(txtBytes, 0, txtBytes.Length);

                        // Closing the stream flushes the final padded block before the buffer is
                        // read.
                        cs.Close();

                    }

                    txtData = Convert.ToBase64String(ms.ToArray());

                }
            }

            return txtData;

        }

        private static string Decrypt(string DataEncript, string key)
        {

            string strPassword = key;

            // Invalid base64 throws here. A wrong password normally fails the padding check when
            // the stream closes.
            byte[] DataTest = Convert.FromBase64String(DataEncript);

            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(strPassword, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));

                encryptor.Key = pdb.GetBytes(32);

                encryptor.IV = pdb.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())

                {

                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))

                    {

                        cs.Write(DataTest, 0, DataTest.Length);

                        cs.Close();
                    }

                    DataEncript = Encoding.Unicode.GetString(ms.ToArray());

                }
            }

            return DataEncript;
        }



    }
}
