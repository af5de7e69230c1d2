/*
 * Holds the running state of a script interpreter: local and global variables, a table of host
 * objects that scripts refer to by integer index, script-defined functions, .NET methods mapped
 * through reflection, an exception stack and the control-flow stacks. Setting InterpreterEngine
 * attaches Core_OnGetVar and Core_OnGetFunction to the engine, so every name an expression asks
 * for is resolved against these tables. ExecuteFunction runs a function body in a sub-context from
 * CreateSubContext, which has fresh locals but shares the object table, globals, function tables
 * and exception stack with its caller. Objects enter ObjectsTable by appending, and the counts in
 * ObjectsInUse decide which slots CleanObjects nulls and TruncateObjectsTable removes. The
 * namespace stack and FirstContext are static, so every context in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caltafen
{
    /// <summary>
    /// A context built through init owns the shared tables and is a main context; a context from
    /// CreateSubContext borrows those tables from its parent.
    /// </summary>
    public class ContextBlock
    {
       
        /// <summary>
        /// Static, so one namespace stack serves every context; the getter creates it lazily, and
        /// assigning null makes the next read start a new empty stack.
        /// </summary>
        static Stack<NameSpace> _NameSpaceStack = null;
        /// <summary>
        /// Created fresh per context in initStacks and never copied to sub-contexts.
        /// </summary>
        public Stack<SwitchLayer> SwitchValueStack { get; set; }
 
        /// <summary>
        /// Only the top entry matters: fullFuncName and resolveFunctionName consult Peek() and
        /// never search outer namespaces.
        /// </summary>
        internal static Stack<NameSpace> NameSpaceStack
        {
            get
            {
                if (_NameSpaceStack == null) _NameSpaceStack = new Stack<NameSpace>();
                return _NameSpaceStack;
            }
            set
            {
                _NameSpaceStack = value;
            }
        }
        /// <summary>
        /// Assigned only through the InterpreterEngine setter, which also attaches the event
        /// handlers.
        /// </summary>
        private Engine _interprete = null;
        /// <summary>
        /// Convert.ToDecimal throws for values with no decimal conversion, and
        /// CreateBestTypeOfDataItem relies on that throw; a null value converts to 0.
        /// </summary>
        public DataItem CreateNumericDataItem(object value)
        {
            DataItem parametro = new DataItem();
            parametro.NumericValue = Convert.ToDecimal(value);
            return parametro;

        }
        public string fullFuncName(string fname)
        {
            if (NameSpaceStack.Count > 0)
            {
                if (NameSpaceStack.Peek().name == "@global") return fname;
                // IndexOf finds the prefix anywhere, so only pos == 0 counts as already qualified;
                // "x.math.sum" is prefixed again to "math.x.math.sum".
                int pos = fname.IndexOf(NameSpaceStack.Peek().name + ".");
                if (pos == 0)
                {
                    // Only the leading prefix is taken off before it is put back.
                    return NameSpaceStack.Peek().name + "." + fname.Substring((NameSpaceStack.Peek().name + ".").Length);
                }
                else
                {
                    return NameSpaceStack.Peek().name + "." + fname;
                }
            }
            return fname;
        }
        /// <summary>
        /// The value must not be null, since ToString is called on it directly;
        /// CreateBestTypeOfDataItem sends null elsewhere first.
        /// </summary>
        public DataItem CreateStringDataItem(object value)
        {
            DataItem parametro = new DataItem();
            parametro.StringValue = value.ToString();
            return parametro;
        }
        public DataItem CreateNullDataItem()
        {
            DataItem parametro = new DataItem();
            parametro.Null();
            return parametro;
        }
        /// <summary>
        /// Chooses the item kind from the runtime value: null gives a null item and a string gives
        /// a string item, even "12", which is never parsed. Anything Convert.ToDecimal accepts
        /// gives a number (true becomes 1). Anything else, such as a DateTime, makes the conversion
        /// throw and is stored in ObjectsTable with its index returned as the number.
        /// </summary>
        public DataItem CreateBestTypeOfDataItem(object value)
        {
            if (value == null)
            {
                return CreateNullDataItem();
            }
            else if (value is string) return CreateStringDataItem(value);
            else
            {
                try
                {
                    decimal val = Convert.ToDecimal(value);
                    return CreateNumericDataItem(val);
                }
                catch (Exception)
                {
                    // Each call appends a new slot, so converting the same object twice yields two
                    // different indices.
                    return CreateNumericDataItem(StoreObject(value));
                }
            }
        }
        internal Stack<IDictionary<string,object>> RecordDefinitions { get; set; }
        /// <summary>
        /// Peeks without popping, so repeated calls return the same exception; null when the stack
        /// is missing or empty.
        /// </summary>
        public Exception LastException()
        {
            if (Exceptions == null) return null;
            if (Exceptions.Count < 1) return null;
            return Exceptions.Peek();

        }

        /// <summary>
        /// Shared by reference with every sub-context, so an error pushed inside a function is
        /// already visible to the caller.
        /// </summary>
        public Stack<DKLException> Exceptions { get; set; }
        
        /// <summary>
        /// Unlike Exceptions this is a plain bool, copied into a sub-context at creation;
        /// ExecuteFunction copies a true value back to the caller.
        /// </summary>
        public bool ExceptionState { get; set; }

        public bool IgnoreExceptions { get; set; }

        public bool Abort { get; set; }
        /// <summary>
        /// Case-insensitive keys; initStacks creates one per context, but CreateSubContext replaces
        /// it with the parent's instance.
        /// </summary>
        internal Dictionary<string,FunctionInvoker> FunctionsMap { get; set; }
        
        /// <summary>
        /// Locals use the default case-sensitive comparer, while Functions and FunctionsMap ignore
        /// case.
        /// </summary>
        private Dictionary<string, Variable> _Variables = new Dictionary<string, Variable>();

        /// <summary>
        /// Builds its own engine with both quoting options on and runs the full init, so it becomes
        /// a main context and, if none exists yet, FirstContext.
        /// </summary>
        public ContextBlock()
        {
            InterpreterEngine = new Engine();
            InterpreterEngine.UsarEscapeEstiloC = true;
            InterpreterEngine.UsarSimpleYDobleComilla = true;
            init();
        }
        /// <summary>
        /// With noinit true only the per-context stacks are built; Exceptions, Functions,
        /// GlobalVars, ObjectsTable, ObjectsInUse and PrintableSequence stay null until a caller
        /// assigns them, as CreateSubContext does.
        /// </summary>
        public ContextBlock(bool noinit)
        {
            InterpreterEngine = new Engine();
            InterpreterEngine.UsarEscapeEstiloC = true;
            InterpreterEngine.UsarSimpleYDobleComilla = true;

            if (!noinit)
                init();
            else
                initStacks();
        }

        /// <summary>
        /// Handlers are attached to the supplied engine, but its quoting options are left as the
        /// caller set them.
        /// </summary>
        public ContextBlock(Engine engine)
        {
            InterpreterEngine = engine;
            init();
        }
        
        public ContextBlock ParentContext { get; set; }
        public bool MainContext { get; set; }
        public Dictionary<String, Variable> Variables
        {
            get
            {
                return _Variables;
            }
        }
        /// <summary>
        /// The sub-context gets its own local variables but shares the object table, globals,
        /// function tables, exception stack and in-use counts by reference, so changes in either
        /// context are seen by both. It is built with initStacks only, so init never overwrites
        /// FirstContext or the shared tables.
        /// </summary>
        public ContextBlock CreateSubContext()
        {
            // The sub-context builds its own engine, so expressions evaluated there resolve
            // variables against the sub-context's locals, not the parent's.
            ContextBlock subcontext = new ContextBlock(true);
            subcontext.ParentContext = this;
            subcontext.ObjectsTable = ObjectsTable;
            subcontext.GlobalVars = GlobalVars;
            subcontext.Functions = Functions;
            subcontext.FunctionsMap = FunctionsMap;
            subcontext.Exceptions = Exceptions;
            // A snapshot: a later change in the parent's ExceptionState does not reach this
            // sub-context.
            subcontext.ExceptionState = ExceptionState;
            subcontext.ObjectsInUse = ObjectsInUse;
            // Nesting depth is one more than the parent's; a main context starts at 0.
            subcontext.Anidacion = this.Anidacion + 1;
            // The printable stack is shared by reference, but CurrentPrintableElement is only a
            // snapshot of the parent's value at creation.
            subcontext.PrintableSequence = this.PrintableSequence;
            subcontext.CurrentPrintableElement = this.CurrentPrintableElement;
            subcontext.SubContext = true;
            // Sub-contexts start with an empty set; a main context leaves ExposedVars null.
            subcontext.ExposedVars = new HashSet<string>();
            return subcontext;
        }
        public HashSet<string> ExposedVars { get; set; }

        /// <summary>
        /// Maps a name used in this context to a variable name in MapSource's locals; Core_OnGetVar
        /// consults it only when MapSource is also set.
        /// </summary>
        public Dictionary<string,string> MapVars { get; set; }

        public ContextBlock MapSource { get; set; }
        public List<IChild> PasteCode { get; set; }
        /// <summary>
        /// Keys keep their leading '@', which is how GetVariable, SetVariable and Core_OnGetVar
        /// tell globals from locals.
        /// </summary>
        public Dictionary<String, Variable> GlobalVars { get; internal set; }

        /// <summary>
        /// Returns null for a missing name, unlike Core_OnGetVar, which throws; MapVars redirection
        /// is not applied here.
        /// </summary>
        public Variable GetVariable(string name)
        {
            if (name.IndexOf('@') == 0)
            {
                if (GlobalVars.ContainsKey(name)) return GlobalVars[name];
            }
            else
            {
                if (Variables.ContainsKey(name)) return Variables[name];
            }
            return null;
        }

        /// <summary>
        /// Overwrites any existing entry and leaves ObjectsInUse untouched, so reference counts
        /// change only through SetObjectVar and UnsetObjectVar.
        /// </summary>
        public void SetVariable(string name, Variable v)
        {
            if (name.IndexOf('@') == 0)
            {
                GlobalVars[name] = v;
            }
            else
            {
                Variables[name] = v;
            }
        }

        internal Element CurrentPrintableElement { get; set; }

        public Element ParentCurrentPrintableElement { get; set; }

        public bool SubContext { get;set; }

        /// <summary>
        /// Call depth: 0 in a main context, one more in each nested sub-context.
        /// </summary>
        internal int Anidacion { get; set; }

        internal Stack<Element> PrintableSequence { get; set; }

        /// <summary>
        /// Host objects that scripts hold as numeric indices; one list is shared by a main context
        /// and all its sub-contexts.
        /// </summary>
        internal List<object> ObjectsTable
        {
            get;
            set;
        }
        /// <summary>
        /// Infers the signature from the runtime types of the actual arguments; every element must
        /// be non-null. An empty array gives null, which invokeFunction turns into an empty Type
        /// array.
        /// </summary>
        private Type[] TypesList(object[] parameters)
        {
            var res = new List<Type>();
            foreach (var item in parameters)
            {

                res.Add(item.GetType());
            }
            if (res.Count < 1) return null;
            return res.ToArray();
        }
        /// <summary>
        /// Parses a comma-separated list of type names, dropping '&amp;' marks. For example,
        /// "System.Int32, MyLib.Point" resolves the first name through Type.GetType and the second
        /// through the given assembly, then all loaded assemblies. Blank input gives null.
        /// </summary>
        private Type[] TypesList(Assembly assembly, string paramTypes)
        {
            if (string.IsNullOrWhiteSpace(paramTypes)) return null;
            else
            {
                var res = new List<Type>();
                foreach (var item in paramTypes.Split(','))
                {
                    // "void" ends the list, so "void" alone declares no parameters and any names
                    // after it are ignored.
                    if (item.ToLower().Trim() == "void")
                    {
                        break;
                    }
                    Type t = Type.GetType(item.Replace("&","").Trim());
                    if (t == null)
                    {
                        t = GetType(assembly,item.Replace("&", "").Trim());
                        if (t == null) throw new Exception("Tipo no reconocido:" + item.Replace("&", "").Trim());
                    }
                    res.Add(t);
                }
                if (res.Count < 1) return null;
                return res.ToArray();
            }
        }

        /// <summary>
        /// Searches assemblies in the order the AppDomain reports them and returns the first match,
        /// so a full name defined in two assemblies resolves to the first one loaded; no match
        /// throws.
        /// </summary>
        internal Type GetType(string Name)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type tp = asm.GetType(Name);
                if (tp == null) continue;
                return tp;
            }
            throw new Exception("No se pudo encontrar el tipo:" + Name);
        }
        internal Type GetType(Assembly currAssembly, string Name)
        {
            // A null assembly, for example from a negative AssemblyIndex, falls straight back to
            // the search of all loaded assemblies.
            if (currAssembly == null) return GetType(Name);
            Type tp = currAssembly.GetType(Name);
            if (tp != null) return tp;
            return GetType(Name);
        }

        /// <summary>
        /// Indices are never reused; each store appends, so the index stays valid until
        /// TruncateObjectsTable cuts the tail.
        /// </summary>
        public int StoreObject(object obj)
        {
            ObjectsTable.Add(obj);
            return ObjectsTable.Count - 1;
        }

        /// <summary>
        /// Accepts 0 through Count - 1; a valid slot can still hold null after CleanObjects.
        /// </summary>
        internal object GetObjectByIndex(int idx)
        {
            if (idx < 0 | idx > ObjectsTable.Count - 1) throw new Exception("El índice de objeto no es válido");
            return ObjectsTable[idx];
        }
        /// <summary>
        /// The first character of the property name picks the result conversion: '$' gives a
        /// string, '#' a number, '&amp;' stores the value and returns its index, and any other
        /// character leaves the name intact and uses CreateBestTypeOfDataItem. For example,
        /// "&amp;Owner" reads Owner and returns its table index.
        /// </summary>
        internal DataItem invokeGetter(object obj, string propertyName)
        {
            if (obj == null) throw new Exception("El objeto referenciado es nulo");
            if (string.IsNullOrWhiteSpace(propertyName)) throw new Exception("Debe indicar el nombre de la propiedad");
            // The modifier is read before it is stripped, so the second switch still knows which
            // conversion was requested.
            char typeModifier = propertyName[0];
            switch (typeModifier)
            {
                case '#':
                case '$':
                case '&':
                    propertyName = propertyName.Substring(1);
                    break;
            }
            PropertyInfo prop = obj.GetType().GetProperty(propertyName);
            if (prop == null) throw new Exception("No existe la propiedad '" + propertyName + "'");
            MethodInfo m = prop.GetGetMethod();
            if (m == null) throw new Exception("No se puede obtener el getter de la propiedad '" + propertyName + "'");
            var result = m.Invoke(obj, null);
            switch (typeModifier)
            {
                case '$':
                    return CreateStringDataItem(result);
                case '#':
                    return CreateNumericDataItem(result);
                case '&':
                    return CreateNumericDataItem(StoreObject(result));
                default:
                    return CreateBestTypeOfDataItem(result);
            }
        }
        /// <summary>
        /// A trailing '*' marks the value as an object-table index: "Owner*" with value 2 sets
        /// Owner to ObjectsTable[2]. Without it, the value is passed to the setter as it is.
        /// </summary>
        internal void invokeSetter(object obj, string propertyName, object value)
        {
            if (obj == null) throw new Exception("El objeto referenciado es nulo");
            if (string.IsNullOrWhiteSpace(propertyName)) throw new Exception("Debe indicar el nombre de la propiedad");

            char typeModifier = propertyName[propertyName.Length - 1];
            object valueToSet = value;
            if (typeModifier == '*')
            {
                propertyName = propertyName.Substring(0, propertyName.Length - 1);
                // A non-numeric value and an out-of-range index are both reported as one
                // invalid-reference error.
                try
                {
                    valueToSet = GetObjectByIndex(Convert.ToInt32(value));
                }
                catch (Exception)
                {
                    throw new Exception("La referencia al objeto no es válida");

                }
            }
            PropertyInfo prop = obj.GetType().GetProperty(propertyName);
            if (prop == null) throw new Exception("No existe la propiedad '" + propertyName + "'");
            MethodInfo m = prop.GetSetMethod();
            if (m == null) throw new Exception("No se puede obtener el setter de la propiedad '" + propertyName + "'");
            m.Invoke(obj, new object[] { valueToSet });

        }
        /// <summary>
        /// A negative index means no particular assembly, so type lookup searches everything
        /// loaded; a slot nulled by CleanObjects also yields null and the same search. A bad index
        /// or a slot holding a non-Assembly both become one error.
        /// </summary>
        private Assembly AssemblyLoaded(int idx)
        {
            if (idx < 0 ) return null;
            try
            {
                return (Assembly)ObjectsTable[idx];

            }
            catch (Exception)
            {

                throw new Exception("El objeto referenciado no es un ensamblado o la referencia no es válida."); 
            }
        }
        /// <summary>
        /// A declared signature takes precedence; with none, types are inferred from the argument
        /// values.
        /// </summary>
        private Type[] ArgumentsTypes(Assembly assembly,string argsDefinition, object[] objectvalues)
        {
            if (string.IsNullOrWhiteSpace(argsDefinition)) return TypesList(objectvalues);
            else return TypesList(assembly, argsDefinition);
        }
        /// <summary>
        /// Finds the method by reflection in three steps: the assembly from the object table, the
        /// type by name, then an exact parameter-type match through GetMethod. Arguments are
        /// converted one by one against the declared types, and ReturnValue wraps the result.
        /// Core_OnGetFunction passes a null target, so mapped methods there are called as static.
        /// Any failure, including one thrown by the method, is rethrown with the script function
        /// name.
        /// </summary>
        internal DataItem invokeFunction(FunctionInvoker fnc, object obj, object[] parameters)
        {
            try
            {
                Assembly theassembly = AssemblyLoaded(fnc.AssemblyIndex);
                Type t = GetType(theassembly, fnc.TypeName);
                // '*' marks are removed only for type resolution; the loop below reads the
                // unmodified fnc.Arguments to find them.
                Type[] argtypes = ArgumentsTypes(theassembly, fnc.Arguments.Replace("*", ""), parameters);
                if (argtypes == null) argtypes = new Type[0];
                // GetMethod(name, types) finds public methods only, and only with exactly these
                // parameter types.
                System.Reflection.MethodInfo m = t.GetMethod(fnc.MethodName, argtypes);

                if (m == null)
                    throw new Exception("Método '" + fnc.MethodName + "' no encontrado con la firma indicada.");
            object result = null;
                if (parameters == null)
                {
                    result = m.Invoke(obj, null);
                }
                else
                {
                    // With a declared signature each argument is converted; without one, the
                    // values go to Invoke unchanged and must already fit.
                    if (!string.IsNullOrWhiteSpace(fnc.Arguments))
                    {
                        List<object> funcparams = new List<object>();
                        string[] strtypes = fnc.Arguments.Split(',');
                        int k = 0;
                        foreach (object item in parameters)
                        {
                            // Arguments beyond the declared types are dropped; too few leave
                            // Invoke short, and the resulting exception is wrapped below.
                            if (k > argtypes.Length - 1)
                            {
                                //cantidad de parámetros mayor que el indicado
                                break;
                            }
                            else if (k <= strtypes.Length - 1)
                            {
                                // A '*' as the first non-blank character marks an object
                                // parameter. With Arguments "*MyLib.Point,System.Int32" and values
                                // [4, "7"], the first becomes ObjectsTable[4] and the second
                                // converts to 7.
                                if (strtypes[k].Trim().IndexOf('*') == 0)
                                {
                                    int objindex = -1;
                                    try
                                    {
                                        objindex = Convert.ToInt32(item);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // An unusable index does not fail here; the raw value falls
                                    // through to the ordinary conversion below.
                                    if (objindex >= 0 && objindex < ObjectsTable.Count)
                                    {
                                        funcparams.Add(ObjectsTable[objindex]);
                                        k++;
                                        continue;
                                    }
                                }
                            }

                            // Enum.Parse accepts a member name or a numeric string, so "Friday"
                            // and "5" both work for DayOfWeek; a null argument becomes "0".
                            // Convert.ChangeType rounds decimals to the nearest even integer, so
                            // 2.5 becomes 2 for an Int32 parameter.
                            if (argtypes[k].IsEnum)
                                funcparams.Add(Enum.Parse(argtypes[k], (item ?? "0").ToString()));
                            else
                                funcparams.Add(Convert.ChangeType(item, argtypes[k]));

                            k++;
                        }
                        result = m.Invoke(obj, funcparams.ToArray<object>());
                    }
                    else result = m.Invoke(obj, parameters);

                }
               return ReturnValue(fnc.ReturnType, result);

            }
            catch (Exception ex)
            {
                // When the invoked method throws, reflection wraps that exception, so its text is
                // taken from InnerException; a DKLException contributes its full ToString, and the
                // outer message follows.
                Exception iex = ex.InnerException;
                string inner = "";
                if (iex != null)
                {
                    if (iex is DKLException)
                    {
                        inner = ((DKLException)iex).ToString();

                    }
                    else
                    {
                        inner = iex.Message;
                    }
                }

                inner += ex.Message; 
                throw new Exception("Error en '" + fnc.FunctionName + ". (" + inner + ")");
            }

        }
        /// <summary>
        /// A null result always becomes a null item, whatever the declared type. Object stores the
        /// value and returns its index, and String uses ToString. Every other type goes through
        /// Convert.ToDecimal, which throws for results with no numeric conversion; that throw lands
        /// in invokeFunction's catch.
        /// </summary>
        private DataItem ReturnValue(DataTypes ReturnType, object value)
        {
            if (value == null)
            {
                DataItem dtiv = new DataItem();
                dtiv.Null();
                return dtiv;
            }
            else
            {
                switch (ReturnType)
                {
                    case DataTypes.Object:
                        return
                            CreateNumericDataItem(StoreObject(value));
                    case DataTypes.String:
                        return CreateStringDataItem(value);
                    default:
                        break;
                }
            }
            return CreateNumericDataItem(value);
        }
        /// <summary>
        /// Built-in names are matched after lower-casing, so they win over any script or mapped
        /// function with the same name in any letter case. Only unmatched names reach the default
        /// branch, where mapped .NET methods are checked before script functions. An unresolved
        /// name returns without setting Done.
        /// </summary>
        private void Core_OnGetFunction(object sender, EventGetFunction e)
        {

            switch (e.FuncName.ToLower())
            {
                case "_import_library":
                    // Both allocating built-ins require IN_SET_MODE, which initStacks turns on for
                    // every context.
                    if (!IN_SET_MODE) throw new Exception("No se puede alojar una referencia de objeto sin una sentencia 'ref'.");
                    e.ReturnValue = CreateNumericDataItem(BuildInFunctions._net_load_assembly(this, e.Parameters[0].ToString()));
                    e.Done = true;
                    break;
                // Six positional arguments are read directly, the first as a number and the rest
                // as strings; fewer arguments throw from the list indexer.
                case "_map_function":
                    e.ReturnValue = CreateNumericDataItem(BuildInFunctions._net_map_function(this,
                        Convert.ToDecimal(e.Parameters[0]),
                        e.Parameters[1].ToString(),
                        e.Parameters[2].ToString(),
                        e.Parameters[3].ToString(),
                        e.Parameters[4].ToString(),
                        e.Parameters[5].ToString()
                        ));
                    e.Done = true;
                    break;
                case "_free":
                    e.ReturnValue = CreateNumericDataItem(BuildInFunctions._free
                        (this, Convert.ToDecimal(e.Parameters[0])));
                    e.Done = true;
                    break;
                case "_new":
                    if (!IN_SET_MODE) throw new Exception("No se puede alojar una referencia de objeto sin una sentencia 'ref'.");
                    e.ReturnValue = CreateNumericDataItem
                        (BuildInFunctions._new(this, e.Parameters))
                        ;
                    e.Done = true;
                    break;
                case "_gettype":
                    // These built-ins receive the event and set ReturnValue and Done themselves.
                    BuildInFunctions._gettype(this, e);
                    break;
                case "_set":
                    BuildInFunctions._Setter(this, e);
                    break;
                case "_get":
                    BuildInFunctions._Getter(this, e);
                    break;
                case "_invoke":
                    BuildInFunctions._Invoke(this, e);
                    break;
                case "print":
                    BuildInFunctions._print(this, e);
                    break;
                case "write":
                    BuildInFunctions._write(this, e);
                    break;
                case "input":
                    BuildInFunctions._input(this, e);
                    break;
                case "stdin":
                    BuildInFunctions._stdin(this, e);
                    break;
                case "runscript":
                    BuildInFunctions._runscript(this, e);
                    break;
                case "runcode":
                    BuildInFunctions._runcode(this, e);
                    break;
                case "dump_gvars":
                    BuildInFunctions._dump_gvars(this, e);
                    break;
                case "dump_vars":
                    BuildInFunctions._dump_vars(this, e);
                    break;
                case "dump_objects":
                    BuildInFunctions._dump_objects(this, e);
                    break;
                case "dump_functions":
                    BuildInFunctions._dump_functions(this, e);
                    break;
                case "last_error":
                    BuildInFunctions._last_error(this, e);
                    break;
                case "last_error_code":
                    BuildInFunctions._last_error_code(this, e);
                    break;
                case "rise_error":
                    BuildInFunctions._rise_error(this, e);
                    break;
                case "errordet":
                    BuildInFunctions._errordet(this, e);
                    break;
                case "clear_exceptions":
                    BuildInFunctions._clear_exceptions(this, e);
                    break;
                case "pop_exception":
                    BuildInFunctions._pop_exception(this, e);
                    break;
                case "write_utf8":
                    BuildInFunctions._writeUTF8Bytes(this, e);
                    break;
                case "write_bytes":
                    BuildInFunctions._writeBytes(this, e);
                    break;
                case "eval":
                    BuildInFunctions._eval(this, e);
                    break;
                case "isset":
                    BuildInFunctions._IsSet(this, e);
                    break;
                case "_null":
                    BuildInFunctions._null(this, e);
                    break;
                case "isnull":
                    BuildInFunctions._isnull(this, e);
                    break;
                case "ifnull":
                    BuildInFunctions._ifnull(this, e);
                    break;
                case "fxml":
                    BuildInFunctions._xmlfunc(this, e);
                    break;
                case "ftext":
                    BuildInFunctions._parsetext(this, e);
                    break;
                default:
                    // resolveFunctionName can throw on an ambiguous name, so a lookup here may
                    // fail before any function runs.
                    if (FunctionsMap.ContainsKey(resolveFunctionName(e.FuncName)))
                    {
                        e.ReturnValue = invokeFunction(FunctionsMap[resolveFunctionName(e.FuncName)], null, e.Parameters.ToArray());
                        e.Done = true;
                    }
                    else if (Functions.ContainsKey(resolveFunctionName(e.FuncName)))
                    {
                        e.ReturnValue = ExecuteFunction(resolveFunctionName(e.FuncName), e.Parameters);
                        e.Done = true;
                    }
                   
                    break;
            }
        }

        public string resolveFunctionName(string fname)
        {
            if (FunctionsMap.ContainsKey(fname)) return fname;
            else if (Functions.ContainsKey(fname)) return fname;

            if (NameSpaceStack.Count > 0)
            {
                NameSpace nms = NameSpaceStack.Peek();
                if ((!string.IsNullOrEmpty(nms.name)) && (nms.name != "@global"))
                {
                    if (FunctionsMap.ContainsKey(nms.name + "." + fname)) return nms.name + "." + fname;
                    else if (Functions.ContainsKey(nms.name + "." + fname)) return nms.name + "." + fname;
                }
                //verificar alias
                if (nms.alias.ContainsKey(fname))
                {
                    return nms.alias[fname];
                }
                int funcount = 0;
    
                string finalname = "";
                //verificar using
                foreach (string ns in nms.usings)
                {
                    if (FunctionsMap.ContainsKey(ns + "." + fname)) { funcount++; if (finalname == "") finalname = ns + "." + fname; }
                    if (Functions.ContainsKey(ns + "." + fname)) { funcount++; if (finalname == "") finalname = ns + "." + fname; }
                }

                if (funcount > 1)
                    throw new Exception("Nombre de función ambiguo, uno o más namespaces resuelven a funciones diferentes. Use un alias o el nombre completo de la función '" + fname + "'");
                else if (funcount == 1)
                {
                    return finalname;
                }
            }

            return fname;

        }
        public string pasteCodeForFunction { get; set; }

        /// <summary>
        /// Runs a script function in a new sub-context: binds each argument to the matching
        /// declared parameter name, runs the body, passes any error state to the caller, releases
        /// the locals' reference counts, then returns the last return value. The argument count
        /// must match exactly. A name missing from Functions throws KeyNotFoundException.
        /// </summary>
        public DataItem ExecuteFunction(string funcName, List<object> parameters)
        {
            Element el = Functions[funcName];
            ContextBlock cb = CreateSubContext();
            // One list is created on the first call and then handed down, so nested calls all
            // share it.
            if (lastTreeFromFunctionInvoke == null) lastTreeFromFunctionInvoke = new List<IChild>();
            cb.lastTreeFromFunctionInvoke = lastTreeFromFunctionInvoke;
            // Plain == here is case-sensitive, while Functions lookups ignore case, so PasteCode
            // is passed only when the stored name matches exactly.
            if (pasteCodeForFunction == funcName)
            {
                cb.PasteCode = PasteCode;
            }
            Interpreter i = new Interpreter();
            List<string> funcargs = new List<string>();
            funcargs.AddRange(i.FunctionArgs(el).ToArray());

            if (!(funcargs.Count == parameters.Count))
                throw new Exception("Número de parámetros incorrectos en la llamada");
            for (int k = 0; k < funcargs.Count; k++)
            {
                Interpreter.CreateVar(cb, (funcargs[k]), parameters[k]);
            }
              var parent = i.Perform(el.Childs, cb);
            // An error raised inside the function is copied up to this context's state. The
            // sub-context shares this Exceptions stack, so the error is already on it.
            if (cb.ExceptionState) {
                ExceptionState = true;
                // Normally the sub-context shares this stack, so the push is skipped; it happens
                // only if the two stacks differ, and then cb.Exceptions must not be empty.
                if (!ReferenceEquals(Exceptions, cb.Exceptions)) Exceptions.Push(cb.Exceptions.Peek());
            }
            //vars locales liberadas
            cb.UnsetAllLocalVars();

            // A function that never returns a value yields numeric zero, not null.
            if (cb.LastReturn!=null)
                return cb.LastReturn;
            else {
                DataItem r = new DataItem();
                r.NumericValue = Decimal.Zero;
                return r;
            }

        }
        public IList<IChild> lastTreeFromFunctionInvoke { get; set; }
        /// <summary>
        /// Names starting with '@' must exist in GlobalVars. Other names first try MapVars: with
        /// {"x":"total"}, reading x returns MapSource.Variables["total"]. If the mapped variable is
        /// missing, lookup falls back to this context's locals; a name found nowhere throws.
        /// </summary>
        private void Core_OnGetVar(object sender, EventGetVar e)
        {
            if (e.VarName.IndexOf('@', 0) == 0)
            {
                if (GlobalVars.ContainsKey(e.VarName)) e.VarValue = GlobalVars[e.VarName];
                else throw new Exception(string.Format("Variable global '{0}' no definida.", e.VarName));
            }
            else
            {
                if (MapVars != null)
                    if (MapSource != null)
                    {
                        if (MapVars.ContainsKey(e.VarName))
                            if (MapSource.Variables.ContainsKey(MapVars[e.VarName]))
                            {
                                e.VarValue = MapSource.Variables[MapVars[e.VarName]];
                                return;
                            }
                    }
                if (Variables.ContainsKey(e.VarName)) e.VarValue = Variables[e.VarName];
                else
                {
                    throw new Exception(string.Format("Variable '{0}' no definida en el contexto actual.", e.VarName));
                }
            }

        }
        /// <summary>
        /// Script function bodies keyed by name with case-insensitive matching; shared with
        /// sub-contexts.
        /// </summary>
        internal Dictionary<String, Element> Functions { get; set; }
        /// <summary>
        /// Setting the engine attaches this context's handlers. Setting it again attaches more
        /// handlers without detaching the old ones.
        /// </summary>
        internal Engine InterpreterEngine { get { return _interprete; } 
            set { _interprete = value;
                if (_interprete != null)
                {
                    _interprete.Core.OnGetVar += new EventHandler<EventGetVar>(Core_OnGetVar);
                    _interprete.Core.OnGetFunction += new EventHandler<EventGetFunction>(Core_OnGetFunction);

                }
            } }
        /// <summary>
        /// Same append as StoreObject, but returns the index as a decimal for direct use in numeric
        /// items.
        /// </summary>
        public decimal CreateObject(object obj)
        {
            ObjectsTable.Add(obj);

            return ObjectsTable.Count - 1;
        }

        /// <summary>
        /// Turns a reference variable into a table index after four checks: the variable exists, it
        /// is neither null nor in error, it is a reference, and its number falls within the table.
        /// Convert.ToInt32 rounds the stored decimal. A missing local passes the existence check
        /// only if BuildInSentences.checkVarMap returns non-null.
        /// </summary>
        public int ObjectIndex(string varName)
        {
            if (string.IsNullOrWhiteSpace(varName)) throw new Exception("Nombre de variable requerido");
            int iobj = -1;
            if (varName.IndexOf('@') == 0)
            {
                if (!GlobalVars.ContainsKey(varName)) throw new Exception("Variable no existe o está inicializada");
                if (GlobalVars[varName].IsNull || GlobalVars[varName].IsError) throw new Exception("Variable de referencia nula o en estado de error");
                if (!GlobalVars[varName].IsReference) throw new Exception("Variable de tipo por valor no se puede usar como referencia");
                iobj = Convert.ToInt32(GlobalVars[varName].NumericValue);
            }
            else
            {
                if (!Variables.ContainsKey(varName))
                {
                    //revisar si es variable de mapeo de función
                    if (BuildInSentences.checkVarMap(varName, this) == null) throw new Exception("Variable no existe o no está inicializada");
                }
                if (Variables[varName].IsNull || Variables[varName].IsError) throw new Exception("Variable de referencia nula o en estado de error");
                if (!Variables[varName].IsReference) throw new Exception("Variable de tipo por valor no se puede usar como referencia");
                iobj = Convert.ToInt32(Variables[varName].NumericValue);
            }
            if (iobj > ObjectsTable.Count - 1 || iobj < 0) throw new Exception("Variable de referencia contiene un valor fuera de rango");
            return iobj;
        }

        public object GetObject(string varName)
        {
            // The slot may hold null if CleanObjects has released it.
            return ObjectsTable[ObjectIndex(varName)];
        }

        public void SetObject(string varName, object obj)
        {
            // Replaces the slot in place, so every variable holding the same index sees the new
            // object.
            ObjectsTable[ObjectIndex(varName)] = obj;
        }

        /// <summary>
        /// Maps an object-table index to the number of reference variables holding it; a missing
        /// key means no holder. Shared with sub-contexts.
        /// </summary>
        internal Dictionary<int,int> ObjectsInUse { get; set; }

        /// <summary>
        /// Increments the count for the index a reference variable holds; two variables holding
        /// index 3 give ObjectsInUse[3] = 2. Missing or non-reference variables are ignored, and
        /// conversion failures are swallowed.
        /// </summary>
        internal void SetObjectVar(string varname)
        {
            Variable v = GetVariable(varname);
            if (v == null) return;
            if (!v.IsReference) return;
            try
            {
                int idx = Convert.ToInt32(v.NumericValue);
                if (ObjectsInUse.ContainsKey(idx)) ObjectsInUse[idx] = ObjectsInUse[idx] + 1;
                else ObjectsInUse[idx] = 1;
            }
            catch 
            {

            }
        }
        /// <summary>
        /// Decrements the count and removes the key once it reaches zero, so a zero count is never
        /// stored; indices with no entry are ignored, so counts cannot go negative.
        /// </summary>
        internal void UnsetObjectVar(string varname)
        {
            Variable v = GetVariable(varname);
            if (v == null) return;
            if (!v.IsReference) return;
            try
            {
                int idx = Convert.ToInt32(v.NumericValue);
                if (ObjectsInUse.ContainsKey(idx))
                {
                    ObjectsInUse[idx] = ObjectsInUse[idx] - 1;
                    if (ObjectsInUse[idx] < 1) ObjectsInUse.Remove(idx);
                }
            }
            catch 
            {
            }
        }

        internal bool IN_SET_MODE { get; set; }
        /// <summary>
        /// Nulls every slot without a positive count but keeps the list length, so live indices
        /// stay valid. A table of 5 with ObjectsInUse {1:1, 3:2} keeps slots 1 and 3 and nulls 0, 2
        /// and 4.
        /// </summary>
        internal void CleanObjects()
        {
            for (int k = 0; k < ObjectsTable.Count; k++)
            {
                if (ObjectsInUse.ContainsKey(k))
                {
                    if (ObjectsInUse[k] < 1) ObjectsTable[k] = null;
                }
                else ObjectsTable[k] = null;
            }
        }

        /// <summary>
        /// Removes the slots after the highest in-use index: with Count 6 and highest key 2,
        /// RemoveRange(3, 3) leaves slots 0 to 2, and the next StoreObject returns 3 again. With no
        /// entries in use the table is left as it is.
        /// </summary>
        internal void TruncateObjectsTable()
        {
            //eliminar los objetos no utilizados que están al final
            if (ObjectsInUse.Count < 1) return;
            int lastindex = ObjectsInUse.Keys.Max();
            if (lastindex < ObjectsTable.Count - 1)
            {
                ObjectsTable.RemoveRange(lastindex + 1, ObjectsTable.Count - lastindex-1);
            }
        }
        /// <summary>
        /// Releases only locals; globals keep their counts.
        /// </summary>
        internal void UnsetAllLocalVars()
        {
            foreach (var item in Variables)
            {
                if (item.Value.IsReference) UnsetObjectVar(item.Key);
            }
        }
        /// <summary>
        /// Builds the per-context state. The conditional and cycle stacks each start with one base
        /// layer already pushed, and IN_SET_MODE starts true.
        /// </summary>
        private void initStacks()
        {
            RecordDefinitions = new Stack<IDictionary<string, object>>();
            ConditionalStack = new Stack<ConditionalLayer>();
            ConditionalStack.Push(new ConditionalLayer());
            CicleStack = new Stack<CicleLayer>();
            CicleStack.Push(new CicleLayer());
            FunctionsMap = new Dictionary<string, FunctionInvoker>(StringComparer.OrdinalIgnoreCase);
            SwitchValueStack = new Stack<SwitchLayer>();
            IN_SET_MODE = true;
        }
            
        /// <summary>
        /// Write-once and static: the first context whose init runs keeps the slot, and later
        /// assignments are ignored.
        /// </summary>
        public static ContextBlock FirstContext { get { return ContextBlock._FirstContext; }
            set {
                if (ContextBlock._FirstContext == null) ContextBlock._FirstContext = value;
            } }
        private static ContextBlock _FirstContext;
        /// <summary>
        /// Creates the tables that sub-contexts later share, marks this context as main and tries
        /// to register it as FirstContext before building the per-context stacks.
        /// </summary>
        private void init()
        {
            PrintableSequence = new Stack<Element>();
            Exceptions = new Stack<DKLException>();
            Functions = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            GlobalVars = new Dictionary<string, Variable>();
            ObjectsInUse = new Dictionary<int, int>();
            ObjectsTable = new List<object>();
            MainContext = true;
   
            FirstContext = this;

            initStacks();
        }
        /// <summary>
        /// The expression is evaluated by this context's engine, so its names resolve through this
        /// context's handlers; an error result becomes an exception instead of being returned.
        /// </summary>
        public DataItem Eval(string expression)
        {
            InterpreterEngine.Expression = expression;
            var ret = InterpreterEngine.EVal();
            if (ret.IsError || ret.Type == DataTypes.Error) throw new Exception("Error en expresión: " + ret.Message);
            return ret;
        }
        internal Stack<ConditionalLayer> ConditionalStack { get; set; }

        internal Stack<CicleLayer> CicleStack { get; set; }
        /// <summary>
        /// Read by ExecuteFunction after the body runs; null there means the function produced no
        /// return value.
        /// </summary>
        internal Variable LastReturn { get; set; }
    }

    internal class NameSpace
    {
        private HashSet<string> _usings;
        private Dictionary<string, string> _alias;

        public string name { get; set; }
        public string description { get; set; }
        public HashSet<string> usings
        {
            get
            {
                if (_usings == null) _usings = new HashSet<string>();
                return _usings;
            }
        }
        /// <summary>
        /// Maps a short name to the full name that resolveFunctionName returns as it is.
        /// </summary>
        public IDictionary<string,string> alias
        {
            get
            {
                if (_alias == null) _alias = new Dictionary<string, string>();
                return _alias;
            }
        }

        public override string ToString()
        {
            return name ?? "";
        }
    }

    /// <summary>
    /// Describes a mapped .NET method for invokeFunction. A negative AssemblyIndex means search all
    /// loaded assemblies. Arguments lists type names separated by commas, where a leading '*' marks
    /// an object-table parameter, '&amp;' is ignored and "void" ends the list. MethodName drives
    /// lookup, and FunctionName appears only in error messages.
    /// </summary>
    internal class FunctionInvoker
    {
        public string MethodName { get; set; }
        public string TypeName { get; set; }
        public int AssemblyIndex { get; set; }
        public string FunctionName { get; set; }
        public string Arguments { get; set; }
        public DataTypes ReturnType { get; set; }
    }
}
