/*
 * Interprets a parsed element tree into an output tree. Elements flagged Perform are sentences
 * dispatched by lower-cased name against a ContextBlock. Other elements, text and CData are copied
 * with their #<...> marks replaced by variable or expression values. Perform(Element) runs one
 * sentence, sends its children back through procChilds, which calls Perform again, and then pops
 * the stack layers kept for it. Shared context state steers control: Abort, Break on the top
 * CicleStack layer, ExceptionState and the top ConditionalStack layer decide whether later
 * siblings run. Errors become DKLExceptions on context.Exceptions, after which only exception
 * handlers run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Caltafen
{
    /// <summary>
    /// The class declares no fields, so every call works only through the ContextBlock passed in.
    /// This lets one instance serve the recursion from procChilds back into Perform.
    /// </summary>
    class Interpreter
    {
        /// <summary>
        /// Returns the output of one element. For an output element that is a one-item list holding
        /// its transformed copy; for a sentence it is whatever its children produced; for a skipped
        /// element it is an empty list. Exceptions raised while handling the element are caught and
        /// recorded on the context, so the caller simply moves on to the next sibling.
        /// </summary>
        public List<IChild> Perform(Element element, ContextBlock context)
        {
            List<IChild> result = new List<IChild>();
            // contextChilds is where the children's output goes. It starts as result, so a
            // sentence's children surface at the caller's level, and it is redirected to the
            // copy's Childs for an output element. The later test contextChilds != result tells
            // which of these two cases ran.
            List<IChild> contextChilds = result;
            try
            {
                // Abortar todo
                if (context.Abort)
                {
                    // Abort skips the element, its children and the closing stack pops, and the
                    // loop cases below also stop on it.
                    return result;
                }
                // Romper un ciclo
                if (context.CicleStack.Peek().Break)
                {
                    return result;
                }
                // Es un elemento del interprete
                if (element.Perform == true)
                {
                    // Sentence names are matched lower-cased, so DKLI-IF and dkli-if dispatch
                    // alike.
                    string sentence = element.Name.ToLower();
                    // Si una excepción está en proceso solo procesar el manejador de excepciones
                    if (context.ExceptionState == true)
                    {
                        // While an exception is pending, every sentence except
                        // dkli-exception-handler is ignored. The handler runs its children only
                        // when sentence_EXCEPTION_HANDLER returns true. The early return skips
                        // both the general child pass and the closing switch.
                        switch (sentence)
                        {
                            case "dkli-exception-handler":
                                if (BuildInSentences.sentence_EXCEPTION_HANDLER(element, context))
                                    procChilds(context, element.Childs, contextChilds);
                                break;
                        }
                        return result;
                    }
                    if (context.ExceptionState == false || context.IgnoreExceptions == true)
                    {
                        // Pauses for the console debugger before each sentence when step mode is
                        // on; output elements never reach this call.
                        stepbystep(element, context);
                        // Variable temporal para multiples elementos definidos en una invocación root de función
                        if (context.SubContext == false)
                            context.lastTreeFromFunctionInvoke = null;
                        // Cases that return here skip the general child pass after the switch and
                        // the closing switch below. Cases that break go on to both.
                        switch (sentence)
                        {
                            case "dkli-let":
                                {
                                    // dkli-let and dkli-ref share sentence_LET and differ only in
                                    // the reference flag. Recording the element as LastElement on
                                    // the current conditional layer makes a directly following
                                    // dkli-else or dkli-elseif fail its check, because only if and
                                    // elseif are accepted there.
                                    BuildInSentences.sentence_LET(element, context, false);
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-ref":
                                {
                                    BuildInSentences.sentence_LET(element, context, true);
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-point":
                                {
                                    BuildInSentences.sentence_POINT(element, context);
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-if":
                                {
                                    // When sentence_IF returns false, the body and this element's
                                    // closing ConditionalStack pop are both skipped. When it
                                    // returns true, the body runs through the general child pass
                                    // and the pop follows at the end.
                                    if (BuildInSentences.sentence_IF(element, context) == false)
                                        return result;
                                    break;
                                }
                            case "dkli-switch":
                                {
                                    // The switch expression is evaluated once and kept on
                                    // SwitchValueStack for the cases among its children. On an
                                    // evaluation error the layer is popped again before throwing,
                                    // because the closing switch that normally pops it does not
                                    // run after an exception.
                                    if (element.Attributes.ContainsKey("expression") == false)
                                        throw new Exception("Se esperaba una expresión en la sentencia 'switch'");
                                    context.SwitchValueStack.Push(new SwitchLayer(context.Eval(element.Attributes["expression"])));
                                    if (context.SwitchValueStack.Peek().Value.IsError)
                                    {
                                        string switchError = context.SwitchValueStack.Peek().Value.Message;
                                        context.SwitchValueStack.Pop();
                                        throw new Exception(switchError);
                                    }
                                    // This CicleLayer belongs to the switch alone. A dkli-break
                                    // inside a case flags it and ends the remaining cases through
                                    // the Break check at the top of Perform, while an enclosing
                                    // loop's layer stays untouched. The closing switch pops it
                                    // together with the switch value.
                                    context.CicleStack.Push(new CicleLayer());
                                    break;
                                }
                            case "dkli-default":
                                {
                                    // Default runs only when no case before it matched. Example:
                                    // with switch value 2 and children case 1, case 2, default,
                                    // case 1 returns on the mismatch, case 2 sets CaseUsed, and
                                    // default then returns here. A default placed before the cases
                                    // runs, because CaseUsed is still false at that point.
                                    if (context.SwitchValueStack.Count < 1)
                                        throw new Exception("La sentencia 'default' debe estar dentro de un bloque 'switch'");
                                    if (context.SwitchValueStack.Peek().CaseUsed)
                                        return result; // Si un case se coincidió, salir
                                    break;
                                }
                            case "dkli-case":
                                {
                                    if (element.Attributes.ContainsKey("expression") == false)
                                        throw new Exception("Se esperaba una expresión en la sentencia 'case'");
                                    // The case and switch values must share a type, otherwise the
                                    // case throws rather than simply not matching. For example, a
                                    // Numeric 1 against a String "1" is an error.
                                    if (context.SwitchValueStack.Count > 0)
                                    {
                                        DataItem caseValue = context.Eval(element.Attributes["expression"]);
                                        if (caseValue.IsError)
                                            throw new Exception(caseValue.Message);
                                        if (caseValue.Type != context.SwitchValueStack.Peek().Value.Type)
                                            throw new Exception("Tipos no coinciden");
                                        // Numbers and strings are compared by value. When both
                                        // values are Null the case counts as a match without any
                                        // comparison, and any other type throws.
                                        switch (caseValue.Type)
                                        {
                                            case DataTypes.Numeric:
                                                //comparar numeros
                                                if (caseValue.NumericValue != context.SwitchValueStack.Peek().Value.NumericValue)
                                                    return result;
                                                break;
                                            case DataTypes.String:
                                                //comparar cadenas
                                                if (caseValue.StringValue != context.SwitchValueStack.Peek().Value.StringValue)
                                                    return result;
                                                break;
                                            case DataTypes.Null:
                                                //ignorar, no se procesa
                                                break;
                                            default:
                                                throw new Exception("No se pueden comparar objetos en un bloque 'switch-case'");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("La sentencia 'case' debe estar dentro de un bloque 'switch'");
                                    }
                                    // CaseUsed is set before the body runs, so a later default is
                                    // skipped whether or not this case ends with dkli-break.
                                    // Without a break, the following cases still test their own
                                    // values.
                                    context.SwitchValueStack.Peek().CaseUsed = true;
                                    break;
                                }
                            case "dkli-elseif":
                                {
                                    // Una sentencia else if debe existir después de un if y antes de un else
                                    // revisar el heap anterior
                                    if (context.ConditionalStack.Peek().LastElement == null)
                                        throw new Exception("Use 'else if' después de un bloque 'if' y antes de un bloque 'else'");
                                    // Only an if or elseif may be the LastElement of the current
                                    // layer here. A dkli-let between the if and this elseif
                                    // therefore makes it throw, since the let sets itself as
                                    // LastElement.
                                    if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if" && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                        throw new Exception("Use 'else if' después de un bloque 'if' o 'else if' y antes de un bloque 'else'");

                                    // A true LastResult on the current layer skips this branch
                                    // without evaluating its condition. Otherwise the branch is
                                    // tested like an if, and a failed test again skips both the
                                    // body and the closing pop.
                                    if (context.ConditionalStack.Peek().LastResult == false)
                                    {
                                        if (BuildInSentences.sentence_IF(element, context) == false)
                                            return result;
                                    }
                                    else
                                        return result;

                                    break;
                                }
                            case "dkli-else":
                                {
                                    // Una sentencia else debe existir después de un if o un else if y antes del cierre del if
                                    // revisar el heap anterior
                                    if (context.ConditionalStack.Peek().LastElement == null)
                                        throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");
                                    if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if" && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                        throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");
                                    // Setting LastElement to this else makes any later else or
                                    // elseif on the same layer fail the check above. When the
                                    // branch runs, a fresh ConditionalLayer is pushed for its body
                                    // and popped by the closing switch; the skipped path returns
                                    // before either the push or the pop.
                                    context.ConditionalStack.Peek().LastElement = element;
                                    if (context.ConditionalStack.Peek().LastResult == true)
                                        return result;
                                    context.ConditionalStack.Push(new ConditionalLayer());
                                    break;
                                }
                            case "dkli-include":
                                {
                                    // Include runs sentence_INCLUDE and then passes its own
                                    // children through the general child pass like the other
                                    // breaking cases.
                                    BuildInSentences.sentence_INCLUDE(element, context);
                                    break;
                                }
                            case "dkli-while":
                                {
                                    // Each iteration gets its own CicleLayer, so a dkli-break in
                                    // the body flags only that layer and is gone once it is
                                    // popped. The loop stops when the body sets Break, when an
                                    // exception becomes pending, or on Abort. procChilds returns
                                    // true on its only path, so its result never ends a loop by
                                    // itself. Output from every pass is appended to result.
                                    while (BuildInSentences.sentence_WHILE(element, context))
                                    {
                                        context.CicleStack.Push(new CicleLayer());
                                        if (!(procChilds(context, element.Childs, contextChilds) && context.CicleStack.Peek().Break == false && context.ExceptionState == false) || context.Abort == true)
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }
                                        context.CicleStack.Pop();
                                    }
                                    // Loops return here instead of breaking, because the general
                                    // child pass after the switch would otherwise run the body one
                                    // more time. Setting LastElement to the loop makes an else
                                    // directly after it throw.
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-for":
                                {
                                    if (element.Attributes.ContainsKey("var") == false) throw new Exception("Debe indicar la variable a iterar en el ciclo 'for'");
                                    if (element.Attributes.ContainsKey("start") == false) throw new Exception("Debe indicar un valor inicial para la variable del ciclo 'for'");
                                    if (element.Attributes.ContainsKey("test") == false) throw new Exception("Debe indicar una expresión lógica para el ciclo 'for'");
                                    if (element.Attributes.ContainsKey("step") == false)
                                    {
                                        // An absent or blank step defaults to the loop variable
                                        // plus one and is written back into element.Attributes, so
                                        // the parsed element keeps that default on later runs. For
                                        // var "i" the step becomes "i+1".
                                        element.Attributes["step"] = element.Attributes["var"] + "+1";
                                    }
                                    if (string.IsNullOrWhiteSpace(element.Attributes["step"])) element.Attributes["step"] = element.Attributes["var"] + "+1";
                                    // The start value is stored through CreateVar as a value
                                    // variable. An existing variable of another non-null type
                                    // therefore makes this throw, and an existing entry passes on
                                    // its format, bounds and rounding.
                                    Interpreter.CreateVar(context, element.Attributes["var"], element.Attributes["start"], false);

                                    // The test counts as true while its NumericValue is nonzero.
                                    // It is evaluated before each pass, so a test that is false
                                    // from the start never runs the body.
                                    while (context.Eval(element.Attributes["test"]).NumericValue != 0)
                                    {
                                        context.CicleStack.Push(new CicleLayer());
                                        if (!(procChilds(context, element.Childs, contextChilds) && context.CicleStack.Peek().Break == false && context.ExceptionState == false) || context.Abort == true)
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }
                                        // The step is applied after the body and only when the
                                        // loop continues. A dkli-break therefore leaves the
                                        // variable at the value of the iteration that broke.
                                        Interpreter.CreateVar(context, element.Attributes["var"], element.Attributes["step"], false);
                                        context.CicleStack.Pop();
                                    }
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-repeat":
                                {
                                    if (element.Attributes.ContainsKey("times") == false)
                                        throw new Exception("No indicó la cantidad de repeticiones, use la sintaxis 'repeat n', en donde n es un valor, variable o expresión numérica.");
                                    // The times expression is evaluated again before every pass,
                                    // and its NumericValue is cast to int, which truncates. For
                                    // example, 2.9 gives two passes, and zero or a negative count
                                    // gives none.
                                    for (int i = 0; i < (int)context.Eval(element.Attributes["times"]).NumericValue; i++)
                                    {
                                        context.CicleStack.Push(new CicleLayer());
                                        if (!(procChilds(context, element.Childs, contextChilds) && context.CicleStack.Peek().Break == false && context.ExceptionState == false) || context.Abort == true)
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }
                                        context.CicleStack.Pop();
                                    }
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-break":
                                {
                                    // Break only flags the top CicleLayer. The enclosing loop
                                    // reacts once its body's child pass returns, and until then
                                    // the siblings after this one return at the Break check.
                                    context.CicleStack.Peek().Break = true;
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }
                            case "dkli-that":
                                {
                                    // dkli-that and dkli-call both run CleanObjects after their
                                    // own work and then continue into the child pass.
                                    BuildInSentences.sentence_THAT(element, context);
                                    context.ConditionalStack.Peek().LastElement = element;
                                    context.CleanObjects();
                                    break;
                                }
                            case "dkli-call":
                                {
                                    if (element.Attributes.ContainsKey("expression") == false)
                                        throw new Exception("Se esperaba una función o expresión");
                                    DataItem item = context.Eval(element.Attributes["expression"]);
                                    context.ConditionalStack.Peek().LastElement = element;
                                    context.CleanObjects();
                                    break;
                                }
                            case "dkli-function":
                                {
                                    // Returning before the child pass keeps the function body from
                                    // running where it is declared. The whole element, children
                                    // included, is handed to sentence_FUNCTION.
                                    BuildInSentences.sentence_FUNCTION(element, context);
                                    return result;
                                }
                            case "dkli-return":
                                {
                                    BuildInSentences.sentence_RETURN(element, context);
                                    return result;
                                }
                            case "dkli-exception-handler":
                                {
                                    // ignorar, solo se procesa cuando hay una excepción en curso
                                    return result;
                                }
                            case "dkli-using-record":
                                {
                                    // After the children of dkli-using-record, dkli-new-record,
                                    // dkli-record-member and dkli-record-new-member, the closing
                                    // switch pops one RecordDefinitions entry.
                                    // dkli-set-record-member and dkli-get-record-value pop
                                    // nothing.
                                    BuildInSentences.sentence_USING_RECORD(element, context);
                                    break;
                                }
                            case "dkli-new-record":
                                {
                                    BuildInSentences.sentence_NEW_RECORD(element, context);
                                    break;
                                }
                            case "dkli-set-record-member":
                                {
                                    BuildInSentences.sentence_SET_MEMBER(element, context);
                                    break;
                                }
                            case "dkli-get-record-value":
                                {
                                    BuildInSentences.sentence_GET_MEMBER(element, context);
                                    break;
                                }
                            case "dkli-record-member":
                                {
                                    BuildInSentences.sentence_MEMBER(element, context);
                                    break;
                                }
                            case "dkli-record-new-member":
                                {
                                    BuildInSentences.sentence_NEW_MEMBER(element, context);
                                    break;
                                }
                            case "dkli-text":
                                {
                                    // dkli-text, dkli-expose and dkli-go return before the child
                                    // pass, so any children they carry are handled, if at all,
                                    // inside their sentence methods.
                                    BuildInSentences.sentence_TEXT(element, context);
                                    return result;
                                }
                            case "dkli-expose":
                                {
                                    BuildInSentences.sentence_EXPOSE(element, context);
                                    return result;
                                }
                            case "dkli-go":
                                {
                                    BuildInSentences.sentence_GO(element, context);
                                    return result;
                                }
                            case "dkli-namespace":
                                {
                                    BuildInSentences.sentence_NAMESPACE(element, context);
                                    break;
                                }
                            case "dkli-alias":
                                {
                                    BuildInSentences.sentence_ALIAS(element, context);
                                    break;
                                }
                            case "dkli-program":
                            case "dkli-module":
                            case "dkli-block":
                                {
                                    // program, module and block share sentence_MODULE and then run
                                    // their children through the general child pass.
                                    BuildInSentences.sentence_MODULE(element, context);
                                    break;
                                }
                            default:
                                {
                                    // Any other name flagged Perform is rejected; like every throw
                                    // in this block, the catch below turns it into a recorded
                                    // exception.
                                    throw new Exception("Sentencia no válida o declaración de elemento en contexto de interpretación.");
                                }
                        }
                    }
                }
                else
                // No es ningun elemento del interprete
                {
                    // Traducir nombre
                    if (context.ExceptionState == false || context.IgnoreExceptions == true)
                    {
                        // The name and every attribute key and value of the soft copy have their
                        // #<...> marks replaced with current values.
                        Element newElement = element.SoftCopy();
                        // Attributes are rebuilt in a separate dictionary because replacing marks
                        // can change keys. When two keys become equal, one value overwrites the
                        // other, and keys that become blank are dropped.
                        Dictionary<string, string> rebuildAttributes = new Dictionary<string, string>();
                        newElement.Name = replaceMarks(context, element.Name);
                        foreach (var attribute in newElement.Attributes)
                            rebuildAttributes[replaceMarks(context, attribute.Key)] = replaceMarks(context, attribute.Value);
                        newElement.Attributes.Clear();
                        foreach (var attribute in rebuildAttributes)
                        {
                            var k = replaceMarks(context, attribute.Key);
                            if (!string.IsNullOrWhiteSpace(k))
                                newElement.Attributes[k] = attribute.Value;
                        }
                        // In a sub-context the copy is also attached to the printable element on
                        // top of PrintableSequence, building the nested tree there as well as
                        // being returned in result.
                        if (context.SubContext == true)
                            if (context.PrintableSequence.Count > 0)
                                context.PrintableSequence.Peek().Childs.Add(newElement);
                        // Pushing the copy makes it the parent for nested output elements. The pop
                        // after the child pass restores the previous top as
                        // CurrentPrintableElement, or null once the stack is empty.
                        context.CurrentPrintableElement = newElement;
                        context.PrintableSequence.Push(context.CurrentPrintableElement);
                        result.Add(newElement);
                        contextChilds = newElement.Childs;
                    }
                }
                // Runs the children of output elements and of sentences that broke out of the
                // switch, appending their output to contextChilds. During exception state an
                // output element's children still pass through here, but text is dropped and only
                // nested exception handlers act.
                procChilds(context, element.Childs, contextChilds);
                if (element.Perform == false)
                {
                    // Only an element that pushed itself above is popped, also when one of its
                    // children raised an error.
                    if (contextChilds != result)
                    {
                        context.CurrentPrintableElement = null;
                        if (context.PrintableSequence.Count > 0)
                        {
                            context.PrintableSequence.Pop();
                            if (context.PrintableSequence.Count > 0)
                                context.CurrentPrintableElement = context.PrintableSequence.Peek();
                        }
                    }
                }
                // The closing actions run only for sentences that reached the child pass. A
                // sentence that returned early or threw never gets here, which is why the switch
                // error path pops its own layer.
                if (element.Perform == true)
                {
                    switch (element.Name.ToLower())
                    {
                        case "dkli-case":
                            {
                                break;
                            }
                        case "dkli-switch":
                            {
                                context.SwitchValueStack.Pop();
                                context.CicleStack.Pop();
                                break;
                            }
                        case "dkli-using-record":
                        case "dkli-new-record":
                        case "dkli-record-member":
                        case "dkli-record-new-member":
                            {
                                context.RecordDefinitions.Pop();
                                break;
                            }
                        case "dkli-exception-handler":
                            {
                                break;
                            }
                        case "dkli-if":
                        case "dkli-elseif":
                        case "dkli-else":
                            {
                                // Pops the layer of a branch body. if and elseif reach here only
                                // when their condition held, and else only after pushing its own
                                // layer above.
                                context.ConditionalStack.Pop();
                                break;
                            }
                        case "dkli-program":
                        case "dkli-module":
                        case "dkli-block":
                            {
                                // Program, module and block pop ContextBlock.NameSpaceStack, a
                                // static stack shared by every ContextBlock, and only when it
                                // holds an entry.
                                if (ContextBlock.NameSpaceStack.Count > 0) ContextBlock.NameSpaceStack.Pop();
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // A DKLException keeps its own message, while any other exception is wrapped with
                // the element's file name appended. In both cases Position is set to this
                // element's line. Setting ExceptionState makes later siblings, the loop cases and
                // the text copying act as described at the exception check above.
                DKLException k = null;
                if (ex is DKLException)
                {
                    k = (DKLException)ex;
                }
                else
                {
                    k = new DKLException(ex.Message + " [" + element.File + "]", ex);
                }
                k.Position = element.LineNumber;
                context.Exceptions.Push(k);
                context.ExceptionState = true;
            }
            // Whatever output was gathered before an error is still returned.
            return result;
        }

        /// <summary>
        /// Pauses only when Program.settings exists with StepByStep on. If DebugProgName is set, it
        /// also requires the element's file to match it case-insensitively after trimming. It then
        /// reads console commands until an empty or whitespace line: * prints the object table, @
        /// the global variables, ! the local ones, and any other input just prompts again.
        /// </summary>
        private void stepbystep(Element element, ContextBlock context)
        {
            if (Program.settings == null) return;
            if (Program.settings.StepByStep == false) return;
            if (!string.IsNullOrWhiteSpace(Program.settings.DebugProgName))
            {
                if (Program.settings.DebugProgName.ToLower().Trim() != element.File.Trim().ToLower()) return;
            }
            Console.WriteLine(element.File + " Siguiente línea:" + element.LineNumber + "::" + element.Name);
            string s = "";
            while (true)
            {
                Console.WriteLine("Introduzca comando de depuración (*-Tabla de objetos,@-Variables globales, !-Variables locales, para continuar presione ENTER)");
                s = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(s)) return;
                switch (s.Trim())
                {
                    case "*":
                        Console.WriteLine(BuildInFunctions._dumpo(context));
                        break;
                    case "@":
                        Console.WriteLine(BuildInFunctions._dumpv(context.GlobalVars));
                        break;
                    case "!":
                        Console.WriteLine(BuildInFunctions._dumpv(context.Variables));
                        break;
                }
            }
        }

        /// <summary>
        /// Entry point for a sequence of nodes: each node goes through procChilds into a fresh list
        /// that is returned.
        /// </summary>
        public List<IChild> Perform(List<IChild> collection, ContextBlock context)
        {
            List<IChild> result = new List<IChild>();
            procChilds(context, collection, result);
            return result;
        }

        /// <summary>
        /// Feeds every child into parent. Elements go through Perform, while text and CData are
        /// added as new copies with their marks replaced. It returns true on its only path, so the
        /// loops that test it rely on Break, ExceptionState and Abort to stop.
        /// </summary>
        private bool procChilds(ContextBlock context, List<IChild> source, List<IChild> parent)
        {
            foreach (var child in source)
            {
                if (child is Element)
                {
                    List<IChild> resElement = Perform((Element)child, context);
                    // Outside a sub-context an element's output joins parent directly. In a
                    // sub-context it is not added to parent. Instead it goes to
                    // lastTreeFromFunctionInvoke, but only when that list exists and no printable
                    // element is open; nested output is already attached to its parent through
                    // PrintableSequence in Perform.
                    if (!context.SubContext && resElement != null)
                    {
                        parent.AddRange(resElement);
                    }
                    else
                    {
                        try
                        {
                            if (resElement != null && context.lastTreeFromFunctionInvoke != null && context.CurrentPrintableElement == null)
                            {
                                foreach (var element in resElement) context.lastTreeFromFunctionInvoke.Add(element);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
                else
                    if (child.Type == childTypes.Text)
                {
                    // While an exception is pending, text and CData are dropped unless
                    // IgnoreExceptions is set.
                    if (context.ExceptionState == true && context.IgnoreExceptions == false)
                    { continue; }
                    // A new node is built instead of editing the source node, with the source
                    // position carried over. Marks are thus resolved against current values each
                    // time the node is interpreted.
                    TextChild newChild = new TextChild();
                    TextChild oldChild = (TextChild)child;
                    newChild.SourceCodePosition = oldChild.SourceCodePosition;
                    newChild.Text = replaceMarks(context, oldChild.Text);
                    parent.Add(newChild);
                }
                else
                    if (child.Type == childTypes.CData)
                {
                    if (context.ExceptionState == true && context.IgnoreExceptions == false)
                    { continue; }
                    CDataChild newChild = new CDataChild();
                    CDataChild oldChild = (CDataChild)child;
                    newChild.SourceCodePosition = oldChild.SourceCodePosition;
                    newChild.Data = replaceMarks(context, oldChild.Data);
                    newChild.NoBlock = oldChild.NoBlock;
                    parent.Add(newChild);
                }
            }
            return true;
        }

        #region Variable managment
        /// <summary>
        /// Carries format, bounds and rounding from an existing variable to its replacement, so
        /// reassigning a variable keeps the settings declared for it. The name, IsReference,
        /// ValidationRule and the value are not copied.
        /// </summary>
        internal static void copyVarSettings(Variable src, Variable target)
        {
            target.Format = src.Format;
            target.Min = src.Min;
            target.Max = src.Max;
            target.RoundDecs = src.RoundDecs;
        }
        /// <summary>
        /// Reads the body of a variable declaration. Each child must be a sentence element named
        /// dkli-var-setting-format, -min, -max or -round with a value attribute, whose expression
        /// is evaluated and stored on var. Any other child, text included, throws, and every
        /// failure is rethrown as one general configuration error with the original as inner
        /// exception.
        /// </summary>
        public static void loadVarSettings(Element element, Variable var, ContextBlock context)
        {
            try
            {
                if (element.Childs.Count > 0)
                {
                    foreach (var child in element.Childs)
                    {
                        if (child is Element)
                        {
                            Element setting = (Element)child;
                            if (setting.Perform == false)
                                throw new Exception("Elemento inválido fuera de contexto de interpretación");
                            switch (setting.Name.ToLower())
                            { /*dkli-var-setting-format,dkli-var-setting-min,dkli-var-setting-max,dkli-var-setting-round*/
                                case "dkli-var-setting-format":
                                    if (setting.Attributes.ContainsKey("value") == false)
                                        throw new Exception("Configuración format de variable no establecida.");
                                    var.Format = context.Eval(setting.Attributes["value"]).StringValue;
                                    break;
                                case "dkli-var-setting-min":
                                    if (setting.Attributes.ContainsKey("value") == false)
                                        throw new Exception("Configuración min de variable no establecida.");
                                    var.Min = context.Eval(setting.Attributes["value"]).NumericValue;
                                    break;
                                case "dkli-var-setting-max":
                                    if (setting.Attributes.ContainsKey("value") == false)
                                        throw new Exception("Configuración min de variable no establecida.");
                                    var.Max = context.Eval(setting.Attributes["value"]).NumericValue;
                                    break;
                                case "dkli-var-setting-round":
                                    if (setting.Attributes.ContainsKey("value") == false)
                                        throw new Exception("Configuración min de variable no establecida.");
                                    // Convert.ToInt32 rounds the decimal to the nearest integer,
                                    // with halves going to the even one. So 2.5 gives 2 decimals
                                    // and 2.6 gives 3.
                                    var.RoundDecs = Convert.ToInt32(context.Eval(setting.Attributes["value"]).NumericValue);
                                    break;
                                default:
                                    throw new Exception("Elemento '" + setting.Name + "' no permitido en el cuerpo de una declaración");
                            }
                        }
                        else
                        {
                            throw new Exception("Elemento no válido en el cuerpo de una declaración de variable.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Configuración de variable incorrecta, revise la sintaxis.", ex);
            }
        }
        public static Variable CreateVar(ContextBlock context, string name, object val)
        {
            bool isReference = false;
            if (name.IndexOf('&') == 0)
            {
                isReference = true;
                name = name.Substring(1);
            }
            Variable ttVar = new Variable();
            ttVar.Name = name;
            ttVar.IsReference = isReference; //referencias a objetos puros
            if (val == null)
            {
                ttVar.Null();
            }
            else
            {
                if (val is string)
                {
                    ttVar.StringValue = val.ToString();
                }
                else
                {
                    try
                    {
                        ttVar.NumericValue = Convert.ToDecimal(val);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("No se puede realizar una conversión de tipo.", ex);
                    }
                }
            }
            // The @ prefix alone decides between global and local storage.
            if (ttVar.Name.IndexOf('@') == 0)
                context.GlobalVars[ttVar.Name] = ttVar;
            else
                context.Variables[ttVar.Name] = ttVar;
            // References are also registered through SetObjectVar under the stripped name.
            if (ttVar.IsReference)
            {
                context.SetObjectVar(ttVar.Name);
            }

            return ttVar;
        }
        /// <summary>
        /// Evaluates expression and stores the result under name, in GlobalVars when the name
        /// starts with @ and in Variables otherwise. References accept only a number or null, and
        /// null is stored as 0.
        /// </summary>
        public static Variable CreateVar(ContextBlock context, string name, string expression, bool reference)
        {
            // The Variable constructor throws when the evaluation returned an error, so a failed
            // expression leaves the old variable in place.
            Variable ttVar = new Variable(context.Eval(expression));
            ttVar.Name = name;
            ttVar.IsReference = reference;
            if (reference && ttVar.Type != DataTypes.Numeric && !ttVar.IsNull)
                throw new Exception("No se puede asignar un valor no numérico a una variable de referencia");
            if (reference && ttVar.IsNull)
            {
                ttVar.NumericValue = 0;
            }
            if (ttVar.Name.IndexOf('@') == 0)
            {
                // A value assignment onto an existing variable whose type is neither Error nor
                // Null must keep the same type, and the old entry must not be a reference. For
                // example, x holding 5 then assigned "a" throws. Settings are inherited from any
                // existing entry, including Null or Error ones, while reference assignments skip
                // both the checks and the inheritance.
                if (reference == false)
                {
                    if (context.GlobalVars.ContainsKey(ttVar.Name))
                    {
                        if (context.GlobalVars[ttVar.Name].Type != DataTypes.Error && context.GlobalVars[ttVar.Name].Type != DataTypes.Null)
                        {
                            if (context.GlobalVars[ttVar.Name].Type != ttVar.Type)
                                throw new Exception("La variable '" + ttVar.Name + "' ya fué inicializada con un tipo diferente al de la asignación");
                            if (context.GlobalVars[ttVar.Name].IsReference == true && reference == false)
                                throw new Exception("La variable '" + ttVar.Name + "' es una referencia y se está intentando asignar como tipo valor");
                            if (context.GlobalVars[ttVar.Name].IsReference == false & reference == true)
                                throw new Exception("La variable '" + ttVar.Name + "' es un tipo valor y se está intentando asignar como referencia");
                        }
                        // heredar configuración de la variable existente
                        copyVarSettings(context.GlobalVars[ttVar.Name], ttVar);
                    }
                }
                // The new Variable object replaces the old entry rather than updating it, so code
                // holding the previous object keeps seeing the old value.
                context.GlobalVars[ttVar.Name] = ttVar;
            }
            else
            {
                // Locals follow the same checks and inheritance as globals above.
                if (reference == false)
                {
                    if (context.Variables.ContainsKey(ttVar.Name))
                    {
                        if (context.Variables[ttVar.Name].Type != DataTypes.Error && context.Variables[ttVar.Name].Type != DataTypes.Null)
                        {
                            if (context.Variables[ttVar.Name].Type != ttVar.Type)
                                throw new Exception("La variable '" + ttVar.Name + "' ya fué inicializada con un tipo diferente al de la asignación");
                            if (context.Variables[ttVar.Name].IsReference == true && reference == false)
                                throw new Exception("La variable '" + ttVar.Name + "' es una referencia y se está intentando asignar un valor");
                            if (context.Variables[ttVar.Name].IsReference == false & reference == true)
                                throw new Exception("La variable '" + ttVar.Name + "' es un tipo valor y se está intentando asignar una referencia");
                        }
                        // heredar configuración de la variable existente
                        copyVarSettings(context.Variables[ttVar.Name], ttVar);
                    }
                }
                context.Variables[ttVar.Name] = ttVar;
            }
            return ttVar;
        }


        /// <summary>
        /// Parses the args attribute into parameter names, keeping the &amp; prefix on by-reference
        /// ones: "a, &amp;b" yields a and &amp;b. Names must be identifiers separated by single
        /// commas. Each of these throws: a leading, doubled or trailing comma, two names without a
        /// comma, &amp; not followed by an identifier, any other token, or a name used twice with
        /// or without &amp;. An absent or blank attribute gives an empty set.
        /// </summary>
        public HashSet<string> FunctionArgs(Element element)
        {
            HashSet<string> result = new HashSet<string>();
            if (element.Attributes.ContainsKey("args"))
            {
                if (!string.IsNullOrWhiteSpace(element.Attributes["args"]))
                {
                    Lexer lex = new Lexer();
                    lex.Expression = element.Attributes["args"];
                    var tnodes = lex.Tokens();
                    if (tnodes == null) return result;
                    if (tnodes.Count > 0)
                    {
                        bool comma = false;
                        // comma records that the last token was a separator. A name is accepted
                        // only first in the list or right after a comma, and a comma only right
                        // after a name.
                        for (int i = 0; i < tnodes.Count; i++)
                        {
                            var curr = tnodes[i];
                            if (curr.Type == TypeOfTokens.Operador && curr.Token == "&") //by reference
                            {
                                if (comma == false && result.Count > 0)
                                    throw new Exception("Falta una coma como separador de parámetros");
                                i++;
                                if (i > tnodes.Count - 1)
                                    throw new Exception("Se esperaba un identificador después del operador &");
                                curr = tnodes[i];
                                if (curr.Type != TypeOfTokens.Identificador)
                                    throw new Exception("Expresión inválida, se esperaba un identificado");
                                if (result.Contains("&" + curr.Token) == true || result.Contains(curr.Token) == true)
                                    throw new Exception("Nombre de parámetro '" + curr.Token + "' duplicado.");
                                result.Add("&" + curr.Token);
                                comma = false;
                            }
                            else
                                if (curr.Type == TypeOfTokens.Operador && curr.Token == ",")
                            {
                                if (result.Count < 1 | comma == true)
                                    throw new Exception("Se esperaba un identificador como nombre de parámetro");
                                comma = true;
                            }
                            else
                                    if (curr.Type == TypeOfTokens.Identificador)
                            {
                                if (comma == false && result.Count > 0)
                                    throw new Exception("Falta una coma como separador de parámetros");
                                if (result.Contains("&" + curr.Token) == true || result.Contains(curr.Token) == true)
                                    throw new Exception("Nombre de parámetro '" + curr.Token + "' duplicado.");
                                result.Add(curr.Token);
                                comma = false;
                            }
                            else
                                throw new Exception("Expresión inválida, símbolo no esperado");
                        }
                        if (comma)
                            throw new Exception("Secuencia de parámetros sin completar, se esperaba un identificador");
                    }
                }
            }
            return result;
        }
        #endregion
        #region Text format proccesors
        // Cambia las marcas #<var>, #<expresión> y #<var:formato> por sus valores
        public string replaceMarks(ContextBlock context, string text)
        {
            string tmp = "";
            if (string.IsNullOrWhiteSpace(text))
                return text;
            else
                tmp = text;
            // The first pass collects the distinct contents of the marks. After each #< the text
            // up to the next > is taken and tmp is cut past it. The loop needs at least two
            // characters after #<, room for one character and the closing >. An empty mark #<>
            // ends the scan, so marks after it stay as written, and a mark ending the text is
            // collected before the loop stops.
            int ip = tmp.IndexOf("#<");
            HashSet<string> vars = new HashSet<string>();
            while (ip >= 0 && ip + 2 < tmp.Length - 1)
            {
                tmp = tmp.Substring(ip + 2);
                int jp = tmp.IndexOf(">");
                if (jp > 0)
                {
                    if (vars.Contains(tmp.Substring(0, jp)) == false)
                    {
                        vars.Add(tmp.Substring(0, jp));
                        if (jp + 1 > tmp.Length - 1)
                        {
                            break;
                        }
                        tmp = tmp.Substring(jp + 1);
                    }
                    ip = tmp.IndexOf("#<");
                }
                else
                {
                    break;
                }
            }
            // The second pass resolves each mark. Text after the first colon is the format, so
            // #<n:0.00> with n numeric 3.5 becomes 3.50 when the current culture uses a period as
            // decimal separator. Only the segment between the first and second colon is kept as
            // the format.
            foreach (var v in vars)
            {
                string strVar = v;
                string strFmt = "";
                string strValue = "";
                // A colon in the first position is not taken as a format separator.
                if (v.IndexOf(':') > 0)
                {
                    strFmt = v.Split(':')[1];
                    strVar = v.Split(':')[0];
                }
                // A mark containing + - * ( ) / or ^ is evaluated as an expression, and an error
                // from it throws out of replaceMarks. Anything else is a trimmed name, looked up
                // in GlobalVars, then Variables, then through MapVars into MapSource.Variables; an
                // unknown name becomes an empty string.
                if (strVar.IndexOfAny(new Char[] { '+', '-', '*', '(', ')', '/', '^' }) >= 0)
                    strValue = new Variable(context.Eval(strVar)).ToString(strFmt);
                else
                {
                    if (context.GlobalVars.ContainsKey(strVar.Trim()))
                        strValue = context.GlobalVars[strVar.Trim()].ToString(strFmt);
                    else
                        if (context.Variables.ContainsKey(strVar.Trim()))
                        strValue = context.Variables[strVar.Trim()].ToString(strFmt);
                    else
                    {
                        strValue = "";
                        if (context.MapVars != null)
                        {
                            if (context.MapSource != null)
                            {
                                if (context.MapVars.ContainsKey(strVar.Trim()))
                                {
                                    if (context.MapSource.Variables.ContainsKey(context.MapVars[strVar.Trim()]))
                                    {
                                        strValue = context.MapSource.Variables[context.MapVars[strVar.Trim()]].ToString(strFmt);
                                    }
                                }
                            }
                        }
                    }
                }
                // Replace swaps every occurrence of the same mark in the original text, which is
                // why the first pass keeps each distinct mark only once.
                text = text.Replace("#<" + v + ">", strValue);
            }
            return text;
        }
        #endregion
    }
    /// <summary>
    /// One entry of SwitchValueStack: the value a dkli-switch evaluated, and whether one of its
    /// cases has matched, which dkli-default reads. The parameterless constructor leaves Value
    /// null.
    /// </summary>
    public class SwitchLayer
    {
        public DataItem Value { get; set; }
        public bool CaseUsed { get; set; }
        public SwitchLayer()
        {
        }
        public SwitchLayer(DataItem v)
        {
            Value = v;
            CaseUsed = false;
        }
    }
}
