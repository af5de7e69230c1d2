/*
 * Evaluates a flat list of parsed symbols, operands alternating with operators, to a single
 * DataItem, using a variable table and a table of delegates callable by name. Eval starts pEval at
 * index 0. pEval walks the list left to right, resolving operands through asignar and recursing
 * when the next operator binds tighter. operacion applies one operator to two values. asignar
 * dispatches on symbol type, so variables go through getVar, calls go through execFunc, and an
 * Expression symbol is evaluated as its own list. OnGetVar and OnGetFunction let handlers supply
 * or replace values or request an error, which is thrown rather than returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Caltafen
{
    public class eSolver
    {
        /// <summary>
        /// Exposes the live variable table, so entries added through it are what getVar finds.
        /// </summary>
        public System.Collections.Generic.IDictionary<string,DataItem> Vars
        {
            get {return tableVars;}
        }
        public System.Collections.Generic.IDictionary<String,Delegate> Functions 
        {
            get {return tableFunc;}
        }
        /// <summary>
        /// The symbol list Eval runs; null until given by a constructor or through Tree.
        /// </summary>
        private IList<ISymbol> parbol = null;
        /// <summary>
        /// Precedence tiers, lowest first: prioridadop returns the tier index, so '*' (4) binds
        /// tighter than '+' (3), which binds tighter than '==' (2).
        /// </summary>
        private string[] prioridades = new string[]{"=,+=,-=","&&,||","==,!=,>=,<=,<,>", "+,-", "*,/"};
        /// <summary>
        /// Variable names match case-sensitively unless the flag constructors ask otherwise.
        /// </summary>
        private IDictionary<string, DataItem> tableVars = new Dictionary<string, DataItem>();
        /// <summary>
        /// Function names ignore case by default, so 'ABS' and 'abs' reach the same delegate.
        /// </summary>
        private IDictionary<String, Delegate> tableFunc = new Dictionary<string, Delegate>(StringComparer.OrdinalIgnoreCase);

        public eSolver() 
        {
            parbol = null;
        }
        public eSolver(IList<ISymbol> arbol) 
        {
            parbol = arbol;
        }
        /// <summary>
        /// The tables are swapped before any entry exists, so nothing is lost;
        /// functionsCaseInsensitive false makes function lookups case-sensitive.
        /// </summary>
        public eSolver(bool varsCaseInsensitive, Boolean functionsCaseInsensitive) 
        {
            if (varsCaseInsensitive) tableVars = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
            if (!functionsCaseInsensitive) tableFunc = new Dictionary<string, Delegate>();
            parbol = null;
        }
        public eSolver(IList<ISymbol> arbol, bool varsCaseInsensitive, Boolean functionsCaseInsensitive) 
        {
            if (varsCaseInsensitive) tableVars = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
            if (!functionsCaseInsensitive) tableFunc = new Dictionary<string, Delegate>();
            parbol = arbol;
        }
        public IList<ISymbol> Tree { get => parbol; set => parbol = value; }

        /// <summary>
        /// Tree must be non-null, since pEval reads its Count; an empty tree returns null because
        /// the loop never runs.
        /// </summary>
        public DataItem Eval() 
        {
            int i = 0;
            return pEval(parbol, ref i, false);
        }

        /// <summary>
        /// Any exception, for example from a null id, yields false instead of propagating.
        /// </summary>
        public bool setStringVar(string id,string data)
        {
            try
            {
                // An existing entry is changed in place, so a DataItem handed out earlier by
                // getVar sees the new value too.
                if (tableVars.ContainsKey(id)) tableVars[id].StringValue = data;
                else                                   
                {
                    DataItem v = new DataItem();
                    v.StringValue = data;
                    tableVars.Add(id, v);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Same in-place update or new entry as setStringVar, for decimal values.
        /// </summary>
        public bool setNumericVar(string id, decimal data)
        {
            try
            {
                if (tableVars.ContainsKey(id)) tableVars[id].NumericValue = data; 
                else           
                {
                    DataItem v = new DataItem();
                    v.NumericValue = data;
                    tableVars.Add(id, v);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// A null value can be passed to a function, but any operator applied to it yields an error
        /// item.
        /// </summary>
        public bool setNullVar(string id)
        {
            try
            {
                if (tableVars.ContainsKey(id)) tableVars[id].Null(); 
                else 
                {
                    DataItem v = new DataItem();
                    v.Null();
                    tableVars.Add(id, v);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Raised on each variable lookup, defined or not.
        /// </summary>
        public event EventHandler<EventGetVar> OnGetVar;
        /// <summary>
        /// Raised for each call whose arguments all evaluated without error.
        /// </summary>
        public event EventHandler<EventGetFunction> OnGetFunction;
        /// <summary>
        /// A defined variable passes its stored item itself, so a handler changing its fields
        /// changes the table, while assigning a new VarValue only affects this lookup. An undefined
        /// name gets numeric 0 with IsUndefined set and is not stored; with no handler, unknown
        /// names simply evaluate as 0.
        /// </summary>
        public DataItem getVar(string id)
        {
            EventGetVar eventvar = new EventGetVar();
            eventvar.VarName = id;
            if (tableVars.ContainsKey(id))
            {
                eventvar.VarValue = tableVars[id];
            }
            else
            {
                DataItem v = new DataItem();
                v.NumericValue = 0;
                eventvar.VarValue = v;
                eventvar.IsUndefined = true;
            }
            if (OnGetVar != null) OnGetVar(this,eventvar);
            // This exception leaves Eval directly, unlike the error items most other failures
            // produce.
            if (eventvar.RiseError)
                throw new Exception(eventvar.ErrorMessage);
            return eventvar.VarValue;
        }
        /// <summary>
        /// Adds or replaces the delegate under id; false only when the dictionary throws, as on a
        /// null id.
        /// </summary>
        public bool RegisterFunction(String id, Delegate func)
        {
            try
            {
                if (tableFunc.ContainsKey(id)) tableFunc[id] = func;
                else                                    
                {
                    tableFunc.Add(id, func);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns false when id is not registered.
        /// </summary>
        public bool UnregisterFunction(String id)
        {
            try
            {
                if (tableFunc.ContainsKey(id)) tableFunc.Remove(id);
                else return false;
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Arguments are evaluated left to right before any handler or delegate sees them, so
        /// nested calls run first and the first error item is returned unchanged. Numbers arrive as
        /// decimal, strings as string and null values as null: a call with 2 and the string a gets
        /// the array {2m, "a"}.
        /// </summary>
        private DataItem execFunc(Function F)
        {
            DataItem di = new DataItem();
            Object[] arg = null;
            int p = 0;
            Object res = null;
            EventGetFunction ev = new EventGetFunction();
            // With no arguments arg stays null, which DynamicInvoke accepts for a parameterless
            // delegate.
            if (F.Args.Count > 0)
            {
                arg = new Object[F.Args.Count];
                foreach (Object a in F.Args)
                {
                    DataItem da = asignar((ISymbol)a);
                    if (da.IsError) return da;
                    if (da.Type == DataTypes.Numeric) arg[p] = da.NumericValue;
                    else if (da.Type == DataTypes.String) arg[p] = da.StringValue;
                    else if (da.Type == DataTypes.Null) arg[p] = null;
                    else 
                    {
                        di.Error("Valor no válido");
                        return di;
                    }
                    p++;
                }
            }
            // The handler goes first; setting Done makes its ReturnValue the result and skips the
            // table even for a registered name.
            if (OnGetFunction != null)
            {
                ev.FuncName = F.Id;
                if (arg != null) ev.Parameters.AddRange(arg);
                OnGetFunction(this, ev);
                if (ev.RiseError)
                    throw new Exception(ev.ErrorMessage);
            }
            if (!ev.Done)
            {
                if (!tableFunc.ContainsKey(F.Id))
                {
                    // An unknown name gives an error item, not an exception.
                    di.Error("Función: " + F.Id + " no reconocida o no registrada");
                    return di;
                }
                else
                {
                    // An exception thrown inside the delegate is not caught here and leaves Eval
                    // wrapped by DynamicInvoke.
                    Delegate func = tableFunc[F.Id];
                    // DynamicInvoke requires the argument count and types to fit the delegate. A
                    // non-string, non-null result is converted to decimal.
                    res = func.DynamicInvoke(arg);
                    if (res == null) di.Null();
                    else if (res is string) di.StringValue = (string)res;
                    else di.NumericValue = Convert.ToDecimal(res);
                    return di;
                }
            }
            else return ev.ReturnValue;

        }
        /// <summary>
        /// Turns one operand symbol into a value; i is fresh because an Expression symbol holds its
        /// own list, evaluated from its start with rec false.
        /// </summary>
        private DataItem asignar(ISymbol S)
        {
            DataItem dt =null;
            int i = 0;            
            switch (S.Type)
            {
                case TypeOfSymbols.Cadena:
                    dt = new DataItem();
                    dt.StringValue = ((Symbol)S).SymbolString;
                    break;
                // A literal that is not a valid number throws FormatException out of Eval.
                case TypeOfSymbols.Numero:
                    dt = new DataItem(); 
                    // Literals are written with '.', whatever the host locale.
                    dt.NumericValue= Decimal.Parse(((Symbol)S).SymbolString, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case TypeOfSymbols.Variable:
                    dt= getVar(((Symbol)S).SymbolString);
                    break;
                case TypeOfSymbols.Funcion:
                    dt = execFunc((Function)S);
                    break;
                case TypeOfSymbols.Expresion:
                    dt = pEval(((Expression)S).Symbols, ref i,false);
                    break;
                default:
                    dt = new DataItem(); dt.Error("Símbolo inválido");
                    break;
            }
            return dt;
        }
        /// <summary>
        /// Returns the tier index of op, e.g. '&lt;=' gives 2 and '/' gives 4; any string not
        /// listed gives 0, the same tier as '='.
        /// </summary>
        private int prioridadop(String op)
        {
            for (int i = 0; i < prioridades.Length; i++)
            {
                string[] opers = prioridades[i].Split(',');
                for (int j = 0; j < opers.Length; j++)
                    if (opers[j] == op) return i;
            }
            return 0;
        }
        /// <summary>
        /// Evaluates E from idx, leaving idx past what it consumed. res holds the running left
        /// value, and each pass reads one operator and its right operand. callerPriority is the
        /// tier of the operator that started a recursive call, and rec says whether such a caller
        /// exists.
        /// </summary>
        private DataItem pEval(IList<ISymbol> E,ref int idx,bool rec, int callerPriority = 0)
        {
            DataItem res = null;
            DataItem izq = null;
            DataItem der = null;
            int po=0;
            int pd=0;
            Symbol op = new Symbol();         
            while (idx <= (E.Count - 1))
            {
                // Only the first operand is read here; later passes reuse the accumulated result
                // as the left side.
                if (res is null)
                {
                    izq = asignar(E[idx]);
                    if (izq.IsError) 
                    {
                        return izq;
                    }
                    idx++;
                }
                else izq = res;                
                // A lone operand, or a result at the end of the list, returns without needing an
                // operator.
                if (idx > (E.Count - 1)) { return izq; }
                // A new DataItem carries the error, so a variable's stored one is left as it is.
                if (E[idx].Type != TypeOfSymbols.Operador) { DataItem err = new DataItem(); err.Error("Se esperaba un operador"); return err; }
                op = (Symbol)E[idx];
                po = prioridadop(op.SymbolString); 
                idx++;
                // Looks one symbol past the right operand to find the operator that follows it.
                if (idx + 1 <= (E.Count - 1))
                {
                    pd = prioridadop(((Symbol)E[idx + 1]).SymbolString);
                    // In 1 + 2 * 3 - 4, at '+' the next operator '*' binds tighter, so the
                    // recursion computes 2 * 3 = 6 and stops before '-'. That gives 1 + 6 = 7,
                    // then 7 - 4 = 3.
                    if (pd > po)
                    {
                        der = pEval(E, ref idx,true, po);
                    }
                    else
                    {
                        der = asignar(E[idx]);
                        // Inside a recursive call, an operator no tighter than the caller's ends
                        // the sub-expression after applying op. The caller's idx++ then lands on
                        // that operator.
                        if ((pd <= callerPriority) & (rec))
                        {
                            res = operacion(izq, der, op);
                            break;
                        }
                    }
                }
                else
                {
                    // A list ending in an operator, such as 1 +, throws here instead of returning
                    // an error item.
                    if (idx > (E.Count - 1)) throw new Exception("Falta una expresión a la derecha del operador '" + op.SymbolString + "'");
                    der = asignar(E[idx]);                    
                }
                // Equal-tier operators on one level fold left: 8 - 3 - 2 gives 5, then 3.
                res = operacion(izq, der, op);                
                // The first error ends evaluation, and later symbols are never read.
                if (res.IsError) return res;
                // Steps idx onto the next operator for the next pass.
                idx++;
            }
            return res;
        }
        /// <summary>
        /// Always returns a new item. Any exception is caught and becomes an error item carrying
        /// its message, including those raised for error operands, mismatched types, decimal
        /// overflow or division by zero.
        /// </summary>
        private DataItem operacion(DataItem izq,DataItem der,Symbol op)
        {
            DataItem result = new DataItem();
            try
            {
                if (izq.IsError) throw new Exception(izq.Message);
                if (der.IsError) throw new Exception(der.Message);
                // Numbers and strings are never converted, so a number plus a string is an error.
                if (izq.Type != der.Type) throw new Exception("Tipos no coinciden");
                switch (izq.Type)
                {
                    case DataTypes.Numeric:
                        switch (op.SymbolString)
                        {
                            case "+":
                                result.NumericValue = (izq.NumericValue + der.NumericValue);
                                break;
                            case "-":
                                result.NumericValue = (izq.NumericValue - der.NumericValue);
                                break;
                            case "*":
                                result.NumericValue = (izq.NumericValue * der.NumericValue);
                                break;
                            case "/":
                                result.NumericValue = (izq.NumericValue / der.NumericValue);
                                break;
                            // Comparisons yield numeric 1 or 0, the encoding && and || read back.
                            case ">":
                                if (izq.NumericValue > der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                    break;
                            case "<":
                                if (izq.NumericValue < der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            case ">=":
                                if (izq.NumericValue >= der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            case "<=":
                                if (izq.NumericValue <= der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            case "==":
                                if (izq.NumericValue == der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            case "!=":
                                if (izq.NumericValue != der.NumericValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            // Any nonzero value counts as true. Both sides were already evaluated
                            // by pEval, so function calls on the right run even when the left
                            // decides the result.
                            case "||":
                                try {
                                    Boolean bizq = false;
                                    Boolean bder = false;
                                    bizq = (izq.NumericValue == 0) ? false : true;
                                    bder = (der.NumericValue == 0) ? false : true;
                                    if (bizq || bder) result.NumericValue = 1;
                                    else result.NumericValue = 0;
                                }
                                catch(Exception) { result.NumericValue = 0; };
                                break;
                            case "&&":
                                try
                                {
                                    Boolean bizq = false;
                                    Boolean bder = false;
                                    bizq = (izq.NumericValue == 0) ? false : true;
                                    bder = (der.NumericValue == 0) ? false : true;
                                    if (bizq && bder) result.NumericValue = 1;
                                    else result.NumericValue = 0;
                                }
                                catch (Exception) { result.NumericValue = 0; };
                                break;
                            // Any other operator string on numbers yields an error item.
                            default: result.Error("Operador inválido"); break;
                        }
                        break;
                    case DataTypes.String:
                        switch (op.SymbolString)
                        {
                            case "+":
                                result.StringValue = (izq.StringValue + der.StringValue);
                                break;
                            // String equality is ordinal and case-sensitive, and yields numeric 1
                            // or 0, so it can feed && or ||.
                            case "==":
                                if (izq.StringValue == der.StringValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            case "!=":
                                if (izq.StringValue != der.StringValue) result.NumericValue = 1;
                                else result.NumericValue = 0;
                                break;
                            default: result.Error("Operación de cadenas inválida"); break;
                        }
                        break;
                    // Reached when both operands are null, since null paired with a number or
                    // string already fails the type check.
                    default: result.Error("No se pueden realizar operaciones con NULL o en estado de error");break;
                }
            }
            catch (Exception e) { result.Error(e.Message); }
            return result;
        }
    }
}
