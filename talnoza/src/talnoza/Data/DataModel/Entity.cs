/*
 * Holds a table row in memory: an Entity keeps the system control values and a list of typed
 * fields created by addField. Each field class combines a FieldDef (name, column, flags and stored
 * value) with IField. setValue converts an incoming value to the field's type and marks the field
 * dirty. An Entity reports itself dirty when its own flag or any field's flag is set. Enumerating
 * it yields the fields, which is how Caltafen copies them into a Record. Childs keeps a parent's
 * child entities as a field of type child, which addField cannot create.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace talnoza.Data.DataModel
{
    /// <summary>
    /// How much of an entity has been read: none is a new entity, basic only its key, enough its
    /// own row, and the rest its references and children, one level more each.
    /// </summary>
    public enum loadLevel { none, basic, enough, complete, full, total }

    /// <summary>
    /// Caltafen maps CLR values onto these: decimal, double and float become numeric, and unmatched
    /// types become str.
    /// </summary>
    public enum fieldTypes { str, integer, smallint, bigint, numeric, boolean, date, datetime, time, binary, entity, child }

    /// <summary>
    /// A field of an entity: its property name, its column, its value and whether it changed.
    /// </summary>
    public interface IField
    {
        fieldTypes type { get; }
        string name { get; }
        string field { get; }
        bool isdirty { get; }
        bool onlyread { get; }
        bool required { get; }
        object getValue();
        void setValue(object value);
        void setIsdirty(bool value);
    }

    /// <summary>
    /// The definition of a field (name, column and flags); the field classes add its value.
    /// </summary>
    public abstract class FieldDef
    {
        /// <summary>
        /// The one stored value behind every field class; the typed value properties cast it back.
        /// </summary>
        private object pValue;
        public string name { get; set; }
        public string field { get; set; }
        public bool onlyread { get; set; }
        public bool required { get; set; }
        public bool unique { get; set; }
        /// <summary>
        /// Set by set() and cleared only through setIsdirty.
        /// </summary>
        public bool isdirty { get; private set; }
        public abstract fieldTypes type { get; }

        public object getValue() { return pValue; }
        public void setIsdirty(bool value) { isdirty = value; }

        /// <summary>
        /// Every write through setValue or a typed value property marks the field dirty, even when
        /// the value is unchanged.
        /// </summary>
        protected void set(object value)
        {
            pValue = value;
            isdirty = true;
        }

        /// <summary>
        /// Converts the value to the field's type; null stays null.
        /// </summary>
        public virtual void setValue(object value)
        {
            // DBNull is treated like null, so a NULL column from ADO.NET empties the field.
            if (value == null || value is DBNull) { set(null); return; }
            switch (type)
            {
                case fieldTypes.str: set(Convert.ToString(value)); break;
                // Convert.ToInt32 rounds doubles to even: 2.5 gives 2 and 3.5 gives 4, while the
                // string "12.5" throws a FormatException.
                case fieldTypes.integer: set(Convert.ToInt32(value)); break;
                case fieldTypes.smallint: set(Convert.ToInt16(value)); break;
                case fieldTypes.bigint: set(Convert.ToInt64(value)); break;
                case fieldTypes.numeric: set(Convert.ToDecimal(value)); break;
                // Numbers convert as nonzero for true; strings must read "True" or "False",
                // ignoring case.
                case fieldTypes.boolean: set(Convert.ToBoolean(value)); break;
                case fieldTypes.date:
                case fieldTypes.datetime:
                // Date and time fields both keep a full DateTime; no part is stripped.
                case fieldTypes.time: set(Convert.ToDateTime(value)); break;
                // Binary and entity fields store the value as given.
                default: set(value); break;
            }
        }
    }

    /// <summary>
    /// The size of 255 is a default of the definition; setValue does not apply it.
    /// </summary>
    public class stringFieldDef : FieldDef { public int size { get; set; } = 255; public override fieldTypes type { get { return fieldTypes.str; } } }
    public class binaryFieldDef : FieldDef { public int size { get; set; } public override fieldTypes type { get { return fieldTypes.binary; } } }
    public class intFieldDef : FieldDef { public string enumeration { get; set; } public override fieldTypes type { get { return fieldTypes.integer; } } }
    public class shortFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.smallint; } } }
    public class longFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.bigint; } } }
    /// <summary>
    /// Precision 18 and scale 4 are defaults; setValue does not round to them.
    /// </summary>
    public class decimalFieldDef : FieldDef { public byte precision { get; set; } = 18; public byte scale { get; set; } = 4; public override fieldTypes type { get { return fieldTypes.numeric; } } }
    public class boolFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.boolean; } } }
    public class dateFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.date; } } }
    public class datetimeFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.datetime; } } }
    public class timeFieldDef : FieldDef { public override fieldTypes type { get { return fieldTypes.time; } } }
    public class entityFieldDef : FieldDef { public string entity { get; set; } public string keyfield { get; set; } public override fieldTypes type { get { return fieldTypes.entity; } } }

    /// <summary>
    /// Typed setters go straight to set(), skipping setValue's conversion; the getter's cast only
    /// works when the stored object has the matching type.
    /// </summary>
    public class stringField : stringFieldDef, IField { public string value { get { return (string)getValue(); } set { set(value); } } }
    public class binaryField : binaryFieldDef, IField { public byte[] value { get { return (byte[])getValue(); } set { set(value); } } }
    /// <summary>
    /// A boxed int unboxes to int?, and a stored null reads as null.
    /// </summary>
    public class intField : intFieldDef, IField { public int? value { get { return (int?)getValue(); } set { set(value); } } }
    public class shortField : shortFieldDef, IField { public short? value { get { return (short?)getValue(); } set { set(value); } } }
    public class longField : longFieldDef, IField { public long? value { get { return (long?)getValue(); } set { set(value); } } }
    public class decimalField : decimalFieldDef, IField { public decimal? value { get { return (decimal?)getValue(); } set { set(value); } } }
    public class boolField : boolFieldDef, IField { public bool? value { get { return (bool?)getValue(); } set { set(value); } } }
    public class dateField : dateFieldDef, IField { public DateTime? value { get { return (DateTime?)getValue(); } set { set(value); } } }
    public class datetimeField : datetimeFieldDef, IField { public DateTime? value { get { return (DateTime?)getValue(); } set { set(value); } } }
    public class timeField : timeFieldDef, IField { public DateTime? value { get { return (DateTime?)getValue(); } set { set(value); } } }
    /// <summary>
    /// Holds any object, with no conversion.
    /// </summary>
    public class entityField : entityFieldDef, IField { public object value { get { return getValue(); } set { set(value); } } }

    /// <summary>
    /// A row of a table with the system columns (sys_pk, sys_guid, sys_dtcreated,
    /// sys_timestamp, sys_recver, sys_lock, sys_deleted) and its fields.
    /// </summary>
    public class Entity : IEnumerable<IField>
    {
        /// <summary>
        /// Fields in the order addField created them; lookups, enumeration and the dirty check all
        /// scan this list.
        /// </summary>
        private readonly List<IField> fields = new List<IField>();
        /// <summary>
        /// Entity-level dirty flag, changed only by setIsdirty.
        /// </summary>
        private bool dirty;

        public Entity(string name)
        {
            this.name = name;
            table = name;
            // Each new entity gets a fresh 32-character hex guid with no hyphens; Caltafen.Save
            // replaces it when the record carries one.
            sys_guid = Guid.NewGuid().ToString("N");
        }

        public string name { get; set; }
        public string table { get; set; }
        public bool readOnly { get; set; }
        public loadLevel LoadLevel { get; private set; }
        /// <summary>
        /// The control values have private setters and change only through setControlFields and
        /// clear.
        /// </summary>
        public int sys_pk { get; private set; }
        public string sys_guid { get; private set; }
        public DateTime sys_dtcreated { get; private set; }
        public DateTime sys_timestamp { get; private set; }
        public int sys_recver { get; private set; }
        public int sys_lock { get; private set; }
        public bool sys_deleted { get; private set; }

        /// <summary>
        /// True when the entity or any of its fields changed since it was loaded or saved.
        /// </summary>
        public bool isdirty { get { return dirty || fields.Exists(f => f.isdirty); } }

        /// <summary>
        /// Returns the IField object itself, not its value, matching the name ignoring case; it
        /// returns the first match, or null.
        /// </summary>
        public object this[string fieldName] { get { return fields.Find(f => string.Equals(f.name, fieldName, StringComparison.OrdinalIgnoreCase)); } }

        public bool FieldExists(string fieldName) { return this[fieldName] != null; }

        /// <summary>
        /// The name of the field stored in the column, or "" when none is.
        /// </summary>
        public string NameOfField(string column, bool ignoreCase)
        {
            // Searches by column (field), not by property name; addField gives both the same
            // value.
            var f = fields.Find(x => string.Equals(x.field, column, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
            return f == null ? "" : f.name;
        }

        /// <summary>
        /// Duplicate names are not checked: adding a name twice keeps both, and the indexer finds
        /// the first.
        /// </summary>
        public object addField(fieldTypes type, string fieldName, bool nullable, bool onlyread, bool required)
        {
            FieldDef f;
            switch (type)
            {
                case fieldTypes.str: f = new stringField(); break;
                case fieldTypes.binary: f = new binaryField(); break;
                case fieldTypes.integer: f = new intField(); break;
                case fieldTypes.smallint: f = new shortField(); break;
                case fieldTypes.bigint: f = new longField(); break;
                case fieldTypes.numeric: f = new decimalField(); break;
                case fieldTypes.boolean: f = new boolField(); break;
                case fieldTypes.date: f = new dateField(); break;
                case fieldTypes.datetime: f = new datetimeField(); break;
                case fieldTypes.time: f = new timeField(); break;
                case fieldTypes.entity: f = new entityField(); break;
                // fieldTypes.child ends up here, since child lists are Childs objects rather than
                // fields made by addField.
                default: throw new Exception("Tipo de campo no admitido: " + type);
            }
            // The column defaults to the property name.
            f.name = fieldName;
            f.field = fieldName;
            f.onlyread = onlyread;
            f.required = required;
            // Returns the FieldDef as object; callers cast it to IField, as Caltafen.Save does.
            fields.Add((IField)f);
            return f;
        }

        /// <summary>
        /// Removes the fields and the control values, keeping the name and table.
        /// </summary>
        public void clear()
        {
            fields.Clear();
            // The guid is kept; pk, recver and lock reset to 0, and both dates become the current
            // time.
            setControlFields(0, sys_guid, DateTime.Now, DateTime.Now, 0, 0, false);
            // After clear the entity reads as new again.
            LoadLevel = loadLevel.none;
        }

        /// <summary>
        /// Sets all seven control values at once; Caltafen.Save uses it to carry pk, guid, recver
        /// and lock over from a Record.
        /// </summary>
        public void setControlFields(int pk, string guid, DateTime dtcreated, DateTime timestamp, int recver, int locked, bool deleted)
        {
            sys_pk = pk;
            sys_guid = guid;
            sys_dtcreated = dtcreated;
            sys_timestamp = timestamp;
            sys_recver = recver;
            sys_lock = locked;
            sys_deleted = deleted;
        }

        /// <summary>
        /// Caltafen.Save sets enough when the record has a sys_pk above 0, and none otherwise.
        /// </summary>
        public void setLoadLevel(loadLevel level) { LoadLevel = level; }

        public void setIsdirty(bool value)
        {
            dirty = value;
            // Clearing the flag clears every field too; setting it leaves the fields alone, since
            // the entity flag by itself makes isdirty true.
            if (!value) foreach (var f in fields) f.setIsdirty(false);
        }

        /// <summary>
        /// A new, empty entity whose name and table are the given type.
        /// </summary>
        public object NewObjectByType(string entityType) { return new Entity(entityType); }

        /// <summary>
        /// Yields the fields in the order they were added.
        /// </summary>
        public IEnumerator<IField> GetEnumerator() { return fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// The child rows of an entity: entities of childsEntityType whose childsEntityFKey column
    /// holds the parent's key.
    /// </summary>
    public class Childs : FieldDef, IField, IEnumerable<Entity>
    {
        /// <summary>
        /// items holds the current children and removed a second list exposed by getRemovedList;
        /// clear empties both.
        /// </summary>
        private readonly List<Entity> items = new List<Entity>();
        private readonly List<Entity> removed = new List<Entity>();

        public override fieldTypes type { get { return fieldTypes.child; } }
        public loadLevel LoadLevel { get; set; }
        public Entity parent { get; set; }
        public string childsEntityType { get; set; }
        public string childsEntityFKey { get; set; }
        /// <summary>
        /// A factory delegate that returns a new child item as an object.
        /// </summary>
        public Func<object> NewItem { get; set; }

        /// <summary>
        /// The item is cast to Entity, so any other object throws an InvalidCastException.
        /// </summary>
        public void add(object item) { items.Add((Entity)item); }
        public void clear() { items.Clear(); removed.Clear(); }
        /// <summary>
        /// Hands out the live list itself, typed as object.
        /// </summary>
        public object getRemovedList() { return removed; }

        /// <summary>
        /// Enumerates the current items only, not the removed ones.
        /// </summary>
        public IEnumerator<Entity> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
