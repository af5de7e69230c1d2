/*
 * Fills a text template from a tree of SourceObject values and writes the result to a file. Build
 * reads the template and substitutes global marks. CreateReplaceMap then swaps each
 * Mark-introduced placeholder ending in '>' for a unique key and records the placeholder text.
 * ApplySourceObject walks that map: ApplyDirectives first registers defaults, then each key is
 * replaced by a property value, by child templates rendered recursively for each child object, or
 * by a property picked from a matching child. Event subscribers can inspect, change, skip or
 * extend each substitution, and GlobalMarks, Mark and TemplatePath are shared by the whole
 * recursive pass.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Caltafen
{
    /// <summary>
    /// Construye el código fuente.
    /// </summary>
    public class Processor
    {
        /// <summary>
        /// Raised before each "&lt;name&gt;" substitution; a handler may set Skip, change
        /// PropertyValue, or supply Code that is appended to the whole text.
        /// </summary>
        public event EventHandler<EventPropertySet> BeforePropertySet;
        /// <summary>
        /// Raised after the substitution with CodeBase holding the updated text; non-blank Code
        /// replaces that text when flgReplaceCodeBase is set, otherwise it is appended.
        /// </summary>
        public event EventHandler<EventPropertySet> AfterPropertySet;
        /// <summary>
        /// Raised for each child before its foreach template is rendered; Skip drops the child, a
        /// different TemplateFileName makes it load another template, and Code is added to the
        /// instance.
        /// </summary>
        public event EventHandler<EventProcessorArgs> BeforeApplyTemplate;
        /// <summary>
        /// Raised with the rendered instance in CodeBase; non-blank Code replaces the instance when
        /// flgReplaceCodeBase is set, otherwise it is appended.
        /// </summary>
        public event EventHandler<EventProcessorArgs> AfterApplyTemplate;

        /// <summary>
        /// Folder that foreach template names are combined with; it must be set before any foreach
        /// placeholder is processed.
        /// </summary>
        public string TemplatePath { get; set; }
        /// <summary>
        /// Name-to-text pairs substituted wherever Mark plus the name appears, in the main template
        /// and in every child template, before placeholders are scanned;
        /// GTUtils.sourceObjectFromDKLElement fills it from meta attributes prefixed "dklgt/".
        /// </summary>
        public Dictionary<string,string> GlobalMarks { get; set; }

        /// <summary>
        /// Marca para los reemplazos
        /// </summary>
        public char Mark { get;set; }

        /// <summary>
        /// Holds the template text while Build runs and the final output afterwards.
        /// </summary>
        public string Result { get; set; }

        public Processor(){
            GlobalMarks = new Dictionary<string, string>();
            // With '#', placeholders look like "#<title>" or start with "##"; changing Mark
            // changes every scan, directive test and global-mark lookup.
            Mark = '#';
        }

        /// <summary>
        /// Each Raise method does nothing without subscribers, and being virtual lets a subclass
        /// intercept the event.
        /// </summary>
        public virtual void RaiseBeforePropertySet(EventPropertySet e)
        {
            if (BeforePropertySet == null)
                return;
            BeforePropertySet(this, e);
        }
        public virtual void RaiseAfterPropertySet(EventPropertySet e)
        {
            if (AfterPropertySet == null)
                return;
            AfterPropertySet(this, e);
        }
        public virtual void RaiseBeforeApplyTemplate(EventProcessorArgs e)
        {
            if (BeforeApplyTemplate == null)
                return;
            BeforeApplyTemplate(this, e);
        }
        public virtual void RaiseAfterApplyTemplate(EventProcessorArgs e)
        {
            if (AfterApplyTemplate == null)
                return;
            AfterApplyTemplate(this, e);
        }

        /// <summary>
        /// Build resets this to null, then keeps the main template's placeholder map in it.
        /// </summary>
        Dictionary<string, string> CurrentMap = null;

        /// <summary>
        /// A recorded placeholder text starting with openBlock, such as "&lt;title&gt;", is a
        /// property lookup.
        /// </summary>
        const char openBlock = '<';
        const char closeBlock = '>';
        
        /// <summary>
        /// Global marks go in before the scan, so their values may themselves contain placeholders;
        /// encoding applies only to the written file, while the template is read with
        /// File.ReadAllText's own detection.
        /// </summary>
        public void Build(SourceObject sourceItem, string inFile,string outFile, Encoding encoding)
        {
            CurrentMap = null;
            Result = File.ReadAllText(inFile);
            ReplaceGlobalMarks();            
            var code = Result;
            CurrentMap = CreateReplaceMap(ref code);
            ApplySourceObject(sourceItem, CurrentMap, ref code);
            Result = code;
            File.WriteAllText(outFile, Result, encoding);
        }

        /// <summary>
        /// Turns each "default" directive in the map into a default_property on obj. The character
        /// after "default" is skipped and the final '&gt;' dropped, so "##default:title|name&gt;"
        /// gives "title|name", an alias where title falls back to the name property, and
        /// "##default:kind=table&gt;" gives the constant "table".
        /// </summary>
        private void ApplyDirectives(SourceObject obj,Dictionary<string, string> map) {
            var delete_entries = new HashSet<string>();
            foreach (var item in map) {
                try
                {
                    // Only values that start with Mark, the "##" forms, can be directives, and the
                    // word "default" is matched in any case.
                    if (item.Value.Trim().IndexOf(Mark) == 0) {
                        if (item.Value.Substring(1).ToLower().IndexOf("default") == 0) {
                            // Blanked even when its body is malformed and throws below.
                            delete_entries.Add(item.Key);
                           var d_and_value = item.Value.Substring(1).Substring(7).Trim().Substring(1);
                            d_and_value = d_and_value.Substring(0, d_and_value.Length - 1);
                            // '|' is tested first, so "a|b=c" is an alias to "b=c"; IndexOf > 0
                            // requires a non-empty name, and only the text between the first and
                            // second '|' is used.
                            if(d_and_value.IndexOf('|') > 0)
                            {
                                default_property n = new default_property();

                                n.name = d_and_value.Split('|')[0].Trim();
                                n.value = d_and_value.Split('|')[1].Trim();
                                obj.default_property_values[n.name] = n;
                            }
                            else if (d_and_value.IndexOf('=') > 0)
                            {
                                // A '=' default is a constant, and its value is kept untrimmed, so
                                // "kind= table" stores " table".
                                default_property n = new default_property();

                                n.name = d_and_value.Split('=')[0].Trim();
                                n.value = d_and_value.Split('=')[1];
                                n.is_constant = true;
                                obj.default_property_values[n.name] = n;
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            // The directive entries are blanked after the scan, and ApplySourceObject's whitespace
            // branch then erases their placeholders from the code.
            foreach (var key in delete_entries)
                map[key] = "";
        }

        /// <summary>
        /// Replaces each key of map in code according to its recorded placeholder text, reading
        /// values from source, and recurses for child templates with each child as source. A key
        /// whose property isn't found, whose event is skipped, or whose "##" form is not recognized
        /// stays in code as its %guid% text.
        /// </summary>
        public void ApplySourceObject(SourceObject source, Dictionary<string, string> map, ref string code)
        {
            // This must run first, because the "<name>" lookups below rely on the defaults it
            // registers on source.
            ApplyDirectives(source, map);

            foreach (KeyValuePair<string, string> pair in map)
            {
                // Blank values come from ApplyDirectives, so directive placeholders vanish from
                // the output.
                if (string.IsNullOrWhiteSpace(pair.Value))
                {
                    code = code.Replace(pair.Key, "");
                    continue;
                }

                if (pair.Value[0] == openBlock)
                {
                    var sot = source;
                    // Strips the enclosing '<' and '>', so "<title>" gives "title".
                    var nom = pair.Value.Substring(1, pair.Value.Length - 2);
                    string value = null;
                    bool IsAscend = false;
                    // Each leading '!' moves one level up the Parent chain, so "!!title" reads
                    // title from the grandparent; at the root the loop stops and leaves any
                    // further '!' in the name.
                    while (nom.Trim().IndexOf('!') == 0)
                    {
                        nom = nom.Substring(1);
                        IsAscend = true;
                        if (sot.Parent==null){                            
                            break;
                        }
                        sot = sot.Parent;
                    }
                    // antes de cambiar a la propiedad por default asegurarse de que IsAscend sea falso
                    if (sot.Properties.ContainsKey(nom)) value = sot.Properties[nom];
                    else if (IsAscend == false)
                        if (sot.default_property_values.ContainsKey(nom))
                        {
                             // A constant default supplies its own text, while an alias reads the
                             // named property of the same object and yields nothing if that
                             // property is absent; with default title|name and name=Orders,
                             // "<title>" gives Orders.
                             if (sot.default_property_values[nom].is_constant) value = sot.default_property_values[nom].value;
                            else
                                if (sot.Properties.ContainsKey(sot.default_property_values[nom].value))
                                value = sot.Properties[sot.default_property_values[nom].value];
                        }
                    // When no value is found, the key stays in the code.
                    if (value != null)
                    {
                        EventPropertySet eventPropertySet = new EventPropertySet();
                        eventPropertySet.Current = sot;
                        eventPropertySet.PropertyName = nom;
                        eventPropertySet.PropertyValue = value;
                        eventPropertySet.CodeBase = null;

                        RaiseBeforePropertySet(eventPropertySet);

                        // A skipped property leaves its key unreplaced in the code.
                        if (eventPropertySet.Skip)
                            continue;

                        // Code from the before handler is appended to the end of the whole text,
                        // not inserted at the placeholder.
                        if (!string.IsNullOrWhiteSpace(eventPropertySet.Code))
                            code = code + eventPropertySet.Code;

                        // The handler's PropertyValue, possibly changed by it, is what gets
                        // inserted.
                        code = code.Replace(pair.Key, eventPropertySet.PropertyValue);
                        eventPropertySet.CodeBase = code;
                        eventPropertySet.flgReplaceCodeBase = false;

                        RaiseAfterPropertySet(eventPropertySet);

                        if (!string.IsNullOrWhiteSpace(eventPropertySet.Code))
                            if (eventPropertySet.flgReplaceCodeBase)
                                code = eventPropertySet.Code;
                            else
                                code = code + eventPropertySet.Code;
                    }
                }
                else if (pair.Value[0] == Mark)
                {
                    // The keyword is matched in any case, and the Substring below drops Mark,
                    // "foreach", one separator and the trailing '>', so "##foreach row.tpl>"
                    // yields "row.tpl".
                    if (pair.Value.ToLower().IndexOf(Mark + "foreach") >= 0)
                    {
                        var plantillas_params = pair.Value.Substring("foreach".Length + 2, pair.Value.Length - "foreach".Length - 3).Split(':');
                        string plantilla = null;
                        string codePlantilla = null;
                        string codeTmp = null;
                        // With one part, a single template serves every child; with two parts,
                        // "pattern:prop", each child picks its template by putting its prop value
                        // in place of '*'. Any other count leaves the key in place.
                        switch (plantillas_params.Length)
                        {
                            case 1:
                                plantilla = Path.Combine(TemplatePath, plantillas_params[0].Trim());
                                codePlantilla = File.ReadAllText(plantilla);
                                codeTmp = null;
                                // Each child in source.Objects renders the template with itself as
                                // source, recursing through ApplySourceObject.
                                foreach(var ps in source.Objects)
                                {
                                    var codeInstancia = codePlantilla;
                                    EventProcessorArgs eventProcessorArgs = new EventProcessorArgs();
                                    eventProcessorArgs.Current = ps.Value;
                                    eventProcessorArgs.Skip = false;
                                    eventProcessorArgs.TemplateFileName = plantillas_params[0].Trim();
                                    eventProcessorArgs.CodeBase = null;
                                    RaiseBeforeApplyTemplate(eventProcessorArgs);

                                    if (!(string.IsNullOrWhiteSpace(eventProcessorArgs.Code)))
                                        codeInstancia += eventProcessorArgs.Code;

                                    if (!eventProcessorArgs.Skip)
                                    {
                                        // A handler that renames the template makes this child
                                        // load that file from TemplatePath instead.
                                        if (eventProcessorArgs.TemplateFileName != plantillas_params[0].Trim())
                                            codeInstancia = File.ReadAllText(
                                                Path.Combine(TemplatePath, eventProcessorArgs.TemplateFileName)
                                                );

                                        // Each instance gets its own global-mark pass and
                                        // placeholder map, because keys from the parent map don't
                                        // exist in the fresh template text.
                                        ReplaceGlobalMarks(ref codeInstancia);
                                        var childMap = CreateReplaceMap(ref codeInstancia);

                                        ApplySourceObject(ps.Value, childMap, ref codeInstancia);

                                        // New arguments are built, so changes the before handler
                                        // made don't carry into the after event.
                                        eventProcessorArgs = new EventProcessorArgs();
                                        eventProcessorArgs.Current = ps.Value;
                                        eventProcessorArgs.Skip = false;
                                        eventProcessorArgs.TemplateFileName = plantillas_params[0].Trim();
                                        eventProcessorArgs.flgReplaceCodeBase = false;
                                        eventProcessorArgs.CodeBase = codeInstancia;

                                        RaiseAfterApplyTemplate(eventProcessorArgs);

                                        if (!string.IsNullOrWhiteSpace(eventProcessorArgs.Code))
                                            if (eventProcessorArgs.flgReplaceCodeBase)
                                                codeInstancia = eventProcessorArgs.Code;
                                            else
                                                codeInstancia += eventProcessorArgs.Code;
                                        // codeTmp starts null, so two rendered children give
                                        // "\r\n" + first + "\r\n" + second.
                                        codeTmp = codeTmp + "\r\n" + codeInstancia;
                                    }
                                }
                                // If no child was rendered codeTmp is still null, and
                                // String.Replace with a null new value removes the key.
                                code = code.Replace(pair.Key, codeTmp);
                                break;
                            case 2:
                                codeTmp = null;
                                foreach (var ps in source.Objects)
                                {
                                    // Children without the selector property, or whose resolved
                                    // template file doesn't exist, are passed over; "##foreach
                                    // tpl_*.txt:kind>" with kind=grid reads tpl_grid.txt.
                                    if (ps.Value.Properties.ContainsKey(plantillas_params[1]))
                                    {
                                        plantilla = Path.Combine(TemplatePath, plantillas_params[0].Trim().Replace("*",ps.Value.Properties[plantillas_params[1]]));
                                        if (File.Exists(plantilla))
                                        {
                                            EventProcessorArgs eventProcessorArgs = new EventProcessorArgs();
                                            eventProcessorArgs.Current = ps.Value;
                                            eventProcessorArgs.Skip = false;
                                            eventProcessorArgs.TemplateFileName = Path.GetFileName(plantilla);
                                            eventProcessorArgs.CodeBase = null;

                                            RaiseBeforeApplyTemplate(eventProcessorArgs);

                                            if (!eventProcessorArgs.Skip)
                                            {
                                                // A different TemplateFileName from the handler is
                                                // combined with TemplatePath and read in place of
                                                // the resolved file.
                                                if (eventProcessorArgs.TemplateFileName != Path.GetFileName(plantilla))
                                                    plantilla = Path.Combine(TemplatePath, eventProcessorArgs.TemplateFileName);
                                                codePlantilla = File.ReadAllText(plantilla);
                                                var codeInstancia = codePlantilla;
                                                // The handler's Code is added before global marks
                                                // and placeholders are processed, so marks inside
                                                // that Code are substituted too.
                                                if (!string.IsNullOrWhiteSpace(eventProcessorArgs.Code))
                                                    codeInstancia += eventProcessorArgs.Code;

                                                ReplaceGlobalMarks(ref codeInstancia);
                                                var childMap = CreateReplaceMap(ref codeInstancia);

                                                ApplySourceObject(ps.Value, childMap, ref codeInstancia);

                                                eventProcessorArgs = new EventProcessorArgs();
                                                eventProcessorArgs.Current = ps.Value;
                                                eventProcessorArgs.Skip = false;
                                                eventProcessorArgs.TemplateFileName = Path.GetFileName(plantilla);
                                                eventProcessorArgs.flgReplaceCodeBase = false;
                                                eventProcessorArgs.CodeBase = codeInstancia;
                                                RaiseAfterApplyTemplate(eventProcessorArgs);

                                                if (!string.IsNullOrWhiteSpace(eventProcessorArgs.Code))
                                                    if (eventProcessorArgs.flgReplaceCodeBase)
                                                        codeInstancia = eventProcessorArgs.Code;
                                                    else
                                                        codeInstancia += eventProcessorArgs.Code;

                                                codeTmp = codeTmp + "\r\n" + codeInstancia;

                                            }
                                        }
                                    }
                                }
                                code = code.Replace(pair.Key, codeTmp);
                                break;
                        }


                    }
                    else if (pair.Value.ToLower().IndexOf(Mark + "first") >= 0)
                    {
                        // Drops Mark, "first", one separator and the trailing '>', so "##first
                        // kind|main|title>" gives "kind|main|title".
                        string text = pair.Value.Substring("first".Length + 2, pair.Value.Length - "first".Length - 3);
                        var sp = text.Split('|');
                        var txt = "";
                        if (source.Objects != null)
                        {
                            foreach (var item in source.Objects)
                            {
                                // Three parts prop|value|result take result from children whose
                                // prop equals value. Four parts add a leading element name
                                // compared with "@@_name", where "*" matches any. Each match
                                // overwrites txt, so the last matching child in enumeration order
                                // wins, and no match or another part count gives an empty text.
                                switch (sp.Length)
                                {
                                    case 3:
                                        if (item.Value.Properties.ContainsKey(sp[0]))
                                            if (item.Value.Properties[sp[0]] == sp[1])
                                            {
                                                if (item.Value.Properties.ContainsKey(sp[2])) txt = item.Value.Properties[sp[2]];
                                            }
                                        break;
                                    case 4:
                                        if (item.Value.Properties.ContainsKey("@@_name"))
                                        {
                                            if (item.Value.Properties["@@_name"] == sp[0] || sp[0] == "*")
                                            {
                                                if (item.Value.Properties.ContainsKey(sp[1]))
                                                    if (item.Value.Properties[sp[1]] == sp[2])
                                                    {
                                                        if (item.Value.Properties.ContainsKey(sp[3])) txt = item.Value.Properties[sp[3]];
                                                    }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        // When nothing matched, the key is replaced by an empty string.
                        code = code.Replace(pair.Key, txt);
                    }
                }
            }
        }

        /// <summary>
        /// Scans text for Mark followed by Mark or '&lt;', cuts everything from that Mark through
        /// the next '&gt;', and puts a unique "%guid%" key in its place, mapping the key to the cut
        /// text without its leading Mark. For example, "Hi #&lt;name&gt;!" becomes "Hi %key%!" with
        /// key mapped to "&lt;name&gt;", and the caller's string is replaced through ref.
        /// </summary>
        private Dictionary<string, string> CreateReplaceMap(ref string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();

            for (var i = 0; i < text.Length; i++)
            {
                // A Mark in the last position can't start a placeholder.
                if (text[i] == Mark && (i < (text.Length - 1)))
                {
                    if ((text[i + 1] == Mark) || (text[i + 1] == '<'))
                    {
                        var j = 1;
                        // The key is 32 hex digits between two '%', which makes it unlikely to
                        // match template text, so later Replace calls hit only this placeholder.
                        var key = "%" + Guid.NewGuid().ToString("N") + "%";
                        string value = null;
                        while (i + j < text.Length && text[i + j] != '>') j++;
                        // With no '>' left, the rest of the text holds no more placeholders.
                        if (i + j >= text.Length) break;
                        value = text.Substring(i + 1, j);
                        text = text.Substring(0, i) + key + text.Substring(j + i + 1);
                        map.Add(key, value);
                        // Skips past the inserted key; with the loop's i++, scanning resumes just
                        // after it.
                        i += (key.Length - 1);
                    }
                }
            }
            return map;
        }
        /// <summary>
        /// Applies global marks to Result in place, and Build calls it right after reading the
        /// template.
        /// </summary>
        public void ReplaceGlobalMarks()
        {
            var code = Result;
            ReplaceGlobalMarks(ref code);
            Result = code;
        }
        /// <summary>
        /// Mark plus each name is replaced as plain text wherever it occurs, even inside a longer
        /// word, so with ns=App both "#ns" and "#nsx" change, into "App" and "Appx".
        /// </summary>
        public void ReplaceGlobalMarks(ref string code)
        {
            foreach (var item in GlobalMarks)
                code = code.Replace(Mark + item.Key, item.Value);
        }
    }
}
