/*
 * Loads and saves Entity objects and Childs collections against MySQL through the connection and
 * optional transaction held on ThisAccess.DBEngine. Reads go through getReader, which runs a
 * SELECT with a retry loop; doLoad and loadFromReader then copy the first row into the entity and,
 * for levels above enough, recursively load referenced entities and child collections. Saves build
 * INSERT or UPDATE text from the entity's dirty fields, guard updates with the row's sys_recver
 * and sys_lock, and save child collections afterwards. Row locks are kept as sys_lockinfo rows
 * keyed by the sys_catalog id of the table and the session token, and are stamped into the locked
 * row's sys_lock column. Most failures return false or 0 and leave the exception in
 * ThisAccess.LastException instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using MySql.Data.MySqlClient;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;


namespace talnoza.Data.MysqlAdapter
{
    /// <summary>
    /// Completa la sobrecarga de la clase Manipulation para un acceso de datos MySQL
    /// </summary>
    public class MySqlManipulation : Manipulation
    {
        /// <summary>
        /// Referencia al contexto de conexión desde el cual es invocado el método de Manipulation
        /// </summary>
        internal MySqlAccess ThisAccess;
        /// <summary>
        /// Tiempo de espera en segundos para la ejecución de sentencias
        /// </summary>
        public int ExecutionTimeout { get; set; }

        /// <summary>
        /// Sets the save timeout; ThisAccess is not set here and must be assigned before any other
        /// member runs, since every member reaches the database through it.
        /// </summary>
        public MySqlManipulation()
        {
            // Sixty seconds; only the INSERT or UPDATE command built by the private save applies
            // this value, while reader, lock and delete commands keep their own command defaults.
            ExecutionTimeout = 60;
        }

        /// <summary>
        /// Carga una entidad al siguiente nivel
        /// </summary>
        /// <param name="entidad"></param>
        /// <returns></returns>
        public bool load(Entity entidad)
        {
            // Picks the level one step above the entity's current one: basic goes to enough,
            // enough to complete, complete to full and full to total. Only one test can match
            // because each one reads entidad.LoadLevel. An entity at none or already at total
            // keeps the local basic, which doLoad then raises to enough.
            loadLevel LoadLevel = loadLevel.basic;
            if (entidad.LoadLevel == loadLevel.basic || LoadLevel == loadLevel.none)
                LoadLevel = loadLevel.enough;
            if (entidad.LoadLevel == loadLevel.enough)
                LoadLevel = loadLevel.complete;
            if (entidad.LoadLevel == loadLevel.complete)
                LoadLevel = loadLevel.full;
            if (entidad.LoadLevel == loadLevel.full)
                LoadLevel = loadLevel.total;
            // An entity with no positive primary key, such as one known only by its guid, is found
            // by sys_guid instead of by sys_pk.
            if (entidad.sys_pk < 1)
                return load(entidad, entidad.sys_guid, LoadLevel);
            else
                return load(entidad, entidad.sys_pk, LoadLevel);
        }


        /// <summary>
        /// Carga una entidad al nivel solicitado
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="sys_pk"></param>
        /// <returns></returns>
        public bool load(Entity entidad, int sys_pk)
        {
            // Always reads at enough, so only the row's own columns are filled and referenced
            // entities are left as basic stubs holding just their key.
            return doLoad(entidad, loadLevel.enough, getReader("SELECT * FROM " + entidad.table + " WHERE sys_pk=" + sys_pk.ToString() + " LIMIT 1;"));
        }

        /// <summary>
        /// Carga una entidad al nivel solicitado
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="sys_pk"></param>
        /// <param name="LoadLevel"></param>
        /// <returns></returns>
        public bool load(Entity entidad, int sys_pk, loadLevel LoadLevel)
        {
            // The same single-row read as above, but the requested level is passed to doLoad,
            // which loads references and child collections when it is above enough.
            return doLoad(entidad, LoadLevel, getReader("SELECT * FROM " + entidad.table + " WHERE sys_pk=" + sys_pk.ToString() + " LIMIT 1;"));
        }

        public bool load(Entity entidad, string guid_or_expr)
        {
            // Any "=" in the text makes it a raw WHERE condition appended as it stands, without
            // LIMIT; doLoad still uses only the first row returned. For example "code='A1'" yields
            // "SELECT * FROM t WHERE code='A1'", while a plain value is bound to the @sys_guid
            // parameter.
            if (guid_or_expr.IndexOf("=") >= 0)
                return doLoad(entidad, loadLevel.enough, getReader("SELECT * FROM " + entidad.table + " WHERE " + guid_or_expr));
            // A value without "=" is treated as a guid and passed to getReader as the @sys_guid
            // parameter value.
            return doLoad(entidad, loadLevel.enough, getReader("SELECT * FROM " + entidad.table + " WHERE sys_guid=@sys_guid LIMIT 1;", guid_or_expr));
        }

        public bool load(Entity entidad, string guid_or_expr, loadLevel LoadLevel)
        {
            // Same choice between raw condition and guid as in the overload above, with the
            // caller's level handed on to doLoad.
            if (guid_or_expr.IndexOf("=") >= 0)
                return doLoad(entidad, LoadLevel, getReader("SELECT * FROM " + entidad.table + " WHERE " + guid_or_expr));
            // Guid lookup bound as a parameter, read at the requested level.
            return doLoad(entidad, LoadLevel, getReader("SELECT * FROM " + entidad.table + " WHERE sys_guid=@sys_guid LIMIT 1;", guid_or_expr));
        }


        /// <summary>
        /// Carga una colección al siguiente nivel
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public bool load(Childs col)
        {
            // Steps the collection one level deeper; unlike the entity version, a collection at
            // none or basic goes straight to enough, a total collection is reloaded at total, and
            // any other value returns false without touching the database.
            if (col.LoadLevel == loadLevel.none || col.LoadLevel == loadLevel.basic)
                return load(col, loadLevel.enough);
            else if (col.LoadLevel == loadLevel.enough)
                return load(col, loadLevel.complete);
            else if (col.LoadLevel == loadLevel.complete)
                return load(col, loadLevel.full);
            else if (col.LoadLevel == loadLevel.full)
                return load(col, loadLevel.total);
            else if (col.LoadLevel == loadLevel.total)
                return load(col, loadLevel.total);
            else
                return false;

        }

        /// <summary>
        /// Carga una colección
        /// </summary>
        /// <param name="col"></param>
        /// <param name="LoadLevel"></param>
        /// <returns></returns>
        public bool load(Childs col, loadLevel LoadLevel)
        {
            // The collection is cleared before the query runs, so a failed read leaves it empty
            // rather than holding its old items.
            string sql = "";
            col.clear();
            // none and basic are read as enough, because every item is filled from its full row
            // anyway.
            if (LoadLevel == loadLevel.none || LoadLevel == loadLevel.basic)
                LoadLevel = loadLevel.enough;
            // Selects every row whose foreign-key column holds the parent's primary key; the table
            // comes from getTableName, which asks the item factory or a plain Entity for it.
            sql = "SELECT * FROM " + getTableName(col) + " WHERE " + col.childsEntityFKey + "=" + col.parent.sys_pk.ToString() + ";";
            // This reader must be closed before any nested load runs, because getReader opens
            // further readers on the same connection.
            MySqlDataReader reader = getReader(sql);
            object newEntity;
            // A null reader means getReader already stored the reason in LastException.
            if (reader == null)
                return false;
            while (reader.Read())
            {
                
                // Without a NewItem factory each row becomes a generic Entity of childsEntityType;
                // with one, the factory decides the item's concrete type.
                if (col.NewItem == null)
                    newEntity = new Entity(col.childsEntityType);
                else
                    newEntity = col.NewItem();
                // loadFromReader sets each item to basic or enough depending on whether all seven
                // control columns were present in the row.
                loadFromReader((Entity)newEntity, reader);
                col.add(newEntity);
            }
            // Closed before the deeper pass so the per-item SELECTs below can open their own
            // readers.
            closeReader(reader);
            // At enough the items filled from the single query are final and no further reads are
            // made.
            if (LoadLevel == loadLevel.enough)
                return true;
            // Each item is read again by its own sys_pk at the requested level, one SELECT per
            // item.
            foreach (Entity entidad in col)
            {
                // The parent and foreign-key name are passed so that doLoad assigns the parent
                // object to the item's reference back to it instead of loading the parent again,
                // which would loop between parent and children.
                load(entidad, entidad.sys_pk, LoadLevel, col.parent, col.childsEntityFKey);
            }
            return true;
        }


        /// <summary>
        /// Carga un registro de base de datos a una entidad
        /// </summary>
        /// <param name="entidad">Entidad a cargar</param>
        /// <param name="reader">Lector de datos</param>
        /// <returns></returns>
        public bool load(Entity entidad, object reader)
        {
            // The object must be a MySqlDataReader already positioned on a row with Read(); any
            // other type fails the cast with InvalidCastException.
            return loadFromReader(entidad, (MySqlDataReader)reader);
        }

        /// <summary>
        /// Guarda una entidad en la base de datos
        /// </summary>
        /// <param name="entidad">Entidad a guardar</param>
        /// <returns>Devuelve true si fue exitoso en almacenar la informacion de la entidad</returns>
        public bool save(Entity entidad)
        {
            // No lock id and recursive, so referenced entities and child collections are saved too
            // and the row must currently be unlocked.
            return save(entidad, 0, true);
        }

        /// <summary>
        /// Establece un proceso de escritura desde el bloqueo proporcionado
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="lockid"></param>
        /// <returns></returns>
        public bool save(Entity entidad, int lockid)
        {
            // Saving under a lock is not recursive: only this entity and its child collections are
            // written, and checkLock must confirm the session owns the lock.
            return save(entidad, lockid, false);
        }

        /// <summary>
        /// Guarda una entidad en la base de datos
        /// </summary>
        /// <param name="entidad">Entidad a guardar</param>
        /// <returns>Devuelve true si fue exitoso en almacenar la informacion de la entidad</returns>
        public bool save(Entity entidad, bool Recursive)
        {
            // Lock id 0 means the UPDATE requires the row's sys_lock to be null.
            return save(entidad, 0, Recursive);
        }


        /// <summary>
        /// Guarda una colección en la base de datos
        /// </summary>
        /// <param name="col">Colección a guardar</param>
        /// <returns>Devuelve true si fue exitoso en almacenar la informacion de la colección</returns>
        public bool save(Childs col)
        {
            // Recursive by default, so each dirty item also saves the entities it references.
            return save(col, true);
        }

        /// <summary>
        /// Guarda una colección en la base de datos
        /// </summary>
        /// <param name="col">Colección a guardar</param>
        /// <returns>Devuelve true si fue exitoso en almacenar la informacion de la colección</returns>
        public bool save(Childs col, bool Recursive)
        {
            string sql;
            MySqlCommand cmd;
            // The removed list is cast to List<Entity>, so getRemovedList must return that
            // concrete type or the cast throws.
            List<Entity> list = (List<Entity>)col.getRemovedList();
            foreach (Entity entity in list)
            {
                // Items that were never inserted have no positive key and need no DELETE.
                if (entity.sys_pk > 0)
                {
                    // Removed items are deleted physically, not marked through sys_deleted as
                    // delete does.
                    sql = "DELETE FROM " + entity.table + " WHERE sys_pk=" + entity.sys_pk.ToString() + ";";
                    cmd = ThisAccess.DBEngine.commandFactory(sql);
                    try
                    {
                        // A DELETE that matches no row counts as failure; processing stops there
                        // and deletes already run stay applied unless the caller rolls back a
                        // transaction around the call.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            ThisAccess.LastException.Exception = new Exception("No se encontraron objetos removidos para eliminar");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        ThisAccess.LastException.Exception = ex;
                        return false;
                    }
                }
            }
            // Only dirty items are written; the collection's foreign-key name is passed so that
            // the recursive save does not follow the item's reference back to the parent.
            foreach (Entity entidad in col)
            {
                if (entidad.isdirty)
                    if (!save(entidad, 0, Recursive, col.childsEntityFKey))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Establece un proceso de escritura desde el bloqueo proporcionado
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="lockid"></param>
        /// <returns></returns>
        public bool save(Entity entidad, int lockid, bool Recursive)
        {
            // An empty parent name means no reference field is skipped during the recursive pass.
            return save(entidad, lockid, Recursive, "");
        }

        /// <summary>
        /// Elimina logicamente un registro en la base de datos
        /// </summary>
        /// <param name="tablename">Tabla del registro a eliminar</param>
        /// <param name="sys_pk">Llave primaria del registro a eliminar</param>
        /// <returns></returns>
        public bool delete(string tablename, int sys_pk)
        {
            // Logical delete: the row stays in the table with sys_deleted set to 1.
            MySqlCommand cmd = ThisAccess.DBEngine.commandFactory("UPDATE " + tablename + " SET sys_deleted=1 WHERE sys_pk=" + sys_pk.ToString() + ";");
            try
            {
                // Zero rows affected means no row has that primary key in the table.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    ThisAccess.LastException.Exception = new Exception("No se logró la eliminación lógica del registro.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Elimina físicamente un registro marcado como eliminado
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="sys_pk"></param>
        /// <returns></returns>
        public bool remove(string tablename, int sys_pk)
        {
            // Only rows already flagged by delete are removed; calling remove on a row that never
            // went through delete affects zero rows and returns false.
            MySqlCommand cmd = ThisAccess.DBEngine.commandFactory("DELETE FROM " + tablename + " WHERE sys_deleted=1 AND sys_pk=" + sys_pk.ToString() + ";");
            try
            {
                if (cmd.ExecuteNonQuery() == 0)
                {
                    ThisAccess.LastException.Exception = new Exception("No se logró la eliminación física del registro.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Informa si hay una transacción iniciada actualmente
        /// </summary>
        /// <returns>Devuelve true si hay una transacción en curso</returns>
        public bool TransactionInProgress()
        {
            // The transaction lives on ThisAccess.DBEngine, not on this object, so every caller
            // using the same engine sees the same state.
            return ThisAccess.DBEngine.pcurrentTrans != null;
        }

        /// <summary>
        /// Inicia transacción para la fuente de datos de ADO.Net actual
        /// </summary>
        /// <returns></returns>
        public bool begin()
        {
            // Starting while a transaction is open simply joins it and returns true; lockEntity
            // relies on this and commits or rolls back only when it started the transaction
            // itself.
            if (ThisAccess.DBEngine.pcurrentTrans != null)
                return true;
            try
            {
                // getReader attaches this transaction to its reads, so reads made while it is open
                // see the transaction's uncommitted writes.
                ThisAccess.DBEngine.pcurrentTrans = ThisAccess.DBEngine.ADONetConnection.BeginTransaction();
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            return true;
        }



        /// <summary>
        /// Confirma la transacción para la fuente de datos de ADO.Net actual
        /// </summary>
        /// <returns></returns>
        public bool commit()
        {
            // Without an open transaction there is nothing to commit, and this is reported as
            // failure.
            if (ThisAccess.DBEngine.pcurrentTrans == null)
            {
                ThisAccess.LastException.Exception = new Exception("No se ha iniciado transacción para la conexión actual.");
                return false;
            }
            try
            {
                // The stored transaction is cleared only after Commit succeeds; if Commit throws,
                // pcurrentTrans still holds it.
                ThisAccess.DBEngine.pcurrentTrans.Commit();
                ThisAccess.DBEngine.pcurrentTrans = null;
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Realiza el rollback de la transacción para la fuente de datos de ADO.Net actual
        /// </summary>
        /// <returns></returns>
        public bool rollback()
        {
            // Rolling back with no open transaction fails in the same way as commit.
            if (ThisAccess.DBEngine.pcurrentTrans == null)
            {
                ThisAccess.LastException.Exception = new Exception("No se ha iniciado transacción para la conexión actual.");
                return false;
            }
            try
            {
                // As with commit, the field is cleared only when Rollback completes without an
                // exception.
                ThisAccess.DBEngine.pcurrentTrans.Rollback();
                ThisAccess.DBEngine.pcurrentTrans = null;
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Bloquea la entidad de la base de datos a nivel de fila y devuelve un identificador del bloqueo
        /// </summary>
        /// <param name="tablename">Nombre de la tabla(Debe registrarse en el catálogo del sistema)</param>
        /// <param name="sys_pk">Valor de la llave primaria de la fila a bloquear</param>
        /// <returns>Identificador del bloqueo emitido</returns>
        public int lockEntity(string tablename, int sys_pk)
        {
            string sql;
            // Guid.ToString gives 36 characters; removing the four hyphens leaves 32 hex digits,
            // so Substring keeps the whole value in lower case as the lock row's sys_guid.
            string lockguid = Guid.NewGuid().ToString().Replace("-", "").ToLower().Substring(0, 32);
            // Records whether this call opened the transaction, so that it commits or rolls back
            // only its own work and leaves a caller's transaction open.
            bool myOwnTransaction = false;
            if (!TransactionInProgress())
            {
                if (!this.begin())
                    return 0;
                myOwnTransaction = true;
            }
            try
            {
                // The table must be registered in sys_catalog; its key there is what sys_lockinfo
                // stores in sys_table.
                MySqlCommand cmd = ThisAccess.DBEngine.commandFactory("SELECT sys_pk FROM sys_catalog WHERE objectname=@objectname;");
                cmd.Parameters.AddWithValue("@objectname", tablename);
                Object result = cmd.ExecuteScalar();
                // A missing catalog row becomes 0 so that the test below sends it down the failure
                // path.
                if (result == null)
                    result = 0;
                if (Int32.Parse(result.ToString()) < 1)
                {
                    ThisAccess.LastException.Exception = new Exception("No se encontró la entidad solicitada en el catálogo de objetos");
                    if (myOwnTransaction)
                        this.rollback();
                    return 0;
                }
                // Creates an active lock record holding the table's catalog key, the locked row's
                // key and the session's TokenKey, which freeEntity later matches.
                sql = "INSERT INTO sys_lockinfo (sys_guid,sys_dtcreated,sys_timestamp,sys_recver,sys_deleted,sys_lock,sys_table,sys_row,sys_token,sys_active)\r\n                    VALUES ('" + lockguid + "',NOW(),NOW(),0,0,NULL," + Convert.ToInt32(result).ToString() + "," + sys_pk.ToString() + "," + ThisAccess.Session.TokenKey.ToString() + ",1);";
                cmd = ThisAccess.DBEngine.commandFactory(sql);
                // The new sys_lockinfo primary key becomes the lock id returned to the caller and
                // stamped into the row.
                int lockid = cmd.ExecuteNonQuery() < 1 ? 0 : Convert.ToInt32(cmd.LastInsertedId);
                if (lockid < 1)
                {
                    ThisAccess.LastException.Exception = new Exception("No se logró iniciar el bloqueo en la fila solicitada");
                    if (myOwnTransaction)
                        this.rollback();
                    return 0;
                }
                // The row is claimed only while its sys_lock is null. For example, row 42 already
                // holding lock 7 matches no row, the update affects 0 rows and the lock attempt
                // fails; inside its own transaction the sys_lockinfo insert is rolled back too.
                cmd.CommandText = "UPDATE " + tablename + " SET sys_lock=" + lockid.ToString() + " WHERE (sys_lock) IS NULL AND  sys_pk=" + sys_pk.ToString() + ";";
                // Exactly one row must change; zero means the row is missing or already locked.
                if (cmd.ExecuteNonQuery() != 1)
                {
                    ThisAccess.LastException.Exception = new Exception("No se logró establecer el bloqueo en la fila solicitada");
                    if (myOwnTransaction)
                        this.rollback();
                    return 0;
                }
                // A commit failure is rolled back as well so that neither the lock record nor the
                // sys_lock stamp persists.
                if (myOwnTransaction)
                    if (!this.commit())
                    {
                        ThisAccess.LastException.Exception = new Exception("No se logró establecer el bloqueo en la fila solicitada");
                        this.rollback();
                        return 0;
                    }
                // A positive id here is what save(entidad, lockid) and freeEntity expect to
                // receive.
                return lockid;
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                if (myOwnTransaction)
                    this.rollback();
                return 0;
            }
        }

        /// <summary>
        /// Libera la fila o entidad bloqueada para escritura y la desbloquea
        /// </summary>
        /// <param name="lockID"></param>
        /// <returns></returns>
        public bool freeEntity(int lockID)
        {
            // Releases a lock taken by lockEntity: it finds the table and row through
            // sys_lockinfo, clears the row's sys_lock, then marks the lock record inactive.
            string sql, table;
            int pksave;
            MySqlCommand cmd;
            // sys_table holds the sys_catalog key of the table, whose objectname is the table name.
            MySqlDataReader reader = getReader("SELECT sys_catalog.objectname, sys_lockinfo.sys_row FROM sys_lockinfo INNER JOIN sys_catalog ON sys_lockinfo.sys_table=sys_catalog.sys_pk WHERE sys_lockinfo.sys_token=" + ThisAccess.Session.TokenKey.ToString() + " AND sys_lockinfo.sys_pk=" + lockID.ToString() + ";");
            // Only locks whose sys_token is this session's TokenKey are found, so a lock id from
            // another session is reported as not found.
            if (!reader.HasRows)
            {
                closeReader(reader);
                ThisAccess.LastException.Exception = new Exception("No se encontró fila bloqueada para el ID proporcionado");
                return false;
            }
            // One row at most is expected, since sys_lockinfo is looked up by its own key.
            reader.Read();
            table = reader.GetString(0);
            pksave = reader.GetInt32(1);
            closeReader(reader);
            // The row is unlocked only while it still carries this lock id, so a lock replaced by
            // another one is left untouched.
            sql = "UPDATE " + table + " SET sys_lock=NULL WHERE sys_pk=" + pksave.ToString() + " AND sys_lock=" + lockID.ToString() + ";";

            try
            {
                cmd = ThisAccess.DBEngine.commandFactory(sql);
                // If the row did not change, the lock record stays active and the method returns
                // false.
                if (cmd.ExecuteNonQuery() != 1)
                {
                    ThisAccess.LastException.Exception = new Exception("No se logró el desbloqueo de la sila solicitada");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            // Marking the record inactive is best effort: an error is kept in LastException, but
            // the method still returns true because the row itself is already unlocked.
            cmd.CommandText = "UPDATE sys_lockinfo SET sys_active=0 WHERE sys_pk=" + lockID.ToString() + ";";
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
            }
            return true;
        }

        /// <summary>
        /// Verifica que el lock proporcionado sea válido para la tabla proporcionada; y que la sesión actual es la que posee el lock
        /// </summary>
        /// <param name="lockid"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool checkLock(int lockid, string table)
        {
            // Confirms that lockid is an active lock on the named table owned by the current
            // session, whose record is not deleted; the private save calls it before any write
            // made under a lock.
            object lockPk;
            // A table missing from sys_catalog fails the check before any lock record is read.
            MySqlCommand cmd = ThisAccess.DBEngine.commandFactory("SELECT sys_pk FROM sys_catalog WHERE objectname=@objectname;");
            cmd.Parameters.AddWithValue("@objectname", table);
            Object result = cmd.ExecuteScalar();
            if (result == null)
            {
                ThisAccess.LastException.Exception = new Exception("No se encontró la entidad en el catálogo de objetos");
                return false;
            }
            // The command is reused for the second query, with the catalog key built into the text
            // and the remaining values bound as parameters.
            cmd.Connection = ThisAccess.DBEngine.ADONetConnection;
            // The join finds the session by the lock's sys_token and then requires that session's
            // sys_guid to equal the current token, so a lock made by another session does not
            // match.
            cmd.CommandText = "SELECT sys_lockinfo.sys_pk "+
                "FROM  sys_lockinfo "+
                "INNER JOIN sys_session ON sys_lockinfo.sys_token=sys_session.sys_pk "+
                "WHERE "+
                "sys_table=" + Convert.ToInt32(result).ToString() + " "+
                "AND sys_session.sys_guid=@token " +
                "AND sys_lockinfo.sys_pk=@lockid " +
                "AND (sys_session.sys_deleted) IS NULL " +
                "AND sys_lockinfo.sys_active=1;";
            // The query compares the session's guid with Session.Token, while lockEntity and
            // freeEntity store and match Session.TokenKey against the session key.
            cmd.Parameters.AddWithValue("@token", ThisAccess.Session.Token);
            cmd.Parameters.AddWithValue("@lockid", lockid);
            try
            {
                lockPk = cmd.ExecuteScalar();
                // No row means the lock is inactive, belongs to another table or session, or the
                // session has been marked deleted.
                if (lockPk == null)
                {
                    ThisAccess.LastException.Exception = new Exception("No se encontró fila bloqueada para el id proporcionado");
                    return false;
                }
                if ((int)lockPk != lockid)
                {
                    ThisAccess.LastException.Exception = new Exception("El ID de bloqueo ha cambiado, la fila no puede ser modificada");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }

        }




        /// <summary>
        /// Genera una sentencia SQL para los campos modificados
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private string strUpdateListFieldValue(Entity entidad, MySqlCommand cmd)
        {
            // Every UPDATE stamps the server time and raises sys_recver by one; the private save
            // matches the old sys_recver in its WHERE clause and then adds one to the entity's
            // copy.
            string sqlList = "sys_timestamp=NOW(), sys_recver=sys_recver+1";
            string sqlval = "";
            // Only dirty fields that are not read-only are written; clean fields keep whatever
            // value the row already holds.
            foreach (IField field in entidad)
            {
                if (field.isdirty)
                {
                    if (field.onlyread)
                        continue;
                    // Binary values go as a VarBinary parameter named after the field, sized to
                    // the array; null is sent as DBNull with a nominal size of 1.
                    if (field.type == fieldTypes.binary)
                    {
                        sqlList += ", " + ((binaryField)field).field + "=@" + ((binaryField)field).name;
                        if (((binaryField)field).value == null)
                            cmd.Parameters.Add("@" + ((binaryField)field).name, MySqlDbType.VarBinary, 1).Value = System.DBNull.Value;
                        else
                            cmd.Parameters.Add("@" + ((binaryField)field).name, MySqlDbType.VarBinary, ((binaryField)field).value.Length).Value = ((binaryField)field).value;
                        continue;
                    }
                    // Strings are also bound as parameters, so their text never passes through
                    // sqlValue.
                    if (field.type == fieldTypes.str)
                    {
                        sqlList += ", " + ((stringField)field).field + "=@" + ((stringField)field).name;
                        if (((stringField)field).value == null)
                            cmd.Parameters.Add("@" + ((stringField)field).name, MySqlDbType.VarChar, 1).Value = System.DBNull.Value;
                        else
                            cmd.Parameters.Add("@" + ((stringField)field).name, MySqlDbType.VarChar, ((stringField)field).value.Length).Value = ((stringField)field).value;
                        continue;
                    }
                    // A reference is stored as the referenced entity's sys_pk; a null reference or
                    // one not yet inserted, with key 0, is written as NULL.
                    if (field.type == fieldTypes.entity)
                    {
                        sqlval = "NULL";
                        if (((entityField)field).value != null)
                        {
                            if (((Entity)((entityField)field).value).sys_pk > 0)
                                sqlval = sqlValue(((Entity)((entityField)field).value).sys_pk);
                        }
                        sqlList += ", " + ((entityField)field).field + "=" + sqlval;
                        continue;
                    }
                    // Child collections have no column of their own; the private save writes them
                    // after the parent row.
                    if (field.type == fieldTypes.child)
                        continue;
                    // Remaining types are written as literals through sqlValue, with date and time
                    // fields reduced to their date or time part.
                    switch (field.type)
                    {
                        case fieldTypes.date:
                            sqlList += ", " + field.field + "=" + sqlValue(field.getValue(), true, false);
                            break;
                        case fieldTypes.time:
                            sqlList += ", " + field.field + "=" + sqlValue(field.getValue(), false, true);
                            break;
                        default:
                            sqlList += ", " + field.field + "=" + sqlValue(field.getValue());
                            break;
                    }
                }
            }
            return sqlList;
        }

        /// <summary>
		/// Devuelve la conversión del valor indicado
		/// </summary>
		/// <param name="v"></param>
		/// <returns></returns>
        private string sqlValue(Object v)
        {
            // Full conversion, with a DateTime written as date and time together.
            return sqlValue(v, false, false);
        }

        /// <summary>
        /// Devuelve la conversión del valor indicado
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private string sqlValue(Object v, bool onlyDate, bool onlyTime)
        {
            // Null becomes the NULL keyword, so nullable fields can be cleared.
            if (v == null)
                return "NULL";
            // The match uses the lower-cased CLR type name, so a bool arrives as "boolean", a
            // string as "string" and a DateTime as "datetime".
            switch (v.GetType().Name.ToLower())
            {
                case "bool":
                case "boolean":
                    if ((bool)v)
                        return "1";
                    else
                        return "0";
                case "string":
                    // Single quotes are doubled inside the literal: O'Neil becomes 'O''Neil'.
                    return "'" + v.ToString().Replace("'", "''") + "'";
                case "datetime":
                    // Date only, zero padded: year 5, month 3, day 7 gives '0005-03-07'.
                    if (onlyDate)
                        return "'" + ((DateTime)v).Year.ToString("0000") + "-" + ((DateTime)v).Month.ToString("00") + "-" + ((DateTime)v).Day.ToString("00") + "'";
                    // Time only: 9 hours, 5 minutes and 3 seconds gives '09:05:03'.
                    if (onlyTime)
                        return "'" + ((DateTime)v).Hour.ToString("00") + ":" + ((DateTime)v).Minute.ToString("00") + ":" + ((DateTime)v).Second.ToString("00") + "'";
                    // Date and time joined by a T, with seconds as the smallest unit; fractions of
                    // a second are dropped.
                    return "'" + ((DateTime)v).Year.ToString("0000") + "-" + ((DateTime)v).Month.ToString("00") + "-" + ((DateTime)v).Day.ToString("00") + "T" + ((DateTime)v).Hour.ToString("00") + ":" + ((DateTime)v).Minute.ToString("00") + ":" + ((DateTime)v).Second.ToString("00") + "'";
            }
            // Numbers use their culture's ToString, so a comma decimal mark is replaced by a dot:
            // 12,5 becomes 12.5.
            return v.ToString().Replace(",", ".");
        }

        /// <summary>
        /// Genera una sentencia SQL para los campos
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private string strInsertListValues(Entity entidad, MySqlCommand cmd)
        {
            // These six values line up with the six control columns opened by strInsertListFields:
            // guid, creation and change time from NOW(), version 0, and null lock and deleted
            // flags.
            string sqlList = sqlValue(entidad.sys_guid) + " , NOW(), NOW(), 0, NULL, NULL";
            bool tranfer = true;
            foreach (IField field in entidad)
            {
                if (field.onlyread)
                    continue;
                // A field is sent when it is dirty, or when it is required and the entity is new,
                // at level none; strInsertListFields applies the same test, which keeps columns
                // and values in step, so both must change together.
                tranfer = field.isdirty;
                if (!tranfer)
                    if (field.required)
                        if (entidad.LoadLevel == loadLevel.none)
                            tranfer = true;
                if (tranfer)
                {
                    // Binary and string values are bound as named parameters in the same order as
                    // their columns appear in the field list.
                    if (field.type == fieldTypes.binary)
                    {
                        sqlList += ", @" + ((binaryField)field).name;
                        if (((binaryField)field).value == null)
                            cmd.Parameters.Add("@" + ((binaryField)field).name, MySqlDbType.VarBinary, 1).Value = System.DBNull.Value;
                        else
                            cmd.Parameters.Add("@" + ((binaryField)field).name, MySqlDbType.VarBinary, ((binaryField)field).value.Length).Value = ((binaryField)field).value;
                        continue;
                    }
                    if (field.type == fieldTypes.str)
                    {
                        sqlList += ", @" + ((stringField)field).name;
                        if (((stringField)field).value == null)
                            cmd.Parameters.Add("@" + ((stringField)field).name, MySqlDbType.VarChar, 1).Value = System.DBNull.Value;
                        else
                            cmd.Parameters.Add("@" + ((stringField)field).name, MySqlDbType.VarChar, ((stringField)field).value.Length).Value = ((stringField)field).value;
                        continue;
                    }
                    // A reference is inserted as the referenced entity's key, or NULL when it is
                    // missing or not yet saved; with Recursive on, the private save has already
                    // inserted it.
                    if (field.type == fieldTypes.entity)
                    {
                        if (((entityField)field).value != null)
                        {
                            if (((Entity)((entityField)field).value).sys_pk > 0) sqlList += ", " + sqlValue(((Entity)((entityField)field).value).sys_pk);
                            else
                                sqlList += ", NULL";
                        }
                        else
                            sqlList += ", NULL";
                        continue;
                    }
                    // Child collections are skipped here exactly as strInsertListFields skips
                    // them, so no value is emitted without a column.
                    if (field.type == fieldTypes.child)
                        continue;
                    switch (field.type)
                    {
                        case fieldTypes.date:
                            sqlList += ", " + sqlValue(field.getValue(), true, false);
                            break;
                        case fieldTypes.time:
                            sqlList += ", " + sqlValue(field.getValue(), false, true);
                            break;
                        default:
                            sqlList += ", " + sqlValue(field.getValue());
                            break;
                    }
                }
            }
            return sqlList;
        }

        /// <summary>
        /// Genera una sentencia SQL para los campos
        /// </summary>
        /// <param name="entidad"></param>
        /// <returns></returns>
        private string strInsertListFields(Entity entidad)
        {
            // Control columns come first, in the same order as the values opened by
            // strInsertListValues.
            string sqlList = "sys_guid, sys_dtcreated, sys_timestamp, sys_recver, sys_lock, sys_deleted";
            bool tranfer = true;
            foreach (IField field in entidad)
            {
                if (field.onlyread)
                    continue;
                // Same transfer test as strInsertListValues: dirty, or required on a new entity.
                tranfer = field.isdirty;
                if (!tranfer)
                    if (field.required)
                        if (entidad.LoadLevel == loadLevel.none)
                            tranfer = true;
                // Child collections add no column; any other transferred field adds its column
                // name.
                if (tranfer)
                    if (field.type != fieldTypes.child)
                    {
                        sqlList += ", " + field.field;
                    }
            }
            return sqlList;
        }


        /// <summary>
        /// Guarda una entidad en la base de datos
        /// </summary>
        /// <param name="entidad">Entidad a guardar</param>
        /// <returns>Devuelve true si fue exitoso en almacenar la informacion de la entidad</returns>
        private bool save(Entity entidad, int lockid, bool Recursive, string parentEntityName)
        {
            string sql;
            MySqlCommand sqlCommand;
            // Read-only entities count as saved without any database work.
            if (entidad.readOnly)
                return true;
            // An entity that is not dirty returns true without touching the database or visiting
            // its child collections.
            if (!entidad.isdirty)
                return true;
            // Under a lock the session must own an active lock on this table before anything is
            // written.
            if (lockid > 0)
            {
                if (!checkLock(lockid, entidad.table))
                {
                    ThisAccess.LastException.Exception = new Exception("No fué posible guardar la entidad, el registro se encuentra bloqueado por otro usuario.");
                    return false;
                }
            }
            // Referenced entities are saved first, so that a newly inserted reference already has
            // the sys_pk that the insert or update lists write.
            if (Recursive)
            {
                foreach (IField field in entidad)
                    if (field.type == fieldTypes.entity)
                        if (parentEntityName.ToLower() != field.field.ToLower())
                            if (((entityField)field).value != null)
                            {
                                // The referenced entity goes through the public save, which is
                                // recursive and uses no lock.
                                if (!save((Entity)((entityField)field).value))
                                    return false;
                            }
            }
            sqlCommand = ThisAccess.DBEngine.commandFactory();
            // Level none marks an entity that has never been read or inserted, so it gets an
            // INSERT; any other level gets an UPDATE.
            if (entidad.LoadLevel == loadLevel.none)
            {
                // Column and value lists come from the two helpers; parameters for binary and
                // string fields are added to sqlCommand as the value list is built.
                sql = "INSERT INTO " + entidad.table + "(" + strInsertListFields(entidad) + ") VALUES(" + strInsertListValues(entidad, sqlCommand) + ");";
            }
            else
            {
                // The row must still carry the sys_recver the entity was read with. For example,
                // an entity read at version 3 while another session has already saved version 4
                // matches no row, and the save fails.
                sql = "UPDATE " + entidad.table + " SET " + strUpdateListFieldValue(entidad, sqlCommand) +
                " WHERE sys_recver=" + entidad.sys_recver.ToString()+
                " AND (sys_pk=" + entidad.sys_pk.ToString()+
                " OR sys_guid=" + sqlValue(entidad.sys_guid) + ")";
                // With a lock the row must hold that exact lock; without one the row must be
                // unlocked.
                if (lockid > 0)
                    sql += " AND sys_lock=" + lockid.ToString() + ";";
                else
                    sql += " AND (sys_lock) is null;";
            }
            sqlCommand.CommandText = sql;
            sqlCommand.CommandTimeout = this.ExecutionTimeout;
            try
            {
                if (entidad.LoadLevel == loadLevel.none)
                {
                    // After the insert, LastInsertedId holds the new row's key; a missing or
                    // non-positive id is a failure.
                    sqlCommand.ExecuteNonQuery();
                    Object insertedId = sqlCommand.LastInsertedId;
                    if (insertedId == null)
                    {
                        ThisAccess.LastException.Exception = new Exception("No fue posible guardar la entidad");
                        return false;
                    }
                    if (Convert.ToInt32(insertedId) < 1)
                    {
                        ThisAccess.LastException.Exception = new Exception("No fue posible guardar la entidad");
                        return false;
                    }
                    // Adopts the new key with version 0 and no lock; creation and change times
                    // keep the entity's in-memory values rather than the server's NOW().
                    entidad.setControlFields(Convert.ToInt32(insertedId), entidad.sys_guid, entidad.sys_dtcreated, entidad.sys_timestamp, 0, 0, false);
                    // Marks the entity as stored, so its next save issues an UPDATE.
                    entidad.setLoadLevel(loadLevel.enough);
                }
                else
                {
                    // Zero rows means the version changed, the lock does not match, or the row was
                    // not found by key or guid.
                    if (sqlCommand.ExecuteNonQuery() == 0)
                    {
                        ThisAccess.LastException.Exception = new Exception("No fue posible actualizar la entidad");
                        return false;
                    }
                    // The row's sys_recver went up by one, so the entity follows it for its next save.
                    entidad.setControlFields(entidad.sys_pk, entidad.sys_guid, entidad.sys_dtcreated, entidad.sys_timestamp, entidad.sys_recver + 1, entidad.sys_lock, entidad.sys_deleted);
                }
            }
            catch (Exception ex)
            {
                ThisAccess.LastException.Exception = ex;
                return false;
            }
            // Child collections are saved only after the parent row exists and has its key; each
            // field is marked clean as the loop passes it, so a failing child leaves earlier
            // fields clean and the entity still dirty.
            foreach (IField field in entidad)
            {
                if (field.type == fieldTypes.child)
                    if (!save((Childs)field, Recursive))
                        return false;
                field.setIsdirty(false);
            }
            entidad.setIsdirty(false);
            return true;
        }

        /// <summary>
        /// Informa si el padre corresponde a una referencia cíclica de entidades
        /// </summary>
        /// <param name="entidad">Entidad de propietaria del padre</param>
        /// <param name="parentEntityName">Nombre de la entidad del padre</param>
        /// <returns></returns>
        private bool isParentEntityReference(Entity entidad, string parentEntityName)
        {
            // Null or empty means there is no parent to compare with.
            if (parentEntityName == null || parentEntityName == "")
                return false;
            // The comparison is exact and case-sensitive on the entity's name.
            if (entidad.name == parentEntityName)
            {
                return true;
            }
            return false;
        }





        /// <summary>
        /// Realiza la carga de una entidad
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="LoadLevel"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        private bool doLoad(Entity entidad, loadLevel LoadLevel, MySqlDataReader reader)
        {
            // A load with no parent, so every reference field is loaded from the database.
            return this.doLoad(entidad, LoadLevel, reader, null, "");
        }

        /// <summary>
        /// Realiza la carga de una entidad
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="LoadLevel"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        private bool doLoad(Entity entidad, loadLevel LoadLevel, MySqlDataReader reader, Entity parent, string parentFKey)
        {
            // none and basic are raised to enough, the least a full row read provides.
            if (LoadLevel == loadLevel.none || LoadLevel == loadLevel.basic)
                LoadLevel = loadLevel.enough;
            if (reader == null)
            {
                // The reader's own error, kept by getReader, follows the arrow.
                ThisAccess.LastException.Exception = new Exception("El registro solicitado no existe-->" + ThisAccess.LastException.Exception?.Message, ThisAccess.LastException.Exception);
                return false;
            }
            // Only the first row is read, even when a raw condition matched several.
            if (reader.HasRows)
            {
                reader.Read();
            }
            else
            {
                closeReader(reader);
                ThisAccess.LastException.Exception = new Exception("El registro solicitado no existe");
                return false;
            }
            // A failed copy from the row is reported as a type mismatch between columns and
            // fields.
            if(!loadFromReader(entidad, reader))
            {
                closeReader(reader);
                ThisAccess.LastException.Exception = new Exception("No fue posible cargar la entidad, revise el tipado");
                return false;
            }
            // The reader is closed before the recursive loads, which open their own readers on the
            // same connection.
            closeReader(reader);
            // At enough the entity holds its own columns, with references as basic stubs.
            if (LoadLevel == loadLevel.enough)
                return true;
            foreach (IField field in entidad)
            {
                if (field.type == fieldTypes.entity)
                {
                    // A reference back to the parent that asked for this load takes the parent
                    // object itself instead of being read again.
                    if (((entityField)field).field == parentFKey && parent != null)
                        ((entityField)field).value = parent;
                    else
                    {
                        // A reference still null, such as one whose column was NULL, gets a new
                        // object of its declared type before the load is attempted.
                        if (((entityField)field).value == null)
                            ((entityField)field).value = entidad.NewObjectByType(((entityFieldDef)field).entity);
                        // References are loaded one level lower than this entity; the result of
                        // the nested load is not checked, so doLoad still returns true when a
                        // reference cannot be read.
                        this.load((Entity)((entityField)field).value, ((Entity)((entityField)field).value).sys_pk, sumLoadLevel(LoadLevel, -1));
                    }
                }
                if (field.type == fieldTypes.child)
                {
                    // Child collections go two levels lower, so with integer levels 4 references
                    // load at 3 and children at 2.
                    load((Childs)field, sumLoadLevel(LoadLevel, -2));
                }
            }
            return true;


        }

        private void closeReader(MySqlDataReader reader)
        {
            try
            {
                // Any error from Close is rethrown to the caller, as none of the shown load paths
                // catch it.
                reader.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private loadLevel sumLoadLevel(loadLevel current, int x)
        {
            // Works on the enum's integer value and clamps the result between 0 and total: a level
            // of 1 minus 2 gives 0.
            int level = (int)current;
            level += x;
            if(level<0)
                level=0;
            if(level>(int)loadLevel.total)
                level=(int)loadLevel.total;
            return (loadLevel)level;
        }


        /// <summary>
        /// Devuelve un lector filtrado para la sentencia aportada
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private MySqlDataReader getReader(string sql)
        {
            return getReader(sql, null);
        }

        /// <summary>
        /// Devuelve un lector filtrado para la sentencia aportada, con el valor de @sys_guid si se indica
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        private MySqlDataReader getReader(string sql, string guid)
        {
            MySqlDataReader reader = null;
            MySqlCommand cmd = new MySqlCommand();
            // Every reader uses the engine's single connection.
            cmd.Connection = ThisAccess.DBEngine.ADONetConnection;
            // Joining the open transaction makes reads see that transaction's own uncommitted
            // writes.
            if (ThisAccess.DBEngine.pcurrentTrans != null)
                cmd.Transaction = ThisAccess.DBEngine.pcurrentTrans;
            cmd.CommandText = sql;
            // Only the guid lookups bind a parameter; all other statements come in as finished
            // text.
            if (guid != null)
                cmd.Parameters.AddWithValue("@sys_guid", guid);
            // Wait before a retry, multiplied by ten after each failure.
            int timeout = 100;
            bool done = true;
            do
            {
                try
                {
                    done = true;
                    reader = cmd.ExecuteReader();
                }
                catch (Exception x)
                {
                    // A failed attempt repeats the loop unless one of the exits below returns.
                    done = false;
                    // A server error, such as bad SQL or a missing table, fails again on a retry:
                    // it is kept as it is and returned at once.
                    if (x is MySqlException && ((MySqlException)x).Number > 0)
                    {
                        ThisAccess.LastException.Exception = x;
                        return null;
                    }
                    // Waits are 100, 1000, 10000 and 100000 ms; after the fourth failed attempt
                    // the wait of 100 s still runs before giving up, about 111 s of sleeping in
                    // all.
                    Thread.Sleep(timeout);
                    // Once the wait passes 10000 ms the loop stops and null is returned with the
                    // last error wrapped.
                    if (timeout < 10001)
                        timeout *= 10;
                    else
                    {
                        ThisAccess.LastException.Exception = new Exception("Error al intentar abrir el Reader [MySQL no soporta MARS]", x);
                        return null;
                    }
                }
            } while (!done); // MySQL no soporta MARS
            return reader;
        }


        /// <summary>
        /// Carga una entidad
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="LoadLevel"></param>
        /// <param name="parent"></param>
        /// <param name="parentFK"></param>
        /// <returns></returns>
        private bool load(Entity entidad, int sys_pk, loadLevel LoadLevel, Entity parent, string parentFK)
        {
            // Single-row read by primary key, with the parent and its foreign-key column passed to
            // doLoad.
            return doLoad(entidad, LoadLevel, getReader("SELECT * FROM " + entidad.table + " WHERE sys_pk=" + sys_pk.ToString() + " LIMIT 1;"), parent, parentFK);
        }

        /// <summary>
        /// Devuelve el nombre de la tabla de los elementos de la colección
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        private string getTableName(Childs col)
        {
            // Without an item factory the items are plain entities of childsEntityType, as load makes them.
            if (col.NewItem == null)
                return new Entity(col.childsEntityType).table;
            // The factory builds a throwaway item only to read its table name.
            try
            {
                return ((Entity)col.NewItem()).table;
            }
            catch (Exception) { }
            // A factory that throws yields an empty name, which produces a statement the server
            // rejects, so the collection load returns false.
            return "";
        }




        /// <summary>
        /// Carga una entidad desde un lector de registros
        /// </summary>
        /// <param name="entidad"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        private bool loadFromReader(Entity entidad, MySqlDataReader reader)
        {
            // The caller must already have called Read(); this only copies the current row.
            if (reader == null)
                return false;
            if (!reader.HasRows)
                return false;

            // Schema rows are in column order, so schema row i describes reader column i.
            DataTable schemaTable = reader.GetSchemaTable();
            int ownPk = 0;
            string ownguid = "";
            // These defaults are used for any control column the query did not return.
            DateTime dtCreated = DateTime.Now;
            DateTime timestamp = DateTime.Now;
            int _lock = 0;
            int recver = 0;
            object colfield;
            bool _deleted=false;
            // Counts how many of the seven control columns were present; seven means a full row.
            byte ctlfields = 0;
            // The entity is cleared first so that values from a previous load do not remain.
            entidad.clear();
            string fieldname;
            for (int i=0;i<schemaTable.Rows.Count;i++)
            {
                fieldname = schemaTable.Rows[i]["ColumnName"].ToString();
                switch (fieldname.ToLower())
                {
                    case "sys_pk":
                        // sys_pk and sys_guid are read without a null check, so these columns must
                        // hold values.
                        ownPk = reader.GetInt32(i);
                        ctlfields += 1;
                        break;
                    case "sys_guid":
                        ownguid = reader.GetString(i);
                        ctlfields += 1;
                        break;
                    case "sys_dtcreated":
                        dtCreated = reader.GetDateTime(i);
                        ctlfields += 1;
                        break;
                    case "sys_timestamp":
                        timestamp = reader.GetDateTime(i);
                        ctlfields += 1;
                        break;
                    case "sys_recver":
                        // A null version or lock is read as 0 and a null deleted flag as false.
                        recver = reader.IsDBNull(i) ? 0 : reader.GetInt32(i);
                        ctlfields += 1;
                        break;
                    case "sys_lock":
                        _lock = reader.IsDBNull(i) ? 0 : reader.GetInt32(i);
                        ctlfields += 1;
                        break;
                    case "sys_deleted":
                        _deleted = reader.IsDBNull(i) ? false : reader.GetBoolean(i);
                        ctlfields += 1;
                        break;
                    default:
                        // A column whose name is not a field is mapped through NameOfField; an
                        // empty result is treated as no matching field.
                        if(!entidad.FieldExists(fieldname))
                        {
                            fieldname=entidad.NameOfField(fieldname, true);
                        }
                        /*
                         *  Si el campo no existe como tal es posible que haya sido 
                         *  perdido por un error de formacion del Schema-Reader.
                         */ 
                        if (fieldname == "")
                        {
                            // An unmatched column is added to the entity as a new field typed from
                            // the provider type, keeping its nullability.
                            fieldname = schemaTable.Rows[i]["ColumnName"].ToString();
                            switch (((MySqlDbType)schemaTable.Rows[i]["ProviderType"]).ToString().ToLower())
                            {
                                // MySql.Data names its own types: VarChar, String, Text, Int16,
                                // Int24, Int32, Int64, NewDecimal, Timestamp.
                                case "varchar":
                                case "string":
                                case "text":
                                    // String and binary fields also take the column size.
                                    colfield=entidad.addField(fieldTypes.str, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    ((stringField)colfield).size=(int)schemaTable.Rows[i]["ColumnSize"];
                                    break;
                                case "blob":
                                case "longblob":
                                    colfield=entidad.addField(fieldTypes.binary, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    ((binaryField)colfield).size=(int)schemaTable.Rows[i]["ColumnSize"];
                                    break;
                                case  "smallint":
                                case "int16":
                                    entidad.addField(fieldTypes.smallint, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "int":
                                case "int24":
                                case "int32":
                                    entidad.addField(fieldTypes.integer, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "bigint":
                                case "int64":
                                    entidad.addField(fieldTypes.bigint, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "decimal":
                                case "newdecimal":
                                    // Decimal and numeric columns take precision and scale from
                                    // the schema; the other numeric types are added without them.
                                    colfield=entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    ((decimalField)colfield).precision=Convert.ToByte(schemaTable.Rows[i]["NumericPrecision"]);
                                    ((decimalField)colfield).scale=Convert.ToByte(schemaTable.Rows[i]["NumericScale"]);
                                    break;
                                case "bit":
                                    entidad.addField(fieldTypes.boolean, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "datetime":
                                case "timestamp":
                                    entidad.addField(fieldTypes.datetime, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "date":
                                    entidad.addField(fieldTypes.date, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "time":
                                    entidad.addField(fieldTypes.time, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "money":
                                    entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "smallmoney":
                                    entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "double":
                                case "float":
                                    entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "real":
                                    entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                                case "numeric":
                                    colfield=entidad.addField(fieldTypes.numeric, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    ((decimalField)colfield).precision=Convert.ToByte(schemaTable.Rows[i]["NumericPrecision"]);
                                    ((decimalField)colfield).scale=Convert.ToByte(schemaTable.Rows[i]["NumericScale"]);
                                    break;
                                case "byte":
                                case "tinyint":
                                    entidad.addField(fieldTypes.smallint, fieldname, (bool)schemaTable.Rows[i]["AllowDBNull"], false, false);
                                    break;
                            }


                        }
                        // A provider type not listed above adds no field, so the column is skipped
                        // here.
                        if (entidad.FieldExists(fieldname))
                        {
                            switch (((IField)entidad[fieldname]).type)
                            {
                                case fieldTypes.binary:
                                    if (reader.IsDBNull(i))
                                        ((binaryField)entidad[fieldname]).value = null;
                                    else
                                    {
                                        // GetBytes with a null buffer returns the value's length,
                                        // which sizes the array for the second call that copies
                                        // the bytes.
                                        long rb = reader.GetBytes(i, 0, null, 0, 0);
                                        ((binaryField)entidad[fieldname]).value = new byte[rb];
                                        reader.GetBytes(i, 0, ((binaryField)entidad[fieldname]).value, 0, (int)rb);
                                    }
                                    break;
                                case fieldTypes.boolean:
                                    if (reader.IsDBNull(i))
                                        ((boolField)entidad[fieldname]).value = null;
                                    else
                                        ((boolField)entidad[fieldname]).value = reader.GetBoolean(i);
                                    break;
                                case fieldTypes.date:
                                    if (reader.IsDBNull(i))
                                        ((dateField)entidad[fieldname]).value = null;
                                    else
                                        ((dateField)entidad[fieldname]).value = reader.GetDateTime(i);
                                    break;
                                case fieldTypes.datetime:
                                    if (reader.IsDBNull(i))
                                        ((datetimeField)entidad[fieldname]).value = null;
                                    else
                                        ((datetimeField)entidad[fieldname]).value = reader.GetDateTime(i);
                                    break;
                                case fieldTypes.numeric:
                                    if (reader.IsDBNull(i))
                                        ((decimalField)entidad[fieldname]).value = null;
                                    else
                                        ((decimalField)entidad[fieldname]).value = Convert.ToDecimal(reader.GetValue(i));
                                    break;
                                // A foreign-key column becomes a basic stub holding only the
                                // referenced key, which doLoad later loads at a lower level.
                                case fieldTypes.entity:
                                    if (reader.IsDBNull(i))
                                    {
                                        ((entityField)entidad[fieldname]).value = null;
                                    }
                                    else
                                    {
                                        if (((entityField)entidad[fieldname]).value == null)
                                            ((entityField)entidad[fieldname]).value = entidad.NewObjectByType(((entityFieldDef)entidad[fieldname]).entity);
                                        ((Entity)((entityField)entidad[fieldname]).value).setControlFields(reader.GetInt32(i), "", DateTime.Now, DateTime.Now, 0, 0, false);
                                        ((Entity)((entityField)entidad[fieldname]).value).setLoadLevel(loadLevel.basic);
                                    }
                                    break;
                                case fieldTypes.integer:
                                    if (reader.IsDBNull(i))
                                        ((intField)entidad[fieldname]).value = null;
                                    else
                                        ((intField)entidad[fieldname]).value = reader.GetInt32(i);
                                    break;
                                case fieldTypes.bigint:
                                    if (reader.IsDBNull(i))
                                        ((longField)entidad[fieldname]).value = null;
                                    else
                                        ((longField)entidad[fieldname]).value = reader.GetInt64(i);
                                    break;
                                case fieldTypes.smallint:
                                    if (reader.IsDBNull(i))
                                        ((shortField)entidad[fieldname]).value = null;
                                    else
                                        ((shortField)entidad[fieldname]).value = reader.GetInt16(i);
                                    break;
                                case fieldTypes.str:
                                    if (reader.IsDBNull(i))
                                        ((stringField)entidad[fieldname]).value = null;
                                    else
                                        ((stringField)entidad[fieldname]).value = reader.GetString(i);
                                    break;
                                case fieldTypes.time:
                                    if (reader.IsDBNull(i))
                                        ((timeField)entidad[fieldname]).value = null;
                                    else
                                    {
                                        // TIME columns may arrive as TimeSpan; the span's text is
                                        // joined to a fixed day so it fits the DateTime value of
                                        // the field.
                                        var value = reader.GetValue(i);
                                        if(value is TimeSpan)
                                            ((timeField)entidad[fieldname]).value = Convert.ToDateTime("2000-01-01 " + value.ToString());
                                        else
                                            ((timeField)entidad[fieldname]).value = Convert.ToDateTime(value);
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
            // Control values go in through setControlFields rather than through ordinary fields.
            entidad.setControlFields(ownPk, ownguid, dtCreated, timestamp, recver, _lock, _deleted);
            // A freshly read entity matches the row, so it starts clean.
            entidad.setIsdirty(false);
            // Fewer than seven control columns, as when a query returns only some of them, leaves
            // the entity at basic.
            if (ctlfields < 7)
                entidad.setLoadLevel(loadLevel.basic);
            else
                entidad.setLoadLevel(loadLevel.enough);
            return true;

        }





    }

}
