/*
 * Holds the settings for one mail message and parses free-form address lists. The dictionary
 * constructor fills each property from a lowercase key and turns a missing or null value into an
 * empty string, 0 or false. ParseAddress calls getAddress repeatedly with a shared position, so
 * each call resumes just after the previous entry. Each parsed name and address pair is checked
 * with MailAddress and collected in an addresses_list. Addresses then turns that list into
 * MailAddress objects.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;


namespace Caltafen.WebClient {
    public class Mail {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string CCO { get; set; }
        public string Repply { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool OnlyText { get; set; }


        private List<string> _Attatchments = new List<string>();
        public IList<string> Attatchments {
            get {
                return _Attatchments;
            }
        }

        public Mail() { }

        public Mail(IDictionary<string, Object> data) {
            // Lookups use the dictionary's own comparer, so key casing must match it; a key that
            // is present but null still becomes an empty string.
            if (data.ContainsKey("server")) Server = (data["server"] ?? "").ToString();
            else Server = "";

            if (data.ContainsKey("protocol")) Protocol = (data["protocol"] ?? "").ToString();
            else Protocol = "";

            if (data.ContainsKey("user")) User = (data["user"] ?? "").ToString();
            else User = "";

            if (data.ContainsKey("password")) Password = (data["password"] ?? "").ToString();
            else Password = "";

            if (data.ContainsKey("from")) From = (data["from"] ?? "").ToString();
            else From = "";

            if (data.ContainsKey("to")) To = (data["to"] ?? "").ToString();
            else To = "";

            if (data.ContainsKey("cc")) CC = (data["cc"] ?? "").ToString();
            else CC = "";

            if (data.ContainsKey("cco")) CCO = (data["cco"] ?? "").ToString();
            else CCO = "";

            if (data.ContainsKey("repply")) Repply = (data["repply"] ?? "").ToString();
            else Repply = "";

            if (data.ContainsKey("subject")) Subject = (data["subject"] ?? "").ToString();
            else Subject = "";

            if (data.ContainsKey("body")) Body = (data["body"] ?? "").ToString();
            else Body = "";

            // A conversion failure is swallowed and leaves the property at its default; for
            // example a port of "abc" leaves Port at 0, which SMTP.SendMail treats as keeping the
            // client's default port.
            try {
                if (data.ContainsKey("port")) Port = Convert.ToInt32(data["port"] ?? "0");
                else Port = 0;
            } catch { }

            try {
                // Convert.ToBoolean accepts a bool or the strings "true"/"false" in any casing;
                // anything else leaves OnlyText false.
                if (data.ContainsKey("onlytext")) OnlyText = Convert.ToBoolean(data["onlytext"] ?? false);
                else OnlyText = false;
            } catch { }


            // Attachments must arrive as an IList<object>, so a List<string> does not match and
            // throws; each null entry is stored as an empty string.
            if (data.ContainsKey("attatchments")) {
                if (data["attatchments"] != null) {
                    if (!(data["attatchments"] is IList<object>)) throw new Exception("El tipo de datos de la lista de adjuntos no es válido");
                    foreach (var s in (IList<object>)data["attatchments"]) {
                        _Attatchments.Add((s ?? "").ToString());
                    }
                }
            }

        }

        /// <summary>
        /// Returns null when the string holds no entries; a malformed entry throws from the parser
        /// instead of yielding null.
        /// </summary>
        public static MailAddress FirstAddress(string cad) {
            var addrs = Addresses(ParseAddress(cad));
            if (addrs == null) return null;
            else if (addrs.Count < 1) return null;
            else return addrs[0];
        }

        /// <summary>
        /// The loop ends only when getAddress returns null, at the end of the string or when only
        /// separators remain; an invalid entry throws and aborts the whole list.
        /// </summary>
        public static addresses_list ParseAddress(string cad) {
            addresses_list al = new addresses_list();
            int pos = 0;
            while (true) {
                var addr = getAddress(cad, ref pos);
                if (addr != null) al.address.Add(addr);
                else break;
            }
            return al;
        }

        static t_address getAddress(string str, ref int pos) {
            var nombre = "";
            var address = "";
            var band = 0;

            if (!(pos < str.Length)) return null;

            while (pos < str.Length) {
                var c = str[pos];
                if (band == 0) {
                    if (c == '<' || c == '[' || c == '(') band = 1;
                    else if (c == '@') {
                        address = nombre + c.ToString();
                        band = 1;
                    } else if ((c == ',' || c == ';' || c == ' ') && String.IsNullOrWhiteSpace(nombre)) {
                    } else nombre += c.ToString();

                } else if (band == 1) {
                    if (c == '>' || c == ']' || c == ')' || c == ';' || c == ',') {
                        // Steps past the closing character so the next call starts on the
                        // following entry.
                        pos += 1;
                        break;
                    } else address += c.ToString();
                }
                pos += 1;
            }

            // Only separators and blanks were left: the list has no more addresses.
            if (String.IsNullOrWhiteSpace(address) && String.IsNullOrWhiteSpace(nombre)) return null;
            // Text with no bracket or '@', such as "Ana;", reaches here and throws rather than
            // being skipped.
            if (String.IsNullOrWhiteSpace(address)) throw new Exception("'" + nombre + "' No define una dirección de correo válida");


            var result = new t_address();
            result.name = nombre.Trim();
            result.address = address.Trim();
            if (!IsValidAddress(result.address)) throw new Exception("'" + result.address + "' -No es una dirección de correo válida");

            return result;

        }

        /// <summary>
        /// Only a FormatException maps to false; any other exception from MailAddress propagates.
        /// </summary>
        public static bool IsValidAddress(string emailaddress) {

            try {
                new MailAddress(emailaddress);

                return true;
            } catch (FormatException) {
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of an empty collection, which is what FirstAddress tests for.
        /// </summary>
        public static MailAddressCollection Addresses(addresses_list l) {
            if (l == null) return null;
            if (l.address.Count < 1) return null;

            var addrs = new MailAddressCollection();
            foreach (var t in l.address)
                addrs.Add(new MailAddress(t.address, t.name));

            return addrs;
        }

        /// <summary>
        /// Appends into an existing collection such as MailMessage.To, and leaves it unchanged for
        /// a null or empty list.
        /// </summary>
        public static void Addresses(addresses_list l, MailAddressCollection col) {
            if (l == null) return;
            if (l.address.Count < 1) return;

            foreach (var t in l.address)
                col.Add(new MailAddress(t.address, t.name));
        }
    }

    /// <summary>
    /// Mutable holder for the ordered pairs produced by ParseAddress; the setter can replace the
    /// list.
    /// </summary>
    public class addresses_list {
        List<t_address> _address;

        public addresses_list() {
            _address = new List<t_address>();
        }

        public List<t_address> address {
            get {
                return _address;
            }

            set {
                _address = value;
            }
        }
    }

    public class t_address {
        string _address;

        string _name;

        public string address {
            get {
                return _address;
            }

            set {
                _address = value;
            }
        }

        public string name {
            get {
                return _name;
            }

            set {
                _name = value;
            }
        }
    }


}
