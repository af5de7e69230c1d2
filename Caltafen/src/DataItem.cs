namespace Caltafen
{
    /// <summary>
    /// A value of the expression engine: a number, a string, null or an error. Setting a value
    /// sets its type; a new item is numeric 0.
    /// </summary>
    public class DataItem
    {
        private decimal _numeric = 0;
        private string _string = null;

        public DataTypes Type { get; set; } = DataTypes.Numeric;
        public string Message { get; set; } = "";

        public decimal NumericValue
        {
            get { return _numeric; }
            set { _numeric = value; Type = DataTypes.Numeric; }
        }

        public string StringValue
        {
            get { return _string; }
            set { _string = value; Type = DataTypes.String; }
        }

        public bool IsError { get { return Type == DataTypes.Error; } }
        public bool IsNull { get { return Type == DataTypes.Null; } }

        public void Error(string msg)
        {
            Message = msg;
            Type = DataTypes.Error;
        }

        public void Null()
        {
            Type = DataTypes.Null;
        }
    }
}
