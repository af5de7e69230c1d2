/*
 * Holds the settings for a MySQL server, with defaults of localhost, root and port 3306. It builds
 * a connection string from them and reads or writes them as XML or from a dictionary. It also
 * carries the live connection that MySqlAccess.connect assigns, plus an optional current
 * transaction; commandFactory attaches both to each new command.
 */
using System;
using System.Collections.Generic;
using talnoza.Data.DataAccess;
using System.Xml.Linq;
using System.Xml.Xsl;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace talnoza.Data.MysqlAdapter
{
    public class MySqlEngine : Engine
    {

        /// <summary>
        /// Passed to initEngine and written as the Name element of GetProperties; SetProperties
        /// does not read it back.
        /// </summary>
        private const string engineName = "MY_SQL";
        private string pHost = "localhost";
        private string puserName = "root";
        private string pPWD;
        private string pStringParameters = "";

        private uint pPort = 3306;

        /// <summary>
        /// When non-null, it is attached to every command that commandFactory creates.
        /// </summary>
        internal MySqlTransaction pcurrentTrans;
        /// <summary>
        /// Null until MySqlAccess.connect assigns a new connection.
        /// </summary>
        internal MySqlConnection connection;

        internal MySqlCommand commandFactory()
        {
            return commandFactory("");
        }

        /// <summary>
        /// The command has no parameters. It joins the current transaction only if one is set when
        /// the command is created.
        /// </summary>
        internal MySqlCommand commandFactory(string sql)
        {
            MySqlCommand tempCommand = new MySqlCommand();
            if( pcurrentTrans != null)
                tempCommand.Transaction = pcurrentTrans;


            tempCommand.Connection = connection;
            tempCommand.CommandText = sql;
            return tempCommand;
        }


        internal MySql.Data.MySqlClient.MySqlConnection ADONetConnection
        {
            get
            {
                return connection;
            }
        }


        public MySqlEngine()
        {
            // The constructors without a schema version pass version 1.
            this.initEngine(engineName, "", 1);
        }

        public MySqlEngine(string XMLSQLData)
        {
            this.initEngine(engineName, XMLSQLData, 1);
        }

        public MySqlEngine(string XMLSQLData, int SchemaVersion)
        {
            this.initEngine(engineName, XMLSQLData, SchemaVersion);
        }

        public string Host
        {
            set { this.pHost = value; }
            get { return this.pHost; }
        }

        public string userName
        {
            set { this.puserName = value; }
            get { return this.puserName; }
        }

        public string PWD
        {
            set { this.pPWD = value; }
            get { return this.pPWD; }
        }

        public int SSLMode { get; set; }

        public uint Port
        {
            set
            {
                pPort = value;
            }
            get {
                // A port of 0 is read as 3306 and written back, so the field also becomes 3306
                // after the first read.
                if (pPort == 0)
                    pPort = 3306;
                return pPort;
            }

        }

        public string StringParameters
        {
            set { this.pStringParameters = value; }
            get { return this.pStringParameters; }
        }

        /// <summary>
        /// Unlike MySqlAccess.connect, this includes Database from DefaultSchema and ignores
        /// StringParameters.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder();
                csb.Server = Host;
                csb.UserID = userName;
                csb.Password = PWD;
                csb.Port = Port;
                csb.Database = DefaultSchema;
                csb.AllowUserVariables = true;
                csb.SslMode = (MySqlSslMode)SSLMode;

                return csb.ConnectionString;
            }
        }

        /// <summary>
        /// Writes the same settings that SetProperties reads back, plus Name. Any exception yields
        /// null.
        /// </summary>
        public override string GetProperties()
        {
            try
            {

                XElement xml;

                xml = new XElement("Engine",
                            new XElement("Name", engineName),
                            new XElement("Host", this.Host),
                            new XElement("UserName", this.userName),
                            new XElement("Password", this.PWD),
                            new XElement("DefaultSchema", this.DefaultSchema),
                            new XElement("Port", this.Port),
                            new XElement("SSLMode", this.SSLMode)
                            );



                return xml.ToString();
            }
            catch (Exception)
            {

            }

            return null;
        }



        /// <summary>
        /// Establece las propiedades del AdoNetAdapter
        /// </summary>
        /// <param name="xml">estructura en XML que contiene los datos para el adaptador</param>
        public override void SetProperties(string xml)
        {
            XDocument xmlDoc;

            // Text containing '<' is parsed as XML; anything else is loaded as a file path or URI.
            // Parse and load errors happen outside the try block and reach the caller.
            if (xml.IndexOf("<") >= 0)
                xmlDoc = XDocument.Parse(xml);
            else
                xmlDoc = XDocument.Load(xml);
            // A missing element throws inside the try and is swallowed, so the fields set before
            // it keep their new values. For example, with no Port element, Host through
            // DefaultSchema change but Port and SSLMode do not. SSLMode is optional.
            try
            {

                this.Host = xmlDoc.Element("Engine").Element("Host").Value;
                this.userName = xmlDoc.Element("Engine").Element("UserName").Value;
                this.PWD = xmlDoc.Element("Engine").Element("Password").Value;
                this.DefaultSchema = xmlDoc.Element("Engine").Element("DefaultSchema").Value;
                this.Port = uint.Parse(xmlDoc.Element("Engine").Element("Port").Value);
                if (xmlDoc.Element("Engine").Element("SSLMode")!=null)
                    SSLMode = int.Parse(xmlDoc.Element("Engine").Element("SSLMode").Value);
            }
            catch (Exception)
            {

            }

        }


        /// <summary>
        ///  Muestra el diseñador asociado al adapter (ventana principal de configuración)
        /// </summary>
        public override bool ShowDesigner()
        {
            // Always throws, whatever the settings.
            throw new Exception("Not available in .Net");
        }

        /// <summary>
        /// Keys are optional and matched with the dictionary's own comparer; SSLMode cannot be set
        /// this way. A Port value that is not a valid uint throws from uint.Parse, and that
        /// exception is not caught.
        /// </summary>
        public override void FromDictionary(Dictionary<string, string> Dic)
        {
            if (Dic == null)
                return;

            if (Dic.ContainsKey("Host"))
                Host = Dic["Host"];
            if (Dic.ContainsKey("UserName"))
                userName = Dic["UserName"];
            if (Dic.ContainsKey("Password"))
                PWD = Dic["Password"];
            if (Dic.ContainsKey("DefaultSchema"))
                DefaultSchema = Dic["DefaultSchema"];
            if (Dic.ContainsKey("Port"))
                Port = uint.Parse(Dic["Port"]);
        }
    }
}
