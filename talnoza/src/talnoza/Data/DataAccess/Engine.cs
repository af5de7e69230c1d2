using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// A database engine: its name, default schema and the SQL commands it runs by id. Each
    /// adapter adds its connection settings.
    /// </summary>
    public abstract class Engine
    {
        public string Name { get; private set; }
        public string DefaultSchema { get; set; }
        public SQLDictionary SQLdictionary { get; } = new SQLDictionary();

        /// <summary>
        /// The SQL dictionary is XML whose elements carry an "id" attribute and the command as
        /// text, for example &lt;sql&gt;&lt;cmd id="users"&gt;SELECT * FROM tuser&lt;/cmd&gt;&lt;/sql&gt;.
        /// </summary>
        protected void initEngine(string name, string sqlDic, int version)
        {
            Name = name;
            if (string.IsNullOrWhiteSpace(sqlDic)) return;
            XDocument doc = sqlDic.IndexOf('<') >= 0 ? XDocument.Parse(sqlDic) : XDocument.Load(sqlDic);
            foreach (XElement command in doc.Root.Descendants())
                if (command.Attribute("id") != null)
                    SQLdictionary[command.Attribute("id").Value] = command.Value;
        }

        public abstract string ConnectionString { get; }
        public abstract string GetProperties();
        public abstract void SetProperties(string xml);
        public abstract bool ShowDesigner();
        public abstract void FromDictionary(Dictionary<string, string> Dic);
    }

    /// <summary>
    /// SQL commands by id; an unknown id reads as null.
    /// </summary>
    public class SQLDictionary : Dictionary<string, string>
    {
        public new string this[string id]
        {
            get { string sql; return TryGetValue(id, out sql) ? sql : null; }
            set { base[id] = value; }
        }
    }

    /// <summary>
    /// Named values for a command; strings bind as @name.
    /// </summary>
    public class Parameters : Dictionary<string, object>
    {
        public int count { get { return Count; } }
    }

    /// <summary>
    /// The last error of an access; adapters keep errors here instead of throwing.
    /// </summary>
    public class AccessException
    {
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// A user session opened with logIn.
    /// </summary>
    public class Session
    {
        public bool Close { get; set; }
        public DateTime LogIn { get; set; }
        public DateTime LastPing { get; set; }
        public string Token { get; set; }
        public int TokenKey { get; set; }
    }

    /// <summary>
    /// A connection to an engine: sessions and the definition, manipulation and query objects.
    /// </summary>
    public interface Access
    {
        Engine Engine { get; }
        AccessException LastException { get; }
        Session Session { get; }
        bool UseHashMD5Unicode { get; set; }
        bool connect(object engine);
        bool disconnect();
        bool logIn(string userid, string password, string ip);
        string logIn(string IdSession);
        bool logOut();
        bool setDB(string name);
        object getDataDefinition();
        object getDataManipulation();
        object getDataQuery();
    }

    public interface Definition
    {
        bool createDatabase(string name);
    }

    public interface Manipulation
    {
        bool load(DataModel.Entity entidad, int sys_pk);
        bool load(DataModel.Entity entidad, string guid_or_expr);
        bool save(DataModel.Entity entidad);
        bool save(DataModel.Entity entidad, int lockid);
        bool delete(string tablename, int sys_pk);
        bool remove(string tablename, int sys_pk);
        bool TransactionInProgress();
        bool begin();
        bool commit();
        bool rollback();
        int lockEntity(string tablename, int sys_pk);
        bool freeEntity(int lockID);
        bool checkLock(int lockid, string table);
    }

    public interface Query
    {
        object scalar(string idcmd, Parameters pars);
        object datatable(string idcmd, Parameters pars);
        int execute(string idcmd, Parameters pcol);
    }
}
