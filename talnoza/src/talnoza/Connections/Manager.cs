/*
 * Turns a QName such as "main@billing" into a connected Access, using connections stored in one
 * XML repository file. Manager picks the file: the named one, or the local one from CnnRepo when
 * no name is given. XmlConnectionSet reads the whole file again on every call and finds the
 * application, then the connection. It builds the engine from the connection's engine attribute
 * and base64 properties, then creates and connects the matching access. Each editing method loads
 * the document, changes it and writes the whole file back, so nothing is cached between calls.
 * Application and connection names are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using talnoza.Data.DataAccess;
using talnoza.Data.MysqlAdapter;

namespace talnoza.Connections
{
    /// <summary>
    /// The connections of a repository, grouped by application; a connection is named by its
    /// QName "Connection@Application".
    /// </summary>
    public interface IConnectionSet
    {
        /// <summary>
        /// Builds a configured engine without connecting it; NewAccess goes through this method and
        /// then connects.
        /// </summary>
        Engine NewEngine(string qName);
        Access NewAccess(string qName);
        void AddConnection(string application, string connection, bool isDefault, string engineName, string properties, string sqlDic);
        void DelConnection(string qName);
        void AddApplication(string application, string description);
        void DelApplication(string application);
        IList<object> Applications();
        IList<object> Connections(string application);
    }

    /// <summary>
    /// Where the local connection repository lives: connections.xml in the working directory
    /// unless set otherwise.
    /// </summary>
    public static class CnnRepo
    {
        public static string ConnectionsRepository { get; set; } = "connections.xml";
    }

    public static class Manager
    {
        /// <summary>
        /// The repository named repoName is the file of that name; an empty name is the local one.
        /// </summary>
        public static IConnectionSet InitiDBISet(string repoName)
        {
            // A blank or whitespace name falls back to CnnRepo.ConnectionsRepository, which is
            // read at call time, so changing that property affects later calls.
            if (string.IsNullOrWhiteSpace(repoName)) return initLocalISet(CnnRepo.ConnectionsRepository);
            // Any other name is used directly as the path of the XML file.
            return new XmlConnectionSet(repoName);
        }

        public static IConnectionSet initLocalISet(string repository)
        {
            return new XmlConnectionSet(repository);
        }
    }

    /// <summary>
    /// A repository kept in one XML file:
    /// &lt;repository&gt;&lt;application name="" description=""&gt;&lt;connection name="" default="" engine=""&gt;
    /// &lt;properties&gt;base64&lt;/properties&gt;&lt;sql&gt;dictionary&lt;/sql&gt;&lt;/connection&gt;&lt;/application&gt;&lt;/repository&gt;.
    /// </summary>
    class XmlConnectionSet : IConnectionSet
    {
        /// <summary>
        /// Path of the repository file; it is re-read by every public method.
        /// </summary>
        private readonly string file;

        public XmlConnectionSet(string file)
        {
            this.file = file;
        }

        private XDocument Load()
        {
            // A missing file reads as an empty repository, so the first AddConnection or
            // AddApplication creates the file when it saves.
            if (!File.Exists(file)) return new XDocument(new XElement("repository"));
            return XDocument.Load(file);
        }

        private void Save(XDocument doc)
        {
            doc.Save(file);
        }

        private static XElement Application(XDocument doc, string name)
        {
            // The first application whose name attribute matches ignoring case, or null; an
            // element without a name compares as null.
            return doc.Root.Elements("application").FirstOrDefault(a => string.Equals((string)a.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        private XElement Connection(XDocument doc, string qName)
        {
            // The QName must contain '@'. For "main@billing", cnn is "main" and app is "billing";
            // with "a@b@c" only "a" and "b" are used.
            if (qName == null || qName.IndexOf('@') < 0) throw new Exception("El nombre cualificado (QName) " + qName + " no es válido, debe tener la forma NombreConexión@GrupoAplicación");
            string cnn = qName.Split('@')[0], app = qName.Split('@')[1];
            XElement application = Application(doc, app);
            if (application == null) throw new Exception("No existe la aplicación '" + app + "' en el repositorio de conexiones");
            // An empty connection part, as in "@billing", selects the application's connection
            // whose default attribute is exactly "true".
            XElement connection = string.IsNullOrWhiteSpace(cnn)
                ? application.Elements("connection").FirstOrDefault(c => (string)c.Attribute("default") == "true")
                : application.Elements("connection").FirstOrDefault(c => string.Equals((string)c.Attribute("name"), cnn, StringComparison.OrdinalIgnoreCase));
            if (connection == null) throw new Exception("No existe la conexión '" + qName + "' en el repositorio de conexiones");
            return connection;
        }

        public Engine NewEngine(string qName)
        {
            XElement connection = Connection(Load(), qName);
            Engine engine;
            // The engine attribute is upper-cased, so "my_sql" also matches; a missing attribute
            // becomes "" and reaches the default branch.
            switch (((string)connection.Attribute("engine") ?? "").ToUpper())
            {
                case "MY_SQL": engine = new MySqlEngine((string)connection.Element("sql") ?? ""); break;
                default: throw new Exception("Motor de datos '" + (string)connection.Attribute("engine") + "' no reconocido");
            }
            // Properties are stored as base64 UTF-8 text and decoded before SetProperties; a
            // missing element decodes to "".
            engine.SetProperties(Adapters.AdaptersManager.DecryptBase64((string)connection.Element("properties")));
            return engine;
        }

        /// <summary>
        /// An access connected to the engine's server; the schema is not selected.
        /// </summary>
        public Access NewAccess(string qName)
        {
            Engine engine = NewEngine(qName);
            Access access;
            // The access type follows the name the engine gives itself, and an unknown name throws
            // before any connection is made.
            switch (engine.Name)
            {
                case "MY_SQL": access = new MySqlAccess(); break;
                default: throw new Exception("Motor de datos '" + engine.Name + "' no reconocido");
            }
            // The result of connect is not checked here; Database checks IsOpen right after
            // NewAccess returns.
            access.connect(engine);
            return access;
        }

        public void AddConnection(string application, string connection, bool isDefault, string engineName, string properties, string sqlDic)
        {
            XDocument doc = Load();
            XElement app = Application(doc, application);
            // An unknown application is created on the fly with an empty description.
            if (app == null)
            {
                app = new XElement("application", new XAttribute("name", application), new XAttribute("description", ""));
                doc.Root.Add(app);
            }
            // A connection with the same name is removed first, so AddConnection also replaces an
            // existing one.
            app.Elements("connection").Where(c => string.Equals((string)c.Attribute("name"), connection, StringComparison.OrdinalIgnoreCase)).Remove();
            // When the new connection is the default, every other connection loses the flag,
            // leaving the new one as the only default.
            if (isDefault) foreach (var c in app.Elements("connection")) c.SetAttributeValue("default", "false");
            // NewEngine later decodes properties as base64, so they must be base64 text such as
            // EncryptBase64 returns.
            app.Add(new XElement("connection", new XAttribute("name", connection), new XAttribute("default", isDefault ? "true" : "false"),
                new XAttribute("engine", engineName), new XElement("properties", properties), new XElement("sql", sqlDic ?? "")));
            Save(doc);
        }

        public void DelConnection(string qName)
        {
            XDocument doc = Load();
            // Connection throws for an unknown QName, so the file is not saved then; an empty
            // connection part removes the default connection.
            Connection(doc, qName).Remove();
            Save(doc);
        }

        public void AddApplication(string application, string description)
        {
            XDocument doc = Load();
            // An existing application is left untouched, description included, though the file is
            // still saved.
            if (Application(doc, application) == null)
                doc.Root.Add(new XElement("application", new XAttribute("name", application), new XAttribute("description", description ?? "")));
            Save(doc);
        }

        public void DelApplication(string application)
        {
            XDocument doc = Load();
            XElement app = Application(doc, application);
            // Removing the element also drops all of its connections.
            if (app == null) throw new Exception("No existe la aplicación '" + application + "' en el repositorio de conexiones");
            app.Remove();
            Save(doc);
        }

        public IList<object> Applications()
        {
            // Application names only, in file order.
            return Load().Root.Elements("application").Select(a => (object)(string)a.Attribute("name")).ToList();
        }

        public IList<object> Connections(string application)
        {
            XElement app = Application(Load(), application);
            // An unknown application gives an empty list instead of throwing.
            if (app == null) return new List<object>();
            // Each QName uses the application name with its stored case.
            return app.Elements("connection").Select(c => (object)((string)c.Attribute("name") + "@" + (string)app.Attribute("name"))).ToList();
        }
    }
}

namespace talnoza.Connections.Adapters
{
    /// <summary>
    /// Stored engine properties are kept as base64 text.
    /// </summary>
    public static class AdaptersManager
    {
        public static string EncryptBase64(string text)
        {
            // Null encodes as the empty string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        public static string DecryptBase64(string text)
        {
            // Inverse of EncryptBase64; text that is not valid base64 makes
            // Convert.FromBase64String throw a FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? ""));
        }
    }
}
