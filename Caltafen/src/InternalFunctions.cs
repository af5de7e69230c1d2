using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography;
using Caltafen;
using System.Text;

namespace Caltafen
{
    /// <summary>
    /// Static handlers for the interpreter's built-in functions. Each handler validates its
    /// argument count, throws a plain Exception on misuse, and on success sets e.ReturnValue and
    /// then e.Done.
    /// </summary>
    class BuildInFunctions
    {

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función build in "input"
        /// </summary>
        public static void _input(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count > 1) throw new Exception("Parámetros incorrectos en input");
            if (e.Parameters.Count == 1) Console.Write((e.Parameters[0] ?? "").ToString());
            e.ReturnValue = context.CreateStringDataItem((Console.ReadLine() ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Método que ejecuta la función build in "runscript"
        /// </summary>
        public static void _runscript(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1 && e.Parameters.Count!=3) throw new Exception("Parámetros incorrectos en runscript");
            string runresult = "";
            try
            {
                if (e.Parameters.Count == 1) runresult = Program.Run(e.Parameters[0].ToString(),"",null);
                else runresult = Program.Run(e.Parameters[0].ToString(), e.Parameters[1].ToString(), context.GetObjectByIndex(Convert.ToInt32(e.Parameters[2])));
            }
            catch (DKLException dklex)
            {
                throw new Exception("Error al invocar runscript. (" + dklex.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar runscript. " + ex.Message);
            }            
            e.ReturnValue = context.CreateStringDataItem(runresult);
            e.Done = true;
        }

        /// <summary>
        /// Método que ejecuta la función build in "runcode"
        /// </summary>
        public static void _runcode(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1 && e.Parameters.Count != 3) throw new Exception("Parámetros incorrectos en runcode");
            string runresult = "";
            try
            {
                if (e.Parameters.Count == 1) runresult = Program.RunCode(e.Parameters[0].ToString(), "", null);
                else runresult = Program.RunCode(e.Parameters[0].ToString(), e.Parameters[1].ToString(), context.GetObjectByIndex(Convert.ToInt32(e.Parameters[2])));
            }
            catch (DKLException dklex)
            {
                throw new Exception("Error al invocar runcode. (" + dklex.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar runscript. " + ex.Message);
            }
            e.ReturnValue = context.CreateStringDataItem(runresult);
            e.Done = true;
        }

        /// <summary>
        /// Método que ejecuta la función build in "errordet"
        /// </summary>
        public static void _errordet(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1) throw new Exception("Parámetros incorrectos en errordet");
            try
            {
                DKLException.OnlyMessage = !Convert.ToBoolean(e.Parameters[0]);
            }
            catch (DKLException dklex)
            {
                throw new Exception("Error al invocar errordet. (" + dklex.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar errordet. " + ex.Message);
            }            
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Método que ejecuta la función build in "stdin"
        /// </summary>
        static System.Threading.Tasks.Task<string> pendingStdin;
        public static void _stdin(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count > 1) throw new Exception("Parámetros incorrectos en stdin");
            // The rest of the input is read through Console.In, which holds what input() has
            // buffered; with a time given, what has not ended by then gives "" and the read goes
            // on, so a later stdin gets its text.
            string stdinVar = "";
            if (pendingStdin == null) pendingStdin = System.Threading.Tasks.Task.Run(() => Console.In.ReadToEnd());
            if (e.Parameters.Count == 0 || pendingStdin.Wait(Convert.ToInt32(e.Parameters[0])))
            {
                stdinVar = pendingStdin.Result;
                pendingStdin = null;
            }
            e.ReturnValue = context.CreateStringDataItem(stdinVar);
            e.Done = true;
        }


        /// <summary>
        /// Método que ejecuta la función build in "print"
        /// </summary>
        public static void _print(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1) throw new Exception("Parámetros incorrectos en print");
            Console.WriteLine((e.Parameters[0] ?? "").ToString());
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }


        /// <summary>
        /// Método que ejecuta la función build in "write"
        /// </summary>
        public static void _write(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1) throw new Exception("Parámetros incorrectos en write");
            string sValue = (e.Parameters[0] ?? "").ToString();
            Console.Write(sValue);
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }
        

