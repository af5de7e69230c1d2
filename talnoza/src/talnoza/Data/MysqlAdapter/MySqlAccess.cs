/*
 * Opens a MySQL connection from a MySqlEngine's settings, checks user credentials against tuser by
 * password hash, keeps the login as a row in sys_session, and hands out definition, manipulation
 * and query helpers bound to itself. connect must succeed before any other method, because they
 * all run commands on pEngine.connection. logIn creates or resumes the single pSession that ping
 * and logOut later use. Most failures store their exception in LastException and return false or
 * null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using talnoza.Data.DataAccess;
using System.Data;
using System.Security.Cryptography;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace talnoza.Data.MysqlAdapter
{
    public class MySqlAccess : talnoza.Data.DataAccess.Access
    {
        /// <summary>
        /// Null until connect assigns it, so every method that runs a command depends on connect
        /// having been called first.
        /// </summary>
        private MySqlEngine pEngine = null;
        /// <summary>
        /// Created once in the constructor; each failure overwrites its Exception, so only the
        /// latest error is kept.
        /// </summary>
        private AccessException pLastException = null;
        /// <summary>
        /// Null means there is no active session. It is set by either logIn and cleared by connect,
        /// disconnect, logOut and at the start of both logIn overloads.
        /// </summary>
        private Session pSession = null;

        public Engine Engine
        {
            get { return pEngine; }
        }

        public MySqlEngine DBEngine { get { return pEngine; } }
        public AccessException LastException 
        {
            get
            {
                return pLastException;
            }
        }

        public MySqlAccess()
        {
           
            pLastException = new AccessException();
        }
      

        /// <summary>
        /// Conexión activa validada
        /// </summary>
        public Session Session
        {
            get
            {
                return pSession;
            }
        }


        /// <summary>
        /// Establece conexión con el motor de datos
        /// </summary>
        /// <param name="engine">El motor al cúal establecer conexión</param>
        /// <returns>True si existe coneción con el motor; de lo contrario false</returns>
        public bool connect(object engine)
        {
            // Drops any earlier session, so after reconnecting the caller must log in again.
            pSession = null;

            // An argument that is not a MySqlEngine throws InvalidCastException here rather than
            // returning false.
            pEngine = (MySqlEngine)engine;
            pEngine.connection = new MySqlConnection();



            MySqlConnectionStringBuilder csb;

            // A null or empty StringParameters starts from an empty builder. Otherwise it is
            // parsed as a base connection string, and the fields set below replace the same keys
            // in it. For example, "Server=a;Database=b" keeps Database b but takes the server from
            // Host.
            if(pEngine.StringParameters=="" || pEngine.StringParameters==null)
                csb = new MySqlConnectionStringBuilder();
            else
                csb = new MySqlConnectionStringBuilder(pEngine.StringParameters);

            csb.UserID = pEngine.userName;
            csb.Password = pEngine.PWD;
            csb.Server = pEngine.Host;
            csb.Port = pEngine.Port;
            // The integer is cast straight to the enum's underlying value, with no range check.
            csb.SslMode = (MySqlSslMode)pEngine.SSLMode;
            // Lets SQL text use @variables that are not command parameters; without it the
            // connector rejects them as undefined parameters.
            csb.AllowUserVariables = true;
 
           
            pEngine.connection.ConnectionString = csb.ConnectionString;

            try
            {
                // If Open fails, the new connection object stays assigned and the error is
                // recorded.
                pEngine.connection.Open();
            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cierra y destruye la conexión con el motor al cuál fue conectado.
        /// </summary>
        /// <returns>True en caso de que la conexión se cierre correctamente; de lo contrario false.</returns>
        public bool disconnect()
        {

            // If connect was never called, pEngine is null; the NullReferenceException is caught
            // and false is returned.
            try
            {
                pEngine.connection.Close();
                // This clears only the local session. The sys_session row is not marked deleted,
                // so its token can still be resumed with logIn(string).
                pSession = null;

            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Envía credenciales para establecer session al motor de datos
        /// </summary>
        /// <param name="userid">Userid del usuario</param>
        /// <param name="password">Contraseña del usuario</param>
        /// <param name="ip">ip de la aplicación que usa el adaptador , ipv4</param>
        /// <returns>true si las credenciales son aceptadas por el servidor; de lo contrario false</returns>
        public bool logIn(string userid, string password, string ip)
        {
            Int32 iuser = 0;
            MySqlCommand comm = new MySqlCommand();
            // The 36-character GUID text loses its four hyphens, leaving 32 lowercase hex
            // characters, so Substring keeps all of them.
            string TokenUnique = Guid.NewGuid().ToString().Replace("-", "").ToLower().Substring(0,32);

            //Boorramos objeto session
            pSession = null;

            MySqlDataReader reader;
            // Chooses the pwd column with a UTF-16 hash or the pwdmd5 column with an ASCII hash.
            // Both sides are compared in lowercase, as is the userid. A null userid or password
            // throws and is not caught.
            if(UseHashMD5Unicode)
                reader = getReader("SELECT sys_pk FROM tuser WHERE LOWER(userid)=@userid AND LOWER(pwd)=@pwd;",
                    new MySqlParameter("@userid", userid.ToLower()),
                    new MySqlParameter("@pwd", hashMD5Unicode(password).ToLower()));
            else
                reader = getReader("SELECT sys_pk FROM tuser WHERE LOWER(userid)=@userid AND LOWER(pwdmd5)=@pwd;",
                    new MySqlParameter("@userid", userid.ToLower()),
                    new MySqlParameter("@pwd", hashMD5(password).ToLower()));

            // A null reader means getReader has already recorded the error.
            if (reader == null)
                return false;

            if (!reader.HasRows)
            {
                reader.Close();
                return false;
            }


            // Only the first matching row is used.
            reader.Read();
            iuser = reader.GetInt32(0);
            // The reader must be closed before the next command on the same connection can run.
            reader.Close();

        



            comm.Connection = this.pEngine.connection;

            // Marks every open session of this user as deleted, so only the session inserted below
            // remains live. iuser is an Int32, so the concatenated text is only digits and an
            // optional sign.
            comm.CommandText = "UPDATE sys_session SET sys_deleted=1 WHERE iuser=" + iuser.ToString()+ " AND (sys_deleted) IS NULL;";

            try
            {
                comm.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }


            // The command is reused; its parameter collection was empty up to here. sys_timestamp
            // starts equal to the creation time, and ping advances it later.
            comm.CommandText = @"INSERT INTO sys_session (sys_guid,sys_dtcreated,sys_timestamp,sys_recver,iuser,clientinfo) 
                                VALUES(@guid,NOW(),NOW(),0," + iuser.ToString() + ",@ip);";
            comm.Parameters.AddWithValue("@guid", TokenUnique);
            comm.Parameters.AddWithValue("@ip", ip);
            try
            {
                int rows = comm.ExecuteNonQuery();

                if (rows < 1)
                {
                    pLastException.Exception = new Exception("No se logró iniciar sesión");
                    return false;
                }

                pSession = new Session();
                pSession.Close = false;
                pSession.LogIn = DateTime.Now;
                pSession.Token = TokenUnique;
                // TokenKey is the auto-increment key of the inserted sys_session row.
                pSession.TokenKey = Convert.ToInt32(comm.LastInsertedId);
                // LastPing and LogIn use the client clock, while the row uses the server's NOW().
                pSession.LastPing = pSession.LogIn;

                return true;

            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }




        }


        /// <summary>
        /// Resumes an existing session from its token. It reads the live row joined to its user,
        /// rebuilds pSession from it, then pings. It returns the userid, or null if the token is
        /// not found or an error occurs.
        /// </summary>
        public string logIn(string IdSession)
        {
            pSession = null;

            string resultUserid = null;

            // A row counts as live when sys_deleted is NULL or 0.
            MySqlDataReader reader = getReader("SELECT s.sys_pk,s.sys_timestamp,s.sys_dtcreated,t.userid FROM sys_session s inner join tuser t on s.iuser=t.sys_pk WHERE s.sys_guid=@guid and ifnull(s.sys_deleted,0)=0;",
                new MySqlParameter("@guid", IdSession));
            
            try
            {
                if (reader == null)
                    return null;

                if (!reader.HasRows)
                {
                    reader.Close();
                    return null;
                }

                reader.Read();

                pSession = new Session();
                pSession.Close = false;
                pSession.Token = IdSession;
                // These unboxing casts need the exact runtime types Int32, DateTime and string.
                // Any other column type throws InvalidCastException, which the catch turns into a
                // null result.
                pSession.TokenKey = (Int32)reader.GetValue(0);
                pSession.LastPing = (DateTime)reader.GetValue(1);
                pSession.LogIn = (DateTime)reader.GetValue(2);
                resultUserid = (string)reader.GetValue(3);
                reader.Close();
                // The ping result is ignored, so the userid is returned even if refreshing the
                // timestamp fails.
                this.ping();
            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                if (!reader.IsClosed) reader.Close();
                return null;
            }
            


            return resultUserid;
        }


        /// <summary>
        /// Encoding.ASCII turns each non-ASCII character into '?' before hashing, so "ñ" hashes the
        /// same as "?". The result is 32 lowercase hex characters.
        /// </summary>
        private string hashMD5(string v)
        {
            MD5 md5 = MD5.Create();
            
            byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(v));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString().ToLower();
        }
        /// <summary>
        /// Encoding.Unicode is UTF-16LE with two bytes per character, so "a" is hashed as bytes 61
        /// 00 and gives a different hash than hashMD5("a").
        /// </summary>
        private string hashMD5Unicode(string v)
        {
            MD5 md5 = MD5.Create();
            
            byte[] hash = md5.ComputeHash(Encoding.Unicode.GetBytes(v));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString().ToLower();
        }

       
        /// <summary>
        /// Realiza consultas SQL y obtiene un Reader del Adonet
        /// </summary>
        /// <param name="sql">instrucción SQL</param>
        /// <param name="parameters">parámetros de la instrucción SQL</param>
        /// <returns>DataReader del ADONet</returns>
        private MySqlDataReader getReader(string sql, params MySqlParameter[] parameters)
        {
            //reintentos para abrir el reader... necesario por el problema de MARS
            MySqlDataReader resultReader = null;
            MySqlCommand comm = new MySqlCommand();
            Boolean success = true;
            int iSleep = 100;
            

            // The connection is used as connect left it. No transaction is attached, unlike
            // commands from MySqlEngine.commandFactory.
            comm.Connection = this.pEngine.connection;
            comm.CommandText = sql;
            if (parameters != null)
                comm.Parameters.AddRange(parameters);



            // Other failures are retried, with waits of 100 ms, 1 s, 10 s and then 100 s. After
            // the fourth failure iSleep is 100000, which is above 10000, so the method gives up
            // after about 111 seconds of sleeping.
            do
            {
                try
                {
                    success = true;
                    resultReader = comm.ExecuteReader();
          
                }
                catch (Exception x)
                {
                    success = false;
                    // A server error, such as bad SQL or a missing table, fails again on a retry:
                    // it is kept as it is and returned at once.
                    if (x is MySqlException && ((MySqlException)x).Number > 0)
                    {
                        this.pLastException.Exception = x;
                        return null;
                    }
                    // Reached for exceptions that are not MySqlException, or that have Number 0;
                    // these are treated as possibly transient, such as another reader still open
                    // on the connection.
                    System.Threading.Thread.Sleep(iSleep);
                    if (iSleep <= 10000)
                        iSleep *= 10;
                    else
                    {
                        this.pLastException.Exception = new Exception("Error al intentar abrir el Reader [MySQL no soporta MARS]", x);
                        return null;
                    }
                }

            }
            while (!success);
            // The caller owns the returned reader and must close it, or later commands on this
            // connection fail.
            return resultReader;
        }

        /// <summary>
        /// Cierra secion establecida con el servidor
        /// </summary>
        /// <returns>true en caso de escpnrse correctamente; de lo contrario false</returns>
        public bool logOut()
        {
            if (this.pSession == null)
            {
                this.pLastException.Exception = new Exception("No se logró cerrar la conexión, no existe sesión activa");
                return false;
            }

            MySqlCommand comm = new MySqlCommand("UPDATE sys_session SET sys_deleted=1 WHERE sys_guid=@guid AND (sys_deleted) IS NULL;", this.pEngine.connection);
            comm.Parameters.AddWithValue("@guid", this.pSession.Token);
            // The session is cleared before the update runs, so even a failed logout leaves no
            // local session, and a second call reports that there is none.
            this.pSession = null;
            
            try
            {
                // Zero rows means the token's row was already deleted or does not exist.
                if (comm.ExecuteNonQuery() < 1)
                {
                    this.pLastException.Exception = new Exception("No se logró cerrar la conexión activa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }

            return true;
        
        }


        /// <summary>
        /// Actualiza la marca de tiempo de la sesión activa en el servidor.
        /// </summary>
        /// <returns>true si la sesión se actualizó; de lo contrario false</returns>
        public bool ping()
        {
            if (this.pSession == null)
            {
                this.pLastException.Exception = new Exception("No existe sesión activa valida");
                return false;
            }

            // Only rows whose sys_deleted is NULL are refreshed.
            MySqlCommand comm = new MySqlCommand("UPDATE sys_session SET sys_timestamp=NOW() WHERE sys_guid=@guid AND (sys_deleted) IS NULL;", this.pEngine.connection);
            comm.Parameters.AddWithValue("@guid", this.pSession.Token);

            try
            {
                if (comm.ExecuteNonQuery() < 1)
                {
                    this.pLastException.Exception = new Exception("No se logró establecer comunicacion con el servidor, intentelo más tarde.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                pLastException.Exception = ex;
                return false;
            }

            // Updated only after the server row changed, using the client clock.
            pSession.LastPing = System.DateTime.Now;

            return true;
        }

      

        /// <summary>
        /// Cambiar la base de datos
        /// </summary>
        public bool setDB(string name)
        {
            try
            {
                // Switches the default database of the open connection for all later commands on
                // it.
                pEngine.connection.ChangeDatabase(name);
            }
            catch (Exception ex)
            {
                this.LastException.Exception = ex;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Regresa un objeto para operación de Definición
        /// </summary>
        public object getDataDefinition()
        {
           // Each call returns a new helper that shares this access object and its connection; the
           // caller must cast the returned object.
           MySqlDefinition df = new MySqlDefinition();

           df.ThisAccess = this;

           return df;
        }

     
        /// <summary>
        /// Regresa objeto para operacion de manipulación
        /// </summary>
        public object getDataManipulation()
        {
            MySqlManipulation mp = new MySqlManipulation();
            mp.ThisAccess = this;

            return mp;
        }


       
        /// <summary>
        /// Regresa objeto para operación de Query
        /// </summary>
        public object getDataQuery()
        {
            MySqlQuery q =new MySqlQuery();

            q.ThisAccess = this;
            return q;  
        }

        /// <summary>
        /// Defaults to false, which selects the ASCII hash and the pwdmd5 column; it must be set
        /// before calling logIn(userid, password, ip).
        /// </summary>
        public bool UseHashMD5Unicode { get; set; }
    }
}
