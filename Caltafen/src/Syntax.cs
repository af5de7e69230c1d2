/*
 * Turns lexer tokens into document nodes for a brace-and-parenthesis markup language. Load or
 * LoadFile fills Tokens, and GetNodes walks them with the cursor idx to build elements, text and
 * CDATA nodes. Along the way it handles "#" directives: def, redef, set, path, pattern and
 * include, plus operators that switch the Perform flag. Each braced block is parsed by a child
 * Syntax over the tokens between the braces. The child inherits definitions, patterns, paths and
 * Perform, and hands back its line count and Perform. An include parses another file in a child
 * whose nodes are spliced in and whose definitions, patterns and leftover sets flow back. Search
 * paths are also shared through the static Document.Paths, and every include attempt is logged in
 * Program.settings.Includes.
 */
using Caltafen.MetaData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime;
namespace Caltafen
{
    class Syntax
    {
        static public string URL_Headers = "https://dev.example/dkl/headers/";
        /// <summary>
        /// Token list the cursor idx walks; set by Load, or by a parent parser to the tokens
        /// between a pair of braces.
        /// </summary>
        internal IList<TokenNode> Tokens { get; set; }
        /// <summary>
        /// Definitions keyed by identifier: a plain #def maps a name to text, while a #def with an
        /// argument list also holds positional attribute names and defaults and is marked
        /// onlyElementName.
        /// </summary>
        public Dictionary<string,sentence_def> defines { get; set; }
        
        /// <summary>
        /// Pending #set variables; null until the first #set or include, and emptied each time an
        /// element takes them as meta-attributes.
        /// </summary>
        public Dictionary<string, string> sets { get; set; }
        /// <summary>
        /// True only for parsers of a braced block's content: there a string can become a text node
        /// and "!" or "$" starts CDATA, while at top level a string always names an element and
        /// those operators raise 100.
        /// </summary>
        internal bool EsContenidoElemento { get; set; }



        /// <summary>
        /// Search directories filled by #path and inherited through CopyPaths; relative() tries
        /// them after the current file's directory.
        /// </summary>
        public HashSet<string> Paths { get { return _directorios;} }

        /// <summary>
        /// Stamped on every element created; directives switch it, and it travels into block
        /// parsers and back out of them, so a switch inside a block still holds after the block.
        /// </summary>
        bool Perform = false;
        HashSet<string> _directorios = new HashSet<string>();

        /// <summary>
        /// El analizador sintáctico
        /// </summary>
        /// <param name="curln">Número de linea en que inicia el analizador</param>
        public Syntax(int curln) {
            // Tokens and sets stay null here; sets is created on demand by #set and include.
            defines = new Dictionary<string, sentence_def>();
            patterns = new List<Pattern>();
            // Block parsers receive the enclosing parser's current line here, so numbering
            // continues through nested blocks.
            _LineNumber = curln;
        }

        /// <summary>
        /// Cursor into Tokens; GetNodes resets it to 0, and helpers leave it on the last token they
        /// consumed so the loop's final advance steps past it.
        /// </summary>
        int idx = 0;

        /// <summary>
        /// Encoding of the last file this parser read, used by an include that names no encoding.
        /// </summary>
        System.Text.Encoding currentEncoding = Encoding.Default;


        /// <summary>
        /// Base for resolving includes beside the current file, and, by its file-name part, stamped
        /// on elements created from identifiers.
        /// </summary>
        public string FileName { get; set; }


        /// <summary>
        /// Reads as UTF-8 with include left true, so the skip settings apply to this call.
        /// </summary>
        public void LoadFile(string file) {
            LoadFile(file, Encoding.UTF8);
        }

        /// <summary>
        /// Loads and tokenizes a file. URLs are downloaded to a temporary file that is deleted
        /// after reading. Other paths containing '/' are tried as URIs, and missing files are
        /// looked up relative to the current file and then the search paths. Every attempt is
        /// recorded in Program.settings.Includes. The skip settings apply to includes only: a
        /// program's own file (include false) is always read.
        /// </summary>
        public void LoadFile(string file, System.Text.Encoding encoding, bool include = true)
        {
            // includeFile becomes the path actually read; file becomes the name stored in the
            // include record and in FileName.
            string includeFile = file;
            bool deleteFlag = false;

            // A null encoding is refused before any download or lookup takes place.
            if (encoding==null)
                throw new Exception("Debe indicar la codificación");
            // A scheme anywhere in the string counts; the download goes to a uniquely named .tmp
            // file in the temp folder, and deleteFlag marks that copy for removal once read.
            if (file.IndexOf("http://")>=0 || file.IndexOf("https://")>=0 || file.IndexOf("ftp://")>=0 || file.IndexOf("ftps://") >= 0)
            {
                includeFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
                using WebClient wc = new WebClient();
                wc.DownloadFile(file, includeFile);
                deleteFlag = true;
            }
            else if (file.IndexOf('/') >= 0)
            {
                // Only an absolute URI parses: a file URI yields its local path, while a relative
                // path containing slashes throws and is kept as given.
                try
                {
                    Uri uri = new Uri(file);
                    includeFile = uri.LocalPath;
                }
                catch (Exception)
                {
                    includeFile = file;
                }
            }
            // A path that does not exist as given goes through relative(); on success file takes
            // the resolved path, so FileName and the include record carry it.
            if (!File.Exists(includeFile))
            {
                
                try
                {
                    includeFile = relative(includeFile);
                }
                catch (Exception ex)
                {
                    // A missing include is an error only when neither skip setting is on; otherwise
                    // the lookup failure falls through to the checks below.
                    if (!include || (!Program.settings.SkipAllIncludes && !Program.settings.SkipNotFoundIncludes))
                        throw new Exception(ex.Message);
                }
                file = includeFile;
            }
            // Source is read before FileName is overwritten below, so it names the including file,
            // which agregar_include copies into the child parser beforehand.
            IncludeFile include_meta = new IncludeFile() { FullPath = includeFile, FileName = file, Line = LineNumber, Source = FileName };

            // From here on, relative lookups for nested includes start beside the file just
            // opened.
            FileName = file;
            

            // With all includes skipped an include is recorded but never read, so no tokens are
            // loaded.
            if (include && Program.settings.SkipAllIncludes)
            {

                // Founded still reports whether the resolved path exists, though nothing is read;
                // the tokens are left as they were, so a fresh child parser yields no nodes.
                include_meta.Founded = File.Exists(include_meta.FullPath);
                Program.settings.Includes.Add(include_meta);
                if (File.Exists(includeFile) & deleteFlag) File.Delete(includeFile);
            }
            else
            {
                // Under this setting a missing file is recorded as not found and nothing is
                // tokenized.
                if (Program.settings.SkipNotFoundIncludes)
                {
                    
                    if (!File.Exists(includeFile))
                    {
                        include_meta.Founded = false;
                        Program.settings.Includes.Add(include_meta);
                        return;
                    }
                }
                Program.settings.Includes.Add(include_meta);
                // The encoding decides how the bytes are decoded, UTF-8 for the one-argument
                // overload.
                string code = File.ReadAllText(includeFile, encoding);
                // A downloaded file is removed once read, also when its code fails to load.
                if (File.Exists(includeFile) & deleteFlag) File.Delete(includeFile);
                // Founded is set before Load and Loaded after it, so a lexer failure leaves a
                // record that was found but not loaded.
                include_meta.Founded = true;
                Load(code);
                include_meta.Loaded = true;
                // Kept only after a successful load, as the default for later includes that name
                // no encoding.
                currentEncoding = encoding;
            }
            

        }
        /// <summary>
        /// Resolves f first beside the current file, then in each search directory in set order.
        /// Slashes are turned into the platform's separator before the directory search.
        /// </summary>
        private string relative(string f)
        {
            // The current directory comes from FileName: with FileName "docs/main.x" and f
            // "parts/a.x", "docs/parts/a.x" is tried first. A null FileName makes Path.Combine
            // throw, which LoadFile handles like a failed lookup.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(FileName), f)))
                return Path.Combine(Path.GetDirectoryName(FileName), f);
            // Slashes become the platform separator only for the search-directory pass, after the
            // check beside the current file.
            f=f.Replace('/', Path.DirectorySeparatorChar);
            if (_directorios != null)
            {
                foreach (string p in _directorios)
                {
                    if (File.Exists(Path.Combine(p, f)))
                        return Path.Combine(p, f);
                }
            }
            // Reached when neither location has the file; LoadFile turns this into an error or,
            // under a skip setting, goes on with the unresolved path.
            throw new Exception("No se puede encontrar el archivo " +f);
        }

