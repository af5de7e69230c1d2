/*
 * Static helpers over a connection repository and a database layer. Qualified names take the form
 * "Connection@Application", with an optional "repository/" prefix. With a slash, the part before
 * it picks a named repository set and the part after it is the engine name; without one, the local
 * repository is used. The schema and connection methods first obtain a connection set through
 * GetConnectionSet, then add, delete or list connections and applications in it. Connection
 * attributes move as a dictionary that is turned into flat XML and back, with the key "Engine"
 * stored as "Name". The other methods forward to a Database or Caltafen, turning parameter
 * dictionaries into Record objects through ObjectToRecord.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Security.Cryptography;
using System.Collections;
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Connections;
using talnoza.DMA;

namespace Caltafen.DBR
{
	using Caltafen = talnoza.API.DB.Caltafen;

	/// <summary>
	/// All members are static and the class keeps no fields; the only shared state it touches is
	/// the static Caltafen.UseHashMD5Unicode flag.
	/// </summary>
	public class Connection
	{
		// Gestión estándar -----------------------------------------------------------------------
		public static string GetSessionId(Database db)
		{		
			// The cast throws InvalidCastException if GetAccess returns something other than an
			// Access.
			return ((Access)db.GetAccess()).Session.Token;
		}

		public static object GetConnectionSet(string qName)
		{
			if (String.IsNullOrWhiteSpace(qName))
				throw new System.Exception("No se ha especificado el nombre cualificado (QName) de la conexión");

			// Any name without '@' is rejected here, even one that has a repository prefix, so
			// callers that accept bare application names add "@" before calling.
			if (qName.IndexOf('@')<0)
				throw new System.Exception("El nombre cualificado (QName) "+qName+" no es válido, debe tener la forma NombreConexión@GrupoAplicación");

			// Only the segment before the first '/' names the repository, so "repo/Main@Sales"
			// opens "repo". Without a slash, the rest of qName plays no part in picking the set.
			if (qName.IndexOf('/')>=0){
				return Manager.InitiDBISet(qName.Split('/')[0]);			
			}else
				return Manager.initLocalISet(CnnRepo.ConnectionsRepository);
		}

		// Gestión de Schemas --------------------------------------------------------------------
		public static IDictionary<string, object> ConnectionInfo(string qName)
		{
			IConnectionSet _cS;
			
			// GetConnectionSet throws on a blank name or a missing '@' before the null check below
			// is reached.
			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");
			
			string engineName=qName;
			// Split takes only the second segment, so "a/b/c" gives the engine name "b".
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}

			Engine engine=_cS.NewEngine(engineName);
			string xml=engine.GetProperties();
			// Blank properties give null, which ConnectionExist reads as "does not exist".
			if(String.IsNullOrWhiteSpace(xml)) return null;
			
			IDictionary<String, Object> dic=CreateDicFromXMLElementData(xml);
			// Reverses the rename done in CreateConnection, so callers see the key "Engine" again.
			if (dic.ContainsKey("Name")){ dic["Engine"]=dic["Name"]; dic.Remove("Name");}
			return dic;
		}
		/// <summary>
		/// LoadXml throws XmlException on malformed input. Only the direct child elements of the
		/// root are read.
		/// </summary>
		private static IDictionary<String, Object> CreateDicFromXMLElementData(string xml){
			Dictionary<String, Object> d=new Dictionary<String,Object>();
			XmlDocument doc=new XmlDocument();
			doc.LoadXml(xml);
			
			if (doc.DocumentElement!=null) CreateDicFromXMLElementData(doc.DocumentElement, d);

			return d;
		}

		// Convierte los nodos hijos de tipo elemento de un XmlElement en una coleccion de pares Key/Value
		// con el nombre del nodo y su texto interior
		private static void CreateDicFromXMLElementData(XmlElement node, Dictionary<String, Object> dic)
		{
			foreach (XmlNode a in node.ChildNodes)
			{
				if (a.NodeType != XmlNodeType.Element) 
					continue; 
				else
				{
					// A repeated element name overwrites the earlier value. A nested element
					// yields its concatenated text, so <A><B>1</B><C>2</C></A> gives A = "12".
					// Every value is a string.
					dic[a.Name]=a.InnerText;
				}
			}
		}

		// ------------------------------------------------------------ CreateSchema
		public static void CreateSchema(String qName, Object info, Boolean cnnDefault, string SQLDic)
		{
			// CreateConnection renames "Engine" to "Name" in the same info dictionary, so that
			// dictionary has changed by the time it is read again below.
			CreateConnection(qName, info, cnnDefault, SQLDic);

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			string engineName=qName;
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}			
			
			Access access=_cS.NewAccess(engineName);
			Definition _Def;
			_Def=(Definition)access.getDataDefinition();

			IDictionary<string, object> attr=(IDictionary<string, object>)info;
			// A null DefaultSchema value is passed as an empty string.
			_Def.createDatabase((attr["DefaultSchema"]??"").ToString());

			// Raises any exception left on the access by createDatabase. If none was stored, the
			// method ends normally.
			raiseException(access);
		}

		#region raiseException
		private static void raiseException(Access _Access){
			// Throws only when the access, its LastException and the inner Exception are all
			// non-null; otherwise it returns silently.
			if (_Access!=null)
				if(_Access.LastException!=null)
					if (_Access.LastException.Exception!=null)
						throw _Access.LastException.Exception;
		}
		#endregion

		/// <summary>
		/// Keys become element names and values are written as escaped text, so a key that is not
		/// a valid XML name gives XML that CreateDicFromXMLElementData cannot load. Empty or null
		/// input gives
		/// "&lt;Engine&gt;\r\n&lt;/Engine&gt;".
		/// </summary>
		private static string DicToXMLEngine(IDictionary<string, object> dic){
			string r="";
			// Elements follow the dictionary's enumeration order. {"Host":"a&b"} gives
			// "<Engine>\r\n<Host>a&amp;b</Host>\r\n</Engine>".
			if (dic!=null) foreach(KeyValuePair<string, object> kv in dic)
			{
				r+="<"+kv.Key+">";
				// A null value becomes an empty element.
				r+=System.Security.SecurityElement.Escape((kv.Value??"").ToString());
				r+="</"+kv.Key+">\r\n";
			}
			r="<Engine>\r\n"+r+"</Engine>";
			return r;
		}

		// ---------------------------------------------------------------- CreateConnection
		public static void CreateConnection(String qName, Object info, Boolean cnnDefault, string SQLDic)
		{
			// A null info returns before the repository is touched, so nothing is stored and no
			// error is raised.
			if (info!=null){	//Si info=null no hay nada por hacer
				if (!(info is IDictionary<string, object>)) 
					throw new System.Exception("El objeto de parámetros no es del tipo esperado");
			}else
				return;		//El objeto info es null nada que insertar

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");

			// The engine name is the part after the first '/' whenever one is present, else the
			// whole QName. For "repo/Main@Sales" this gives "Main@Sales".
			string fileQName=(qName.IndexOf('/')>=0)?qName.Split('/')[1]:qName;
			// GetConnectionSet only checked the whole name, so "a@b/Main" passes there but fails
			// here because "Main" has no '@'.
			if (fileQName.IndexOf('@')<0) throw new System.Exception("El nombre cualificado no es válido");

			string apl="";
			string cnn="";
			try{
				// With "Main@Sales@X", cnn is "Main", apl is "Sales" and the rest is ignored.
				// "@Sales" gives an empty cnn. The catch turns every failure in this block into
				// one generic message.
				apl=fileQName.Split('@')[1];
				cnn=fileQName.Split('@')[0];
				if (String.IsNullOrWhiteSpace(apl) || String.IsNullOrWhiteSpace(cnn)) throw new System.Exception("QName invalid");
			}catch(System.Exception){
				throw new System.Exception("Nombre cualificado incorrecto o mal formado");
			}

			IDictionary<string, object> attr=(IDictionary<string, object>)info;
			// This changes the caller's own dictionary: after the call, "Engine" has become
			// "Name".
			if (attr.ContainsKey("Engine")){attr["Name"]=attr["Engine"]; attr.Remove("Engine");}
			if (!attr.ContainsKey("Name")) throw new System.Exception("Debe indicar el atributo 'Engine'");

			// The whole attribute set, Name included, is turned into XML and passed through
			// EncryptBase64 before storage. The Name value is also passed on its own.
			_cS.AddConnection(apl, cnn, cnnDefault, (attr["Name"]??"").ToString(), talnoza.Connections.Adapters.AdaptersManager.EncryptBase64(DicToXMLEngine(attr)), SQLDic);
		}

		// ------------------------------------------------------------- DeleteConnection
		public static void DeleteConnection(String qName)
		{
			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");
			
			string engineName=qName;
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}

			try{
				// Any failure is replaced by a generic message and the original exception is
				// discarded.
				_cS.DelConnection(engineName);
			}catch (System.Exception){
				throw new System.Exception("No se pudo eliminar la conexión");
			}
		}

		// ---------------------------------------------------------- ExisteConnection
		public static bool ConnectionExist(String qName)
		{
			try{
				// Returns true only when the engine reports non-blank properties. Any exception,
				// including an invalid name or a missing repository, yields false.
				return (ConnectionInfo(qName)!=null);
			}catch (System.Exception){
				return false;
			}
		}

		// ------------------------------------------------------------- AddApplication
		public static void AddApplication(string qName)
		{
			// A bare application name such as "Sales" becomes "@Sales", so it passes
			// GetConnectionSet's check and goes to the local repository.
			if (qName.IndexOf('@')<0) qName="@"+qName;

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");

			string engineName=qName;
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}			

			// The part after '/' is checked again, since the prefix added above may sit before the
			// slash.
			if (engineName.IndexOf('@')<0) engineName="@"+engineName;
			// A lone "@" means no application was given.
			if (engineName=="@") throw new System.Exception("El nombre de aplicación indicado no es válido o no ha completado la expresión después del símbolo '@'");

			// Only the text after the first '@' is passed, so "Main@Sales" adds the application
			// "Sales" and the connection part is ignored.
			_cS.AddApplication(engineName.Split('@')[1], null);
		}

		// ------------------------------------------------------------- DelApplication
		public static void DelApplication(string qName)
		{
			if (qName.IndexOf('@')<0) qName="@"+qName;

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");
			
			string engineName=qName;
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}

			if (engineName.IndexOf('@')<0) engineName="@"+engineName;
			if (engineName=="@") throw new System.Exception("El nombre de aplicación indicado no es válido o no ha completado la expresión después del símbolo '@'");

			try{
				// As in DeleteConnection, the original error is dropped in favour of a generic
				// message.
				_cS.DelApplication(engineName.Split('@')[1]);
			}catch (System.Exception){
				throw new System.Exception("No se pudo eliminar la aplicación");
			}			
		}

		// ------------------------------------------------------------- Apps
		public static IList<Object> Applications(string qName){			
			List<Object> lst=new List<object>();

			// A QName such as "Main@Sales" with no '/' gets "/" put before it, so GetConnectionSet
			// takes the repository branch with the empty name before the slash. A QName that is empty,
			// "*" or blank becomes "@" so the '@' check in GetConnectionSet passes.
			if (qName.IndexOf('@')>0 && qName.IndexOf('/')<0) qName="/"+qName;
			if (String.IsNullOrWhiteSpace(qName) || qName.Trim()=="*") qName="@";

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);			
			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");
						
			// Beyond choosing the repository, qName has no effect here; every application in the
			// set is listed.
			lst.AddRange(_cS.Applications());
			return lst;
		}

		// ------------------------------------------------------------- Cnns
		public static IList<Object> Connections(string qName)
		{
			List<Object> lst=new List<object>();

			// Same normalisation as AddApplication, so "Sales" lists the connections of
			// application "Sales".
			if (qName.IndexOf('@')<0) qName="@"+qName;

			IConnectionSet _cS;

			_cS=(IConnectionSet)GetConnectionSet(qName);

			if (_cS==null)
				throw new System.Exception("No se pudo acceder al repositorio de conexiones indicado");
			
			string engineName=qName;
			if (qName.IndexOf('/')>=0){
				engineName=qName.Split('/')[1];
			}

			if (engineName.IndexOf('@')<0) engineName="@"+engineName;
			if (engineName=="@") throw new System.Exception("El nombre de aplicación indicado no es válido o no ha completado la expresión después del símbolo '@'");
						
			// Only the application part after '@' is used.
			lst.AddRange(_cS.Connections(engineName.Split('@')[1]));
			return lst;
		}



		#region impl

		/// <summary>
		/// Returns a plain Database with no login. The entity methods below accept only a Caltafen,
		/// which Login returns.
		/// </summary>
		public static Database Open(string qname)	{
			return new Database(qname);
		}

		public static void SetUseHashMD5Unicode(bool v){
			// This is a static flag, so it affects every Caltafen created afterwards in the
			// process.
			Caltafen.UseHashMD5Unicode=v;		
		}

		public static Database Login(string qname, string user, string pwd){
			return new Caltafen(qname, user, pwd);
		}

		public static Database Login(string qname, string idses){
			return new Caltafen(qname, idses);
		}

		public static void Logout(Object db){
			// Throws if db is null or not a Caltafen.
			Caltafen d=ObjectToDKDB(db);
			d.Logout();
		}

		public static void Close(Database db){
			db.Close();
		}

		public static void BeginTrans(Database db)
		{
			db.BeginTrans();
		}

		public static void RollBack(Database db)
		{
			db.RollBack();
		}

		public static void Commit(Database db)
		{
			db.Commit();
		}

		public static bool IsOpen(Database db)
		{
			return db.IsOpen;
		}

		public static bool isTransInProg(Database db)	{
			return db.IsTransactionInProgress;
		}

		public static string FullQname(Database db)	{
			return db.FullQName;
		}

		public static string RelativeQname(Database db)	{
			return db.RelativeQName;
		}

		public static string BaseQname(Database db)	{
			return db.BaseQName;
		}

		public static int Execute(Database db, string sql, object p)	{
			// A null p is passed on as a null Record.
			return db.Execute(sql, ObjectToRecord(p));
		}

		public static System.Data.DataTable GetTable(Database db, string sql, object p){
			return db.GetTable(sql, ObjectToRecord(p));
		}

		public static object GetList(Database db, string sql, object p)
		{
			return db.GetList(sql, ObjectToRecord(p));
		}

		public static  Record ObjectToRecord(Object p)
		{
			// A null input gives null. A string-keyed dictionary becomes a new Record filled
			// through AddFrom. Any other type throws.
			Record r=null;
			if(p!=null){
				if (!(p is IDictionary<string, object>)) 
					throw new System.Exception("El objeto de parámetros no es del tipo esperado");
				r=new Record();
				r.AddFrom((IDictionary<string, object>)p);
			}
			return r;
		}

		public static string GetStr(Database db, string sql, object p){
			return db.GetStr(sql, ObjectToRecord(p));
		}

		public static decimal GetNum(Database db, string sql, object p){
			return db.GetDecimal(sql, ObjectToRecord(p));
		}

		public static object GetScalar(Database db, string sql, object p){
			return db.GetScalar(sql, ObjectToRecord(p));
		}

		public static IDictionary<string, object> GetRecord(Database db, string sql, object p)
		{
			return db.GetRecord(sql, ObjectToRecord(p));
		}

		public static void Update(Database db, string table, object data, string where, object p){
			// The column values and the where-clause parameters are converted separately, and
			// either may be null.
			db.Update(table, ObjectToRecord(data), where, ObjectToRecord(p));
		}

		public static void Insert(Database db, string table, object p)
		{
			db.Insert(table, ObjectToRecord(p));
		}

		public static void Delete(Database db, string table, string where, object p)
		{
			db.Delete(table, where, ObjectToRecord(p));
		}


		// -------------------------------------------------------------------
		// CaltaFen
		// -------------------------------------------------------------------

		private static Caltafen ObjectToDKDB(Object db){
			// Each entity method goes through this check, so a Database opened with Open is
			// rejected here.
			if(db==null) throw new System.Exception("El objeto de conexión es null");
			if (!(db is Caltafen)) throw new System.Exception("La conexión no es del tipo esperado");
			return (Caltafen)db;
		}

		public static void Erase(Object db, string entity, int pk){
			Caltafen d=ObjectToDKDB(db);			
			d.Erase(entity, pk);
		}

		public static IDictionary<string, object> GetEntity(Object db, string entity, int pk)
		{
			Caltafen d=ObjectToDKDB(db);			
			return d.Get(entity, pk);
		}

		public static IDictionary<string, object> GetEntity(Object db, string entity, string guid)
		{
			Caltafen d=ObjectToDKDB(db);			
			return d.Get(entity, guid);
		}

		public static IDictionary<string, object> GetEntity(Object db, string entity, string where, Object p)
		{
			Caltafen d=ObjectToDKDB(db);			
			return d.Get(entity, where, ObjectToRecord(p));
		}

		public static void SaveEntity(Object db, string entity, Object data)
		{
			Caltafen d=ObjectToDKDB(db);	
			d.Save(entity, ObjectToRecord(data));
		}

		public static object SaveEntityEx(Object db, string entity, Object data)
		{
			Caltafen d=ObjectToDKDB(db);	
			Record r=ObjectToRecord(data);
			// Returns the Record that was given to Save rather than the caller's dictionary, so
			// the caller sees whatever the Record holds after saving. A null data returns null.
			d.Save(entity, r);
			return r;
		}

		public static bool LockValid(Object db, string entity, int lockId)
		{
			Caltafen d=ObjectToDKDB(db);	
			return d.IsValidLock(entity, lockId); 
		}

		public static int LockEntity(Object db, string entity, int pk)
		{
			Caltafen d=ObjectToDKDB(db);	
			// The int returned is the kind of id that LockValid and UnLockEntity take.
			return d.Lock(entity, pk);
		}

		public static bool UnLockEntity(Object db, int lockid)
		{
			Caltafen d=ObjectToDKDB(db);	
			return d.Unlock(lockid);
		}
		#endregion impl
	}
}
