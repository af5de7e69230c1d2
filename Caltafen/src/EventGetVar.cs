/*
 * Event data for one variable lookup: the name, the stored or defaulted value, an undefined flag
 * and an error request.
 */
using System;

namespace Caltafen
{
    public class EventGetVar : EventArgs
    {
        public String VarName { get; set; }
        public Boolean IsUndefined { get; set; }
        public DataItem VarValue { get; set; }
        public Boolean RiseError { get; set; }
        public String ErrorMessage { get; set; }        
        public EventGetVar()
        {
        }
    }
}
