/*
 * Event data for the solver's function-call handler. It carries the function name and evaluated
 * arguments in, and carries back a result, an error request, or Done to bypass registered
 * delegates.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class EventGetFunction: EventArgs
    {
        public String FuncName { get; set; }
        public List<Object> Parameters {get; set; } 
        public DataItem ReturnValue { get; set; }
        public Boolean RiseError { get; set; }
        public String ErrorMessage { get; set; }
        public Boolean Done { get; set; }
        
        public EventGetFunction()
        {
            this.Parameters = new List<object>();
            // ReturnValue starts as a fresh item, so Done without a value still returns a non-null
            // item.
            this.ReturnValue = new DataItem();
        }
    }
}
