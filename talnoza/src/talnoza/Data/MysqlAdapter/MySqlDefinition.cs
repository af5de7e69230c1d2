/*
 * Generates and runs MySQL DDL and seed statements for a schema that records its tables and views
 * in a sys_catalog table. It can create a database with built-in user, permission, session, lock
 * and batch objects, and it can later add tables, columns, indexes, foreign keys and enumeration
 * lookup tables. Each method builds its SQL into the shared tmp_sql field. It then either executes
 * it through a command from ThisAccess.DBEngine.commandFactory or, when _logCommands is set,
 * appends a normalised copy to _Commands without touching the server. Failures return false and
 * leave the exception in ThisAccess.LastException. Every created object is catalogued through
 * insertObjectName, so sys_catalog must exist before any other create step, and
 * IsInitDataBaseCreate lets createTable and createEnumTable build the reserved system names only
 * while createDatabase runs.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

using talnoza.Data.DataAccess;

namespace talnoza.Data.MysqlAdapter
{
    /// <summary>
    /// Implementación específica de MySQL para base de datos
    /// </summary>
    public class MySqlDefinition : Definition
    {
        /// <summary>
        /// Engine de acceso
        /// </summary>
        internal MySqlAccess ThisAccess;

        /// <summary>
        /// Check for if entity name is system entitinties
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public bool EntityObjectSystem(string sName)
        {
            // While a database is being created, no name counts as reserved, so the system tables
            // below can actually be built. Outside that window, createTable and createEnumTable
            // see these names as reserved, skip them and still report success.
            if (this.IsInitDataBaseCreate)
                return false;

            // Lowercasing first makes the match case-insensitive: "SYS_Batch" becomes "sys_batch"
            // and returns true. A null name throws here because ToLower is called on it.
            sName = sName.ToLower();
            // The cases are the tables and views that createDatabase and its helpers build,
            // including the three lowercased qry views and the task progress view. Any name not
            // listed returns false and is treated as an ordinary user object.
            switch (sName)
            {
                case "gettaskpercentprogressstate":
                    return true;
                case "profile":
                    return true;
                case "qrygroupprofile":
                    return true;
                case "qryuserprofile":
                    return true;
                case "qryusersbygroup":
                    return true;
                case "sitem":
                    return true;
                case "sys_batch":
                    return true;
                case "sys_batch_log":
                    return true;
                case "sys_batch_schedule":
                    return true;
                case "sys_batch_state":
                    return true;
                case "sys_batch_task":
                    return true;
                case "sys_batch_task_log":
                    return true;
                case "sys_catalog":
                    return true;
                case "sys_lockinfo":
                    return true;
                case "sys_session":
                    return true;
                case "sys_task_state":
                    return true;
                case "sys_temp_permissions":
                    return true;
                case "tuser":
                    return true;
                case "user_usergroup_":
                    return true;
                case "usergroup":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shorthand that creates the database with all twelve optional groups of system objects
        /// enabled, by passing true for every flag of the full overload.
        /// </summary>
        public Boolean createDatabase(string name)
        {
            return this.createDatabase(name, true, true, true, true, true, true, true, true, true, true, true, true);
        }

        /// <summary>
        /// Creates the database, switches to it, then builds the selected system objects in a fixed
        /// order that differs from the parameter order. The order is: catalog, users and groups,
        /// session, lock info, temporary permissions, the three lookup tables, the four batch
        /// tables, and finally the progress view, which has no flag. If any step fails once the
        /// database exists, the whole database is dropped (or the DROP recorded in log mode) and
        /// false is returned.
        /// </summary>
        public Boolean createDatabase(string name, Boolean createTUser, Boolean createTSysCatalog, Boolean createTSysSession
             , Boolean createTSysLockinfo, Boolean createTsysTempPermissions
             , Boolean createSysBatch, Boolean createSysBatchTask, Boolean createSysBatchLog, Boolean createSysBatchTaskLog
             , Boolean createEnumSysBatchState, Boolean createEnumSysTaskState, Boolean createEnumSysBatchSchedule)
        {
            MySqlCommand commd = null;
            // This flag must stay true for every create step below, or createTable and
            // createEnumTable would skip the system tables. Each failure path resets it before
            // returning.
            this.IsInitDataBaseCreate = true;

            try
            {
                // The name is placed into the statement without back-quotes, so it has to be a
                // plain MySQL identifier for the CREATE to succeed.
                this.tmp_sql = "CREATE DATABASE " + name.Replace("'", "'''") + ";";
                if (this.ThisAccess != null)
                    commd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                // Execution and recording are mutually exclusive here, as in every
                // statement-issuing method of this class except the existence checks, which always
                // query the server.
                if (!this._logCommands)
                    commd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


            }
            catch (System.Exception e)
            {
                // sErrDes is assigned only in this catch block. Failures in the later steps leave
                // their details in LastException alone.
                this.ThisAccess.LastException.Exception = e;
                this.sErrDes = e.Message;
                this.IsInitDataBaseCreate = false;
                return false;
            }

            // When switching to the new database fails, the method returns false without dropping
            // it, unlike every later step, which drops the database before returning.
            if (this.ThisAccess != null)
            {
                if (!this.ThisAccess.setDB(name))
                {
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            }

            // sys_catalog has to come first because each later create step registers its objects
            // in it through insertObjectName.
            if (createTSysCatalog)
                if (!this.create_sys_catalog())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            // create_sys_tuser builds five tables, three views and the seeded administrator, group
            // and membership rows in one call, so this single flag controls all of them.
            if (createTUser)
                if (!this.create_sys_tuser())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            if (createTSysSession)
                if (!this.create_sys_session())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            // sys_lockinfo has foreign keys to sys_catalog and sys_session, so it must follow
            // both. If either of those tables is missing, its constraint step fails and the
            // database is dropped.
            if (createTSysLockinfo)
                if (!this.create_sys_lockinfo())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createTsysTempPermissions)
                if (!this.create_sys_temp_permissions())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            // The three lookup tables are created before the batch tables because sys_batch,
            // sys_batch_log and sys_batch_task_log add foreign keys to their id columns.
            if (createEnumSysBatchState)
                if (!this.create_enum_sys_batch_state())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createEnumSysTaskState)
                if (!this.create_enum_sys_task_state())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createEnumSysBatchSchedule)
                if (!this.create_enum_sys_batch_schedule())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            // sys_batch needs both sys_batch_state and sys_batch_schedule for its two foreign
            // keys. Disabling either lookup while keeping sys_batch makes this step fail and drops
            // the database.
            if (createSysBatch)
                if (!this.create_sys_batch())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createSysBatchTask)
                if (!this.create_sys_batch_task())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createSysBatchLog)
                if (!this.create_sys_batch_log())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }
            if (createSysBatchTaskLog)
                if (!this.create_sys_batch_task_log())
                {
                    this.dropDatabase(name);
                    this.IsInitDataBaseCreate = false;
                    return false;
                }

            // The progress view reads sys_batch_task_log and is created regardless of the flags.
            // If that table was not created, the view cannot be built and the database is dropped.
            if (!this.create_func_proc_view_system())
            {
                this.dropDatabase(name);
                this.IsInitDataBaseCreate = false;
                return false;
            }

            // Clearing the flag on success restores normal checking, so later createTable calls
            // return early for the reserved names.
            this.IsInitDataBaseCreate = false;
            return true;
        }

        /// <summary>
        /// Creates the session table with the twelve standard sys_ columns plus iuser and
        /// clientinfo, then catalogs it. Any exception returns false with the exception stored in
        /// LastException.
        /// </summary>
        public Boolean create_sys_session()
        {
            MySqlCommand cmmd = null;

            try
            {
                // The sys_pk to sys_lock block is the same set of bookkeeping columns that
                // createTable gives every user table.
                this.tmp_sql = "CREATE TABLE sys_session(\r\n\t" +
                               "                                                    sys_pk int AUTO_INCREMENT NOT NULL PRIMARY KEY,\r\n\t" +
                               "                                                    sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                                    sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                                    sys_dtcreated datetime NULL,\r\n\t" +
                               "                                                    sys_user varchar(5) NULL,\r\n\t" +
                               "                                                    sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                                    sys_exported bool NULL,\r\n\t" +
                               "                                                    sys_dtexported datetime NULL,\r\n\t" +
                               "                                                    sys_info varchar(32) NULL,\r\n\t" +
                               "                                                    sys_recver int NULL,\r\n\t" +
                               "                                                    sys_deleted bool NULL,\r\n\t" +
                               "                                                    sys_lock int NULL,\r\n\t" +
                               "                                                    iuser INT NOT NULL,\r\n\t" +
                               "                                                    clientinfo varchar(64) NOT NULL\r\n\t" +
                               "                                                    );";

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                // Registration happens only after the CREATE succeeded. A false result here
                // returns early, leaving the table created but not catalogued.
                if (!this.insertObjectName("sys_session", "TABLE", ""))
                    return false;


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the catalog table, whose objectname is unique and whose objecttype receives
        /// values such as TABLE or VIEW, and then registers sys_catalog in itself.
        /// </summary>
        public Boolean create_sys_catalog()
        {
            MySqlCommand cmmd = null;

            try
            {
                this.tmp_sql = "CREATE TABLE sys_catalog(\r\n\t" +
                               "                                                    sys_pk int AUTO_INCREMENT NOT NULL PRIMARY KEY,\r\n\t" +
                               "                                                    sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                                    sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                                    sys_dtcreated datetime NULL,\r\n\t" +
                               "                                                    sys_user varchar(5) NULL,\r\n\t" +
                               "                                                    sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                                    sys_exported bool NULL,\r\n\t" +
                               "                                                    sys_dtexported datetime NULL,\r\n\t" +
                               "                                                    sys_info varchar(32) NULL,\r\n\t" +
                               "                                                    sys_recver int NULL,\r\n\t" +
                               "                                                    sys_deleted bool NULL,\r\n\t" +
                               "                                                    sys_lock int NULL,\r\n\t" +
                               "\r\n\t" +
                               "                                                    objectname varchar(64) NOT NULL UNIQUE,\r\n\t" +
                               "                                                    objectdescription varchar(4096) NULL,\r\n\t" +
                               "                                                    objecttype varchar(64) NOT NULL\r\n\t" +
                               "                                                    );";


                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                // This insert needs the table created just above, so the catalog's own row can
                // only be written at this point.
                if (!this.insertObjectName("sys_catalog", "TABLE", ""))
                    return false;


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;

        }

        /// <summary>
        /// Creates the lock table and then adds two foreign keys: sys_table points at a sys_catalog
        /// row and sys_token at a sys_session row. The command built for the CREATE is reused for
        /// both ALTERs by replacing its CommandText.
        /// </summary>
        public Boolean create_sys_lockinfo()
        {
            MySqlCommand cmmd = null;

            try
            {
                this.tmp_sql = "CREATE TABLE sys_lockinfo(\r\n\t" +
                               "                                                    sys_pk int AUTO_INCREMENT NOT NULL PRIMARY KEY,\r\n\t" +
                               "                                                    sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                                    sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                                    sys_dtcreated datetime NULL,\r\n\t" +
                               "                                                    sys_user varchar(5) NULL,\r\n\t" +
                               "                                                    sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                                    sys_exported bool NULL,\r\n\t" +
                               "                                                    sys_dtexported datetime NULL,\r\n\t" +
                               "                                                    sys_info varchar(32) NULL,\r\n\t" +
                               "                                                    sys_recver int NULL,\r\n\t" +
                               "                                                    sys_deleted bool NULL,\r\n\t" +
                               "                                                    sys_lock int NULL,\r\n\t" +
                               "\r\n\t" +
                               "                                                    sys_table int NOT NULL,\r\n\t" +
                               "                                                    sys_row int NOT NULL,\r\n\t" +
                               "                                                    sys_token int NOT NULL,\r\n\t" +
                               "                                                    sys_active bool NULL\r\n\t" +
                               "                                                    );";


                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                // Sys_PK is written in mixed case. MySQL column names are case-insensitive, so it
                // resolves to sys_pk.
                this.tmp_sql = "ALTER TABLE sys_lockinfo ADD CONSTRAINT sys_lockinfo_catalog FOREIGN KEY  (sys_table ) REFERENCES sys_catalog (Sys_PK);";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "ALTER TABLE sys_lockinfo ADD CONSTRAINT sys_lockinfo_session FOREIGN KEY  (sys_token ) REFERENCES sys_session (Sys_PK);";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                if (!this.insertObjectName("sys_lockinfo", "TABLE", ""))
                    return false;
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the temporary permission table with the standard sys_ columns plus currUser,
        /// authUser, permission, used and message, then catalogs it.
        /// </summary>
        public Boolean create_sys_temp_permissions()
        {
            MySqlCommand cmmd = null;

            try
            {
                this.tmp_sql = "CREATE TABLE sys_temp_permissions (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY,\r\n" +
                               "                                    sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                sys_dtcreated datetime NULL,\r\n\t" +
                               "                                sys_user varchar(5) NULL,\r\n\t" +
                               "                                sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                sys_exported bool NULL,\r\n\t" +
                               "                                sys_dtexported datetime NULL,\r\n\t" +
                               "                                sys_info varchar(32) NULL,\r\n\t" +
                               "                                sys_recver int NULL,\r\n\t" +
                               "                                sys_deleted bool NULL,\r\n\t" +
                               "                                sys_lock int NULL,\r\n" +
                               "                                    currUser varchar(120) NULL,\r\n" +
                               "                                    authUser varchar(120) NULL,\r\n" +
                               "                                    permission varchar(32) NULL,\r\n" +
                               "                                    used bool NULL,\r\n" +
                               "                                    message varchar(500) NULL);";


                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                if (!this.insertObjectName("sys_temp_permissions", "TABLE", ""))
                    return false;


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds tuser, profile, sitem, usergroup and the user_usergroup_ link table, then the
        /// foreign keys among them, one administrator user, one group, their membership row, three
        /// query views and finally their catalog entries. All statements share one command whose
        /// text is swapped per step. The first exception aborts the rest and returns false, and any
        /// steps already executed stay applied.
        /// </summary>
        public Boolean create_sys_tuser()
        {
            MySqlCommand cmmd = null;

            try
            {
                this.tmp_sql = "CREATE TABLE tuser (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY , \r\n" +
                               "                                    sys_timestamp Datetime  NOT NULL , sys_guid VARCHAR(32) NOT NULL UNIQUE , sys_dtcreated Datetime , \r\n" +
                               "                                    sys_user VARCHAR(5), sys_lastuser VARCHAR(5), sys_exported bool, sys_dtexported Datetime , sys_info VARCHAR(32), \r\n" +
                               "                                    locked bool, message VARCHAR(255), notes LONGTEXT, pwd VARCHAR(32), userid VARCHAR(120) NOT NULL  UNIQUE , username VARCHAR(120) NOT NULL,pwdmd5 VARCHAR(64),\r\n" +
                               "                                    sys_recver int NULL,\r\n\t" +
                               "                                sys_deleted bool NULL,\r\n\t" +
                               "                                sys_lock int NULL);";

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                // profile rows pair an item with a usergroup. Its foreign keys are added further
                // down, once all the referenced tables exist.
                this.tmp_sql = "CREATE TABLE profile (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY , \r\n" +
                               "                            sys_timestamp Datetime  NOT NULL , sys_guid VARCHAR(32) NOT NULL UNIQUE, sys_dtcreated Datetime , sys_user VARCHAR(5), \r\n" +
                               "                            sys_lastuser VARCHAR(5), sys_exported bool, sys_dtexported Datetime , sys_info VARCHAR(32), item Int  NOT NULL , usergroup Int  NOT NULL,\r\n" +
                               "                            sys_recver int NULL,\r\n\t" +
                               "                        sys_deleted bool NULL,\r\n\t" +
                               "                        sys_lock int NULL);";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "CREATE TABLE sitem (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY , sys_timestamp Datetime  NOT NULL , sys_guid VARCHAR(32) NOT NULL UNIQUE,\r\n" +
                               "                                sys_dtcreated Datetime , sys_user VARCHAR(5), sys_lastuser VARCHAR(5), sys_exported bool, sys_dtexported Datetime , sys_info VARCHAR(32), description VARCHAR(250) , \r\n" +
                               "                            itemid VARCHAR(32) NOT NULL  UNIQUE , itemparent Int,\r\n" +
                               "                            sys_recver int NULL,\r\n\t" +
                               "                        sys_deleted bool NULL,\r\n\t" +
                               "                        sys_lock int NULL);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "CREATE TABLE usergroup (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY , sys_timestamp Datetime  NOT NULL , sys_guid VARCHAR(32) NOT NULL UNIQUE, \r\n" +
                               "                                sys_dtcreated Datetime , sys_user VARCHAR(5), sys_lastuser VARCHAR(5), sys_exported bool, sys_dtexported Datetime , sys_info VARCHAR(32), description VARCHAR(80) NOT NULL , \r\n" +
                               "                                groupid VARCHAR(15) NOT NULL  UNIQUE , notes LONGTEXT,uf_hidetoolbar VARCHAR(1),\r\n" +
                               "                                sys_recver int NULL,\r\n\t" +
                               "                            sys_deleted bool NULL,\r\n\t" +
                               "                            sys_lock int NULL);";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);



                // The column groups is back-quoted here and in every later unqualified use because
                // GROUPS is a reserved word in MySQL.
                this.tmp_sql = "CREATE TABLE user_usergroup_ (sys_pk Int  NOT NULL AUTO_INCREMENT PRIMARY KEY , `groups` Int  NOT NULL , users Int  NOT NULL,\r\n" +
                               "                                    sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                sys_dtcreated datetime NULL,\r\n\t" +
                               "                                sys_user varchar(5) NULL,\r\n\t" +
                               "                                sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                sys_exported bool NULL,\r\n\t" +
                               "                                sys_dtexported datetime NULL,\r\n\t" +
                               "                                sys_info varchar(32) NULL,\r\n\t" +
                               "                                sys_recver int NULL,\r\n\t" +
                               "                                sys_deleted bool NULL,\r\n\t" +
                               "                                sys_lock int NULL);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                // Foreign keys are added only after all five tables exist. profile refers to sitem
                // and usergroup, sitem refers to itself, and the link table refers to usergroup
                // and tuser.
                this.tmp_sql = "ALTER TABLE profile ADD CONSTRAINT RLProfileItem_SItemSys_PK FOREIGN KEY  (item ) REFERENCES sitem(sys_pk);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "ALTER TABLE profile ADD CONSTRAINT RLProfileUserGroup_UserGroupSys_PK FOREIGN KEY  (usergroup ) REFERENCES usergroup(sys_pk);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                // itemparent is nullable, so an sitem row can point at another sitem as its parent
                // or leave the column null.
                this.tmp_sql = "ALTER TABLE sitem ADD CONSTRAINT RLSItemItemParent_SItemSys_PK FOREIGN KEY  (itemparent ) REFERENCES sitem(sys_pk);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "ALTER TABLE user_usergroup_ ADD CONSTRAINT RL_User_UserGroup_Groups_UserSys_PK FOREIGN KEY  (`groups` ) REFERENCES usergroup(sys_pk);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                this.tmp_sql = "ALTER TABLE user_usergroup_ ADD CONSTRAINT RL_User_UserGroup_Users_UserGroupSys_PK FOREIGN KEY  (users ) REFERENCES tuser(sys_pk);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                // Seeds one administrator account. Because tuser was just created with an
                // auto-increment key, this row gets sys_pk 1 under default auto-increment
                // settings, and the membership insert below depends on that.
                this.tmp_sql = "INSERT INTO tuser (sys_timestamp,sys_guid,sys_dtcreated,sys_dtexported,sys_user, notes,pwd,userid,username,locked,pwdmd5,sys_recver) values(NOW(), 'DA6A732827E14559BECFDA89938FC5',NOW(),NOW(),'ADMIN','Administrador del sistema','D41D8CD98F00B204E9800998ECF8427E','ADMIN','ADMINISTRADOR',0,'D41D8CD98F00B204E9800998ECF8427E',0);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                // The administrators group likewise becomes usergroup row 1 in the freshly created
                // table.
                this.tmp_sql = "INSERT INTO usergroup (sys_timestamp,sys_guid,sys_dtcreated,description,groupid,notes,sys_recver) VALUES (NOW(),'B37741A368B311E58D789A77853474AC',NOW(),'Administradores','Administradores','Administradores',0);";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                // The literal pair 1, 1 links group 1 to user 1, the two rows inserted just above.
                // The foreign keys added earlier make this insert fail if either key differs.
                this.tmp_sql = "insert into user_usergroup_ (`groups`, users, sys_timestamp, sys_guid, sys_dtcreated, sys_user, sys_lastuser, sys_exported, sys_dtexported, sys_info, sys_recver, sys_deleted, sys_lock) values (1, 1, now(), '21758761819F4B969FDE728ABE65ED81', now(), null, null, null, null, null, 0, null, null);";


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                // The whole view statement is lowercased before it runs, so the view is stored as
                // qrygroupprofile, which is the spelling EntityObjectSystem checks. The
                // lowercasing would also affect string literals, but these view statements contain
                // none.
                this.tmp_sql = "Create view qryGroupProfile AS SELECT Profile.Sys_PK, Profile.Sys_TimeStamp, Profile.Sys_GUID, Profile.Sys_DTCreated, Profile.Sys_User, Profile.Sys_LastUser, Profile.Sys_Exported, Profile.Sys_DTExported, Profile.Sys_Info, Profile.Item, Profile.UserGroup, UserGroup.GroupID, SItem.Description, SItem.ItemID FROM UserGroup INNER JOIN (SItem INNER JOIN Profile ON SItem.Sys_PK = Profile.Item) ON UserGroup.Sys_PK = Profile.UserGroup;".ToLower();


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                // Grouping by user, item and item details collapses duplicates when a user reaches
                // the same item through several groups. For example, a user in two groups that
                // both grant item 5 yields one row.
                this.tmp_sql = "Create view qryUserProfile AS SELECT TUser.UserID, Profile.Item, SItem.Description, SItem.ItemID FROM SItem INNER JOIN (TUser INNER JOIN (User_UserGroup_ INNER JOIN Profile ON User_UserGroup_.Groups=Profile.UserGroup) ON TUser.Sys_PK=User_UserGroup_.Users) ON SItem.Sys_PK=Profile.Item GROUP BY TUser.UserID, Profile.Item, SItem.Description, SItem.ItemID;".ToLower();



                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);





                // Joins users to their groups through the link table, giving one row per
                // membership with the login columns next to the group id.
                this.tmp_sql = "Create view qryUsersByGroup AS SELECT TUser.UserID, TUser.UserName, TUser.PWD, TUser.Message, TUser.Locked, TUser.Notes, UserGroup.GroupID FROM TUser INNER JOIN (UserGroup INNER JOIN User_UserGroup_ ON UserGroup.Sys_PK=User_UserGroup_.Groups) ON TUser.Sys_PK=User_UserGroup_.Users;".ToLower();


                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);



                // Catalog rows are written after all the DDL succeeded. insertObjectName ignores
                // execution errors such as duplicates, so these checks fail only when building or
                // recording the insert throws.
                if (!this.insertObjectName("temp_permissions", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("tuser", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("profile", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("sitem", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("usergroup", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("user_usergroup_", "TABLE", ""))
                    return false;
                if (!this.insertObjectName("qryGroupProfile", "VIEW", ""))
                    return false;
                if (!this.insertObjectName("qryUserProfile", "VIEW", ""))
                    return false;
                if (!this.insertObjectName("qryUsersByGroup", "VIEW", ""))
                    return false;


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the GetTaskPercentProgressState view, which sums task_progress per batch_log
        /// over sys_batch_task_log, and catalogs it. Unlike most create methods, it returns false
        /// outright when ThisAccess is null.
        /// </summary>
        public bool create_func_proc_view_system()
        {
            MySqlCommand cmmd = null;

            try
            {
                if (this.ThisAccess == null)
                    return false;

                // The command is created without text and filled in below, so the same object is
                // available to carry the DROP VIEW in the catch block.
                cmmd = this.ThisAccess.DBEngine.commandFactory();
                // For example, task log rows with batch_log 7 and task_progress 20.00 and 30.00
                // give one view row: 7 with pp 50.00.
                this.tmp_sql = "CREATE VIEW GetTaskPercentProgressState AS \r\n" +
                               "                            select batch_log,sum(task_progress) AS pp from sys_batch_task_log group by batch_log;";

                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                if (!this.insertObjectName("GetTaskPercentProgressState", "VIEW", ""))
                    return false;



            }
            catch (System.Exception e)
            {
                // In the catch block the DROP VIEW is executed against the server even in log
                // mode, rather than being recorded.
                this.ThisAccess.LastException.Exception = e;
                // Cleanup runs inside the catch, so any exception it raises propagates to the
                // caller instead of being recorded; IF EXISTS keeps a view never made from raising one.
                cmmd.CommandText = "drop view if exists GetTaskPercentProgressState;";
                cmmd.ExecuteNonQuery();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds sys_batch in three stages. createTable makes the standard table, an ALTER adds
        /// the batch_ columns, and then come a unique index on batch_name and foreign keys to the
        /// state and schedule lookups. An exception in any stage drops the table again and returns
        /// false.
        /// </summary>
        public Boolean create_sys_batch()
        {
            MySqlCommand cmmd = null;

            try
            {
                if (this.ThisAccess == null)
                    return false;

                // createTable supplies the twelve sys_ columns and the catalog row. Because
                // sys_batch is a reserved name, it returns true without creating anything when
                // called outside createDatabase.
                if (!this.createTable("sys_batch"))
                    return false;

                this.tmp_sql = "ALTER TABLE sys_batch ADD COLUMN batch_name VARCHAR(32) NOT NULL,\r\n" +
                               "                            ADD COLUMN batch_enabled BOOLEAN,\r\n" +
                               "                            ADD COLUMN batch_enabled_at DATETIME,\r\n" +
                               "                            ADD COLUMN batch_previous VARCHAR(32),\r\n" +
                               "                            ADD COLUMN batch_previous_state INT(11),\r\n" +
                               "                            ADD COLUMN batch_worktimebegin INT(11),\r\n" +
                               "                            ADD COLUMN batch_worktimeend INT(11),\r\n" +
                               "                            ADD COLUMN batch_timeout INT(11),\r\n" +
                               "                            ADD COLUMN batch_scheduled INT(11),\r\n" +
                               "                            ADD COLUMN batch_last_execution INT(11);\r\n" +
                               "                            ";
                // A fresh command is built for each statement in this method, so the CommandText
                // assignment below repeats the text it already has.
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                // A false result from addIndex is turned into an exception so that the catch block
                // drops the half-built table. In log mode addIndex only records the statement and
                // returns true.
                if (!this.addIndex("sys_batch", "idx_601FDE4D08C54E38987715423AF9B344", "batch_name", true))
                    throw new Exception("No fue posible crear el índice único necesario");


                // batch_previous_state and batch_scheduled reference the id column of the lookup
                // tables built by createEnumTable, which is why those tables must exist first.
                this.tmp_sql = "ALTER TABLE sys_batch ADD CONSTRAINT fk_258DF1325283414C871F47BBABFD1836 FOREIGN KEY fk_258DF1325283414C871F47BBABFD1836 (batch_previous_state) REFERENCES sys_batch_state (id);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                this.tmp_sql = "ALTER TABLE sys_batch ADD CONSTRAINT fk_D452B3A029C649C1BA1817EB62D3AE2C FOREIGN KEY fk_D452B3A029C649C1BA1817EB62D3AE2C (batch_scheduled) REFERENCES sys_batch_schedule (id);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                return true;

            }
            catch (System.Exception e)
            {
                // dropTable runs before the exception is stored, so the original failure, not a
                // failed drop, is what remains in LastException.
                this.dropTable("sys_batch");

                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Adds the task columns to a standard sys_batch_task table. sys_batch holds the owning
        /// batch key, but this method declares no foreign key for it. An exception drops the table
        /// and returns false.
        /// </summary>
        public Boolean create_sys_batch_task()
        {
            MySqlCommand cmmd = null;

            try
            {
                if (this.ThisAccess == null)
                    return false;

                if (!this.createTable("sys_batch_task"))
                    return false;

                // batch_task_percent is DECIMAL(4,2), so it holds values from -99.99 to 99.99; a
                // value of 100 does not fit.
                this.tmp_sql = "ALTER TABLE sys_batch_task \r\n" +
                               "                            ADD COLUMN sys_batch INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN batch_task_syntax VARCHAR(4096) NOT NULL,\r\n" +
                               "                            ADD COLUMN batch_task_cursor_source VARCHAR(4096),\r\n" +
                               "                            ADD COLUMN batch_task_result BOOLEAN,\r\n" +
                               "                            ADD COLUMN batch_task_description VARCHAR(1024),\r\n" +
                               "                            ADD COLUMN batch_task_percent DECIMAL(4,2),\r\n" +
                               "                            ADD COLUMN batch_task_fatal BOOLEAN,\r\n" +
                               "                            ADD COLUMN batch_task_order INT(11);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_batch_task");

                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Adds run-record columns to a standard sys_batch_log table: the owning batch, start and
        /// finish times, state, batch_log_previous and batch_os_id. Only batch_state gets a foreign
        /// key.
        /// </summary>
        public Boolean create_sys_batch_log()
        {
            MySqlCommand cmmd = null;

            try
            {
                if (this.ThisAccess == null)
                    return false;

                if (!this.createTable("sys_batch_log"))
                    return false;

                this.tmp_sql = "ALTER TABLE sys_batch_log \r\n" +
                               "                            ADD COLUMN sys_batch INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN batch_start_at DATETIME,\r\n" +
                               "                            ADD COLUMN batch_finish_at DATETIME,\r\n" +
                               "                            ADD COLUMN batch_state INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN batch_log_previous INT(11),\r\n" +
                               "                            ADD COLUMN batch_os_id VARCHAR(32);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);


                // batch_state must hold an id from sys_batch_state, for example 0 for PorIniciar
                // or 99 for TerminadoConExito.
                this.tmp_sql = "ALTER TABLE sys_batch_log ADD CONSTRAINT fk_BD6BDEB675C14B61BE7AE11148BE6C69 FOREIGN KEY fk_BD6BDEB675C14B61BE7AE11148BE6C69 (batch_state) REFERENCES sys_batch_state (id);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_batch_log");

                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Adds per-task run columns to a standard sys_batch_task_log table. task_state is tied to
        /// sys_task_state, while batch_log and task_sys_batch_task get no declared foreign key.
        /// task_progress is the column the progress view sums per batch_log.
        /// </summary>
        public Boolean create_sys_batch_task_log()
        {
            MySqlCommand cmmd = null;

            try
            {
                if (this.ThisAccess == null)
                    return false;

                if (!this.createTable("sys_batch_task_log"))
                    return false;

                // Both percent columns are DECIMAL(4,2), so each row can store at most 99.99 in
                // either of them.
                this.tmp_sql = "ALTER TABLE sys_batch_task_log \r\n" +
                               "                            ADD COLUMN batch_log INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN task_sys_batch_task INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN task_sentence VARCHAR(4096),\r\n" +
                               "                            ADD COLUMN task_start_at DATETIME,\r\n" +
                               "                            ADD COLUMN task_finish_at DATETIME,\r\n" +
                               "                            ADD COLUMN task_state INT(11) NOT NULL,\r\n" +
                               "                            ADD COLUMN task_message VARCHAR(1024),\r\n" +
                               "                            ADD COLUMN task_percent_progress DECIMAL(4,2),\r\n" +
                               "                            ADD COLUMN task_progress DECIMAL(4,2);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                this.tmp_sql = "ALTER TABLE sys_batch_task_log ADD CONSTRAINT fk_25840C021F6C420792FC55D88E37F356 FOREIGN KEY fk_25840C021F6C420792FC55D88E37F356 (task_state) REFERENCES sys_task_state (id);";
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                {
                    cmmd.CommandText = this.tmp_sql;
                    cmmd.ExecuteNonQuery();
                }
                else
                    this.AddSQL(this.tmp_sql);

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_batch_task_log");

                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Creates the sys_batch_state lookup from a fixed name-to-id map. The success state uses
        /// 99 rather than the next number, leaving a gap between 4 and 99.
        /// </summary>
        public Boolean create_enum_sys_batch_state()
        {
            try
            {
                System.Collections.Generic.Dictionary<String, int> tmpDict = new System.Collections.Generic.Dictionary<string, int>();

                tmpDict.Add("PorIniciar", 0);
                tmpDict.Add("EnProceso", 1);
                tmpDict.Add("Pausado", 2);
                tmpDict.Add("Cancelado", 3);
                tmpDict.Add("TerminadoPorError", 4);
                tmpDict.Add("TerminadoConExito", 99);

                // createEnumTable catches its own errors and returns false, so a failure there
                // returns false here without reaching the drop in the catch block below.
                if (!this.createEnumTable("sys_batch_state", tmpDict))
                    return false;

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_batch_state");
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Same pattern with five task states: the ids run from 0 to 3, and 99 again marks success.
        /// </summary>
        public Boolean create_enum_sys_task_state()
        {
            try
            {
                System.Collections.Generic.Dictionary<String, int> tmpDict = new System.Collections.Generic.Dictionary<string, int>();

                tmpDict.Add("EnEspera", 0);
                tmpDict.Add("EnEjecución", 1);
                tmpDict.Add("Cancelado", 2);
                tmpDict.Add("TerminadoPorError", 3);
                tmpDict.Add("TerminadoConExito", 99);

                if (!this.createEnumTable("sys_task_state", tmpDict))
                    return false;

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_task_state");
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Builds the 47 schedule kinds with contiguous ids from 0 to 46 and stores them in
        /// sys_batch_schedule, the table sys_batch.batch_scheduled references.
        /// </summary>
        public Boolean create_enum_sys_batch_schedule()
        {
            try
            {
                System.Collections.Generic.Dictionary<String, int> tmpDict = new System.Collections.Generic.Dictionary<string, int>();

                tmpDict.Add("PorUnicaOcasion", 0);
                tmpDict.Add("EnConsecuencia", 1);
                tmpDict.Add("Diario", 2);
                tmpDict.Add("Lunes", 3);
                tmpDict.Add("Martes", 4);
                tmpDict.Add("Miercoles", 5);
                tmpDict.Add("Jueves", 6);
                tmpDict.Add("Viernes", 7);
                tmpDict.Add("Sabado", 8);
                tmpDict.Add("Domingo", 9);
                tmpDict.Add("PrimerDiaCadaMes", 10);
                // The loop fills ids 11 to 37, with day i of the month getting id i + 9:
                // Dia2CadaMes is 11 and Dia28CadaMes is 37. Together with PrimerDiaCadaMes at 10
                // and UltimoDiaCadaMes at 38, the ids stay contiguous.
                for (int i = 2; i <= 28; i++)
                    tmpDict.Add("Dia" + i.ToString() + "CadaMes", i + 9);
                tmpDict.Add("UltimoDiaCadaMes", 38);
                tmpDict.Add("MismoDiaCadaMesDesdePrimeraEjecucion", 39);
                tmpDict.Add("Cada15DiasDesdePrimeraEjecucion", 40);
                tmpDict.Add("CadaMesAPartirDePrimeraEjecucion", 41);
                tmpDict.Add("Cada2MesesAPartirDePrimeraEjecucion", 42);
                tmpDict.Add("Cada3MesesAPartirDePrimeraEjecucion", 43);
                tmpDict.Add("Cada4MesesAPartirDePrimeraEjecucion", 44);
                tmpDict.Add("Cada6MesesAPartirDePrimeraEjecucion", 45);
                tmpDict.Add("CadaAnioAPartirDePrimeraEjecucion", 46);

                // id is the primary key of the lookup table, so a repeated value in the map would
                // make its second INSERT fail and createEnumTable return false.
                if (!this.createEnumTable("sys_batch_schedule", tmpDict))
                    return false;

                return true;

            }
            catch (System.Exception e)
            {
                this.dropTable("sys_batch_schedule");
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Update tables of database only add fields sys_recver, sys_deleted, sys_lock
        /// </summary>
        /// <param name="name">name of table to update</param>
        /// <returns></returns>
        public Boolean update_table(string name)
        {
            MySqlCommand cmmd = null;

            try
            {
                // Adds the three bookkeeping columns sys_recver, sys_deleted and sys_lock to an
                // existing table in one ALTER. The ALTER fails if any of them is already present,
                // so this only succeeds on tables that lack all three.
                this.tmp_sql = "ALTER TABLE " + name + " ADD sys_recver int NULL, ADD sys_deleted BOOL NULL, ADD sys_lock int NULL;";

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


                // The backfill has to follow the ALTER because the new column is NULL on every
                // existing row. For example, a table with 10 rows ends with sys_recver 0 on all
                // 10, while sys_deleted and sys_lock stay NULL.
                this.tmp_sql = "UPDATE " + name + " SET sys_recver= 0 WHERE (sys_recver) is null;";

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Create table
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Boolean createTable(string name)
        {
            // Outside createDatabase, reserved system names return true without any SQL, so asking
            // for sys_batch later reports success and changes nothing.
            if (this.EntityObjectSystem(name))
                return true;

            MySqlCommand cmmd = null;

            try
            {
                name = name.Replace("'", "'''");
                // Every table starts with the same twelve bookkeeping columns. Further fields go
                // in through addFields, or through an ALTER as in create_sys_batch.
                this.tmp_sql = ("CREATE TABLE @tname(\r\n\t" +
                               "                                sys_pk int AUTO_INCREMENT NOT NULL PRIMARY KEY,\r\n\t" +
                               "                                sys_timestamp datetime NOT NULL,\r\n\t" +
                               "                                sys_guid varchar(32) NOT NULL UNIQUE,\r\n\t" +
                               "                                sys_dtcreated datetime NULL,\r\n\t" +
                               "                                sys_user varchar(5) NULL,\r\n\t" +
                               "                                sys_lastuser varchar(5) NULL,\r\n\t" +
                               "                                sys_exported BOOL NULL,\r\n\t" +
                               "                                sys_dtexported datetime NULL,\r\n\t" +
                               "                                sys_info varchar(32) NULL,\r\n\t" +
                               "                                sys_recver int NULL,\r\n\t" +
                               "                                sys_deleted BOOL NULL,\r\n\t" +
                               "                                sys_lock int NULL\r\n\t" +
                               "                                );").Replace("@tname", name);

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

                // The catalog receives the same string that was placed in the CREATE, after the
                // quote replacement above.
                if (!this.insertObjectName(name, "TABLE", ""))
                    return false;

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Insert data record in table sys_catalog
        /// </summary>
        /// <param name="name">name of table or view</param>
        /// <param name="type">Only 'VIEW' or 'TABLE'</param>
        /// <param name="description"></param>
        /// <returns></returns>
        private Boolean insertObjectName(string name, string type, string description)
        {
            MySqlCommand cmmd = null;

            // Each catalog row gets a new GUID rendered as 32 lowercase hex digits once the four
            // dashes are removed, which fits the unique sys_guid varchar(32). Substring(0, 32)
            // keeps all of it. Name, type and description are escaped with
            // MySqlHelper.EscapeString before being placed inside single quotes.
            this.tmp_sql = "INSERT INTO sys_catalog\r\n" +
                           "                        (sys_timestamp\r\n" +
                           "                        ,sys_guid\r\n" +
                           "                        ,sys_dtcreated\r\n" +
                           "                        ,sys_recver\r\n" +
                           "                        ,sys_deleted\r\n" +
                           "                        ,objectname\r\n" +
                           "                        ,objecttype\r\n" +
                           "                        ,objectdescription)\r\n" +
                           "                    VALUES\r\n" +
                           "                        (NOW(),'" + System.Guid.NewGuid().ToString().Replace("-", "").ToLower().Substring(0, 32) + "',NOW(),0,0,'" + MySqlHelper.EscapeString(name) + "','" + MySqlHelper.EscapeString(type) + "','" + MySqlHelper.EscapeString(description) + "' );";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

            try
            {
                if (!this._logCommands)
                {
                    // The inner catch stores the error but still lets the method return true. A
                    // duplicate objectname, rejected by the unique column, therefore does not stop
                    // the caller, and any other execution error is treated the same way.
                    try
                    {
                        cmmd.ExecuteNonQuery();
                    }
                    catch (System.Exception e)
                    {
                        this.ThisAccess.LastException.Exception = e;
                    }
                    // I´m ignored error insert duplicate values in system table
                }
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                // Only exceptions raised outside the inner try, such as from recording the
                // statement in log mode, make this method return false.
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Modify a field in a table
        /// </summary>
        /// <param name="Table">Table where belong the field</param>
        /// <param name="currName">Current name of field to modify</param>
        /// <param name="newField">Field object (definition)</param>
        /// <returns></returns>
        public Boolean updateField(string Table, string currName, talnoza.Data.DataModel.FieldDef newField)
        {
            // Maps the field definition's runtime type name to a MySQL column type and appends
            // nullability. It then issues MODIFY COLUMN when the name is unchanged or CHANGE
            // COLUMN to rename, and afterwards adds a foreign key for entity fields and for int
            // fields tied to an enumeration.
            string tmpStrField = "";
            // Types are matched by simple class name, accepting both the FieldDef and the Field
            // spelling, so a definition class with any other name falls through every branch.
            string tmpFieldType = newField.GetType().Name;

            MySqlCommand cmmd = null;

            if (tmpFieldType == "entityFieldDef" || tmpFieldType == "entityField")
            {
                tmpStrField = " INT ";

            }
            else if (tmpFieldType == "boolFieldDef" || tmpFieldType == "boolField")
            {
                tmpStrField = " BOOL ";
            }
            else if (tmpFieldType == "shortFieldDef" || tmpFieldType == "shortField")
            {
                tmpStrField = " SMALLINT ";
            }
            else if (tmpFieldType == "intFieldDef" || tmpFieldType == "intField")
            {
                tmpStrField = " INT ";
                // tmpFieldType is replaced with the marker "Enum" so that the branch after the
                // ALTER recognises int fields without repeating both class names.
                tmpFieldType = "Enum";
            }
            else if (tmpFieldType == "longFieldDef" || tmpFieldType == "longField")
            {
                tmpStrField = " BIGINT ";
            }
            else if (tmpFieldType == "decimalFieldDef" || tmpFieldType == "decimalField")
            {
                tmpStrField = " DECIMAL(" + ((talnoza.Data.DataModel.decimalFieldDef)newField).precision.ToString() + "," + ((talnoza.Data.DataModel.decimalFieldDef)newField).scale.ToString() + ") ";
            }
            else if (tmpFieldType == "stringFieldDef" || tmpFieldType == "stringField")
            {
                // Strings up to 8000 characters become VARCHAR of that size, and longer ones
                // become LONGTEXT. For example, size 120 gives VARCHAR (120) and size 9000 gives
                // LONGTEXT.
                tmpStrField = ((talnoza.Data.DataModel.stringFieldDef)newField).size <= 8000 ? " VARCHAR (" + ((talnoza.Data.DataModel.stringFieldDef)newField).size.ToString() + ") " : " LONGTEXT ";
            }
            else if (tmpFieldType == "binaryFieldDef" || tmpFieldType == "binaryField")
            {
                // BLOB with a length lets MySQL pick the smallest blob type able to hold that many
                // bytes. Above 8000 the column becomes LONGBLOB directly.
                tmpStrField = ((talnoza.Data.DataModel.binaryFieldDef)newField).size <= 8000 ? " BLOB (" + ((talnoza.Data.DataModel.binaryFieldDef)newField).size.ToString() + ") " : " LONGBLOB ";
            }
            else if (tmpFieldType == "datetimeFieldDef" || tmpFieldType == "datetimeField")
            {
                tmpStrField = " DATETIME ";
            }
            else if (tmpFieldType == "dateFieldDef" || tmpFieldType == "dateField")
            {
                tmpStrField = " DATE ";
            }
            else if (tmpFieldType == "timeFieldDef" || tmpFieldType == "timeField")
            {
                tmpStrField = " TIME ";
            }

            // MODIFY and CHANGE replace the whole column definition, so nullability is always
            // written out. A column left without NOT NULL becomes nullable.
            if (newField.required)
                tmpStrField += " NOT NULL ";
            else
                tmpStrField += " NULL ";

            if (tmpStrField == "")
                return false;

            // For example, currName "qty" with newField.name "qty" and a non-required int gives "
            // MODIFY COLUMN qty  INT  NULL ". A new name of "amount" gives a CHANGE COLUMN qty
            // amount clause instead.
            string tmpOperation = (currName == newField.name) ? " MODIFY COLUMN " + currName + " " + tmpStrField : " CHANGE COLUMN " + currName + " " + newField.name + " " + tmpStrField;

            this.tmp_sql = "ALTER TABLE " + Table + tmpOperation + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

                // The foreign key is added on newField.field after the column change, under the
                // hashed name that createConstraint derives. Its result is ignored, so updateField
                // still returns true when the constraint cannot be created.
                if (tmpFieldType == "entityFieldDef" || tmpFieldType == "entityField")
                {
                    talnoza.Data.DataModel.entityFieldDef tmpEntField = (talnoza.Data.DataModel.entityFieldDef)newField;
                    this.createConstraint(Table, newField.field, tmpEntField.entity, tmpEntField.keyfield);

                }
                else if (tmpFieldType == "Enum")
                {
                    talnoza.Data.DataModel.intFieldDef vTmp = (talnoza.Data.DataModel.intFieldDef)newField;
                    if (!string.IsNullOrEmpty(vTmp.enumeration))
                    {
                        // Lookup tables built by createEnumTable key on id, hence the fixed target
                        // column.
                        this.createConstraint(Table, newField.field, vTmp.enumeration, "id");  // created constraint relation
                    }
                }
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;

        }

        /// <summary>
        /// Create constraint really relation
        /// </summary>
        /// <param name="sourceTable">source table relation</param>
        /// <param name="sourceField">source field relation</param>
        /// <param name="targetTable">target table relation</param>
        /// <param name="targetField">target field relation</param>
        /// <returns>Whether successful or not</returns>
        public Boolean createConstraint(string sourceTable, string sourceField, string targetTable, string targetField)
        {
            MySqlCommand cmmd = null;

            try
            {
                // The constraint name is the lowercase MD5 hex of "<table>_fk_<field>". It is
                // always 32 characters, within MySQL's 64-character identifier limit, and
                // constraintExist and dropConstraint recompute it from the same table and field.
                string constrainName = this.hashMD5(sourceTable + "_fk_" + sourceField);
                // The FOREIGN KEY clause repeats the hashed name as its index name, so
                // dropConstraint can later find and remove an index with that same name.
                this.tmp_sql = string.Format("ALTER TABLE `{0}` ADD CONSTRAINT `{1}` FOREIGN KEY `{1}` (`{2}`) REFERENCES `{3}`(`{4}`);",
                    sourceTable, constrainName, sourceField, targetTable, targetField);



                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check if table exist is Database
        /// </summary>
        /// <param name="Name">Table</param>
        /// <returns></returns>
        public Boolean tableExist(string Name)
        {
            // LIKE treats _ and % in Name as pattern characters rather than literals.
            this.tmp_sql = "SHOW TABLES LIKE '" + MySqlHelper.EscapeString(Name) + "';";

            // The command is built before the try, so with ThisAccess null this throws to the
            // caller instead of returning false; the same holds for the other existence checks and
            // dropConstraint.
            MySqlCommand cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {

                // ExecuteScalar returns the first column of the first row, or null when no row
                // matches. Mapping null to an empty string makes both "no row" and "empty value"
                // give false.
                object tmpValor = cmmd.ExecuteScalar() ?? "";
                return !string.IsNullOrEmpty(tmpValor.ToString());

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Check if field exist in table
        /// </summary>
        /// <param name="nameTable">Table</param>
        /// <param name="nameField">Field</param>
        /// <returns></returns>
        public Boolean fieldExist(string nameTable, string nameField)
        {
            // The first column of SHOW FIELDS is the column name, so any matching column yields a
            // non-empty value and true.
            this.tmp_sql = "SHOW FIELDS FROM " + nameTable + " LIKE '" + MySqlHelper.EscapeString(nameField) + "';";

            MySqlCommand cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {

                object tmpValor = cmmd.ExecuteScalar() ?? "";
                return !string.IsNullOrEmpty(tmpValor.ToString());
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Check if index exist in table
        /// </summary>
        /// <param name="nameTable">Name of table</param>
        /// <param name="nameIndex">Name of index</param>
        /// <returns>Return TRUE if exist only FALSE, and a exception where can found a error</returns>
        public Boolean indexExist(string nameTable, string nameIndex)
        {
            // SHOW INDEX returns one row per indexed column with the table name first, so a
            // matching index yields that non-empty name and true.
            this.tmp_sql = "SHOW INDEX FROM " + nameTable + " WHERE key_name='" + MySqlHelper.EscapeString(nameIndex) + "';";

            MySqlCommand cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {

                object tmpValor = cmmd.ExecuteScalar() ?? "";
                return !string.IsNullOrEmpty(tmpValor.ToString());
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Where or not exist a constraint in table specified
        /// </summary>
        /// <param name="nameTable">Name of table</param>
        /// <param name="nameConstraint">Name of constraint</param>
        /// <returns></returns>
        public Boolean constraintExist(string nameTable, string nameConstraint)
        {
            // nameConstraint arrives as a field name and is hashed the same way createConstraint
            // and addFields name foreign keys. For example, table "orders" and field "customer"
            // search for the MD5 hex of "orders_fk_customer".
            nameConstraint = this.hashMD5(nameTable + "_fk_" + nameConstraint);

            // The search is limited to the DBEngine.DefaultSchema database and to KEY_COLUMN_USAGE
            // rows that reference another table, which excludes primary and unique key entries.
            // The hash contains only hex digits, so it is inserted without escaping.
            this.tmp_sql = ("select constraint_name,table_name,column_name,referenced_table_name,referenced_column_name\r\n" +
                           "                        from INFORMATION_SCHEMA.KEY_COLUMN_USAGE\r\n" +
                           "                        where lower(table_schema) = lower('@DataBase')\r\n" +
                           "                        and lower(table_name) = lower('@Tabla')\r\n" +
                           "                        and referenced_table_name is not null\r\n" +
                           "                        and lower(constraint_name)=lower('@Constrain')").Replace("@DataBase", MySqlHelper.EscapeString(this.ThisAccess.DBEngine.DefaultSchema)).Replace("@Tabla", MySqlHelper.EscapeString(nameTable)).Replace("@Constrain", nameConstraint);

            MySqlCommand cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {

                object tmpValor = cmmd.ExecuteScalar() ?? "";
                return !string.IsNullOrEmpty(tmpValor.ToString());

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Drop a constraint with specified name and table
        /// </summary>
        /// <param name="nameTable">Table Name</param>
        /// <param name="nameConstraint">Constraint Name</param>
        /// <returns></returns>
        public Boolean dropConstraint(string nameTable, string nameConstraint)
        {
            // Takes the field name, like constraintExist, and drops the foreign key stored under
            // the derived hash. It then removes a same-named index if one is left, since MySQL
            // keeps the index behind a foreign key after the key is dropped.
            nameConstraint = this.hashMD5(nameTable + "_fk_" + nameConstraint);

            this.tmp_sql = string.Format("ALTER TABLE `{0}` DROP FOREIGN KEY `{1}`", nameTable, nameConstraint);

            MySqlCommand cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

                // In log mode the DROP is only recorded, but indexExist still queries the live
                // server, so the index drop is recorded only when that index currently exists.
                if (this.indexExist(nameTable, nameConstraint))
                    this.dropIndex(nameTable, nameConstraint);

                return true;
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }
        }

        /// <summary>
        /// Returns the MD5 of the ASCII bytes of v as 32 lowercase hex characters. ASCII encoding
        /// turns every non-ASCII character into '?', so names that differ only in such characters
        /// get the same hash.
        /// </summary>
        private String hashMD5(String v)
        {
            System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
            byte[] dataMd5 = md5Hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(v));
            System.Text.StringBuilder resp = new System.Text.StringBuilder();
            for (int i = 0; i < dataMd5.Length; i++)
            {
                // X2 writes each byte as two uppercase, zero-padded hex digits, so byte 10 becomes
                // "0A". The final ToLower turns the whole result lowercase.
                resp.Append(dataMd5[i].ToString("X2"));
            }
            return resp.ToString().ToLower();
        }

        /// <summary>
        /// Add necessary fields in table to work entity object
        /// </summary>
        /// <param name="table">Name of table</param>
        /// <param name="fields">List of fields to adding</param>
        /// <returns>Return TRUE if could add fields, only FALSE with exception</returns>
        public Boolean addFields(string table, System.Collections.Generic.List<object> fields)
        {
            // Builds a single ALTER TABLE that adds every field, then applies unique indexes and
            // foreign keys once the columns exist. Each list element must be a FieldDef; the cast
            // sits outside the try, so any other object throws to the caller.
            string sSqlFields = "";
            System.Collections.Generic.List<string> constraints = new System.Collections.Generic.List<string>();
            System.Collections.Generic.Dictionary<string, bool> indexs = new System.Collections.Generic.Dictionary<string, bool>();
            MySqlCommand cmmd = null;

            table = table.Replace("'", "'''");

            foreach (object f in fields)
            {
                talnoza.Data.DataModel.FieldDef currField = (talnoza.Data.DataModel.FieldDef)f;

                // For example, a required int qty with no enumeration and an optional string note
                // of size 50 give "qty INT NOT NULL, ADD note VARCHAR (50) NULL" once the extra
                // spaces are ignored.
                if (sSqlFields == "")
                    sSqlFields = " " + currField.field + " ";
                else
                    sSqlFields = sSqlFields + ", ADD " + currField.field + " ";

                // These are separate if statements, but the type names are disjoint, so at most
                // one type clause is added per field. An unmatched type adds only the nullability.
                if (f.GetType().Name == "entityFieldDef" || f.GetType().Name == "entityField")
                {
                    sSqlFields += " INT ";
                    // agregar los constraints
                    string entity = ((talnoza.Data.DataModel.entityFieldDef)f).entity;
                    string keyField = ((talnoza.Data.DataModel.entityFieldDef)f).keyfield;
                    // The constraint name follows the same hash rule as createConstraint, so
                    // constraintExist and dropConstraint can find it later from the table and
                    // field.
                    string constrainName = this.hashMD5(table + "_fk_" + currField.field);
                    constraints.Add(string.Format("ALTER TABLE `{0}` ADD CONSTRAINT `{1}` FOREIGN KEY `{1}` (`{2}`) REFERENCES `{3}` (`{4}`);",
                         table, constrainName, currField.field, entity, keyField));
                }

                if (f.GetType().Name == "boolFieldDef" || f.GetType().Name == "boolField")
                {
                    sSqlFields += " BOOL ";
                }
                if (f.GetType().Name == "shortFieldDef" || f.GetType().Name == "shortField")
                {
                    sSqlFields += " SMALLINT ";
                }
                if (f.GetType().Name == "intFieldDef" || f.GetType().Name == "intField")
                {
                    sSqlFields += " INT ";
                    // Constraint de Enum
                    string enumeration = ((talnoza.Data.DataModel.intFieldDef)f).enumeration;
                    // An int field gets a foreign key to the id column of its enumeration table
                    // only when the enumeration name is not null, empty or whitespace.
                    if (!string.IsNullOrWhiteSpace(enumeration))
                    {
                        string constrainName = this.hashMD5(table + "_fk_" + currField.field);
                        constraints.Add(string.Format("ALTER TABLE `{0}` ADD CONSTRAINT `{1}` FOREIGN KEY `{1}` (`{2}`) REFERENCES `{3}` (`id`);",
                         table, constrainName, currField.field, enumeration));
                    }
                }
                if (f.GetType().Name == "longFieldDef" || f.GetType().Name == "longField")
                {
                    sSqlFields += " BIGINT ";
                }
                if (f.GetType().Name == "decimalFieldDef" || f.GetType().Name == "decimalField")
                {
                    sSqlFields = sSqlFields + " DECIMAL(" + ((talnoza.Data.DataModel.decimalFieldDef)f).precision.ToString() + "," + ((talnoza.Data.DataModel.decimalFieldDef)f).scale.ToString() + ") ";
                }
                if (f.GetType().Name == "stringFieldDef" || f.GetType().Name == "stringField")
                {
                    // Same size rule as updateField: up to 8000 gives VARCHAR of that size, and
                    // anything larger gives LONGTEXT.
                    if (((talnoza.Data.DataModel.stringFieldDef)f).size <= 8000)
                        sSqlFields = sSqlFields + " VARCHAR (" + ((talnoza.Data.DataModel.stringFieldDef)f).size.ToString() + ") ";
                    else
                        sSqlFields += " LONGTEXT ";
                }
                if (f.GetType().Name == "binaryFieldDef" || f.GetType().Name == "binaryField")
                {
                    if (((talnoza.Data.DataModel.binaryFieldDef)f).size <= 8000)
                        sSqlFields = sSqlFields + " BLOB (" + ((talnoza.Data.DataModel.binaryFieldDef)f).size.ToString() + ") ";
                    else
                        sSqlFields += " LONGBLOB ";
                }
                if (f.GetType().Name == "datetimeFieldDef" || f.GetType().Name == "datetimeField")
                {
                    sSqlFields += " DATETIME ";
                }
                if (f.GetType().Name == "dateFieldDef" || f.GetType().Name == "dateField")
                {
                    sSqlFields += " DATE ";
                }
                if (f.GetType().Name == "timeFieldDef" || f.GetType().Name == "timeField")
                {
                    sSqlFields += " TIME ";
                }

                if (currField.required)
                    sSqlFields += " NOT NULL ";
                else
                    sSqlFields += " NULL ";

                // Only unique fields get an index, named after the field. A field that appears
                // twice with unique set makes Dictionary.Add throw outside the try.
                if (currField.unique)
                    indexs.Add(currField.field, currField.unique);

            }

            // An empty fields list leaves the clause empty, so the method returns false without
            // producing any SQL.
            if (sSqlFields == "")
                return false;

            this.tmp_sql = "ALTER TABLE " + table + " ADD " + sSqlFields + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);
            try
            {
                // Unique indexes are created only in execute mode, and their addIndex results are
                // ignored. In log mode they are not recorded, while the foreign keys below are.
                if (!this._logCommands)
                {
                    cmmd.ExecuteNonQuery();
                    foreach (System.Collections.Generic.KeyValuePair<string, bool> vt in indexs)
                        this.addIndex(table, vt.Key, vt.Key, vt.Value);
                }
                else
                    this.AddSQL(this.tmp_sql);

                // Foreign keys come after the ALTER because the referencing columns must exist
                // first. Each one reuses the command by replacing its text.
                foreach (string tmpSrt in constraints)
                {
                    if (!this._logCommands)
                    {
                        cmmd.CommandText = tmpSrt;
                        cmmd.ExecuteNonQuery();
                    }
                    else
                        this.AddSQL(tmpSrt);
                }


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drop a field of specified table
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="field">Field name</param>
        /// <returns></returns>
        public Boolean dropField(string table, string field)
        {
            MySqlCommand cmmd = null;

            // A missing table or column makes the statement fail, so the exception is stored and
            // false returned.
            this.tmp_sql = "ALTER TABLE " + table.Replace("'", "'''") + " DROP COLUMN " + field.Replace("'", "'''") + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add an index to table
        /// </summary>
        /// <param name="table">Name of table</param>
        /// <param name="idxname">Name of new index</param>
        /// <param name="fields">Fields of index, only simple separate commas, example: F1,F2,F3</param>
        /// <param name="unique">Specify if index is "CREACE UNIQUE INDEX" or "CREATE INDEX"</param>
        /// <returns></returns>
        public Boolean addIndex(string table, string idxname, string fields, bool unique)
        {
            // fields is inserted verbatim, so several columns are passed as "F1,F2"; table and
            // index names are back-quoted. For example, ("sys_batch", "ix", "batch_name", true)
            // yields CREATE UNIQUE INDEX `ix` ON `sys_batch` (batch_name);.
            if (unique)
                this.tmp_sql = string.Format("CREATE UNIQUE INDEX `{0}` ON `{1}` ({2});", idxname, table, fields);
            else
                this.tmp_sql = string.Format("CREATE INDEX `{0}` ON `{1}` ({2});", idxname, table, fields);


            MySqlCommand cmmd = null;

            // Single quotes are stripped from the statement that is executed, while the copy
            // recorded in log mode keeps them, so the two can differ when an argument contains a
            // quote.
            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql.Replace("'", ""));

            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);
            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drop an particular index
        /// </summary>
        /// <param name="table">Name of table to drop index</param>
        /// <param name="idxname">Name of index</param>
        /// <returns></returns>
        public Boolean dropIndex(string table, string idxname)
        {
            MySqlCommand cmmd = null;

            // dropConstraint passes the hashed constraint name here. It is plain hex, so the
            // unquoted form is a valid identifier.
            this.tmp_sql = "DROP INDEX " + idxname.Replace("'", "'''") + " ON " + table.Replace("'", "'''") + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);


            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drop a table in database
        /// </summary>
        /// <param name="table">Table to drop</param>
        /// <returns></returns>
        public Boolean dropTable(string table)
        {
            MySqlCommand cmmd = null;
            // The batch and lookup create methods call this when they fail. Dropping a table that
            // does not exist fails and returns false with that exception stored.
            this.tmp_sql = "DROP TABLE " + table.Replace("'", "'''") + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drop a database
        /// </summary>
        /// <param name="name">Database to drop</param>
        /// <returns></returns>
        public Boolean dropDatabase(string name)
        {
            MySqlCommand cmmd = null;
            // createDatabase calls this to undo a partial build. In log mode the DROP DATABASE is
            // appended to the script after the statements it undoes.
            this.tmp_sql = "DROP DATABASE " + name.Replace("'", "'''") + ";";

            if (this.ThisAccess != null)
                cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);


            try
            {
                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enable or disable the log of the commands sql (to script)
        /// </summary>
        public Boolean logCommands
        {
            get
            {
                return this._logCommands;
            }
            set
            {
                // Setting the current value again returns early and does not clear anything.
                // Turning logging on starts a fresh script by creating the list if needed and
                // clearing it, so commands from an earlier logging session are lost. Turning it
                // off leaves the list readable through Commands.
                if (value == this._logCommands) return;

                this._logCommands = value;
                if (this._logCommands && this._Commands == null)
                    this._Commands = new System.Collections.Generic.List<string>();

                if (this._logCommands)
                    this._Commands.Clear();


            }
        }

        /// <summary>
        /// Getter to List of commands sql
        /// </summary>
        public System.Collections.Generic.List<string> Commands
        {
            // Returns the live list rather than a copy. It is null if logging was never enabled
            // and nothing was recorded.
            get
            {
                return this._Commands;
            }
        }

        /// <summary>
        /// Create a table and fill with dict enum
        /// </summary>
        /// <param name="Name">Nombre de la tablea</param>
        /// <param name="DataEnum">Diccionario con constantes</param>
        /// <returns></returns>
        public Boolean createEnumTable(string Name, System.Collections.Generic.Dictionary<String, int> DataEnum)
        {
            // Creates a two-column id/const table, catalogs it, then inserts one row per
            // dictionary entry, using the value as id and the key as const. The same command
            // carries each INSERT in turn.
            if (this.EntityObjectSystem(Name))
                return true;

            MySqlCommand cmmd = null;
            try
            {
                this.tmp_sql = ("CREATE TABLE @tname (\r\n" +
                               "                            id INT(11) NOT NULL,\r\n" +
                               "                            const VARCHAR(100) NOT NULL,\r\n" +
                               "                            PRIMARY KEY (id)\r\n\t" +
                               "                        )").Replace("@tname", Name);

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

                if (!this.insertObjectName(Name, "TABLE", ""))
                    return false;


                foreach (System.Collections.Generic.KeyValuePair<String, int> tmpVK in DataEnum)
                {

                    // For example, the entry ("Pausado", 2) for sys_batch_state becomes INSERT
                    // INTO sys_batch_state (id, const) VALUES(2,'Pausado').
                    this.tmp_sql = ("INSERT INTO @tname\r\n" +
                                   "                                (id\r\n" +
                                   "                                ,const)\r\n" +
                                   "                                VALUES(@id,'@const')").Replace("@tname", Name).Replace("@id", tmpVK.Value.ToString()).Replace("@const", MySqlHelper.EscapeString(tmpVK.Key));

                    if (!this._logCommands)
                    {
                        cmmd.CommandText = this.tmp_sql;
                        cmmd.ExecuteNonQuery();
                    }
                    else
                        this.AddSQL(this.tmp_sql);
                }



            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;


        }

        /// <summary>
        /// Create a table named after the enum type and fill it with its values
        /// </summary>
        /// <param name="eObj">Valor de la enumeración</param>
        /// <returns></returns>
        public Boolean createEnumTable(Enum eObj)
        {
            MySqlCommand cmmd = null;
            // The enum value only selects its type: the table is named after the type, and every
            // member of that type is written with its integer value as id and its name as const.
            // For example, a member Red = 3 gives VALUES(3,'Red').
            string Name = eObj.GetType().Name;

            if (this.EntityObjectSystem(Name))
                return true;

            try
            {
                this.tmp_sql = ("CREATE TABLE @tname (\r\n" +
                               "                            id INT(11) NOT NULL,\r\n" +
                               "                            const VARCHAR(100) NOT NULL,\r\n" +
                               "                            PRIMARY KEY (id)\r\n\t" +
                               "                        )").Replace("@tname", Name);

                if (this.ThisAccess != null)
                    cmmd = this.ThisAccess.DBEngine.commandFactory(this.tmp_sql);

                if (!this._logCommands)
                    cmmd.ExecuteNonQuery();
                else
                    this.AddSQL(this.tmp_sql);

                if (!this.insertObjectName(Name, "TABLE", ""))
                    return false;

                // Members that share an underlying value come out with the same id, so the second
                // INSERT fails on the primary key and the method returns false.
                Array TmpElems = Enum.GetValues(eObj.GetType());

                foreach (object eI in TmpElems)
                {
                    this.tmp_sql = ("INSERT INTO @tname\r\n" +
                                   "                                (id\r\n" +
                                   "                                ,const)\r\n" +
                                   "                                VALUES(@id,'@const')").Replace("@tname", Name).Replace("@id", ((int)eI).ToString()).Replace("@const", eI.ToString());

                    if (!this._logCommands)
                    {
                        cmmd.CommandText = this.tmp_sql;
                        cmmd.ExecuteNonQuery();
                    }
                    else
                        this.AddSQL(this.tmp_sql);
                }



            }
            catch (System.Exception e)
            {
                this.ThisAccess.LastException.Exception = e;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Script buffer that AddSQL fills in log mode. It is created lazily and handed out through
        /// Commands.
        /// </summary>
        private System.Collections.Generic.List<String> _Commands = null;

        /// <summary>
        /// Reduces each statement to a single line: CR, LF and tabs become spaces, runs of
        /// whitespace collapse to one space, whitespace inside quoted values is collapsed as well,
        /// and a missing trailing semicolon is added. For example, "CREATE TABLE t(\r\n\t a
        /// int\r\n\t)" becomes "CREATE TABLE t( a int );".
        /// </summary>
        private void AddSQL(String CmdSql)
        {
            if (this._Commands == null)
                this._Commands = new System.Collections.Generic.List<string>();

            CmdSql = CmdSql.Replace("\r", " ");
            CmdSql = CmdSql.Replace("\n", " ");
            CmdSql = CmdSql.Replace("\t", " ");
            CmdSql = System.Text.RegularExpressions.Regex.Replace(CmdSql, @"\s+", " ");
            CmdSql = CmdSql.Trim();
            if (CmdSql.Substring(CmdSql.Length - 1, 1) != ";")
                CmdSql += ";";

            this._Commands.Add(CmdSql);
        }

        /// <summary>
        /// Message of the last CREATE DATABASE failure. No other method writes to it.
        /// </summary>
        public string sErrDes = "";

        /// <summary>
        /// True only for the duration of createDatabase. While it is set, EntityObjectSystem treats
        /// no name as reserved.
        /// </summary>
        internal bool IsInitDataBaseCreate = false;

        /// <summary>
        /// Scratch field holding the statement most recently built. Each method overwrites it, so
        /// after a nested call such as insertObjectName it holds the nested statement rather than
        /// the caller's.
        /// </summary>
        private string tmp_sql = "";

        /// <summary>
        /// Switches every statement-issuing method between executing and recording. It is changed
        /// through logCommands so that the buffer gets prepared.
        /// </summary>
        private bool _logCommands = false;

    }
}
