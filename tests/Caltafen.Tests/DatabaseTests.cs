/*
 * Exercises the Caltafen.DBR Connection API against a live MySQL-compatible server, both directly
 * and through scripts. Server settings come from the CALTAFEN_DB_* environment variables, with
 * local defaults. The tests that call Connection directly first point
 * CnnRepo.ConnectionsRepository at a file in a fresh folder, so the connections they register stay
 * separate. A typical path goes from a qualified name registered in the repository, to a handle
 * from Open or Login, through queries, entity saves and row locks, and ends with Close or Logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Caltafen.DBR;
using MySql.Data.MySqlClient;
using talnoza.API.DB;
using talnoza.Connections;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// The database library against the MariaDB server that tests/run starts; host, port, user
    /// and password come from CALTAFEN_DB_*.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// The fallback applies only when the variable is absent; an empty value is kept as it is.
        /// </summary>
        static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        /// <summary>
        /// This is the description dictionary passed to CreateSchema and CreateConnection. Port is
        /// passed as text here, while the script in RepositoryThroughAScript sets it as a number.
        /// </summary>
        static Dictionary<string, object> Info(string schema) => new Dictionary<string, object>
        {
            { "Engine", "MY_SQL" }, { "Host", Env("CALTAFEN_DB_HOST", "127.0.0.1") }, { "Port", Env("CALTAFEN_DB_PORT", "3306") },
            { "UserName", Env("CALTAFEN_DB_USER", "caltafen") }, { "Password", Env("CALTAFEN_DB_PASSWORD", "caltafen") }, { "DefaultSchema", schema }
        };

        /// <summary>
        /// A fresh schema made by CreateSchema, registered as Rules@Tests in a repository of the test's own.
        /// </summary>
        static string NewSchema(string schema)
        {
            CnnRepo.ConnectionsRepository = Path.Combine(Run.Folder(), "connections.xml");
            var info = Info("");
            // The connection names no default schema, since the target schema is dropped first so
            // that CreateSchema starts from nothing. The schema name is joined into the statement
            // text, and the callers pass fixed literal names.
            using (var c = new MySqlConnection("Server=" + info["Host"] + ";Port=" + info["Port"] + ";Uid=" + info["UserName"] + ";Pwd=" + info["Password"] + ";SslMode=None"))
            {
                c.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS " + schema, c).ExecuteNonQuery();
            }
            // The qualified name is returned rather than the schema name, because callers open or
            // log in by that name.
            Connection.CreateSchema("Rules@Tests", Info(schema), true, "");
            return "Rules@Tests";
        }

        /// <summary>
        /// Arguments alternate key and value: Rec("id", 1m, "name", "Ana") gives id→1 and name→Ana.
        /// Keys ignore case, so NAME and name reach the same entry. An odd number of arguments
        /// makes kv[i + 1] run past the end of the array and throw.
        /// </summary>
        static Dictionary<string, object> Rec(params object[] kv)
        {
            var r = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < kv.Length; i += 2) r[(string)kv[i]] = kv[i + 1];
            return r;
        }

        /// <summary>
        /// The script loads CaltafenDBR.dll and Caltafen.Functions.dll and maps their methods to
        /// script names. It then registers Main@Sales, reads the connection back, lists it and
        /// deletes it. connection_exist gives 1 before the delete and 0 after it. The applications
        /// and connections lists are counted as 2, 2 and 1. Creating the connection under the bare
        /// name Main fails, and catch stores the message through last_error.
        /// </summary>
        [Fact]
        public void RepositoryThroughAScript()
        {
            var output = Run.DklScript(@"r
{
  #!
  ref lib = _import_library(""CaltafenDBR.dll"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""CreateConnection"", ""create_connection"", ""System.String,*System.Object,System.Boolean,System.String"", ""#"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""ConnectionInfo"", ""connection_info"", ""System.String"", ""*"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""ConnectionExist"", ""connection_exist"", ""System.String"", ""#"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""DeleteConnection"", ""delete_connection"", ""System.String"", ""#"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""AddApplication"", ""add_application"", ""System.String"", ""#"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""DelApplication"", ""del_application"", ""System.String"", ""#"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""Applications"", ""applications"", ""System.String"", ""*"")
  call _map_function(lib, ""Caltafen.DBR.Connection"", ""Connections"", ""connections"", ""System.String"", ""*"")
  ref fl = _import_library(""Caltafen.Functions.dll"")
  call _map_function(fl, ""Caltafen.Functions.Lists"", ""Count"", ""count"", ""*System.Object"", ""#"")
  new info
  {
    set ""Engine"" = ""MY_SQL""
    set ""Host"" = ""127.0.0.1""
    set ""UserName"" = ""u""
    set ""Password"" = ""p&<q""
    set ""DefaultSchema"" = ""s""
    set ""Port"" = 3306
  }
  call create_connection(""Main@Sales"", info, 1, """")
  call add_application(""Stock"")
  ref ci = connection_info(""Main@Sales"")
  get host = ci ""$Host""
  get engine = ci ""$Engine""
  let before = connection_exist(""Main@Sales"")
  ref apps = applications(""*"")
  ref named = applications(""Main@Sales"")
  ref cnns = connections(""Sales"")
  call delete_connection(""Main@Sales"")
  call del_application(""Stock"")
  let after = connection_exist(""Main@Sales"")
  let err = """"
  call create_connection(""Main"", info, 1, """")
  catch { let err = last_error() }
  #$
  out(host=""#<host>"" engine=""#<engine>"" before=""#<before>"" after=""#<after>"" apps=""#<count(apps)>"" named=""#<count(named)>"" cnns=""#<count(cnns)>"" err=""#<err>"")
}", "-hide-log");
            Assert.Contains("<out host=\"127.0.0.1\" engine=\"MY_SQL\" before=\"1\" after=\"0\" apps=\"2\" named=\"2\" cnns=\"1\" err=\"{1} Error en 'create_connection. (El nombre cualificado (QName) Main no es válido, debe tener la forma NombreConexión@GrupoAplicación", output);
        }

        /// <summary>
        /// Copies the shipped examples/database.dkl into a fresh folder and runs it with the Dkl
        /// executable. The expected lines trace the item counts after rollback, commit and delete:
        /// 1, 2, then 1.
        /// </summary>
        [Fact]
        public void ExampleThroughDkl()
        {
            var folder = Run.Folder();
            File.Copy(Path.Combine(Run.Root, "examples", "database.dkl"), Path.Combine(folder, "database.dkl"));
            var output = Run.Program(Run.Dkl, folder, null, "database.dkl", "-hide-log");
            Assert.Contains("item 1: Pan 3.00\nafter rollback: 1\nafter commit: 2\nafter delete: 1\n", output);
            Assert.Contains("<result group=\"2\" lock=\"1\" freed=\"1\" description=\"Equipo de ventas\" />", output);
        }

        [Fact]
        public void QNames_FormsAndErrors()
        {
            CnnRepo.ConnectionsRepository = Path.Combine(Run.Folder(), "connections.xml");
            Assert.Equal("Nombre cualificado incorrecto o mal formado", Assert.Throws<Exception>(() => Connection.CreateConnection("@Sales", Info("x"), true, "")).Message);
            Assert.Contains("debe tener la forma NombreConexión@GrupoAplicación", Assert.Throws<Exception>(() => Connection.ConnectionInfo("Sales")).Message);
            var named = "repo" + Guid.NewGuid().ToString("N");
            Connection.CreateConnection(named + "/Main@Sales", Info("x"), true, "");
            Assert.True(File.Exists(named));
            Assert.True(Connection.ConnectionExist(named + "/Main@Sales"));
            Assert.False(Connection.ConnectionExist("Main@Sales"));
            Assert.Equal("x", Connection.ConnectionInfo(named + "/@Sales")["DefaultSchema"]);
            Assert.Contains("Main@Sales", Connection.Connections(named + "/@Sales"));
            // The repository file is deleted here because it lies outside the per-test folder.
            File.Delete(named);
        }

        /// <summary>
        /// Values travel as @ parameters, so the quote and semicolon in the name are stored and
        /// matched as plain text. When no row matches, GetStr and GetRecord return null, while
        /// GetNum returns 0.
        /// </summary>
        [Fact]
        public void Queries_ParametersNoRowsAndTransactions()
        {
            var db = Connection.Open(NewSchema("caltafen_rules_q"));
            Assert.True(Connection.IsOpen(db));
            Assert.Equal("Rules@Tests", Connection.RelativeQname(db));
            Assert.Equal("Rules", Connection.BaseQname(db));
            Connection.Execute(db, "CREATE TABLE person (id INT PRIMARY KEY, name VARCHAR(40), born DATE)", null);
            Connection.Insert(db, "person", Rec("id", 1m, "name", "O'Brien; DROP TABLE person", "born", null));
            Assert.Equal("O'Brien; DROP TABLE person", Connection.GetStr(db, "SELECT name FROM person WHERE id=@id", Rec("id", 1m)));
            Assert.Equal(1m, Connection.GetNum(db, "SELECT COUNT(*) FROM person WHERE name=@n", Rec("n", "O'Brien; DROP TABLE person")));
            Assert.Null(Connection.GetStr(db, "SELECT name FROM person WHERE id=@id", Rec("id", 9m)));
            Assert.Equal(0m, Connection.GetNum(db, "SELECT id FROM person WHERE id=@id", Rec("id", 9m)));
            Assert.Null(Connection.GetRecord(db, "SELECT * FROM person WHERE id=9", null));
            Connection.Update(db, "person", Rec("name", "Ana"), "id=@id", Rec("id", 1m));
            Assert.Equal("Ana", Connection.GetRecord(db, "SELECT * FROM person", null)["NAME"]);

            // RollBack ends the transaction, so isTransInProg is false again. The uncommitted Luis
            // row is gone, leaving one row.
            Connection.BeginTrans(db);
            Assert.True(Connection.isTransInProg(db));
            Connection.Insert(db, "person", Rec("id", 2m, "name", "Luis"));
            Connection.RollBack(db);
            Assert.False(Connection.isTransInProg(db));
            Assert.Equal(1, ((List<object>)Connection.GetList(db, "SELECT * FROM person", null)).Count);
            Connection.Delete(db, "person", "id=@id", Rec("id", 1m));
            Assert.Equal(0, Connection.GetTable(db, "SELECT * FROM person", null).Rows.Count);
            // An unknown column surfaces as an exception whose message names the column. A float
            // parameter of 1.5 comes back unchanged from SELECT @x.
            Assert.Contains("nope", Assert.ThrowsAny<Exception>(() => Connection.Execute(db, "SELECT nope FROM person", null)).Message);
            Assert.Equal(1.5, Convert.ToDouble(Connection.GetScalar(db, "SELECT @x", Rec("x", 1.5f))));
            // The lower-level query object behind the handle does not throw when given text that
            // is not SQL. execute returns -1, and scalar, rowset and datatable return null.
            var query = (talnoza.Data.MysqlAdapter.MySqlQuery)((talnoza.Data.DataAccess.Access)((Database)db).GetAccess()).getDataQuery();
            Assert.Equal(-1, query.execute("no such id", null));
            Assert.Null(query.scalar("no such id", null));
            Assert.Null(query.rowset("no such id", null));
            Assert.Null(query.datatable("no such id", null));
            Connection.Close(db);
            Assert.False(Connection.IsOpen(db));
        }

        /// <summary>
        /// Login checks the credentials and yields a handle whose session id has 32 characters.
        /// SaveEntityEx returns the saved record with sys_pk, sys_guid and sys_recver, which starts
        /// at 0. GetEntity finds a row by guid, by a parameterized where clause or by primary key.
        /// </summary>
        [Fact]
        public void Sessions_EntitiesAndLocks()
        {
            var qname = NewSchema("caltafen_rules_e");
            Assert.Equal("Usuario o contraseña incorrectos", Assert.Throws<Exception>(() => Connection.Login(qname, "ADMIN", "wrong")).Message);
            var db = Connection.Login(qname, "admin", "");
            var sessionId = Connection.GetSessionId(db);
            Assert.Equal(32, sessionId.Length);

            var group = (IDictionary<string, object>)Connection.SaveEntityEx(db, "usergroup", Rec("groupid", "Ventas", "description", "uno"));
            int pk = Convert.ToInt32(group["sys_pk"]);
            Assert.Equal(0, Convert.ToInt32(group["sys_recver"]));
            Assert.Equal("Ventas", Connection.GetEntity(db, "usergroup", group["sys_guid"].ToString())["groupid"]);
            Assert.Equal(pk, Connection.GetEntity(db, "usergroup", "groupid=@g", Rec("g", "Ventas"))["sys_pk"]);

            var loaded = Connection.GetEntity(db, "usergroup", pk);
            loaded["description"] = "dos";
            Connection.SaveEntity(db, "usergroup", loaded);
            Assert.Equal("dos", Connection.GetEntity(db, "usergroup", pk)["description"]);
            var saved = (IDictionary<string, object>)Connection.SaveEntityEx(db, "usergroup", Connection.GetEntity(db, "usergroup", pk));
            saved["description"] = "dos bis";
            Connection.SaveEntityEx(db, "usergroup", saved);
            Assert.Equal("dos bis", Connection.GetEntity(db, "usergroup", pk)["description"]);
            // After the saves above, a record that still carries sys_recver 0 is stale, and
            // SaveEntity refuses it.
            var stale = Rec("sys_pk", pk, "sys_recver", 0, "description", "tres");
            Assert.Equal("No fue posible actualizar la entidad", Assert.Throws<Exception>(() => Connection.SaveEntity(db, "usergroup", stale)).Message);

            // LockEntity returns a positive id, and a second lock on the same row fails. The id
            // shows up in the row's sys_lock. Saving with that sys_lock succeeds, while saving the
            // same record without it is refused. After UnLockEntity the id is no longer valid, and
            // a new lock gets a larger id.
            int lockId = Connection.LockEntity(db, "usergroup", pk);
            Assert.True(lockId > 0);
            Assert.True(Connection.LockValid(db, "usergroup", lockId));
            Assert.Equal("No se logró establecer el bloqueo en la fila solicitada", Assert.Throws<Exception>(() => Connection.LockEntity(db, "usergroup", pk)).Message);
            var current = Connection.GetEntity(db, "usergroup", pk);
            Assert.Equal(lockId, current["sys_lock"]);
            current["description"] = "con bloqueo";
            Connection.SaveEntity(db, "usergroup", current);
            current.Remove("sys_lock");
            Assert.Throws<Exception>(() => Connection.SaveEntity(db, "usergroup", current));
            Assert.True(Connection.UnLockEntity(db, lockId));
            Assert.False(Connection.LockValid(db, "usergroup", lockId));
            Assert.True(Connection.LockEntity(db, "usergroup", pk) > lockId);

            // item is created by hand with the sys_ columns and registered in sys_catalog. After
            // that, SaveEntityEx and locking work on it as they do on usergroup, and locks on two
            // rows of the same table coexist.
            Connection.Execute(db, "CREATE TABLE item (sys_pk INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sys_timestamp DATETIME NOT NULL, sys_guid VARCHAR(32) NOT NULL UNIQUE, sys_dtcreated DATETIME, sys_recver INT, sys_deleted BOOL, sys_lock INT, price DECIMAL(10,2))", null);
            Connection.Execute(db, "INSERT INTO sys_catalog (sys_timestamp, sys_guid, objectname, objecttype) VALUES (NOW(), 'item', 'item', 'TABLE')", null);
            int first = Convert.ToInt32(((IDictionary<string, object>)Connection.SaveEntityEx(db, "item", Rec("price", 2.5m)))["sys_pk"]);
            int second = Convert.ToInt32(((IDictionary<string, object>)Connection.SaveEntityEx(db, "item", Rec("price", 1.25m)))["sys_pk"]);
            Assert.Equal(2.5m, Connection.GetEntity(db, "item", first)["price"]);
            Connection.LockEntity(db, "item", first);
            Assert.True(Connection.LockValid(db, "item", Connection.LockEntity(db, "item", second)));
            var item = Connection.GetEntity(db, "item", second);
            item["price"] = 4m;
            Connection.SaveEntity(db, "item", item);
            Assert.Equal(4m, Connection.GetEntity(db, "item", second)["price"]);

            // Two failures are checked here: reading a missing table, and logging in through a
            // connection whose schema lacks the user table, whose message names tuser. The
            // stopwatch requires both to finish within 30 seconds.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Contains("doesn't exist", Assert.ThrowsAny<Exception>(() => Connection.GetEntity(db, "nosuchtable", 1)).Message);
            Connection.CreateConnection("Plain@Tests", Info("information_schema"), false, "");
            Assert.Contains("tuser", Assert.ThrowsAny<Exception>(() => Connection.Login("Plain@Tests", "ADMIN", "")).Message);
            Assert.True(watch.Elapsed.TotalSeconds < 30);
            // Erase removes the row saved in the same statement, so looking it up by groupid then
            // gives null.
            Connection.Erase(db, "usergroup", Convert.ToInt32(Connection.SaveEntityEx(db, "usergroup", Rec("groupid", "Borrar", "description", "x")) is IDictionary<string, object> e ? e["sys_pk"] : 0));
            Assert.Null(Connection.GetScalar(db, "SELECT sys_pk FROM usergroup WHERE groupid='Borrar'", null));

            // Login with a session id resumes that session, and after Logout the same id is
            // rejected. A second session cannot save item while the first session's lock on it
            // stands. A handle from Open, rather than Login, is rejected by GetEntity as the wrong
            // connection type.
            var again = Connection.Login(qname, sessionId);
            Assert.Equal(sessionId, Connection.GetSessionId(again));
            Connection.Logout(again);
            Assert.Equal("La sesión no existe o ya fue cerrada", Assert.Throws<Exception>(() => Connection.Login(qname, sessionId)).Message);
            var other = Connection.Login(qname, "ADMIN", "");
            Assert.Contains("bloqueado por otro usuario", Assert.Throws<Exception>(() => Connection.SaveEntity(other, "item", Connection.GetEntity(other, "item", second))).Message);
            Assert.Equal("La conexión no es del tipo esperado", Assert.Throws<Exception>(() => Connection.GetEntity(Connection.Open(qname), "usergroup", 1)).Message);
        }
    }
}
