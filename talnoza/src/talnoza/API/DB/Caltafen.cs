using System;
using System.Collections.Generic;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.DMA;

namespace talnoza.API.DB
{
    /// <summary>
    /// A database opened with a user session (Login), whose rows are read, saved, erased and
    /// locked as entities of the schema's system tables design.
    /// </summary>
    public class Caltafen : Database
    {
        /// <summary>
        /// Passwords are compared as the MD5 of their UTF-16 bytes (column pwd) instead of their
        /// ASCII bytes (column pwdmd5).
        /// </summary>
        public static bool UseHashMD5Unicode { get; set; }

        public Caltafen(string qname, string user, string pwd) : base(qname)
        {
            access.UseHashMD5Unicode = UseHashMD5Unicode;
            Clear();
            if (!access.logIn(user ?? "", pwd ?? "", "127.0.0.1"))
                throw access.LastException.Exception ?? new Exception("Usuario o contraseña incorrectos");
        }

        public Caltafen(string qname, string idSession) : base(qname)
        {
            Clear();
            if (access.logIn(idSession ?? "") == null)
                throw access.LastException.Exception ?? new Exception("La sesión no existe o ya fue cerrada");
        }

        public void Logout()
        {
            Clear();
            Check(access.logOut());
        }

        private static Record ToRecord(Entity entity)
        {
            Record r = new Record();
            r["sys_pk"] = entity.sys_pk;
            r["sys_guid"] = entity.sys_guid;
            r["sys_dtcreated"] = entity.sys_dtcreated;
            r["sys_timestamp"] = entity.sys_timestamp;
            r["sys_recver"] = entity.sys_recver;
            r["sys_lock"] = entity.sys_lock;
            r["sys_deleted"] = entity.sys_deleted;
            foreach (IField field in entity) r[field.name] = field.getValue();
            return r;
        }

        private Record Load(string entity, Func<Manipulation, Entity, bool> load)
        {
            Entity e = new Entity(entity);
            Clear();
            Check(load(Manipulation, e));
            return ToRecord(e);
        }

        public Record Get(string entity, int pk) { return Load(entity, (m, e) => m.load(e, pk)); }

        public Record Get(string entity, string guid) { return Load(entity, (m, e) => m.load(e, guid)); }

        /// <summary>
        /// The first row that the where clause selects, with its parameters bound.
        /// </summary>
        public Record Get(string entity, string where, Record p)
        {
            object pk = GetScalar("SELECT sys_pk FROM " + entity + " WHERE " + where + " LIMIT 1", p);
            if (pk == null) throw new Exception("El registro solicitado no existe");
            return Get(entity, Convert.ToInt32(pk));
        }

        private static fieldTypes TypeOf(object value)
        {
            switch (value)
            {
                case int _: return fieldTypes.integer;
                case short _: return fieldTypes.smallint;
                case long _: return fieldTypes.bigint;
                case decimal _: case double _: case float _: return fieldTypes.numeric;
                case bool _: return fieldTypes.boolean;
                case DateTime _: return fieldTypes.datetime;
                case byte[] _: return fieldTypes.binary;
            }
            return fieldTypes.str;
        }

        /// <summary>
        /// Inserts the record when it has no sys_pk, else updates the fields it holds where
        /// sys_recver still matches; a record carrying its sys_lock saves through that lock. The
        /// record then holds the row's sys_pk, sys_guid and sys_recver.
        /// </summary>
        public void Save(string entity, Record data)
        {
            if (data == null) throw new Exception("No hay datos que guardar");
            Entity e = new Entity(entity);
            object Control(string key) => data.TryGetValue(key, out object value) ? value : null;
            int pk = Convert.ToInt32(Control("sys_pk"));
            int recver = Convert.ToInt32(Control("sys_recver"));
            int lockid = Convert.ToInt32(Control("sys_lock"));
            string guid = Control("sys_guid")?.ToString() ?? e.sys_guid;
            e.setControlFields(pk, guid, DateTime.Now, DateTime.Now, recver, lockid, false);
            e.setLoadLevel(pk > 0 ? loadLevel.enough : loadLevel.none);
            foreach (var kv in data)
            {
                if (kv.Key.StartsWith("sys_", StringComparison.OrdinalIgnoreCase)) continue;
                IField field = (IField)e.addField(TypeOf(kv.Value), kv.Key, true, false, false);
                field.setValue(kv.Value);
            }
            Clear();
            Check(lockid > 0 ? Manipulation.save(e, lockid) : Manipulation.save(e));
            data["sys_pk"] = e.sys_pk;
            data["sys_guid"] = e.sys_guid;
            data["sys_recver"] = e.sys_recver;
        }

        /// <summary>
        /// Marks the row deleted, then removes it.
        /// </summary>
        public void Erase(string entity, int pk)
        {
            Clear();
            Check(Manipulation.delete(entity, pk));
            Check(Manipulation.remove(entity, pk));
        }

        public int Lock(string entity, int pk)
        {
            Clear();
            int lockid = Manipulation.lockEntity(entity, pk);
            Check(lockid > 0);
            return lockid;
        }

        public bool Unlock(int lockid)
        {
            Clear();
            return Manipulation.freeEntity(lockid);
        }

        public bool IsValidLock(string entity, int lockid)
        {
            Clear();
            return Manipulation.checkLock(lockid, entity);
        }
    }
}