        /// <summary>
        /// Método que ejecuta la función build in "_free"
        /// </summary>
        public static decimal _free(ContextBlock context,decimal pointer)
        {            
            // The decimal pointer is truncated toward zero by the cast, so 3.9 frees slot 3. Only
            // the upper bound is checked here; a negative index reaches the table indexer.
            int index = (int)pointer;                       
            if (index > context.ObjectsTable.Count - 1)
            {
                throw new Exception("Referencia a objeto fuera del intervalo de la tabla");
            }
            // The slot is nulled before the use count drops, so CleanObjects and
            // TruncateObjectsTable below see the slot already empty. The use count never goes below
            // zero.
            context.ObjectsTable[index] = null; // Sacarlo de la tabla
            if (context.ObjectsInUse.ContainsKey(index))
                if (context.ObjectsInUse[index] > 0) context.ObjectsInUse[index] = context.ObjectsInUse[index] - 1;
            context.CleanObjects();
            // Trimming runs after cleaning, so trailing slots freed by CleanObjects can also be
            // removed. Indexes of earlier slots are not moved by this call.
            context.TruncateObjectsTable();
            return 0;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función build in "_get"
        /// </summary>
        public static void _Getter(ContextBlock context,EventGetFunction e)
        {
            if (e.Parameters.Count != 2) throw new Exception("Parámetros incorrectos en _get");
            int referencia = -1;
            object source = null;
            try
            {
                // A null reference becomes -1 and leaves source null, so the getter runs with a
                // null target. An out-of-range or non-numeric reference is reported as an invalid
                // first argument.
                referencia = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (referencia >= 0) source = context.ObjectsTable[referencia];
            }
            catch (Exception)
            {                
                throw new Exception("El primer argumento de _get no es válido");
            }            
            e.ReturnValue = context.invokeGetter(source, (e.Parameters[1] ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "_set"
        /// </summary>
        public static void _Setter(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 3) throw new Exception("Parámetros incorrectos en _set");
            int referencia = -1;
            object source = null;
            try
            {
                // Same reference rule as _get: null maps to -1 and gives a null target. A bad
                // index is reported as an invalid first argument.
                referencia = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (referencia >= 0) source = context.ObjectsTable[referencia];
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _set no es válido");
            }
            context.invokeSetter(source, (e.Parameters[1] ?? "").ToString(),e.Parameters[2]);
            e.ReturnValue = context.CreateNullDataItem();
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "_invoke"
        /// </summary>
        public static void _Invoke(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 2) throw new Exception("Parámetros incorrectos en la función implícita _invoke");
            string funalias = (e.Parameters[1] ?? "").ToString();
            int referencia = -1;
            object source = null;
            // The alias must already be registered through _net_map_function. This is checked
            // before the reference, so an unknown alias wins over a bad reference.
            if (!context.FunctionsMap.ContainsKey(funalias))
            {
                throw new Exception("El método que está intentando invocar con el alias '" + funalias + "' no está en el mapa de funciones, use _map_function");
            }
            try
            {
                referencia = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (referencia >= 0) source = context.ObjectsTable[referencia];
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _invoke '" + funalias + "' no es válido");
            }
            if (e.Parameters.Count > 2)
            {
                // Arguments after the reference and the alias are passed in order. For example,
                // five parameters give GetRange(2, 3), which is the last three. With exactly two
                // parameters, null is passed instead of an empty array.
                e.ReturnValue = context.invokeFunction(context.FunctionsMap[funalias], source, e.Parameters.GetRange(2, e.Parameters.Count - 2).ToArray());
            }
            else
            {                
                e.ReturnValue = context.invokeFunction(context.FunctionsMap[funalias], source, null);
            }
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "_new"
        /// </summary>
        public static object _new(ContextBlock context, List<object> parametros)
        {
            if (parametros.Count < 1) throw new Exception("Faltan parámetros de la función _new");
            Type objType = null;
            List<object> argumentos = new List<object>();
            // Overloads. One parameter is a type name. Two parameters are either a type name plus
            // one constructor argument, or an assembly reference plus a type name. Three or more
            // follow the same split, with the remaining values as constructor arguments.
            switch (parametros.Count)
            {
                case 1:                    
                    objType = context.GetType(parametros[0].ToString());
                    break;
                case 2:
                    if (parametros[0] is string)
                    {
                        objType = context.GetType(parametros[0].ToString());
                        argumentos.Add(parametros[1]);
                    }
                    else
                    {
                        try
                        {
                            // A negative assembly reference means the type is resolved without a
                            // specific assembly. The type name is still read from the second
                            // parameter.
                            if (Convert.ToInt32(parametros[0]) >= 0)
                                objType = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(parametros[0])), parametros[1].ToString());
                            else
                                objType = context.GetType(parametros[1].ToString());
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("No se pudo crear una instancia del tipo indicado", ex);
                        }
                    }
                    break;
                default:
                    if (parametros[0] is string)
                    {
                        objType = context.GetType(parametros[0].ToString());
                        // Every parameter after the type name is a constructor argument.
                        for (int i = 1; i < parametros.Count; i++)
                        {
                            argumentos.Add(parametros[i]);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (Convert.ToInt32(parametros[0]) >= 0)
                            {
                                objType = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(parametros[0])), parametros[1].ToString());
                            }
                            else
                            {
                                objType = context.GetType(parametros[1].ToString());
                            }
                            for (int i = 2; i < parametros.Count; i++)
                            {
                                argumentos.Add(parametros[i]);
                            }

                        }
                        catch (Exception ex)
                        {
                            throw new Exception("No se pudo crear una instancia del tipo indicado", ex);
                        }
                    }
                    break;
            }
            // When the type cannot be resolved, no object is stored and -1 is returned as the
            // reference.
            if (objType != null)
            {
                object newobject;
                if (argumentos.Count > 0)
                {
                    // Activator picks the constructor by the runtime types of the arguments.
                    // Script numbers reach it as whatever type the interpreter passes, so a
                    // constructor can fail to match.
                    newobject = Activator.CreateInstance(objType,argumentos.ToArray());
                }
                else
                    newobject = Activator.CreateInstance(objType);
                return context.StoreObject(newobject);
            }
            else return -1;
        }

