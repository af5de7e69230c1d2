/*
 * Runs each built-in DESIGN statement as a static handler that takes the parsed Element and the
 * current ContextBlock, checks the element's Attributes, and changes the context: variables, the
 * object table, the shared namespace stack, the record-definition stack or the conditional stack.
 * Reference variables hold an index into ObjectsTable, and after one is created the handlers call
 * SetObjectVar, CleanObjects and TruncateObjectsTable in that order. Record statements push
 * dictionaries onto RecordDefinitions, and set/get member work on the top one unless an object is
 * named. A go statement saves the context's paste code, alias map and map source, installs its own
 * children and aliases, evaluates the call and then restores them. Inside the called function, a
 * bare that runs the pasted code in the parent context once every mapped variable is exposed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Caltafen
{
    /// <summary>
    /// Métodos estáticos para cada sentencia incluída de DESIGN
    /// </summary>
    static class BuildInSentences
    {
        public static void sentence_INCLUDE(Element element, ContextBlock context)
        {
            Document doc = new Document();
            if (!element.Attributes.ContainsKey("file")) throw new Exception("Sentencia 'include' debe indicar el archivo");

            // The attribute value may be null, so it is coalesced to an empty string before the
            // whitespace check.
            string fn = (element.Attributes["file"] ?? "").ToString();
            if (string.IsNullOrWhiteSpace(fn)) throw new Exception("Debe indicar el nombre de archivo a incluir");

            // The file attribute is an expression, evaluated in the current context, so the path
            // can come from a variable or a concatenation. Only the result's StringValue is used.
            DataItem fileName = context.Eval(fn);
            if (string.IsNullOrWhiteSpace(fileName.StringValue)) throw new Exception("La expresión no produjo un nombre de archivo");
            string fileToLoad = fileName.StringValue;

            // Uses the configured encoding, or UTF-8 when the settings hold none.
            doc.LoadFile(fileToLoad, Program.settings.Encoding ?? Encoding.UTF8, true);
            // The loaded root replaces what an earlier run of this include loaded, so the included
            // file's statements run once as the include element's body; a skipped include loads none.
            element.Childs.Clear();
            if (doc.Root != null) element.Childs.Add(doc.Root);
        }

        public static void sentence_NAMESPACE(Element element, ContextBlock context)
        {
            // Only the presence of the attribute is checked here. The value is read and trimmed
            // below.
            if (!element.Attributes.ContainsKey("name")) throw new Exception("Debe indicar un espacio de nombres en la sentencia 'namespace'");

            // NameSpaceStack is static on ContextBlock and shared by all contexts. It is empty
            // until a module-like statement has pushed a NameSpace.
            if (ContextBlock.NameSpaceStack.Count < 1) throw new Exception("Solo puede usarse la sentencia 'namespace' dentro de un bloque 'program', 'module' o 'codeblock'");

            string names = (element.Attributes["name"] ?? "").ToString().Trim();

            // Adds the name to the innermost namespace's usings, so repeating the statement adds
            // it only once. A blank name becomes an empty string and is added like any other.
            if (!ContextBlock.NameSpaceStack.Peek().usings.Contains(names))
                ContextBlock.NameSpaceStack.Peek().usings.Add(names);
        }

        public static void sentence_ALIAS(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("fullname")) throw new Exception("Debe indicar un nombre completo en la sentencia 'alias'");
            if (!element.Attributes.ContainsKey("shortname")) throw new Exception("Debe indicar un nombre abreviado en la sentencia 'alias'");

            if (ContextBlock.NameSpaceStack.Count < 1) throw new Exception("Solo puede usarse la sentencia 'alias' dentro de un bloque 'program', 'module' o 'codeblock'");

            // Both names are trimmed, so " Largo.Nombre " and "Largo.Nombre" give the same entry.
            string full = (element.Attributes["fullname"] ?? "").ToString().Trim();
            string shortName = (element.Attributes["shortname"] ?? "").ToString().Trim();

            if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(shortName)) throw new Exception("Debe definir el nombre completo y largo en una sentencia 'alias'");
            // Uses indexer assignment, so declaring the same short name again replaces the full
            // name it stood for.
            ContextBlock.NameSpaceStack.Peek().alias[shortName] = full;
        }

        public static void sentence_MODULE(Element element, ContextBlock context)
        {
            // With no usable name attribute, the pushed namespace is the global one with an empty
            // description.
            NameSpace ns = new NameSpace();
            ns.name = "@global";
            ns.description = "";

            if (element.Attributes.ContainsKey("name"))
            {
                string mn = (element.Attributes["name"] ?? "").ToString();
                if (!string.IsNullOrWhiteSpace(mn))
                {
                    ns.name = "@global";
                    ns.description = mn.Trim();

                    // The name is read as "description:name". For example, "Ventas: sales" gives
                    // description "Ventas" and name "sales". "Reportes:" gives an empty name,
                    // which falls back to "@global". "a:b:c" takes "a" and "b" and ignores "c".
                    // Without a colon, the whole trimmed text is the description and the name
                    // stays global.
                    if (mn.IndexOf(':') >= 0)
                    {
                        try
                        {
                            ns.name = mn.Split(':')[1].Trim();
                            ns.description = mn.Split(':')[0].Trim();
                            if (string.IsNullOrEmpty(ns.name)) ns.name = "@global";
                        }
                        catch (Exception)
                        {
                            throw new Exception("Expresión de espacio de nombre inválida (namespace) " + mn);
                        }
                    }
                }
            }

            // Every module statement pushes exactly one namespace, whether or not it has a name.
            // The namespace and alias statements then change it through Peek.
            ContextBlock.NameSpaceStack.Push(ns);
        }

        public static void sentence_EXPOSE(Element element, ContextBlock context)
        {
            // Exposure only makes sense inside a function's subcontext. This is where
            // sentence_THAT later checks mapped variables against ExposedVars.
            if (false == context.SubContext) throw new Exception("La sentencia 'expose' solo puede usarse en el contexto de una función");
            if (!element.Attributes.ContainsKey("expr")) throw new Exception("Debe indicar la secuencia de variables a exponer");
            // The names are split on commas without trimming, so expr="a, b" stores "a" and " b".
            // The names must match the alias sources of go exactly, including spaces.
            string[] args = element.Attributes["expr"].Split(',');

            // The list is cleared first, so the last expose statement in a function decides what
            // is exposed.
            context.ExposedVars.Clear();

            foreach (string var in args)
            {
                try
                {
                    context.ExposedVars.Add(var);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void sentence_GO(Element element, ContextBlock context)
        {
            // Builds the call text from func and params. For example, func="suma" params="1,2"
            // gives "suma(1,2)", and without params it gives "suma()".
            if (!element.Attributes.ContainsKey("func")) throw new Exception("Debe indicar una función");
            string exp = element.Attributes["func"];
            if (element.Attributes.ContainsKey("params")) { exp += "(" + element.Attributes["params"] + ")"; }
            else exp += "()";

            // Saves the caller's paste code, function name, alias map and map source so they can
            // be restored after the call. This lets a go nested in pasted code leave the outer
            // call's state intact.
            string lastFuncChild = context.pasteCodeForFunction;
            List<IChild> lastPasteCode = context.PasteCode;
            Dictionary<string, string> lastMap = context.MapVars;
            ContextBlock lastCtx = context.MapSource;

            context.pasteCodeForFunction = element.Attributes["func"];

            // The body of the go element becomes the code that a bare 'that' inside the called
            // function will paste back into this context.
            context.PasteCode = element.Childs;

            // Without an alias attribute, any map already on the context stays in place and is
            // visible to this call.
            if (context.MapVars == null) context.MapVars = new Dictionary<string, string>();

            if (element.Attributes.ContainsKey("alias"))
            {
                // A new map, so the one saved above for an outer call keeps its entries.
                context.MapVars = new Dictionary<string, string>();
                foreach (string aliasExp in element.Attributes["alias"].Split(','))
                {
                    try
                    {
                        // Each entry is "source:alias" and maps the alias to the source. For
                        // example, alias="total:t,cuenta:c" gives MapVars["t"]="total" and
                        // MapVars["c"]="cuenta". An entry without a colon fails the [1] index and
                        // is skipped.
                        context.MapVars[aliasExp.Split(':')[1]] = aliasExp.Split(':')[0];
                    }
                    catch (Exception)
                    {
                        // mal definido, se ignora
                    }
                }
            }

            // res stores the call's result as a value variable and rf stores it as a reference.
            // When both are given, res is used as the name.
            if (element.Attributes.ContainsKey("res") || element.Attributes.ContainsKey("rf"))
            {
                string varnm = "";
                if (element.Attributes.ContainsKey("res")) varnm = element.Attributes["res"]; else varnm = element.Attributes["rf"];
                // An existing target must be of the same kind, value or reference, as the one
                // being assigned. Otherwise the statement fails before the call is evaluated.
                Variable oldVar = context.GetVariable(varnm); // si ya existe, se conserva en oldVar, si no es null
                if (oldVar != null)
                {
                    if (oldVar.IsReference && element.Attributes.ContainsKey("res")) throw new Exception("La variable '" + varnm + "' ya existe como una referencia y está intentando asignar un valor.");
                    if (!oldVar.IsReference && element.Attributes.ContainsKey("rf")) throw new Exception("La variable '" + varnm + "' ya existe como de tipo valor y está intentando asignar una referencia.");
                }
                // The last argument is true only for rf, so the variable is created as a
                // reference.
                Variable createdVar = Interpreter.CreateVar(context, varnm, exp, element.Attributes.ContainsKey("rf"));
                if (createdVar.IsReference)
                {
                    // A new reference is registered with the object table, and then unreferenced
                    // objects are cleaned and the table's tail is trimmed.
                    context.SetObjectVar(createdVar.Name);
                    context.CleanObjects();
                    context.TruncateObjectsTable();
                }
                else
                {
                    // For res, an existing value variable must keep its type. For example, a
                    // numeric variable that receives a string result throws.
                    if (oldVar!=null) if (createdVar.Type != oldVar.Type)  if(element.Attributes.ContainsKey("res")) throw new Exception("La variable '" + varnm + "' ya está declarada de un tipo diferente al que está intentando asignar");
                }
            }
            else
            {
                // Without res or rf, the call is evaluated only for its effects, and its result is
                // discarded.
                context.Eval(exp);
            }

            // Restores what was saved before the call, so the caller sees its own paste code,
            // aliases and map source again.
            context.pasteCodeForFunction = lastFuncChild;
            context.PasteCode = lastPasteCode;
            context.MapVars = lastMap;
            context.MapSource = lastCtx;
        }

        public static void sentence_THAT(Element element, ContextBlock context)
        {
            // Handles two forms. With none of var, res or expr, it pastes the go body back into
            // the caller. Otherwise it calls the function held by a reference variable.
            if (!element.Attributes.ContainsKey("var") && !element.Attributes.ContainsKey("res") && !element.Attributes.ContainsKey("expr"))
            {
                if (!context.SubContext) throw new Exception("La sentencia 'that' sin argumentos ni retorno solo puede usarse en el contexto de una función");
                // When the current context has no paste code, the bare form does nothing.
                if (context.PasteCode == null) return;

                // Each alias source named by the caller's go statement must appear in this
                // function's ExposedVars. Otherwise pasting is refused.
                if (context.ParentContext.MapVars != null)
                {
                    foreach (KeyValuePair<string, string> map in context.ParentContext.MapVars)
                    {
                        if (!context.ExposedVars.Contains(map.Value)) throw new Exception("La variable '" + map.Value + "' no está expuesta por la función que incorpora código.");
                    }
                }

                Interpreter interpreter = new Interpreter();
                // While the pasted code runs in the parent context, its MapSource is this function
                // context. This lets checkVarMap look up mapped names among the function's
                // variables.
                context.ParentContext.MapSource = context;
                // Runs the go body in the parent context and collects the children it produces.
                List<IChild> pastedChilds = interpreter.Perform(context.PasteCode, context.ParentContext);
                // The produced children are appended to the printable element only when the parent
                // is not itself a function subcontext.
                if (context.CurrentPrintableElement != null && !context.ParentContext.SubContext)
                    context.CurrentPrintableElement.Childs.AddRange(pastedChilds);
                // MapSource is set to null afterwards rather than to any earlier value.
                // sentence_GO restores its own saved value when the call returns.
                context.ParentContext.MapSource = null;
            }
            else
            {
                if (!element.Attributes.ContainsKey("var")) throw new Exception("Debe indicar el nombre de una variable en la sentencia 'that'");
                string varName = element.Attributes["var"];
                // The variable must be a non-null reference whose object is a FunctionRef, as
                // created by sentence_POINT.
                Variable funcVar = context.GetVariable(varName);
                if (funcVar == null) throw new Exception("La variable de referencia '" + varName + "' esperada no existe en el contexto actual");
                if (funcVar.IsNull) throw new Exception("La variable '" + varName + "' es NULL");
                object funcObj = context.GetObject(varName);
                if (funcObj == null) throw new Exception("La variable '" + varName + "' contiene una referencia nula");
                if (!(funcObj is FunctionRef)) throw new Exception("La variable '" + varName + "' contiene una referencia a un objeto que no es un puntero de función");

                string args = "";
                if (element.Attributes.ContainsKey("expr")) args = element.Attributes["expr"];
                // For example, after point var="f" func="suma", a that var="f" expr="1,2" res="r"
                // evaluates "suma(1,2)" and stores the result in r.
                string exp = ((FunctionRef)funcObj).FuncName + "(" + args + ")";

                if (element.Attributes.ContainsKey("res") || element.Attributes.ContainsKey("rf"))
                {
                    string varnm = "";
                    if (element.Attributes.ContainsKey("res")) varnm = element.Attributes["res"]; else varnm = element.Attributes["rf"];
                    // Applies the same value-or-reference rules as sentence_GO, with funcVar
                    // reused to hold the result variable.
                    Variable oldVar = context.GetVariable(varnm);
                    if (oldVar != null)
                    {
                        if (oldVar.IsReference && element.Attributes.ContainsKey("res")) throw new Exception("La variable '" + varnm + "' ya existe como una referencia y está intentando asignar un valor.");
                        if (!oldVar.IsReference && element.Attributes.ContainsKey("rf")) throw new Exception("La variable '" + varnm + "' ya existe como de tipo valor y está intentando asignar una referencia.");
                    }
                    funcVar = Interpreter.CreateVar(context, varnm, exp, element.Attributes.ContainsKey("rf"));
                    if (funcVar.IsReference)
                    {
                        context.SetObjectVar(funcVar.Name);
                        context.CleanObjects();
                        context.TruncateObjectsTable();
                    }
                    else
                    {
                        // For res, an existing value variable must keep its type. Otherwise this
                        // throws.
                        if (oldVar != null) if (funcVar.Type != oldVar.Type && element.Attributes.ContainsKey("res")) throw new Exception("La variable '" + varnm + "' ya está declarada de un tipo diferente al que está intentando asignar");
                    }
                }
                else
                {
                    context.Eval(exp);
                }
            }
        }

        public static void sentence_POINT(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var")) throw new Exception("Debe indicar el nombre de una variable en la sentencia 'point'");
            if (!element.Attributes.ContainsKey("func")) throw new Exception("Debe indicar el nombre de una función declarada en la sentencia 'point'");
            string varName = element.Attributes["var"];
            string funcName = element.Attributes["func"];
            // The function must already have been declared with the exact name given, as a key in
            // this context's Functions.
            if (!context.Functions.ContainsKey(funcName)) throw new Exception("No existe una función '" + funcName + "' declarada.");

            Variable pointVar = context.GetVariable(varName);
            if (pointVar != null)
            {
                if (!pointVar.IsReference) throw new Exception("La variable '" + pointVar.Name + "' ya está declarada y no es una referencia.");
                // An existing reference variable is first detached from its current object before
                // it is pointed at the new one.
                context.UnsetObjectVar(pointVar.Name);
            }
            // The FunctionRef is stored in the object table, and the variable is created with the
            // '&' prefix from the index StoreObject returns. This is the same pattern the record
            // handlers use for reference variables.
            Interpreter.CreateVar(context, "&" + varName, context.StoreObject(new FunctionRef(funcName)));
        }

        /// <summary>
        /// Resolves a name that a go alias maps to a variable of the function context. It returns
        /// null when the name is not mapped, so callers can fall back to creating a new variable.
        /// </summary>
        internal static Variable checkVarMap(string varName, ContextBlock context)
        {
            if (context.MapVars != null)
                if (context.MapVars.ContainsKey(varName))
                {
                    // Any failure here, such as no MapSource, no source variable or a source that
                    // is not a reference, leaves the block as the single "not available"
                    // exception.
                    try
                    {
                        if (!context.MapSource.Variables[context.MapVars[varName]].IsReference) throw new Exception("La variable mapeada " + context.MapVars[varName] + "=>" + varName + " no es un tipo por referencia");
                    }
                    catch (Exception)
                    {
                        throw new Exception("La variable mapeada no está disponible");
                    }
                    // Creates a reference variable under the alias name, evaluated from that same
                    // name.
                    return Interpreter.CreateVar(context, varName, varName, true);
                }
            return null;
        }

        /// <summary>
        /// Always gives the variable a fresh empty record, whose keys are compared
        /// case-insensitively.
        /// </summary>
        public static void sentence_NEW_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var")) throw new Exception("Se esperaba el nombre de una variable");
            // Looks the name up in three steps: first a local variable, then a mapped alias, and
            // finally a new reference variable holding the new record.
            Variable v1 = context.GetVariable(element.Attributes["var"]);

            object obj = null;

            if (v1 == null) v1 = checkVarMap(element.Attributes["var"], context);
            if (v1 == null)
            {
                obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                v1 = Interpreter.CreateVar(context, "&" + element.Attributes["var"], context.StoreObject(obj));
            }
            else
            {
                if (!v1.IsReference) throw new Exception("La variable '" + element.Attributes["var"] + "' no contiene una referencia explícita");
                obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // An existing reference keeps its slot in ObjectsTable and has the object there
                // replaced. Every variable holding that same index therefore sees the new empty
                // record.
                context.ObjectsTable[context.ObjectIndex(v1.Name)] = obj;
            }

            // Pushing the record makes it the default target of member, set member and get member
            // statements that name no object.
            context.RecordDefinitions.Push((IDictionary<string, object>)obj);
        }

        /// <summary>
        /// Crea un registro nuevo con los miembros definidos 
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_USING_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var")) throw new Exception("Se esperaba el nombre de una variable");
            Variable v1 = context.GetVariable(element.Attributes["var"]);

            object obj = null;

            // Resolution follows the same order as sentence_NEW_RECORD, but an existing record is
            // kept with its members rather than replaced.
            if (v1 == null) v1 = checkVarMap(element.Attributes["var"], context);
            if (v1 == null)
            {
                obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                v1 = Interpreter.CreateVar(context, "&" + element.Attributes["var"], context.StoreObject(obj));
            }
            else
            {
                if (!v1.IsReference) throw new Exception("La variable '" + element.Attributes["var"] + "' no contiene una referencia explícita");
                obj = context.GetObject(v1.Name);
                // A reference whose slot holds null gets a new empty record in that same slot.
                if (obj == null)
                {
                    obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    context.ObjectsTable[context.ObjectIndex(v1.Name)] = obj;
                }
                else
                {
                    // A non-null object must be a string-keyed dictionary to be used as a record.
                    // Otherwise the statement fails.
                    if (!(obj is IDictionary<string, object>)) throw new Exception("El objeto referenciado no soporta la interfaz esperada para usarse como un Record");
                }
            }

            context.RecordDefinitions.Push((IDictionary<string, object>)obj);
        }

        /// <summary>
        /// crea un miembro en el registro dentro de 'new' o 'using', 'member' o 'new member'
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member")) throw new Exception("Se esperaba el nombre del miembro");
            if (context.RecordDefinitions.Count < 1)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");
            // The name is trimmed, so " cliente " and "cliente" refer to the same member. Records
            // built by these handlers also ignore case.
            string member = element.Attributes["member"].Trim();

            IDictionary<string, object> obj = context.RecordDefinitions.Peek();
            object newRecordObj = null;
            // An existing nested record is reused with its contents. A missing or null member is
            // replaced by a new empty record, and any other value throws.
            if (obj.ContainsKey(member))
            {
                if (obj[member] != null)
                {
                    if (!(obj[member] is IDictionary<string, object>)) throw new Exception("El miembro '" + member + "' no soporta la interfaz esperada");
                }
                newRecordObj = obj[member];
            }
            if (newRecordObj == null) newRecordObj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            obj[member] = newRecordObj;

            // The nested record becomes the top of RecordDefinitions, so members defined in this
            // element's body land inside it.
            context.RecordDefinitions.Push((IDictionary<string, object>)newRecordObj);
        }
        /// <summary>
        /// crea un miembro nuevo en el registro dentro de 'new' o 'using', 'member' o 'new member'
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_NEW_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member")) throw new Exception("Se esperaba el nombre del miembro");
            if (context.RecordDefinitions.Count < 1)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");
            string member = element.Attributes["member"].Trim();

            IDictionary<string, object> obj = context.RecordDefinitions.Peek();
            // Unlike sentence_MEMBER, this always replaces the member with a new empty record and
            // discards any previous value, nested record or not.
            object newRecordObj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            obj[member] = newRecordObj;

            context.RecordDefinitions.Push((IDictionary<string, object>)newRecordObj);
        }

        /// <summary>
        /// Declara o asigna una variable por valor o por referencia, aplicando
        /// las configuraciones de la variable (max,min,round)
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <param name="reference"></param>
        public static void sentence_LET(Element element, ContextBlock context, bool reference)
        {
            try
            {
                if (!element.Attributes.ContainsKey("var")) throw new Exception("Se esperaba el nombre de la variable");
                // One of expression, reference or template is required. Template alone leaves the
                // value to be filled in from the template below.
                if (!element.Attributes.ContainsKey("expression") && !element.Attributes.ContainsKey("reference") && !element.Attributes.ContainsKey("template"))
                    throw new Exception("Se esperaba una expresión");

                string toStore = "";
                // expression takes precedence over reference when both are present.
                if (element.Attributes.ContainsKey("expression"))
                {
                    toStore = element.Attributes["expression"];
                }
                else
                {
                    if (element.Attributes.ContainsKey("reference"))
                        toStore = element.Attributes["reference"];
                }

                // -1 means no earlier reference object. Otherwise this holds the index the
                // variable pointed to, so that slot can be reused.
                int formerObjId = -1;

                // The table size before evaluation lets the value path tell whether evaluating the
                // expression stored new objects.
                int formerObjSize = context.ObjectsTable.Count;

                Variable createVar = null;

                if (reference)
                {
                    // When reassigning a reference, an existing variable must already be a
                    // reference. Its NumericValue is its object index, read before the variable is
                    // detached.
                    createVar = context.GetVariable(element.Attributes["var"]);
                    if (createVar != null)
                    {
                        if (!createVar.IsReference) throw new Exception("La variable '" + element.Attributes["var"] + "' ya está declarada como tipo valor.");
                        formerObjId = Convert.ToInt32(createVar.NumericValue);
                        context.UnsetObjectVar(createVar.Name);
                    }
                }
                else
                    context.IN_SET_MODE = reference;


                Variable templateVar = null;
                // no aplicable (ni funciona) para variables tipo referencia
                if (element.Attributes.ContainsKey("template") && !reference)
                    templateVar = context.GetVariable(element.Attributes["template"]);


                // An empty value becomes "0", or the template's current value written as a
                // literal. A string is quoted, as in "\"abc\"". A number has its comma turned into
                // a dot, so 3,5 is written as 3.5 for the expression evaluator.
                if (string.IsNullOrWhiteSpace(toStore))
                {
                    toStore = "0";
                    if (templateVar != null)
                    {
                        switch (templateVar.Type)
                        {
                            case DataTypes.String:
                                toStore = "\"" + templateVar.StringValue + "\"";
                                break;

                            case DataTypes.Numeric:
                                toStore = templateVar.NumericValue.ToString().Replace(',', '.');
                                break;

                        }
                    }
                }

                createVar = Interpreter.CreateVar(context, element.Attributes["var"], toStore, reference);
                if (templateVar != null)
                {
                    // The new variable must have the template's type. Its settings are then copied
                    // from the template.
                    if (createVar.Type != templateVar.Type) throw new Exception("El tipo de la variable no coincide el tipo de su plantilla");
                    Interpreter.copyVarSettings(templateVar, createVar);
                }

                if (reference)
                {
                    // si habia un valor previo por referencia, debe aprovecharse su posición en la tabla de objetos, 
                    // sin importar si es el último (recien se creó) o uno existente, pues quien sabe que otra variable pudo referenciarlo

                    // al tratarse de un objeto que ya existía, y que el nuevo valor de referencia es la última posición, se mueve
                    // la referencia que acaba de agregar a la posición del objeto anterior para aprovechar espacio.

                    if (formerObjId > 0)
                        if (element.Attributes.ContainsKey("reference"))
                        {
                            // Moves the newly stored object into the old slot. For example, with
                            // an old index of 2 and the new object at 5 in a six-entry table, slot
                            // 2 gets the object, slot 5 becomes null and the variable now holds 2.
                            // Since 5 was last, it is removed and the table shrinks to five. Only
                            // a positive old index is reused.
                            int objReference = Convert.ToInt32(createVar.NumericValue);
                            context.ObjectsTable[formerObjId] = context.ObjectsTable[objReference];
                            context.ObjectsTable[objReference] = null;
                            createVar.NumericValue = formerObjId;
                            context.SetVariable(createVar.Name, createVar);
                            // si es la última, la elimina porque ya se copió a la otra posición

                            if (objReference == context.ObjectsTable.Count - 1)
                                context.ObjectsTable.RemoveAt(objReference);
                        }

                }


                if (reference)
                {
                    // A reference variable is registered and the table is cleaned and trimmed, the
                    // same sequence sentence_GO uses.
                    context.SetObjectVar(createVar.Name);
                    context.CleanObjects();
                    context.TruncateObjectsTable();
                }
                else
                {
                    // For values, cleanup runs only when evaluating the expression added objects
                    // to the table.
                    if (formerObjSize < context.ObjectsTable.Count)
                    {
                        context.CleanObjects();
                        context.TruncateObjectsTable();
                    }
                }

                // After cleanup, the reference's index must still fall within the table. For
                // example, with three entries only 0 to 2 are accepted.
                if (reference)
                    if (createVar.NumericValue < 0 || Convert.ToInt32(createVar.NumericValue) > context.ObjectsTable.Count - 1)
                        throw new Exception("Referencia inválida, fuera de la tabla de objetos.");

                // Settings such as max, min or round come from the element's children, and they
                // are allowed only on value variables.
                if (reference)
                    if (element.Childs.Count > 0) throw new Exception("Configuraciones no son permitidas en una definición de variable por referencia");
                Interpreter.loadVarSettings(element, createVar, context);
                if (!reference)
                {
                    // The bounds are checked on the unrounded value. For example, Min 0 rejects
                    // -1, and Max 9.99 rejects 9.996 even though rounding to two decimals would
                    // give 10.00. The variable is flagged through Error before the exception.
                    if (createVar.Min.HasValue)
                        if (createVar.NumericValue < createVar.Min)
                        {
                            createVar.Error("El valor está por debajo del mínimo");
                            throw new Exception("El valor está por debajo del mínimo");
                        }
                    if (createVar.Max.HasValue)
                        if (createVar.NumericValue > createVar.Max)
                        {
                            createVar.Error("El valor está por encima del máximo");
                            throw new Exception("El valor está por encima del máximo");
                        }
                    // Rounding uses Math.Round's default midpoint rule, which rounds to even.
                    if (createVar.RoundDecs != null) createVar.NumericValue = Math.Round(createVar.NumericValue, createVar.RoundDecs.Value);
                }
            }
            catch (Exception ex)
            {
                // Restores set mode before rethrowing, so a failed let does not leave the context
                // in value-assignment mode.
                context.IN_SET_MODE = true;
                throw ex;
            }
            context.IN_SET_MODE = true;
        }

        public static bool sentence_IF(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("test")) throw new Exception("Se esperaba una expresión lógica");
            // The test is true when its value is nonzero. For example, "x > 3" with x=5 gives a
            // nonzero number and returns true. An error or null result throws instead.
            DataItem r = context.Eval(element.Attributes["test"]);
            if (r.IsError || r.Type == DataTypes.Error) throw new Exception(r.Message);
            if (r.IsNull) throw new Exception("La expresión resulta en un valor nulo");
            bool result = r.NumericValue != 0;
            // Records this if and its result on the current conditional layer, where a following
            // else can check whether the if already ran.
            context.ConditionalStack.Peek().LastElement = element;
            context.ConditionalStack.Peek().LastResult = result;

            // cuenta el if... si da false deberá estar el else... pero si da true la condición deberá
            // excluir el else

            if (result) context.ConditionalStack.Push(new ConditionalLayer());
            return result;
        }

        public static void sentence_TEXT(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var")) throw new Exception("Se esperaba un nombre de variable para el bloque 'text'");
            string value = "";
            // Each CData or text child is trimmed and concatenated with no separator. For example,
            // children "Hola " and " mundo" give "Holamundo". Any other child type throws, and an
            // empty body gives an empty string.
            foreach (IChild child in element.Childs)
            {
                switch (child.Type)
                {
                    case childTypes.CData:
                        value += (((CDataChild)child).Data ?? "").Trim();
                        break;
                    case childTypes.Text:
                        value += (((TextChild)child).Text ?? "").Trim();
                        break;
                    default:
                        throw new Exception("Elemento no permitido dentro de un bloque 'text'");

                }
            }
            Interpreter.CreateVar(context, element.Attributes["var"], value.Trim());
        }

        /// <summary>
        /// Este método finaliza las sentencias que alteraron el contexto del definidor
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool sentence_EXCEPTION_HANDLER(Element element, ContextBlock context)
        {
            // Returns the pending exception state and clears it in one step, so a second call
            // returns false.
            bool ok = context.ExceptionState;
            context.ExceptionState = false; // vuelve al estado normal
            return ok;
        }
        /// <summary>
        /// Define un punto de entrada de funciones globales
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_FUNCTION(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("name")) throw new Exception("Se esperaba el nombre de la función");
            // Outside the main context, the declaration is stored in the first context's
            // Functions, so functions declared inside a subcontext are still reachable from
            // everywhere. Only the element is stored here, and its body is not run.
            if (!context.MainContext)
                ContextBlock.FirstContext.Functions[context.fullFuncName(element.Attributes["name"])] = element;
            else
                context.Functions[context.fullFuncName(element.Attributes["name"])] = element;
        }

        public static void sentence_SET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var")) throw new Exception("Se esperaba el nombre del miembro");
            if (!element.Attributes.ContainsKey("expression")) throw new Exception("Se esperaba una expresión o variable");

            IDictionary<string, object> obj = null;

            // The target is the dictionary held by the object variable, or the top of
            // RecordDefinitions when no object is named.
            if (!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions.Count < 1) throw new Exception("La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'");
                obj = context.RecordDefinitions.Peek();
            }
            else
            {
                object varObj = context.GetObject(element.Attributes["object"]);
                if (varObj == null) throw new Exception("El objeto es Nulo");
                if (!(varObj is IDictionary<string, object>)) throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");
                obj = (IDictionary<string, object>)varObj;
            }
            string memberName = "";
            // The key comes from evaluating key-var, or from key as literal text. Surrounding
            // spaces and slashes are stripped, so "/cliente/" becomes "cliente".
            if (element.Attributes.ContainsKey("key-var"))
                memberName = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim('/').Trim(); else
                memberName = element.Attributes["key"].Trim().Trim('/').Trim();

            DataItem itm = context.Eval(element.Attributes["expression"]);
            // A trailing '*' means the expression's number is an object-table index, and the
            // object at that index is stored instead of the number. For example, "datos*" with an
            // expression of 3 stores ObjectsTable[3] under "datos".
            char autoref = memberName[memberName.Length - 1];
            if ("*".IndexOf(autoref) >= 0) memberName = memberName.TrimEnd('*');
            // A slash path walks nested records. For example, "cliente/direccion/calle" sets calle
            // inside obj["cliente"]["direccion"]. Each intermediate member must be a non-null
            // record.
            if (memberName.IndexOf('/') >= 0)
            {
                string[] members = memberName.Split('/');
                for (int i = 0; i < members.Length - 1; i++)
                {
                    string name2 = members[i];
                    if (string.IsNullOrWhiteSpace(name2)) throw new Exception("Ruta de atributo inválida");
                    if (obj[name2] == null) throw new Exception("La ruta del atributo contiene un valor nulo");
                    if (!(obj[name2] is IDictionary<string, object>)) throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");
                    obj = (IDictionary<string, object>)obj[name2];
                }
                memberName = members[members.Length - 1];
                if (string.IsNullOrWhiteSpace(memberName)) throw new Exception("La ruta del atributo no es válida");
            }

            if (autoref == '*')
            {
                object objRef = null;

                // si tiene autoref y no es nulo la rutina de la variable, de la variable salta a una referencia al objeto presente en la tabla de referencias
                if (!itm.IsNull && !itm.IsError)
                    objRef = context.GetObjectByIndex(Convert.ToInt32(itm.NumericValue));
                // si es nulo... o está vacío, automáticamente sale de null (objRef es null por defecto)

                obj[memberName] = objRef;

            } else
            {
                // si no tiene autoref, simplemente se asignan los valores
                if (itm.IsError) throw new Exception(itm.Message);
                if (itm.IsNull) obj[memberName] = null; // si resulta (o retorna por sí) en null, se copia el null
                else
                {
                    // Strings are stored as string, and every other non-null result is stored as
                    // its NumericValue.
                    if (itm.Type == DataTypes.String)
                    {
                        obj[memberName] = itm.StringValue;
                    }
                    else
                    {
                        obj[memberName] = itm.NumericValue;
                    }
                }
            }
        }

        public static void sentence_GET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var")) throw new Exception("Se esperaba el nombre del miembro");
            if (!element.Attributes.ContainsKey("var")) throw new Exception("Se esperaba una variable");

            IDictionary<string, object> obj = null;

            // Resolves the source record the same way as sentence_SET_MEMBER: the named object, or
            // else the top of RecordDefinitions.
            if (!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions.Count < 1) throw new Exception("La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'");
                obj = context.RecordDefinitions.Peek();
            } else
            {
                object varObj = context.GetObject(element.Attributes["object"]);
                if (varObj == null) throw new Exception("El objeto es Nulo");
                if (!(varObj is IDictionary<string, object>)) throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");
                obj = (IDictionary<string, object>)varObj;
            }
            string memberName = "";
            if (element.Attributes.ContainsKey("key-var"))
                memberName = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim('/').Trim(); else
                memberName = element.Attributes["key"].Trim().Trim('/').Trim();
            string refVar = element.Attributes["var"];
            Variable v = context.GetVariable(refVar);

            // A leading '&', '$' or '#' on the key selects how the value is returned. For example,
            // "#total" gives a decimal, "$nombre" gives a string and "&cliente/direccion" gives a
            // reference to the nested record. The prefix is removed before the path is walked.
            char makeResRef = memberName[0];
            if ("&$#".IndexOf(makeResRef) >= 0) memberName = memberName.Substring(1);
            if (memberName.IndexOf('/') >= 0)
            {
                string[] members = memberName.Split('/');
                for (int i = 0; i < members.Length - 1; i++)
                {
                    string name2 = members[i];
                    if (string.IsNullOrWhiteSpace(name2)) throw new Exception("Ruta de atributo inválida");
                    if (obj[name2] == null) throw new Exception("La ruta del atributo contiene un valor nulo");
                    if (!(obj[name2] is IDictionary<string, object>)) throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");
                    obj = (IDictionary<string, object>)obj[name2];
                }
                memberName = members[members.Length - 1];
                if (string.IsNullOrWhiteSpace(memberName)) throw new Exception("La ruta del atributo no es válida");
            }
            // Reading an absent member throws instead of returning null.
            if (!obj.ContainsKey(memberName))
            {
                throw new Exception("No se encuentra el atributo miembro '" + memberName + "'");
            }
            switch (makeResRef)
            {
                // si se está pidiendo una referencia, y el contexto actual no lo es, significa que hay que indicarle al contexto donde está la referencia
                case '&':
                    // With '&', a new variable gets a reference to a newly stored object. An
                    // existing variable has the object in its current slot replaced.
                    if (v == null)
                    {
                        Interpreter.CreateVar(context, "&" + refVar, context.StoreObject(obj[memberName]));
                    } else context.SetObject(refVar, obj[memberName]);
                    break;
                case '$':
                    // With '$', a null member becomes an empty string.
                    Interpreter.CreateVar(context, refVar, (obj[memberName] ?? "").ToString());
                    break;
                case '#':
                    // With '#', a null member becomes 0.00. Other values go through
                    // Convert.ToDecimal, which throws for text that is not a number.
                    Interpreter.CreateVar(context, refVar, Convert.ToDecimal(obj[memberName] ?? 0.00m));
                    break;
                default:
                    Interpreter.CreateVar(context, refVar, obj[memberName]);
                    break;
            }
        }

        public static bool sentence_WHILE(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("test")) throw new Exception("Se esperaba una expresión lógica");
            // Only evaluates the test, with nonzero meaning true, and leaves the conditional stack
            // unchanged. The caller decides whether to repeat the body.
            DataItem r = context.Eval(element.Attributes["test"]);
            if (r.IsError) throw new Exception(r.Message);
            if (r.IsNull) throw new Exception("La expresión resulta en un valor nulo");
            bool result = r.NumericValue != 0;
            return result;
        }

        public static void sentence_RETURN(Element element, ContextBlock context)
        {
            // Without an expression, LastReturn is null, which is distinct from a returned value.
            if (element.Attributes.ContainsKey("expression"))
                context.LastReturn = new Variable(context.Eval(element.Attributes["expression"]));
            else
                context.LastReturn = null;
            // Marks the return on the current conditional layer and raises Abort for the caller
            // that runs the statements.
            context.ConditionalStack.Peek().LastElement = element;
            context.Abort = true;
        }
    }
}
