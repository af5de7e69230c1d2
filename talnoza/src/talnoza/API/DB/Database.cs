using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using talnoza.Connections;
using talnoza.Data.DataAccess;
using talnoza.DMA;

namespace talnoza.API.DB
{
    /// <summary>
    /// A database opened by its QName ("Connection@Application", or "repository/Connection@Application")
    /// through the connection repository. Plain SQL runs through the engine's Query, stored in
    /// its SQL dictionary under the text itself; values go as @name parameters.
    /// </summary>
    public class Database
    {
        protected readonly Access access;
        private readonly string repository;
        private readonly string qName;

        public Database(string qname)
        {
            repository = qname.IndexOf('/') >= 0 ? qname.Split('/')[0] : "";
            qName = qname.IndexOf('/') >= 0 ? qname.Split('/')[1] : qname;
            IConnectionSet set = Manager.InitiDBISet(repository);
            access = set.NewAccess(qName);
            Check(IsOpen);
            if (!string.IsNullOrWhiteSpace(access.Engine.DefaultSchema)) Check(access.setDB(access.Engine.DefaultSchema));
        }

        public object GetAccess() { return access; }

        /// <summary>
        /// "repository/Connection@Application", with the local repository's file when none was named.
        /// </summary>
        public string FullQName { get { return (repository == "" ? CnnRepo.ConnectionsRepository : repository) + "/" + qName; } }
        /// <summary>
        /// "Connection@Application".
        /// </summary>
        public string RelativeQName { get { return qName; } }
        /// <summary>
        /// "Connection", the QName without its application.
        /// </summary>
        public string BaseQName { get { return qName.Split('@')[0]; } }

        public bool IsOpen
        {
            get
            {
                var engine = access.Engine as talnoza.Data.MysqlAdapter.MySqlEngine;
                return engine != null && engine.ADONetConnection != null && engine.ADONetConnection.State == ConnectionState.Open;
            }
        }

        /// <summary>
        /// Clears the access's last error before a call.
        /// </summary>
        protected void Clear() { access.LastException.Exception = null; }

        /// <summary>
        /// Throws the access's last error when a call failed.
        /// </summary>
        protected void Check(bool ok)
        {
            if (ok) return;
            throw access.LastException.Exception ?? new Exception("La operación no se pudo completar");
        }

        protected Manipulation Manipulation { get { return (Manipulation)access.getDataManipulation(); } }
        protected Query Query { get { return (Query)access.getDataQuery(); } }

        public void Close()
        {
            Clear();
            Check(access.disconnect());
        }

        public void BeginTrans() { Clear(); Check(Manipulation.begin()); }
        public void Commit() { Clear(); Check(Manipulation.commit()); }
        public void RollBack() { Clear(); Check(Manipulation.rollback()); }
        public bool IsTransactionInProgress { get { return Manipulation.TransactionInProgress(); } }

        private string Command(string sql)
        {
            access.Engine.SQLdictionary[sql] = sql;
            return sql;
        }

        private static Parameters ToParameters(Record record)
        {
            Parameters pars = new Parameters();
            if (record != null) foreach (var kv in record) pars[kv.Key] = kv.Value;
            return pars;
        }

        public int Execute(string sql, Record p)
        {
            Clear();
            int n = Query.execute(Command(sql), ToParameters(p));
            Check(n >= 0 && access.LastException.Exception == null);
            return n;
        }

        public DataTable GetTable(string sql, Record p)
        {
            Clear();
            object table = Query.datatable(Command(sql), ToParameters(p));
            Check(table is DataTable);
            return (DataTable)table;
        }

        private static Record ToRecord(DataRow row)
        {
            Record r = new Record();
            foreach (DataColumn c in row.Table.Columns) r[c.ColumnName] = row[c] is DBNull ? null : row[c];
            return r;
        }

        /// <summary>
        /// Every row as a record.
        /// </summary>
        public List<object> GetList(string sql, Record p)
        {
            return GetTable(sql, p).Rows.Cast<DataRow>().Select(row => (object)ToRecord(row)).ToList();
        }

        /// <summary>
        /// The first row as a record, or null when there is none.
        /// </summary>
        public Record GetRecord(string sql, Record p)
        {
            DataTable t = GetTable(sql, p);
            return t.Rows.Count < 1 ? null : ToRecord(t.Rows[0]);
        }

        /// <summary>
        /// The first column of the first row; null when there is no row or the value is NULL.
        /// </summary>
        public object GetScalar(string sql, Record p)
        {
            Clear();
            object value = Query.scalar(Command(sql), ToParameters(p));
            Check(access.LastException.Exception == null);
            return value is DBNull ? null : value;
        }

        public string GetStr(string sql, Record p)
        {
            object value = GetScalar(sql, p);
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The scalar as a number; 0 when there is no row or the value is NULL.
        /// </summary>
        public decimal GetDecimal(string sql, Record p)
        {
            object value = GetScalar(sql, p);
            return value == null ? 0 : Convert.ToDecimal(value);
        }

        public void Insert(string table, Record data)
        {
            if (data == null || data.Count < 1) throw new Exception("No hay valores que insertar");
            Execute("INSERT INTO " + table + " (" + string.Join(", ", data.Keys) + ") VALUES (" + string.Join(", ", data.Keys.Select(k => "@" + k)) + ")", data);
        }

        /// <summary>
        /// The new values bind as @set_name, so they do not collide with the where clause's
        /// parameters.
        /// </summary>
        public void Update(string table, Record data, string where, Record p)
        {
            if (data == null || data.Count < 1) throw new Exception("No hay valores que actualizar");
            Record values = new Record();
            foreach (var kv in data) values["set_" + kv.Key] = kv.Value;
            string sql = "UPDATE " + table + " SET " + string.Join(", ", data.Keys.Select(k => k + "=@set_" + k));
            if (!string.IsNullOrWhiteSpace(where)) sql += " WHERE " + where;
            if (p != null) values.AddFrom(p);
            Execute(sql, values);
        }

        public void Delete(string table, string where, Record p)
        {
            Execute("DELETE FROM " + table + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where), p);
        }
    }
}