        /// <summary>
        /// Invoca la función implícita _net_load_assembly
        /// </summary>
        public static decimal _net_load_assembly(ContextBlock context,string fileorfullname)
        {
            Assembly assembly = null;
            // A string containing "PublicKeyToken" is treated as a full assembly name and loaded
            // by identity. Anything else is treated as a file path.
            if (fileorfullname.IndexOf("PublicKeyToken") < 0)
            {
                string fpath = Path.GetDirectoryName(fileorfullname);
                // A bare file name is resolved against the directory of the running executable,
                // not the current directory. This is needed because Assembly.LoadFile requires an
                // absolute path.
                if (String.IsNullOrWhiteSpace(fpath))
                {
                    fpath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    fileorfullname = Path.Combine(fpath, Path.GetFileName(fileorfullname));
                }
                assembly = Assembly.LoadFile(fileorfullname);
            }
            else
            {
                assembly = Assembly.Load(fileorfullname);
            }
            if (assembly == null) throw new Exception("No se pudo cargar el ensamblado");
            // The loaded assembly is stored in the object table. The returned number is its
            // reference, to be passed to _net_map_function, _new or _gettype.
            return context.CreateObject(assembly);
        }

        /// <summary>
        /// Invoca la función implícita _net_map_function
        /// </summary>
        public static decimal _net_map_function(ContextBlock context, decimal ref_assembly, string typefullname, string methodname, string funcname, string arguments, string returnType)
        {
            // Only the upper bound is checked. A negative ref_assembly is allowed and leaves assembly
            // null, which maps a function with no specific assembly.
            if (ref_assembly > context.ObjectsTable.Count - 1)  throw new Exception("Variable de referencia de objeto con indice inválido");
            Assembly assembly = null;
            if (Convert.ToInt32(ref_assembly) >= 0)
            {
                try
                {
                    // A cast failure is reported as "not an assembly". A null slot casts without
                    // error and still leaves assembly null.
                    assembly = (Assembly)context.ObjectsTable[Convert.ToInt32(ref_assembly)];
                }
                catch (Exception)
                {
                    throw new Exception("El objeto referenciado no es un ensamblado");
                }
            }
            FunctionInvoker fi = new FunctionInvoker();
            fi.AssemblyIndex = Convert.ToInt32(ref_assembly);
            fi.TypeName = typefullname;
            fi.MethodName = methodname;
            fi.FunctionName = funcname;
            fi.Arguments = arguments;
            // A return type starting with '*' marks an object result. "$" or "string" (any case)
            // give a string result, and any other text gives a number.
            if (returnType.Trim().IndexOf('*') == 0)
            {
                fi.ReturnType = DataTypes.Object;
            }
            else
            {
                switch (returnType.Trim().ToLower())
                {
                    case("$"):                        
                    case("string"):
                        fi.ReturnType= DataTypes.String;
                        break;
                    default:
                        fi.ReturnType = DataTypes.Numeric;
                        break;
                }
            }
            // Assigning by key means a later mapping with the same function name replaces the
            // earlier one.
            context.FunctionsMap[fi.FunctionName] = fi;
            return 0;
        }


        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "dump_gvars"
        /// </summary>
        public static void _dump_gvars(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'dump_gvars");
            e.ReturnValue = context.CreateStringDataItem(_dumpv(context.GlobalVars));
            e.Done = true;
        }



        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "eval"
        /// </summary>
        public static void _eval(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1) throw new Exception("Parámetros incorrectos en 'eval");
            e.ReturnValue = context.Eval((e.Parameters[0] ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "parsetext"
        /// </summary>
        public static void _parsetext(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1) throw new Exception("Parámetros incorrectos en 'evaltext");
            // A fresh Interpreter instance does the mark replacement, but it runs against the
            // caller's context. A null argument returns an empty string instead of throwing.
            Interpreter parser = new Interpreter();
            if (e.Parameters[0]!=null)
                e.ReturnValue = context.CreateStringDataItem(parser.replaceMarks(context,(e.Parameters[0].ToString())));
            else e.ReturnValue = context.CreateStringDataItem("");
            e.Done = true;
        }



        /// <summary>
        /// Método que realiza la ejecución de la función built in xmlfunc
        /// </summary>
        public static void _xmlfunc(ContextBlock context, EventGetFunction e)
        {
            string sText = "";
            // Text comes from the children of the current printable element when there is one;
            // otherwise it comes from the tree left by the last function call. Those children are
            // cleared after being serialized, so each call returns them only once.
            if (context.CurrentPrintableElement != null)
            {
                if (context.CurrentPrintableElement.Childs != null)
                {
                    foreach (IChild child in context.CurrentPrintableElement.Childs)
                        sText += Document.GetXML(child, 0);
                    context.CurrentPrintableElement.Childs.Clear();
                }
            }
            else
            {
                if (context.lastTreeFromFunctionInvoke != null)
                {
                    foreach (IChild child in context.lastTreeFromFunctionInvoke)
                        sText += Document.GetXML(child, 0);
                }
            }
            // The last function-call tree is cleared in both branches. Stale output is therefore
            // dropped even when it was not the source of the text.
            if (context.lastTreeFromFunctionInvoke != null) context.lastTreeFromFunctionInvoke.Clear();
            e.ReturnValue = context.CreateStringDataItem(sText);
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "dump_vars"
        /// </summary>
        public static void _dump_vars(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'dump_gvars");
            e.ReturnValue = context.CreateStringDataItem(_dumpv(context.Variables));
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "dump_functions"
        /// </summary>
        public static void _dump_functions(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'dump_gvars");
            e.ReturnValue = context.CreateStringDataItem(_dumpf());
            e.Done = true;
        }
        internal static string _dumpf()
        {
            string sdump = "";
            // Only the first context's maps are listed. Mapped .NET functions come first, then
            // script functions, one name per line.
            if (ContextBlock.FirstContext == null) return sdump;
            if (ContextBlock.FirstContext.FunctionsMap != null)
            {
                foreach (KeyValuePair<string, FunctionInvoker> fex in ContextBlock.FirstContext.FunctionsMap)
                {
                    sdump += fex.Key + "\n";
                }
            }
            if (ContextBlock.FirstContext.Functions != null)
            {
                foreach (KeyValuePair<string, Element> f in ContextBlock.FirstContext.Functions)
                {
                    sdump += f.Key + "\n";
                }
            }
            return sdump;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "dump_objects"
        /// </summary>
        public static void _dump_objects(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'dump_gvars");
            e.ReturnValue = context.CreateStringDataItem(_dumpo(context));
            e.Done = true;
        }

        /// <summary>
        /// Función que devuelve un resultado en cadenas
        /// del contenido de objetos de la memoria
        /// </summary>
        internal static string _dumpo(ContextBlock context)
        {
            StringBuilder sb = new StringBuilder();
            int index = 0;
            foreach (object o in context.ObjectsTable)
            {
                string demo = "";
                string infouse = "";
                if (o == null)
                    demo = "NULL";
                else
                {
                    demo = o.GetType().FullName;
                }
                if (context.ObjectsInUse.ContainsKey(index))
                {
                    infouse = context.ObjectsInUse[index].ToString();
                }
                // Each line has the form index:uses|type. For example,
                // "2:1|System.Text.StringBuilder" means one use, and "3:|NULL" means an empty slot
                // with no use entry. The index counts every slot, including null ones.
                sb.AppendLine(index.ToString() + ":"+infouse+"|" + demo);
                index++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Método para serializar el contenido de una colección
        /// de variables en formato textual
        /// </summary>
        internal static string _dumpv(IDictionary<string, Variable> col)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Variable> vk in col)
            {
                string demo = "";
                // Any type not listed here, such as Object, prints as an empty value. A Reference
                // suffix is still added when it applies.
                switch (vk.Value.Type)
                {
                    case DataTypes.Error: demo = "Error: "+vk.Value.Message; break;
                    case DataTypes.Null: demo = "NULL"; break;
                    case DataTypes.Numeric: demo = vk.Value.NumericValue.ToString(); break;
                    case DataTypes.String: if (vk.Value.StringValue == null) demo = "NULL_STR";else demo = "\"" + vk.Value.StringValue + "\""; break;
                }
                if (vk.Value.IsReference) demo += " Reference";
                sb.AppendLine(vk.Key + "=" + demo);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "last_error"
        /// </summary>
        public static void _last_error(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'last_error'");
            // Exceptions are kept on a stack, so last_error and last_error_code read the most
            // recent one without removing it. With no errors they return "" and -1.
            DKLException dklLastError = context.Exceptions.Count > 0 ? context.Exceptions.Peek() : null;
            if (dklLastError != null)
                e.ReturnValue = context.CreateStringDataItem(dklLastError.ToString());
            else
                e.ReturnValue = context.CreateStringDataItem("");
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "last_error_code"
        /// </summary>
        public static void _last_error_code(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'last_error_code'");
            DKLException dklLastError = context.Exceptions.Count > 0 ? context.Exceptions.Peek() : null;
            if (dklLastError != null)
                e.ReturnValue = context.CreateNumericDataItem(dklLastError.DKLErrorCode);
            else
                e.ReturnValue = context.CreateNumericDataItem(-1);
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "clear_exceptions"
        /// </summary>
        public static void _clear_exceptions(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'clear_exceptions'");
            context.Exceptions.Clear();
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "pop_exception"
        /// </summary>
        public static void _pop_exception(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0) throw new Exception("Parámetros incorrectos en 'pop_exception'");
            if (context.Exceptions.Count > 0)
            {
                // Returns 1 when an entry was removed and 0 when the stack was already empty.
                context.Exceptions.Pop();
                e.ReturnValue = context.CreateNumericDataItem(1);
            }
            else
                e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }


        /// <summary>
        /// Método que realiza la ejecución
        /// de la función built in "rise_error"
        /// </summary>
        public static void _rise_error(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 2) throw new Exception("Parámetros incorrectos en 'rise_error'");
            DKLException dklLastError = new DKLException((e.Parameters[1] ?? "").ToString());
            dklLastError.DKLErrorCode = Convert.ToInt32(e.Parameters[0]);
            // Throws a DKLException instead of returning, so the script's error handling sees the
            // given code and message. The code argument must convert to Int32.
            throw dklLastError;
        }

        /// <summary>
        /// Método que realiza la ejecución
        /// de la función build in "writeUTF8Bytes"
        /// </summary>
        public static void _writeUTF8Bytes(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1) throw new Exception("Parámetros incorrectos en write");
            string sValue = (e.Parameters[0] ?? "").ToString();
            // Bytes go straight to the raw stdout stream, bypassing Console.Out and its encoding.
            // For example, "é" is written as the two bytes UTF-8 produces.
            using (Stream stream = Console.OpenStandardOutput())
            {
                byte[] arrBytes = System.Text.Encoding.UTF8.GetBytes(sValue);
                stream.Write(arrBytes, 0, arrBytes.Length);
                stream.Close();
            }

            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }


        /// <summary>
        /// Método que realiza la ejecución
        /// de la función build in "writeBytes"
        /// </summary>
        public static void _writeBytes(ContextBlock context,EventGetFunction e)
        {
            if (e.Parameters.Count < 1) throw new Exception("Parámetros incorrectos en write");
            object value =null;
            try
            {
                // Any lookup or conversion failure leaves value null and is reported below as a
                // null array.
                value = context.GetObjectByIndex(Convert.ToInt32(e.Parameters[0]));
            }
            catch { }
            if (value == null) throw new Exception("El arreglo de Bytes no puede ser Null");
            if (!(value is byte[])) throw new Exception("Se esperaba un arreglo de Bytes, sin embargo se recibió un tipo '" + e.Parameters[0].GetType().FullName + "'");
            using (Stream stream = Console.OpenStandardOutput())
            {
                byte[] arrBytes = (byte[])value;
                stream.Write(arrBytes, 0, arrBytes.Length);
                stream.Close();
            }

            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }




        /// <summary>
        /// Método que realiza la ejecución
        /// de la función build in "isset"
        /// </summary>
        public static void _IsSet(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1) throw new Exception("Parámetros incorrectos en 'isset");
            string szVariableName = (e.Parameters[0] ?? "").ToString();
            // True when the name resolves to a variable through the context's lookup, including
            // when that variable holds a null value.
            e.ReturnValue = context.CreateNumericDataItem(context.GetVariable(szVariableName) != null);
            e.Done = true;
        }

        /// <summary>
        /// Método que realiza la ejecución de la función
        /// build n "_null"
        /// </summary>
        /// <param name="e">Evento que solicita la ejecución de la función</param>
        public static void _null(ContextBlock context, EventGetFunction e)
        {   if (e.Parameters.Count != 0) throw new Exception("La función _null no debe contener parámetros");
            e.Done = true;
            // Stores a null in the object table and returns its new reference. This lets scripts
            // hold an object reference that points to nothing.
            e.ReturnValue = context.CreateNumericDataItem(context.StoreObject(null));
        }

        /// <summary>
        /// Método que realiza la ejecución de la función
        /// build n "_isnull"
        /// </summary>
        /// <param name="e">Evento que solicita la ejecución de la función</param>
        public static void _isnull(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1) throw new Exception("Falta un parámetro para la función isnull");
            e.Done = true;
            // The parameter is an object-table index. An index outside the table throws from the
            // indexer.
            e.ReturnValue = context.CreateNumericDataItem(context.ObjectsTable[Convert.ToInt32(e.Parameters[0])] == null ? 1 : 0);
        }

        /// <summary>
        /// Método que realiza la ejecución de la función
        /// build n "_ifnull"
        /// </summary>
        /// <param name="e">Evento que solicita la ejecución de la función</param>
        public static void _ifnull(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 2) throw new Exception("Parámetros incorrectos en la función ifnull");
            e.Done = true;
            // When the slot is not null, the reference number itself is returned, not the object
            // it holds.
            e.ReturnValue = context.CreateNumericDataItem(context.ObjectsTable[Convert.ToInt32(e.Parameters[0])] == null ? Convert.ToDecimal(e.Parameters[1]) : Convert.ToDecimal(e.Parameters[0]));
        }

        /// <summary>
        /// Recupera un tipo de datos referenciado en el interpretador, si solo
        /// pasa un parámetro se recupera el tipo de la clase en el nombre de espacio actual,
        /// si se pasan dos parámetros, el primero corresponde al
        /// nombre de espacio que se quiere recuperar, y el segundo el tipo completo del objeto a recuperar
        /// </summary>
        /// <param name="e">Evento que solicita la ejecución de la función</param>
        public static void _gettype(ContextBlock context, EventGetFunction e)
        {
            Type t = null;
            switch (e.Parameters.Count)
            {
                case 1:
                    // With one parameter, the type name is resolved by the context. With two, a
                    // reference of zero or more selects a stored assembly, and a negative one
                    // falls back to the plain name lookup.
                    t = context.GetType(e.Parameters[0].ToString());
                    break;
                case 2:
                    try
                    {
                        if (Convert.ToInt32(e.Parameters[0]) >= 0)
                            t = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(e.Parameters[0])), e.Parameters[1].ToString());
                        else
                            t = context.GetType(e.Parameters[1].ToString());
                    }
                    catch(Exception ex)
                    {
                        throw new Exception("No se pudo obtener el tipo indicado.", ex);
                    }
                    break;
                default:throw new Exception("Parámetros inválidos");
            }
            if (t != null)
            {
                // The Type object goes into the object table, and its reference is returned.
                e.ReturnValue = context.CreateNumericDataItem(context.StoreObject(t));
                e.Done = true;
            }
            else throw new Exception("No se pudo obtener el tipo indicado");
        }


    }


    class FunctionRef
    {        
        public string FuncName { get; set; }
        /// <summary>
        /// Constructor de la clase FunctionRef
        /// </summary>
        public FunctionRef(string name)
        {
            this.FuncName = name;
        }
    }
}