        /// <summary>
        /// Line ends become tokens so the parser can count lines and end directives; both quote
        /// styles and C-style escapes are accepted and C-style comments are dropped. Tokens is
        /// replaced but idx is not reset, which GetNodes does.
        /// </summary>
        public void Load(string code)
        {
            Lexer l = new Lexer(code);
            l.TratarFinLineaComoToken = true;
            l.UsarSimpleYDobleComilla = true;
            l.ExcluirComentariosTipoC = true;
            l.UsarEscapeEstiloC = true;
            Tokens = l.Tokens();
            // A null token list is the lexer's failure signal; its message, code and character
            // index go into a fatal DKLException.
            if (Tokens == null)
            {
                DKLException ex = new DKLException(l.ErrorMessage);
                ex.Fatal = true;
                ex.DKLErrorCode = l.ErrorCode;
                ex.Position = l.CharIndex;
                throw ex;
            }
        }


        /// <summary>
        /// Maps each parser error id to a fatal DKLException carrying the current file and line.
        /// Every id the parser passes has a case, so callers go on as if the call never returns;
        /// ids 131 and 9999 append msg to the text.
        /// </summary>
        void Error(int id, string msg = "")
        {

            switch (id) {
                case 100: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [100] - Símbolo no esperado");
                case 101: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [101] - Se esperaba una palabra reservada 'def' o ' include'");
                case 102: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [102] - Se esperaba un identificador después de la palabra reservada 'def'");
                case 128: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [102] - Se esperaba un identificador después de la palabra reservada 'redef'");
                case 103: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [103] - Se esperaba después de la palabra reservada 'include' una cadena con el URI del archivo a incluir");
                case 104: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba el identificador de codificación 'UTF7', 'UTF8', 'UTF32', 'UNICODE', 'ASCII' o 'INDIANUNICODE'");
                case 105: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Instrucción 'def' sin completar");
                case 129: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Instrucción 'redef' sin completar");
                case 106: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Instrucción 'def' mal formada");
                case 107: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba símbolo de cierre de lista de argumentos delimitados");
                case 108: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Símbolo inválido, la definición de orden de argumentos debe ser expresada como secuencias delimitadas de cadenas o identificadores");
                case 109: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Definición de elemento incompleta, falta: (), declaración de atributos o elementos hijo");
                case 110: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - No se encontró el símbolo de cierre de la expresión o bloque de definición");
                case 111: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se ha indicado una lista de valores de atributos por orden, pero no hay una definición del elemento");
                case 112: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 113: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 114: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Los valores de atributos deben indicarse entre comillas dobles o simples");
                case 115: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba el nombre de un atributo");
                case 116: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba el signo = para la expresión de asignación de valor a un atributo");
                case 117: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba el valor entre comillas (simples o dobles) de un atributo");
                case 118: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba un identificador para el patrón de sintaxis");
                case 119: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - No se ha definido el identificador para el patrón de sintaxis");
                case 120: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba una cadena entre comillas (simples o dobles) de un patrón de sintaxis");
                case 121: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Secuencia de patrón inválida");
                case 122: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - El identificador no está definido, use una sentencia #def para asignarle un valor");
                case 123: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - El identificador está definido para Elementos y lo ha intentado usar como valor de atributo");
                case 124: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - El identificador que está intentando modificar no ha sido declarado previamente con una sentencia #def");
                case 125: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba una cadena en la forma \"identificador\" como primer elemento después de la palabra reservada #set");
                case 126: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Instrucción #set mal formada, se esperaba una cadena como valor para el identificador");
                case 127: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - Se esperaba una cadena en la forma \"valor\" como segundo elemento después de la palabra reservada #set");
                case 130: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - se esperaba una cadena que indique el nombre de la plantilla a usar.");
                case 131: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - " + msg);
                case 9999: throw new DKLException(id, LineNumber, true, "Error de sintaxis [" + FileName + "] [" + id + "] - " + msg);
            }
        }

        /// <summary>
        /// Advances past consecutive line-end tokens, each raising the line count through
        /// obtenerSiguiente, and stops on the first other token or at the end.
        /// </summary>
        void IgnoreEOL()
        {
            if (actualToken() == null) return;
            while (actualToken().Token == EOL && actualToken().Type == TypeOfTokens.Operador)
            {
                obtenerSiguiente();
                if (actualToken() == null)
                    return;
            }
        }

        /// <summary>
        /// Patterns in declaration order; checkPatterns tries them in that order, so the first
        /// match wins. They are passed down to block and include parsers and taken back from
        /// includes.
        /// </summary>
        public List<Pattern> patterns { get; set; }

        /// <summary>
        /// Handles #pattern followed by an identifier and a string. The identifier must already be
        /// a #def, because a match builds its element from that definition. The cursor is left on
        /// the string for GetNodes to step past.
        /// </summary>
        void agregarPatron()
        {

            // Each check throws through Error, so the dereference that follows runs only on a
            // token of the expected kind.
            if (actualToken() == null) Error(118);
            if (actualToken().Type != TypeOfTokens.Identificador) Error(118);
            string id = actualToken().Token;
            if (!defines.ContainsKey(id)) Error(119);
            obtenerSiguiente();
            if (actualToken() == null) Error(120);
            if (actualToken().Type != TypeOfTokens.Cadena) Error(120);
            // Any failure while building the Pattern from the string is reported as error 121,
            // with the original exception kept as inner.
            try
            {
                Pattern p = new Pattern(actualToken().Token);
                p.Id = id;

                if (patterns == null) patterns = new List<Pattern>();
                patterns.Add(p);
            }catch(Exception ex) { throw new DKLException(121, actualToken().Position, true, ex.Message, ex); }
        }

        /// <summary>
        /// Obtener los nodos
        /// </summary>
        public List<IChild> GetNodes()
        {
            List<IChild> nodes = new List<IChild>();
            // Each call restarts at the first token; definitions, patterns and sets left from an
            // earlier call stay in place.
            idx = 0;
            while (actualToken()!=null)
            {
                //Ignorar por ahora los caracteres fin de linea
                IgnoreEOL();
                // Trailing line ends finish the parse here.
                if (actualToken() == null)
                {                    
                    break;
                }
                if (actualToken().Type==TypeOfTokens.Operador)
                {
                    if (actualToken().Token=="#")
                    {
                        // "#" must be followed by another token, which becomes current and selects
                        // the directive.
                        if (verSiguiente(1) == null) Error(101);
                        obtenerSiguiente();
                        if (actualToken().Type==TypeOfTokens.Operador)
                        {
                            switch (actualToken().Token)
                            {
                                // A second "#" toggles Perform, "!" turns it on and "$" turns it
                                // off; any other operator after "#" is accepted and changes
                                // nothing.
                                case "#": Perform = !Perform; break;
                                case "!":
                                    if (!Perform) Perform = true;
                                    break;
                                case "$":
                                    if (Perform) Perform = false;
                                    break;
                            }
                        }
                        else if (actualToken().Type==TypeOfTokens.Identificador)
                        {
                            switch (actualToken().Token)
                            {
                                // Each handler is entered with the cursor on its first argument
                                // and leaves it on its last consumed token; the advance at the end
                                // of the loop then moves past it.
                                case "def":
                                    if(defines==null)
                                        defines = new Dictionary<string, sentence_def>();
                                    obtenerSiguiente();
                                    agregar_define();
                                    break;
                                case "set":
                                    if (sets == null)
                                        sets = new Dictionary<string, string>();
                                    obtenerSiguiente();
                                    establecer_set();
                                    break;
                                case "path":
                                    obtenerSiguiente();
                                    establecer_path();
                                    break;
                                case "redef":
                                    obtenerSiguiente();
                                    establecer_define();
                                    break;
                                case "include":
                                    obtenerSiguiente();
                                    // Nodes parsed from the included file are spliced in here, as
                                    // if written in place.
                                    nodes.AddRange(agregar_include());
                                    break;
                                case "pattern":
                                    obtenerSiguiente();
                                    agregarPatron();
                                    break;
                                // "default" changes nothing; the tokens after it are parsed as
                                // ordinary content.
                                case "default":
                                    break;
                                default:
                                    Error(101);
                                    break;
                            }
                        }
                        else
                            Error(101);
                        
                    }
                    else if ((actualToken().Token == "!" || actualToken().Token == "$") && EsContenidoElemento )
                    {
                        // "$" yields a CDATA node flagged NoBlock and "!" one without the flag;
                        // either needs a string right after it.
                        nodes.Add(crearCDATA(actualToken().Token == "$"));
                    }else
                        Error(100);

                }
                else if (actualToken().Type==TypeOfTokens.Identificador) {
                    // Patterns are tried first on the rest of the line; with no match the cursor
                    // is back on the identifier and it starts a regular element.
                    Element nuevo = checkPatterns();
                    string f = "";
                    // Only the file-name part is stamped, so "docs/main.x" gives "main.x".
                    if (!string.IsNullOrWhiteSpace(FileName))
                    {
                        f = Path.GetFileName(FileName);
                    }
                    if (nuevo != null) {
                        nuevo.LineNumber = LineNumber;
                        nuevo.File = f;
                        nodes.Add(nuevo); 
                    }
                    else {
                        nuevo = crearElemento();
                        nuevo.LineNumber = LineNumber;
                        nuevo.File = f;
                        nodes.Add(nuevo); 
                    }
                } else if (actualToken().Type==TypeOfTokens.Cadena) {
                    // Inside a block a string is text unless the next token that is not a line end
                    // opens attributes or a block: "p" ( ... ) is an element, while "hello"
                    // followed by a line end and another string is text.
                    if (!EsContenidoElemento) nodes.Add(crearElemento());
                    else
                    {
                        var t =verSiguienteNoEOL();
                        if(t==null)
                        {
                            TextChild tc = new TextChild();
                            tc.SourceCodePosition = actualToken().Position;
                            tc.Text = actualToken().Token;
                            if(!string.IsNullOrWhiteSpace(tc.Text))
                                _LineNumber += tc.Text.Split('\n').Length-1;
                            nodes.Add(tc);
                        }                        
                        else
                        {
                            if (t.Type==TypeOfTokens.Operador && (t.Token=="(" || t.Token=="{"))
                            {
                                nodes.Add(crearElemento());
                            }
                            else
                            {
                                TextChild tc = new TextChild();
                                tc.SourceCodePosition = actualToken().Position;
                                tc.Text = actualToken().Token;
                                if (!string.IsNullOrWhiteSpace(tc.Text))
                                    _LineNumber += tc.Text.Split('\n').Length - 1;
                                nodes.Add(tc);
                            }
                        }
                    }

                }
                else
                {
                    Error(100);
                }
                // Steps past the last token the branch consumed; a line end crossed here is
                // counted as well.
                obtenerSiguiente();
            }
            return nodes;
        }

        /// <summary>
        /// Collects the tokens from the cursor up to, not including, the next line end or "{",
        /// leaving the cursor on that stop token or at the end, so a pattern only sees the rest of
        /// one line.
        /// </summary>
        List<TokenNode> currentLine() {
            List<TokenNode> l = new List<TokenNode>();
            while (actualToken()!=null)
            {
                if (actualToken().Type==TypeOfTokens.Operador && actualToken().Token==EOL) break;
                if (actualToken().Type == TypeOfTokens.Operador && actualToken().Token == "{") break;
                l.Add(actualToken());
                obtenerSiguiente();
            }
            return l;
        }

        /// <summary>
        /// Recuperar un token que vaya en vez de definición de elemento o texto en una expresión
        /// <example>
        /// <code>
        /// li = iterable si element
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>Nulo si no está en el patrón</returns>
        Element checkPatterns()
        {
            try
            {
                // The start index is kept so a failed match puts the cursor back on the
                // identifier; on a match it becomes the element's source position.
                int p = idx;
                List<TokenNode> currLine = currentLine();
                foreach (Pattern pat in patterns) {
                    // Each pattern gets the current definitions before Eval; a non-null result
                    // maps attribute names to their matched values.
                    pat.defines = defines;
                    Dictionary<string, string> result = pat.Eval(currLine);
                    if (result != null)
                    {
                       return  crearElementoXPatron(pat.Id, result, p, defines[pat.Id]);
                    }

                }
                idx = p;
            }catch(DKLException ex) { throw ex; }
            catch (Exception ex) { Error(9999, ex.Message); }
            return null;
        }

        /// <summary>
        /// Builds an element for a matched pattern. The name is the text of the pattern's
        /// definition; pending sets, Perform and defaults are applied, then the matched attributes.
        /// The cursor is on the line end or "{" where currentLine stopped.
        /// </summary>
        Element crearElementoXPatron(string name, Dictionary<string,string> d, int position, sentence_def def)
        {
            Element nodo = Document.NewElementTyped(defines[name].text);
            add_variables(nodo);
            nodo.Perform = Perform;
            nodo.SourceCodePosition = position;
            nodo.Name = defines[name].text;
            TokenNode sig = null;
            setDefaults(nodo, def);
            // Applied after setDefaults, so a matched value overrides a default of the same name;
            // a name that is a non-element define is replaced by its text.
            foreach (KeyValuePair<string,string> pair in d) {
                string name_att = pair.Key;
                if (defines.ContainsKey(name_att))
                    if (!defines[name_att].onlyElementName)
                        name_att = defines[name_att].text;
                nodo.Attributes[name_att] = pair.Value;
            }
            //Procesar como si no fuera un patrón
            if(actualToken()==null) return nodo;
            //comprobar fin de linea
            if(actualToken().Type==TypeOfTokens.Operador)
                if(actualToken().Token==EOL)
                {
                    // A block may open on a later line: line ends are skipped only when the next
                    // other token is "{"; otherwise the element ends and GetNodes steps past the
                    // line end.
                    sig = verSiguienteNoEOL();
                    if (sig != null)
                        if (sig.Token == "{" && sig.Type == TypeOfTokens.Operador)
                        {
                            IgnoreEOL();
                        }
                        else
                            return nodo;
                }
            //El siguiente caracter es llave abierto?
            if (actualToken().Token=="{")
            {
                // The block is parsed by a child parser that starts at this line and sees this
                // parser's definitions, patterns, paths and Perform. Its final line count and
                // Perform come back, and the cursor moves to the matching "}"; new #def names made
                // inside the block are not copied back.
                Syntax s = new Syntax(LineNumber);
                s.FileName = FileName;
                s.Perform = Perform;
                int nextpos=idx;
                // entreSimbolos needs the cursor on the opening "{", which the checks above
                // ensure.
                s.Tokens = entreSimbolos(Tokens, idx, out nextpos, new TokenNode("{", TypeOfTokens.Operador), new TokenNode("}", TypeOfTokens.Operador));
                s.EsContenidoElemento = true;
                CopyDefines(defines, s.defines);
                CopyPatterns(patterns, s.patterns);
                CopyPaths(Paths, s.Paths);
                nodo.Childs.AddRange(s.GetNodes());
                Perform = s.Perform;
                _LineNumber = s.LineNumber;
                idx = nextpos;
            }
            return nodo;
        }

        /// <summary>
        /// The cursor is on "!" or "$"; the string after it becomes the data and stays current.
        /// Error 100 is raised if there is no token after it or the token is not a string.
        /// </summary>
        CDataChild crearCDATA(bool flag)
        {
            if (verSiguiente(1) == null) Error(100);
            if (verSiguiente(1).Type != TypeOfTokens.Cadena) Error(100);
            obtenerSiguiente();
            CDataChild nodo = new CDataChild();
            nodo.NoBlock = flag;
            nodo.SourceCodePosition = actualToken().Position;
            nodo.Data = actualToken().Token;            
            if (!string.IsNullOrWhiteSpace(nodo.Data))
                _LineNumber += nodo.Data.Split('\n').Length-1;
            return nodo;
        }

        /// <summary>
        /// Writes the definition's default attributes onto the element under their stored keys,
        /// whose define mapping agregarValoresDefault already applied. A null definition adds
        /// nothing. Callers run this before explicit attributes, so those override the defaults.
        /// </summary>
        void setDefaults(Element nodo, sentence_def def)
        {
            if (def != null)
            {
                if (def.defaultAttributes != null)
                {
                    foreach (var att in def.defaultAttributes)
                    {
                        string nombreAttr = att.Key;
                        if (defines.ContainsKey(att.Key))
                            if (!defines[att.Key].onlyElementName)
                                nombreAttr = defines[att.Key].text;
                        nodo.Attributes[att.Key] = att.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Moves every pending #set variable into the element's meta-attributes and empties sets,
        /// so a #set reaches only the next element created: after #set "a" "1", element X gets a=1
        /// and the element after X gets none.
        /// </summary>
        void add_variables(Element nodo) {
            if (sets != null)
            {
                foreach (var p in sets)
                    nodo.Meta_Attributes[p.Key] = p.Value;
                sets.Clear();
            }            
        }

        /// <summary>
        /// Parses an element from its name token. A string is the literal name. An identifier with
        /// a define takes the define's text as the name and its definition for positional names and
        /// defaults; otherwise the identifier is used as it stands. The name must be followed,
        /// perhaps after line ends, by "(", "{" or both, else error 109.
        /// </summary>
        Element crearElemento()
        {
            Element nodo = null;
            sentence_def def = null;
            string name;
            int sp = actualToken().Position;
            if (actualToken().Type==TypeOfTokens.Cadena)
            {
                name = actualToken().Token;
            }
            else
            {
                if (defines.ContainsKey(actualToken().Token))
                {
                    
                    def = defines[actualToken().Token];
                    name = def.text;
                }
                else
                name = actualToken().Token;
            }
           
            nodo = Document.NewElementTyped(name);
            nodo.SourceCodePosition = sp;
            nodo.Name = name;
            add_variables(nodo);
            nodo.Perform = Perform;
            setDefaults(nodo, def);
            // Moves past the name; line ends may separate it from its attributes or block.
            obtenerSiguiente();
            IgnoreEOL();
            if (actualToken()==null) Error(109);
            if (actualToken().Type!=TypeOfTokens.Operador) Error(109);
            if (actualToken().Token=="(")
            {
                // obtAtributos leaves the cursor on ")", so the block check looks past it.
                obtAtributos(nodo, def);
                //Bloque de código
                var t = verSiguienteNoEOL();
                // Only a "{" as the next token that is not a line end continues into a block, and
                // the cursor then moves onto it past any line ends; otherwise the element ends at
                // ")".
                if (t != null) if (t.Token == "{" && t.Type == TypeOfTokens.Operador) {
                        obtenerSiguiente();
                        IgnoreEOL();
                    } else return nodo;
                else
                    return nodo;
                    
                
            }

            // Reached on the token after the name when no attributes were given, or on the "{"
            // found after them; anything but "{" raises 109.
            if (actualToken().Type != TypeOfTokens.Operador) Error(109);
            if (actualToken().Token != "{") Error(109);
            //Bloque de código
            if (actualToken().Token=="{")
            {
                Syntax s = new Syntax(LineNumber);
                s.FileName = FileName;
                int nextpos = idx;
                s.Perform = Perform;
                s.Tokens = entreSimbolos(Tokens, idx, out nextpos, new TokenNode("{", TypeOfTokens.Operador), new TokenNode("}", TypeOfTokens.Operador));
                s.EsContenidoElemento = true;
                CopyDefines(defines, s.defines);
                CopyPatterns(patterns, s.patterns);
                CopyPaths(Paths, s.Paths);
                nodo.Childs.AddRange(s.GetNodes());
                // The cursor lands on the matching "}", which the caller's loop steps past; as
                // with pattern elements, the child's line count and Perform are taken back.
                idx = nextpos;
                _LineNumber = s.LineNumber;
                Perform = s.Perform;
            }
            return nodo;
        }

        /// <summary>
        /// Returns a new list without line-end operator tokens; the input list is left as it was.
        /// </summary>
        List<TokenNode> quitarEOL(List<TokenNode> l)
        {
            List<TokenNode> r = new List<TokenNode>();
            foreach(var t in l)
            {
                if(t.Type!=TypeOfTokens.Operador || t.Token!=EOL)
                {
                    r.Add(t);
                }
            }
            return r;
        }

        /// <summary>
        /// Resolves an identifier used as a value to its define's text; an undefined name raises
        /// 122 and a definition with an argument list raises 123.
        /// </summary>
        string getConst(string id)
        {
            if (!defines.ContainsKey(id))
                Error(122);
            if (defines[id].onlyElementName)
                Error(123);
            return defines[id].text;
        }

        /// <summary>
        /// Parses the parenthesized attributes at the cursor, with line ends inside dropped. An
        /// optional positional part, values separated by "," and ended by ";", fills def.args in
        /// order. Named pairs name = value follow with no separators, since any "," or ";" switches
        /// to the positional form. With args x, y, ("a", "b"; color="red") gives x=a, y=b,
        /// color=red.
        /// </summary>
        void obtAtributos(Element nodo, sentence_def def)
        {

            int idx2 = idx;
            int lastEval = 0;
            List<TokenNode> current = quitarEOL(entreSimbolos(Tokens, idx, out idx2, new TokenNode("(", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador)));
            // Empty parentheses add nothing but still move the cursor to ")".
            if (current.Count < 1) { idx = idx2; return; }
            List<TokenNode> s1 = new List<TokenNode>();
            s1.Add(new TokenNode(",", TypeOfTokens.Operador));
            s1.Add(new TokenNode(";", TypeOfTokens.Operador));
            // A lone string such as ("a") also counts as positional.
            if (existenTokens(current, s1) || current.Count==1 && current[0].Type==TypeOfTokens.Cadena)
            {
                if (def == null) Error(111);
                // lastEval gets the index of ";" or the list length, and the increment below moves
                // past it: in ("a", "b"; color="red") the ";" is at 3, so named pairs start at 4.
                List<TokenNode> s = listaDelimitada(current, 0, out lastEval, s1[0], s1[1], null);
                
                if (s.Count > def.args.Count) Error(112);
                if (s.Count == 0) Error(113);
                // The i-th value goes to the i-th name as def.args enumerates them; more values
                // than names raises 112, and a value that is an identifier is resolved by
                // getConst.
                string[] attrs = def.args.ToArray();
                for(int i =0;i<s.Count;i++)
                {
                    if (s[i].Type != TypeOfTokens.Cadena && s[i].Type != TypeOfTokens.Identificador) Error(113);
                    if (s[i].Type==TypeOfTokens.Cadena)
                        nodo.Attributes[attrs[i]] = s[i].Token;
                    else
                        nodo.Attributes[attrs[i]] = getConst(s[i].Token);
                }
                lastEval++;
            }
            // Named pairs are read as triples of name, "=" and value. A name may be a string or an
            // identifier, mapped through a non-element define; a value may be a string or a define
            // constant. A missing "=" raises 116 and a missing value 117.
            for (int i = lastEval; i < current.Count; i+=3)
            {
                string name = "";
                if (current[i].Type != TypeOfTokens.Cadena && current[i].Type != TypeOfTokens.Identificador) Error(115);
                name = current[i].Token;
                if (current[i].Type == TypeOfTokens.Identificador)
                    if (defines.ContainsKey(current[i].Token))
                        if (!defines[current[i].Token].onlyElementName)
                            name= defines[current[i].Token].text;
                if ((i + 1) > current.Count-1) Error(116);
                if (current[i+1].Type != TypeOfTokens.Operador) Error(116);
                if (current[i + 1].Token != "=") Error(116);
                if ((i + 2) > current.Count - 1) Error(117);
                if (current[i+2].Type != TypeOfTokens.Cadena && current[i + 2].Type != TypeOfTokens.Identificador) Error(117);
                if (current[i + 2].Type == TypeOfTokens.Cadena)
                    nodo.Attributes[name] = current[i + 2].Token;
                else
                    nodo.Attributes[name] = getConst(current[i + 2].Token);

            }

            // The cursor ends on the ")" found by entreSimbolos, however far the parse above got.
            idx = idx2;


        }

        /// <summary>
        /// True when any token of simbolos equals any of buscar by text and type; null lists give
        /// false.
        /// </summary>
        bool existenTokens(IList<TokenNode> simbolos, IList<TokenNode> buscar)
        {
            if (simbolos == null) return false;
            if (buscar == null) return false;
            foreach(var s in simbolos) {
                foreach(var b in buscar) if (isToken(s, b)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the tokens between the opening token at start and its matching close, keeping
        /// nested pairs, and sets end to the index of that close. For { a { b } } c from 0 the
        /// result is a { b } and end is 5; running out first raises 110.
        /// </summary>
        List<TokenNode> entreSimbolos(IList<TokenNode> tokens, int start, out int end, TokenNode apertura, TokenNode cierre) {
            int idx2 = start;
            int cuentaApertura = 0;            
            List<TokenNode> resultado = new List<TokenNode>();
            while (true)
            {
                if (idx2 > tokens.Count - 1) Error(110);
                if (isToken(tokens[idx2],apertura))
                {
                    if (cuentaApertura > 0)
                        resultado.Add(tokens[idx2]);
                    cuentaApertura++;
                }
                else if (isToken(tokens[idx2], cierre))
                {
                    cuentaApertura--;
                    if (cuentaApertura == 0)
                    {                        
                        break;
                    }
                    else
                        resultado.Add(tokens[idx2]);
                }
                else
                {
                    resultado.Add(tokens[idx2]);
                }
                idx2++;
            }
            end = idx2;
            return resultado;
        }

        /// <summary>
        /// Current line, raised by each line-end token the cursor leaves and by newlines inside
        /// text and CDATA strings, and passed between parent and block parsers.
        /// </summary>
        int _LineNumber = 1;
        

        /// <summary>
        /// A null token counts as a line end, so a directive cut off by the end of the tokens fails
        /// like one cut off by a line break.
        /// </summary>
        bool EsEOL(TokenNode t) {
            if (t == null) return true;
            else if (t.Token == EOL && t.Type == TypeOfTokens.Operador) return true;
            else return false;
        }

        /// <summary>
        /// Text of the lexer's line-end token; every line-end test compares against it together
        /// with the operator type.
        /// </summary>
        public string EOL = "\r\n";

        /// <summary>
        /// Adds the string to this parser's search paths and to the static Document list, once
        /// each; the cursor stays on the string.
        /// </summary>
        void establecer_path()
        {
            if(actualToken().Type!=TypeOfTokens.Cadena) Error(131,"Se esperaba una cadena de ruta");
            if (!Paths.Contains(actualToken().Token))
                Paths.Add(actualToken().Token);
            if (!Document.Paths.Contains(actualToken().Token))
                Document.Paths.Add(actualToken().Token);
        }

        /// <summary>
        /// Handles #set with a name string and a value string on the same line. The value is kept
        /// in sets, where a later set of the same name wins, until the next element takes it; the
        /// cursor ends on the value.
        /// </summary>
        void establecer_set()
        {
            if (actualToken().Type != TypeOfTokens.Cadena) Error(125);
            if (EsEOL(verSiguiente(1))) Error(126);
            if (verSiguiente(1).Type != TypeOfTokens.Cadena) Error(127);
            sets[actualToken().Token] = verSiguiente(1).Token;
            obtenerSiguiente();
        }

        /// <summary>
        /// Handles #redef with an identifier and a string: it replaces the text of an existing
        /// definition, raising 124 if none exists, and keeps its arguments and defaults; the cursor
        /// ends on the string.
        /// </summary>
        void establecer_define()
        {
            if (actualToken().Type != TypeOfTokens.Identificador) Error(128);
            if (EsEOL(verSiguiente(1))) Error(129);
            if (verSiguiente(1).Type == TypeOfTokens.Cadena)
            {
                if (!defines.ContainsKey(actualToken().Token)) Error(124);
                sentence_def def = defines[actualToken().Token];
                obtenerSiguiente();
                def.text = actualToken().Token;
            }
        }

        /// <summary>
        /// Handles #def in two forms. The plain form, an identifier and a string, gives a name
        /// whose text serves for element names, attribute names and values. The argument form, such
        /// as (a, b) "name" (x="1"), adds positional attribute names, the element name and optional
        /// defaults, and is marked onlyElementName, so getConst refuses it. A repeated id replaces
        /// the earlier definition.
        /// </summary>
        void agregar_define()
        {
            if (actualToken().Type!= TypeOfTokens.Identificador) Error(102);
            sentence_def def = new sentence_def();
            def.id = actualToken().Token;

            // The definition must continue on the same line.
            if (EsEOL(verSiguiente(1))) Error(105);
            if (verSiguiente(1).Type==TypeOfTokens.Cadena) {
                obtenerSiguiente();
                def.text = actualToken().Token;
                defines[def.id] = def;
            }
            else if (verSiguiente(1).Type==TypeOfTokens.Operador && verSiguiente(1).Token=="(") {
                // Moves onto "(" and then past it, skipping line ends before the first name.
                obtenerSiguiente();
                obtenerSiguiente();
                IgnoreEOL();
                int pos = idx;
                // With "," and ")" as tokens, (a, b) yields a and b, and pos lands on ")".
                List<TokenNode> s = listaDelimitada(Tokens, idx, out pos, new TokenNode(",", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador));

                def.onlyElementName = true;
                def.args = new HashSet<string>();
                foreach (TokenNode t in s) {
                    string attrname = "";
                    if (t.Type != TypeOfTokens.Cadena && t.Type != TypeOfTokens.Identificador) Error(108);
                    attrname = t.Token;
                    if (t.Type==TypeOfTokens.Identificador) { //Si es un identificador, verificar que exista, caso contrario no es válido
                        if (defines.ContainsKey(t.Token)) {
                            sentence_def d = defines[t.Token];
                            if (!d.onlyElementName) {//Si el identificador es para un nombre de elemento entonces no es válido en nombre de atributo
                                attrname = d.text;
                            }
                        }                        
                    }
                    def.args.Add(attrname);
                }
                //idx ya está sobre ")"
                idx = pos;
                // The element name must follow ")" on the same line.
                if (EsEOL(verSiguiente(1))) Error(105);
                if (obtenerSiguiente() == null) Error(105);
                if (actualToken().Type == TypeOfTokens.Cadena) {
                    def.text = actualToken().Token;
                    if (verSiguiente(1) != null) {
                        // Defaults are taken only when "(" comes right after the name; the cursor
                        // then ends on their closing ")".
                        if (verSiguiente(1).Token == "(" && verSiguiente(1).Type == TypeOfTokens.Operador) {
                            obtenerSiguiente();
                            def.onlyElementName = true;
                            List<TokenNode> cconst = new List<TokenNode>();
                            int pos2 = idx;
                            cconst = entreSimbolos(Tokens, idx, out pos2, new TokenNode("(", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador));
                            idx = pos2;
                            if (cconst != null) {
                                agregarValoresDefault(def, cconst);
                            } 
                        }
                    }

                    defines[def.id] = def;
                }
                else Error(105);
            }
            else Error(106);
        }

        /// <summary>
        /// Reads default attributes with the same triple grammar as named attributes. An identifier
        /// value is resolved by getConst when the definition is read, so a later #redef of that
        /// constant leaves the stored default unchanged.
        /// </summary>
        void agregarValoresDefault(sentence_def def, List<TokenNode> l)
        {
            
            for (int i = 0; i < l.Count; i += 3)
            {
                string name = "";
                if (l[i].Type != TypeOfTokens.Cadena && l[i].Type != TypeOfTokens.Identificador) Error(115);
                name = l[i].Token;
                if (l[i].Type == TypeOfTokens.Identificador)
                    if (defines.ContainsKey(l[i].Token))
                        if (!defines[l[i].Token].onlyElementName)
                            name = defines[l[i].Token].text;
                if ((i + 1) > l.Count - 1) Error(116);
                if (l[i + 1].Type != TypeOfTokens.Operador) Error(116);
                if (l[i + 1].Token != "=") Error(116);
                if ((i + 2) > l.Count - 1) Error(117);
                if (l[i + 2].Type != TypeOfTokens.Cadena && l[i + 2].Type != TypeOfTokens.Identificador) Error(117);
                if (l[i + 2].Type == TypeOfTokens.Cadena)
                    def.defaultAttributes[name] = l[i + 2].Token;
                else
                    def.defaultAttributes[name] = getConst(l[i + 2].Token);

            }
        }

        /// <summary>
        /// Collects the items between delimiters from start, stopping before endToken or endToken2
        /// or at the end of tokens; end gets the stop index. A delimiter where an item belongs
        /// raises 108, and so does any other token between items. Running out where an item is
        /// expected raises 107 when endToken is given; running out right after an item is accepted
        /// unless both end tokens are given. For a , b ) with "," and ")" it returns a, b and end
        /// is 3.
        /// </summary>
        List<TokenNode> listaDelimitada(IList<TokenNode> tokens, int start, out int end, TokenNode delimiter, TokenNode endToken, TokenNode endToken2 = null)
        {
            List<TokenNode> resultado = new List<TokenNode>();
            int idx2 = start;
            end = idx2;
            while (true)
            {                
                if (idx2>tokens.Count-1 && endToken!=null) Error(107);
                if (idx2 > tokens.Count - 1) {
                    break;
                }
                if (isToken(tokens[idx2], delimiter)) Error(108);
                resultado.Add(tokens[idx2]);
                idx2++;
                end = idx2;
                if (idx2 > tokens.Count - 1 && endToken != null && endToken2 != null) Error(107);
                if (idx2 > tokens.Count - 1) {
                    break;
                }
                
             

                if (endToken != null && isToken(tokens[idx2], endToken))
                {
                    break;
                }
                if (endToken2 != null && isToken(tokens[idx2], endToken2)) {
                    break;
                }

                

                // The else binds to the inner if: a delimiter after an item is consumed, and anything
                // else after it raises 108.
                if (delimiter != null) if (! isToken(tokens[idx2],delimiter)) Error(108);
                else
                {
                    idx2++;
                    end = idx2;

                }
            }
            end = idx2;
            return resultado;
        }

        

        /// <summary>
        /// Tokens match when both text and type are equal.
        /// </summary>
        bool isToken(TokenNode a, TokenNode b) {
            return a.Token == b.Token && a.Type == b.Type;
        }

        /// <summary>
        /// Adds each source path missing from target; paths already in target stay.
        /// </summary>
        public  void CopyPaths(HashSet<string> source, HashSet<string> target)
        {
            foreach (string p in source)
                if (!target.Contains(p))
                    target.Add(p);
            
        }
        /// <summary>
        /// Target becomes a copy of the source list in the same order, dropping whatever it held.
        /// </summary>
        void CopyPatterns(List<Pattern> source, List<Pattern> target)
        {
            target.Clear();
            target.AddRange(source.ToArray());
        }
        /// <summary>
        /// Source entries overwrite same-named entries in target; other target entries are kept.
        /// </summary>
        void CopyDefines(IDictionary<string, sentence_def> source, IDictionary<string, sentence_def> target) {
            foreach (var kv in source) {
                target[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Handles #include with an optional encoding keyword, a file string, and an optional WITH
        /// "template" or BUILD. A child parser inherits this parser's definitions, patterns and
        /// paths. Afterwards its definitions overwrite same-named ones here, its pattern list
        /// replaces this one, and its leftover sets merge in, so a #set at the end of the included
        /// file reaches the next element here.
        /// </summary>
        List<IChild> agregar_include() {
            Encoding encoding = currentEncoding;
            // Without an encoding keyword, currentEncoding applies: the system default until this
            // parser has read a file.
            if (actualToken().Type == TypeOfTokens.Identificador)
            {
                switch (actualToken().Token)
                {
                    case "ASCII":
                        encoding = Encoding.ASCII;
                        break;
                    case "UTF8":
                        encoding = Encoding.UTF8;
                        break;
                    case "UTF7":
                        encoding = Encoding.UTF7;
                        break;
                    case "UNICODE":
                        encoding = Encoding.Unicode;
                        break;
                    case "ENDIANUNICODE":
                        encoding = Encoding.BigEndianUnicode;
                        break;
                    case "UTF32":
                        encoding = Encoding.UTF32;
                        break;
                    default:
                        Error(104);
                        break;
                }
                obtenerSiguiente();
            }
            if (actualToken().Type != TypeOfTokens.Cadena) Error(103);
            
            string include_file = actualToken().Token;
            string template = "";
            // WITH and BUILD are matched without regard to case; the cursor ends on the template
            // string or on BUILD.
            if (verSiguiente(1) != null && verSiguiente(1).Type == TypeOfTokens.Identificador) {
                if (verSiguiente(1).Token.ToUpper() =="WITH") {
                    if (verSiguiente(2) == null || verSiguiente(2).Type != TypeOfTokens.Cadena) Error(130);
                    obtenerSiguiente();
                    obtenerSiguiente();
                    template = actualToken().Token;
                }
                else if (verSiguiente(1).Token.ToUpper() =="BUILD") {
                    obtenerSiguiente();
                    template = "@";
                }
                else {
                    Error(131, "No se reconoce '" + verSiguiente(1).Token + "'. Se esperaba una palabra reservada WITH o BUILD");
                }
            }
            // Lines in the included file are counted from 1, and this parser's own count is not
            // changed by them.
            Syntax s = new Syntax(1);
            // The child starts with this parser's FileName, so LoadFile resolves the include
            // beside the including file.
            s.FileName = FileName;
            CopyDefines(defines, s.defines);
            CopyPatterns(patterns, s.patterns);
            CopyPaths(Paths, s.Paths);
            CopyPaths(Paths, Document.Paths);
            // A model not found as given is taken from beside the including file; otherwise the
            // loader looks it up (URIs, the #paths). With all includes skipped it is only recorded.
            if (template != "" && !Program.settings.SkipAllIncludes)
            {
                string model = include_file;
                // Including "part.x" from "docs/main.x" uses "docs/part.x" when "part.x" does not
                // exist as given.
                if (!File.Exists(model) && File.Exists(Path.Combine(Path.GetDirectoryName(FileName), model))) model = Path.Combine(Path.GetDirectoryName(FileName), model);
                s.Load(gt(model, template));
                // Set after loading, so elements parsed from the returned code carry the include's
                // name as written.
                s.FileName = include_file;
            }
            else
                s.LoadFile(include_file,encoding);
            
            // With all includes skipped, or a missing one under the not-found setting, the child
            // has no tokens and contributes no nodes.
            List<IChild> nodes = s.GetNodes();
            CopyDefines(s.defines, defines);
            CopyPatterns(s.patterns, patterns);

            if (sets == null)
                sets = new Dictionary<string, string>();
            // sets is created first so that copyVars always receives a dictionary it can fill.
            copyVars(s.sets, sets);
            return nodes;
        }

        /// <summary>
        /// BUILD's marker "@" is passed on as an empty template and any other name unchanged; the
        /// returned Code is what agregar_include tokenizes.
        /// </summary>
        string gt(string include_file, string template) {
            GT t = new GT();
            string p = template;
            if (p == "@") p = "";
            t.Do(include_file, p);
            return t.Code;
        }

        /// <summary>
        /// Copies each src entry into dest, overwriting same names; a null src copies nothing.
        /// </summary>
        void copyVars(Dictionary<string, string> src, Dictionary<string, string> dest) {
            if (src == null) return;
            if (dest == null) dest = new Dictionary<string, string>();
            foreach (var p in src) 
                dest[p.Key] = p.Value;

        }


        /// <summary>
        /// Token under the cursor, or null when no tokens are loaded or the cursor is past the end;
        /// the parsing loops treat that null as the end of input.
        /// </summary>
        TokenNode actualToken() {
            if (Tokens == null) return null;
            if (idx > Tokens.Count - 1) return null;
            return Tokens[idx];
        }

        public int LineNumber { get { return _LineNumber; } }

        /// <summary>
        /// Moves the cursor one forward and returns the token it left, not the new current one; at
        /// the end it stays put and returns null. The line count rises when the cursor leaves a
        /// line end, not when it lands on one.
        /// </summary>
        TokenNode obtenerSiguiente()
        {
            if (Tokens == null) return null;
            if (idx > Tokens.Count - 1) return null;
            idx++;
            if (Tokens[idx - 1] != null)
                if(EsEOL(Tokens[idx - 1]))
                    _LineNumber++;//Verificar que el token actual no sea fin de linea porque no se ha pasado la nueva posición de linea
            return Tokens[idx - 1];
        }

        /// <summary>
        /// Peeks step tokens ahead without moving the cursor; gives null past the end.
        /// </summary>
        TokenNode verSiguiente(int step=1) {
            if (Tokens == null) return null;
            if ((idx + step) > Tokens.Count - 1) return null;
            return Tokens[idx + step];
        }

        /// <summary>
        /// Peeks at the first token after the cursor that is not a line end, without moving the
        /// cursor or counting lines; gives null when none is found.
        /// </summary>
        TokenNode verSiguienteNoEOL()
        {
            if (Tokens == null) return null;
            for(int i = idx+1; i < Tokens.Count - 1; i++)
            {
                if (Tokens[i].Type != TypeOfTokens.Operador || Tokens[i].Token!=EOL)
                    return Tokens[i];
            }
            return null;
        }
        
    }
}
