/*
 * Holds typed values for the interpreter. ValueType<T> wraps a struct, checks optional Min and Max
 * bounds on every assignment to Value, rounds decimal, double and float values when RoundDecs is
 * set, and formats through Format. Variable extends DataItem with a name, format, bounds and
 * rounding settings, a reference flag and a validation rule. It copies null, numeric and string
 * values out of an evaluated DataItem and renders them as text, where an explicit format overrides
 * its own.
 */
using System;

namespace Caltafen
{
    public class ValueType<T> where T : struct, IComparable<T>
    {
        public int? RoundDecs { get; set; }
        public T? Min { get; set; }
        public T? Max { get; set; }
        public string Format { get; set; }
        private T _value = default(T);
        public ValueType()
        {
        }
        /// <summary>
        /// Assigns through Value, but no bounds or rounding are set yet, so the value is stored as
        /// given; the implicit conversion from T builds its instance the same way.
        /// </summary>
        public ValueType(T val)
        {
            Value = val;
        }
        public static implicit operator ValueType<T>(T value)
        {
            return new ValueType<T>(value);
        }
        public static implicit operator T(ValueType<T> strc)
        {
            return strc.Value;
        }
        public T Value
        {
            get
            {
                return _value;
            }
            // Bounds are checked on the incoming value before rounding, and only when they are
            // set. With Max 10 and RoundDecs 0, 10.4 throws, while 9.6 passes and is stored as 10.
            // Changing Min, Max or RoundDecs later does not revisit the stored value.
            set
            {
                if (Min != null)
                    if (Min.Value.CompareTo(value) > 0)
                        throw new Exception("El valor no puede ser menor a " + Min.ToString());

                if (Max != null)
                    if (Max.Value.CompareTo(value) < 0)
                        throw new Exception("El valor no puede ser mayor que " + Max.ToString());

                if (IsNumeric() && RoundDecs != null)
                {
                    switch (Type.GetTypeCode(typeof(T)))
                    {
                        case TypeCode.Decimal:
                            {
                                // Math.Round rounds halves to the even digit, so 2.5 with
                                // RoundDecs 0 becomes 2. Integer types count as numeric but fall
                                // to the default branch and are stored unchanged.
                                _value = (T)(object)Math.Round(Convert.ToDecimal(value), Convert.ToInt32(RoundDecs));
                                break;
                            }

                        case TypeCode.Double:
                            {
                                _value = (T)(object)Math.Round(Convert.ToDouble(value), Convert.ToInt32(RoundDecs));
                                break;
                            }
                        case TypeCode.Single:
                            {
                                _value = (T)(object)(float)Math.Round(Convert.ToSingle(value), Convert.ToInt32(RoundDecs));
                                break;
                            }
                        default:
                            {
                                _value = value;
                                break;
                            }
                    }
                }
                else
                    _value = value;

            }
        }
        public override string ToString()
        {
            // A Format with braces is a full composite string such as "Total: {0:N2}". Otherwise
            // it is a specifier wrapped as {0:...}, so "N2" on 1234.5 gives 1,234.50 under an
            // English culture.
            if (Format != null)
                if (Format.IndexOf('{') >= 0 && Format.IndexOf('}') > 0)
                    return string.Format(Format, _value);
                else
                    return string.Format("{0:" + Format + "}", _value);
            else
                return _value.ToString();
        }
        public bool IsNumeric()
        {
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    {
                        return true;
                    }
            }
            return false;
        }
    }
    public class Variable : DataItem
    {
        public string Name { get; set; }
        public string Format { get; set; }
        public int? RoundDecs { get; set; }
        public decimal? Min { get; set; }
        public decimal? Max { get; set; }
        public string ValidationRule { get; set; }
        public bool IsReference { get; set; }
        public Variable()
        {
        }
        /// <summary>
        /// Errors are rejected through both IsError and the Error type. Any type other than Null,
        /// Numeric and String copies nothing into the new variable.
        /// </summary>
        public Variable(DataItem value)
        {
            if (value.IsError) throw new Exception(value.Message);
            switch (value.Type)
            {
                case DataTypes.Error:
                    throw new Exception(value.Message);
                case DataTypes.Null:
                    Null();
                    break;
                case DataTypes.Numeric:
                    NumericValue = value.NumericValue;
                    break;
                case DataTypes.String:
                    StringValue = value.StringValue;
                    break;
                default:
                    break;
            }
        }
        public override string ToString()
        {
            switch (this.Type)
            {
                case DataTypes.String:
                    {
                        return this.StringValue;
                    }
                case DataTypes.Numeric:
                    {
                        // An unset Format becomes an empty format string, which gives the default
                        // decimal rendering; errors print as _ERR_.
                        return NumericValue.ToString(Format??"");
                    }
                case DataTypes.Null:
                    {
                        return "";
                    }
                case DataTypes.Error:
                    {
                        return "_ERR_";
                    }
            }
            return "";
        }
        /// <summary>
        /// A non-blank fmt replaces the variable's own Format for numbers. A blank one falls back
        /// to ToString(), which uses Format. Strings ignore fmt.
        /// </summary>
        public string ToString(string fmt)
        {
            if (string.IsNullOrWhiteSpace(fmt)) return ToString();
            {
                switch (this.Type)
                {
                    case DataTypes.String:
                        {
                            return this.StringValue;
                        }
                    case DataTypes.Numeric:
                        {
                            return NumericValue.ToString(fmt);
                        }
                    case DataTypes.Null:
                        {
                            return "";
                        }
                    case DataTypes.Error:
                        {
                            return "_ERR_";
                        }
                }
            }
            return "";
        }
    }
}
