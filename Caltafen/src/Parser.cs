/*
 * Turns lexer tokens into two kinds of structure. eGrammatic walks a token list with one shared
 * index and a nesting counter. It recurses on each '(' to build nested Expression symbols,
 * collects function-call arguments split at commas, and merges adjacent operator tokens into
 * two-character operators. Pattern lexes a pattern string into typed placeholders and literals,
 * then Eval walks a tokenized code line against them, capturing the text each placeholder matched
 * into a dictionary keyed by its name. Reusing an eGrammatic for a second Tree call needs Init
 * first, because idx and anidacion persist between calls.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    /// <summary>
    /// One compiled element of a Pattern: Type says how a code token is tested, and Fixed holds
    /// either the literal text to compare or the capture name, depending on Type.
    /// </summary>
    internal class patternToken
    {
        /// <summary>
        /// Indicates the token type
        /// </summary>
        public typeOfPatternTokens Type { get; set; }
        /// <summary>
        /// Indicates the fixed value to be compared
        /// </summary>
        public string Fixed { get; set; }

        /// <summary>
        /// Leaves both properties unset; the Pattern constructor fills them in right after creating
        /// each instance.
        /// </summary>
        public patternToken()
        {

        }
    }

    /// <summary>
    /// Represents a grammatic expression element
    /// </summary>
    public class Symbol:ISymbol
    {
        /// <summary>
        /// A Symbol built without arguments keeps an unknown type and an empty string until the
        /// properties are set.
        /// </summary>
        private TypeOfSymbols ptype = TypeOfSymbols.Desconocido;
        private string psymbol = "";

        /// <summary>
        /// Expression's constructors run this implicitly before setting their own Type.
        /// </summary>
        public Symbol()
        {
            ptype = TypeOfSymbols.Desconocido;
        }

        /// <summary>
        /// Stores both values as given, with no checks.
        /// </summary>
        public Symbol(string symb, TypeOfSymbols t)
        {
            psymbol = symb;
            ptype = t;
        }

        /// <summary>
        /// <para>Returns the <seealso cref="TypeOfSymbols"/> type of this <seealso cref="Symbol"/>.</para>
        /// </summary>
        public TypeOfSymbols Type
        {
            get
            {
                return ptype;
            }
            set
            {
                ptype = value;
            }
        }

        /// <summary>
        /// <para>Returns or sets the Symbol string.</para>
        /// </summary>
        public string SymbolString
        {
            get
            {
                return psymbol;
            }
            set
            {
                psymbol = value;
            }
        }
    }
    /// <summary>
    /// Defines a Token object within the syntax analisys
    /// </summary>
    public class TokenNode
    {
        /// <summary>
        /// Token text and type are fixed at construction; only Position can change later, and the
        /// lexer sets it after creating each node.
        /// </summary>
        private TypeOfTokens ptipo = TypeOfTokens.Desconocido;
        private string ptoken = "";

        /// <summary>
        /// Creates a new <seealso cref="TokenNode"/> object and sets its type and Token string
        /// </summary>
        public TokenNode(string s, TypeOfTokens t)
        {
            ptoken = s;
            ptipo = t;
        }

        /// <summary>
        /// <para>Returns a string representing the type of this <seealso cref="TokenNode"/>.</para>
        /// </summary>
        public TypeOfTokens Type { get { return ptipo; } }
        /// <summary>
        /// <para>Returns a string represeter the tokenized string.</para>
        /// </summary>
        public string Token { get { return ptoken; } }

        /// <summary>
        /// Indicates token's position like index into the source code
        /// </summary>
        public int Position { get; set; } = 0;
    }

    /// <summary>
    /// Represents the root grammatic object, that offers a base to the tree
    /// </summary>
    public class baseObject
    {
        public int SourceCodePosition { get; set; } = 0;
    }

    /// <summary>
    /// Represents an expression, after a syntax analisys
    /// </summary>
    public class eGrammatic
    {
        /// <summary>
        /// Token texts that Tree compares against to detect calls, nesting and closes.
        /// </summary>
        private const string cParentesisAbre = "(";
        private const string cParentesisCierra = ")";
        private const string cComa = ",";

        /// <summary>
        /// Input token list shared by the Expression property and every recursive Tree call; Tree
        /// reads it but never changes it.
        /// </summary>
        private IList<TokenNode> ptokens = null;

        /// <summary>
        /// ErrorMessage indexes this with pNumError - 1, so codes 1 to 3 select entries 0 to 2.
        /// </summary>
        private string[] ErrorSintaxis = new string[3] { "Error 1 - Operador no inválido", "Error 2 - Se esperaba paréntesis de cierre", "Error 3 - Paréntesis de cierre sin apertura"};
        private const int ERROR_OPERADOR_INVALIDO = 1;
        private const int ERROR_FALTA_PARENTESIS_CIERRA = 2;
        private const int ERROR_FALTA_PARENTESIS_ABRE = 3;

        /// <summary>
        /// 0 means no error; Tree sets a code before some of its null returns.
        /// </summary>
        private int pNumError = 0;
        /// <summary>
        /// Position in ptokens, shared by all recursive Tree and obtiene_argumentos calls, so a
        /// nested call leaves it just past the ')' it consumed.
        /// </summary>
        private int idx = 0;
        /// <summary>
        /// Count of '(' opened, by a parenthesis or a function call, and not yet closed; a ')' is
        /// only accepted while this is above 0.
        /// </summary>
        private int anidacion = 0;

        /// <summary>
        /// Instances a new empty <seealso cref="eGrammatic"/> object
        /// </summary>
        public eGrammatic() 
        {
            ptokens = null;
        }

        /// <summary>
        /// Instances a new <seealso cref="eGrammatic"/> object using parsed tokens passed by <seealso cref="IList{TokenNode}"/> parameter
        /// </summary>
        /// <param name="tokens"></param>
        public eGrammatic(IList<TokenNode> tokens)
        {
            // Keeps a reference to the given list, so later changes to it are seen by Tree.
            ptokens = tokens;
        }

        /// <summary>
        /// <para>Gets or sets an IList with "TokenNode" objects to use as input.</para>
        /// </summary>
        public IList<TokenNode> Expression
        {
            get
            {
                return ptokens;
            }
            set
            {
                ptokens = value;
            }
        }

        /// <summary>
        /// Initializes tree builder to be ready to build the tree
        /// </summary>
        public void Init()
        {
            // Without this, a second Tree call starts with idx at the end of the tokens, skips the
            // loop and returns an empty list.
            idx = 0;
            anidacion = 0;
            ClearErrors();
        }

        /// <summary>
        /// <para>Builds the tree with grammatic expression. Returns an IList of "Symbol" objects or null if errors occurred.</para>
        /// </summary>
        public IList<ISymbol> Tree()
        {
            // Each call, top level or nested, builds its own list; a nested call's list becomes
            // the Symbols of an Expression or the raw arguments of a function.
            IList<ISymbol> syms = new List<ISymbol>();

            // Null or empty input returns null without setting an error code, so ErrorCode stays
            // 0.
            if (ptokens == null)
                return null;

            if (ptokens.Count < 1)
                return null;

            // Runs until the tokens end or, in a nested call, until the ')' closing this level
            // returns early.
            while(idx < ptokens.Count)
            {
                TokenNode tk = ptokens[idx];
                TokenNode tktemp = null;
                ISymbol sym = null;
                switch(tk.Type)
                {
                    // String and number tokens become leaf symbols carrying the token text.
                    case TypeOfTokens.Cadena:
                        sym = new Symbol(tk.Token, TypeOfSymbols.Cadena);
                        syms.Add(sym);
                        idx++;
                        break;
                    case TypeOfTokens.Numero:
                        sym = new Symbol(tk.Token, TypeOfSymbols.Numero);
                        syms.Add(sym);
                        idx++;
                        break;
                    case TypeOfTokens.Identificador:
                        // One token of lookahead decides the case: an identifier directly followed
                        // by '(' is a call, anything else a variable.
                        tktemp = VerSiguiente();
                        if(tktemp!=null)
                        {
                            if(tktemp.Type == TypeOfTokens.Operador && tktemp.Token == cParentesisAbre)
                            {
                                // obtiene_argumentos consumes the identifier, the '(' and
                                // everything through the matching ')', so this branch skips the
                                // idx++ below.
                                sym = new Function(tk.Token);
                                ((Function)sym).Args = obtiene_argumentos();
                                syms.Add(sym);
                                break;
                            }
                            else
                            {
                                sym = new Symbol(tk.Token, TypeOfSymbols.Variable);
                            }
                        }
                        else
                        {
                            // An identifier that is the last token is always a variable.
                            sym = new Symbol(tk.Token, TypeOfSymbols.Variable);
                        }
                        syms.Add(sym);
                        idx++;
                        break;
                    case TypeOfTokens.Operador:
                        switch(tk.Token)
                        {
                            case cParentesisAbre:
                                // The nested Tree returns at the matching ')' after moving idx
                                // past it; this raised count is what lets that ')' be accepted.
                                anidacion++;
                                idx++;
                                // A failed or empty nested expression fails the whole tree.
                                sym = new Expression();
                                ((Expression)sym).Symbols = Tree();
                                if (((Expression)sym).Symbols == null)
                                    return null;
                                syms.Add(sym);
                                break;
                            // A ')' closes the current nesting level. Because anidacion counts
                            // open levels across the whole tree, not per call, an extra ')' is
                            // caught here: for "(a))" the nested call accepts the first ')' and
                            // drops the count to 0, then the top level meets the second one and
                            // sets error 3.
                            case cParentesisCierra:
                                if(anidacion>0)
                                {
                                    anidacion--;
                                    idx++;
                                    // An immediately closing ')', as in "()", returns null here
                                    // without setting any error code.
                                    if( syms.Count<1)
                                        return null;
                                    return syms;
                                }
                                pNumError = ERROR_FALTA_PARENTESIS_ABRE;
                                return null;
                            default:
                                // The lexer emits each operator character as its own token and
                                // skips blanks between them, so two adjacent operator tokens are
                                // joined here: '>' then '=' become ">=", with idx moved past both
                                // by this branch's increment and the one after the switch. "> ="
                                // in the source is joined the same way.
                                tktemp = VerSiguiente();
                                if(tktemp!=null)
                                {
                                    if(tktemp.Type == TypeOfTokens.Operador)
                                    {
                                        if(tk.Token+tktemp.Token=="++")
                                        {
                                            sym = new Symbol("++", TypeOfSymbols.Operador);
                                            idx++;
                                        }
                                        else
                                        {
                                            if (tk.Token + tktemp.Token == "--")
                                            {
                                                sym = new Symbol("--", TypeOfSymbols.Operador);
                                                idx++;
                                            }
                                            else
                                            {
                                                if (tk.Token + tktemp.Token == "+=")
                                                {
                                                    sym = new Symbol("+=", TypeOfSymbols.Operador);
                                                    idx++;
                                                }
                                                else
                                                {
                                                    if (tk.Token + tktemp.Token == "-=")
                                                    {
                                                        sym = new Symbol("-=", TypeOfSymbols.Operador);
                                                        idx++;
                                                    }
                                                    else
                                                    {
                                                        if (tk.Token + tktemp.Token == ">=")
                                                        {
                                                            sym = new Symbol(">=", TypeOfSymbols.Operador);
                                                            idx++;
                                                        }
                                                        else
                                                        {
                                                            if (tk.Token + tktemp.Token == "<=")
                                                            {
                                                                sym = new Symbol("<=", TypeOfSymbols.Operador);
                                                                idx++;
                                                            }
                                                            else
                                                            {
                                                                if (tk.Token + tktemp.Token == "==")
                                                                {
                                                                    sym = new Symbol("==", TypeOfSymbols.Operador);
                                                                    idx++;
                                                                }
                                                                else
                                                                {
                                                                    if (tk.Token + tktemp.Token == "!=")
                                                                    {
                                                                        sym = new Symbol("!=", TypeOfSymbols.Operador);
                                                                        idx++;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (tk.Token + tktemp.Token == "&&")
                                                                        {
                                                                            sym = new Symbol("&&", TypeOfSymbols.Operador);
                                                                            idx++;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (tk.Token + tktemp.Token == "||")
                                                                            {
                                                                                sym = new Symbol("||", TypeOfSymbols.Operador);
                                                                                idx++;
                                                                            }
                                                                            else
                                                                                sym = new Symbol(tk.Token, TypeOfSymbols.Operador);
                                                                        }
                                                                    }
                                                                }

                                                            }

                                                        }

                                                    }

                                                }

                                            }

                                        }
                                    }
                                    else
                                    {
                                        // The next token is not an operator, so this one stays a
                                        // single-character operator.
                                        sym = new Symbol(tk.Token, TypeOfSymbols.Operador);
                                    }
                                }
                                else
                                {
                                    // An operator that is the last token stays single.
                                    sym = new Symbol(tk.Token, TypeOfSymbols.Operador);
                                }
                                syms.Add(sym);
                                idx++;
                                break;
                        }
                        break;
                }
            }
            // Tokens ran out with a '(' still open. A nested call that runs out also ends up here,
            // so the missing close reaches the top level as a null result with error 2.
            if(anidacion>0)
            {
                pNumError = ERROR_FALTA_PARENTESIS_CIERRA;
                return null;
            }
            return syms;
        }

        /// <summary>
        /// Called with idx on the function name: skips the name and '(' and raises the nesting
        /// count so the nested Tree stops at the matching ')'. The flat result is split at comma
        /// operators into one Expression per argument: for f(a, b+1) Tree yields [a, ",", b, "+",
        /// 1], giving [Expr(a), Expr(b, +, 1)]. Commas inside an inner call or parenthesis belong
        /// to that inner symbol and do not split. For f() the nested Tree returns null, so the
        /// argument list comes back empty.
        /// </summary>
        private IList<ISymbol> obtiene_argumentos()
        {
            IList<ISymbol> wargs = null;
            IList<ISymbol> args = new List<ISymbol>();
            idx += 2;//Salta el cParentesisAbre después del Identificador
            anidacion++;
            wargs = Tree();
            if(wargs!=null)
            {
                if (wargs.Count < 1)
                    return args;
                // Each new Expression starts with an empty Symbols list, so argument symbols can
                // be appended directly.
                ISymbol exp = new Expression();
                foreach (ISymbol s in wargs)
                {
                    if (s.Type == TypeOfSymbols.Operador && s.SymbolString==",")
                    {
                        args.Add(exp);
                        exp = new Expression();
                    }
                    else
                    {
                        ((Expression)exp).Symbols.Add(s);
                    }
                }
                // The segment after the last comma, or the only segment when there is none, is the
                // final argument.
                args.Add(exp);
            }

            return args;
        }

        /// <summary>
        /// Lookahead without moving idx; null when idx is on the last token or beyond.
        /// </summary>
        private TokenNode VerSiguiente()
        {
            if (ptokens == null)
                return null;
            if (idx + 1 > ptokens.Count - 1)
                return null;

            return ptokens[idx + 1];
        }
        /// <summary>
        /// Current token, or null once idx is past the end.
        /// </summary>
        private TokenNode Token()
        {
            if (ptokens == null)
                return null;
            if (idx > ptokens.Count - 1)
                return null;

            return ptokens[idx];
        }

        /// <summary>
        /// <para>Returns a string representing the current token.</para>
        /// <para>Returns an empty string if it cannot.</para>
        /// </summary>
        public string TokenString
        {
            get
            {
                if (ptokens == null)
                    return "";
                // After error 3, idx has not moved past the offending ')', so this returns ")" at
                // that point.
                if (idx >= 0 && idx < ptokens.Count)
                    return ptokens[idx].Token;
                else
                    return "";
            }
        }

        /// <summary>
        /// <para>Clears all error information.</para>
        /// </summary>
        public void ClearErrors()
        {
            // Leaves idx and anidacion unchanged; Init resets all three.
            pNumError = 0;
        }
        /// <summary>
        /// <para>Returns a number indicating the current error code. In this case, only syntax errors are reported. A value of 0 indicates no syntax errors.</para>
        /// </summary>

        public int ErrorCode { get { return pNumError; } }
        /// <summary>
        /// <para>Returns a string of syntax error description. If it is an empty string, no errors are reported.</para>
        /// </summary>

        public string ErrorMessage
        {
            get
            {
                if (pNumError < 1)
                    return "";
                else
                    return ErrorSintaxis[pNumError - 1];
            }
        }
    }

    /// <summary>
    /// Represent an expression command
    /// </summary>
    public class Expression: Symbol
    {
        /// <summary>
        /// Starts as an empty list so obtiene_argumentos can add to it; the setter replaces the
        /// list, and Tree stores its result here as is.
        /// </summary>
        private IList<ISymbol> psymbols = new List<ISymbol>();

        public Expression()
        {
            // Marks a grouped sub-expression, as built for each '(' and for each function
            // argument.
            Type = TypeOfSymbols.Expresion;
        }

        /// <summary>
        /// This form instead tags the symbol as a function with the given name.
        /// </summary>
        public Expression(string symb)
        {
            Type = TypeOfSymbols.Funcion;
            SymbolString = symb;
        }

        public IList<ISymbol> Symbols
        {
            get
            {
                return psymbols;
            }
            set
            {
                psymbols = value;
            }
        }
    }

    /// <summary>
    /// A syntax pattern compiled from text, plus the definitions that Definer placeholders look up
    /// during Eval.
    /// </summary>
    internal class Pattern
    {
        /// <summary>
        /// Sets an identification string for this pattern, useful in search or parsing errors detecting
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Sets a list of tokens that defines this pattern
        /// </summary>
        public List<patternToken> Tokens { get; set; }
        /// <summary>
        /// Gets a list of defines required to build the resulting document
        /// </summary>
        public Dictionary<string, sentence_def> defines { get; set; }

        /// <summary>
        /// Takes an expression string and parses it to take pattern tokens needed to evaluate it
        /// </summary>
        /// <param name="expr">An expression string to evaluate</param>
        /// <exception cref="Exception"/>
        public Pattern(string expr)
        {
            // Line ends become tokens so a pattern can require them, either quote style delimits a
            // placeholder, C-style comments are dropped and escapes are decoded.
            Lexer lex = new Lexer();
            lex.TratarFinLineaComoToken = true;
            lex.UsarSimpleYDobleComilla = true;
            lex.ExcluirComentariosTipoC = true;
            lex.UsarEscapeEstiloC = true;
            lex.Expression = expr;
            // On a lexer error Tokens returns null, and the foreach below then throws
            // NullReferenceException.
            IList<TokenNode> nodes = lex.Tokens();
            Tokens = new List<patternToken>();
            // Previous compiled token, kept to check which kinds may follow an Expression.
            patternToken prev = null;
            foreach (TokenNode node in nodes)
            {
                patternToken t = new patternToken();
                switch (node.Type)
                {
                    // A quoted token is a placeholder: after trimming, its first character selects
                    // the kind and the rest is the capture name. "$v" gives an Identifier named
                    // "v", "#n" a Number, "*m" a Mix, and "total" with no prefix an Expression
                    // named "total". A blank string throws.
                    case TypeOfTokens.Cadena:
                        if (string.IsNullOrWhiteSpace(node.Token))
                            throw new Exception("Nombre de atributo no especificado en el patrón");
                        // The whitespace check above guarantees at least one character remains
                        // after Trim.
                        switch (node.Token.Trim()[0])
                        {
                            case '$':
                                t.Type = typeOfPatternTokens.Identifier;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            case '&':
                                t.Type = typeOfPatternTokens.Expression;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            case '%':
                                t.Type = typeOfPatternTokens.Definer;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            case '@':
                                t.Type = typeOfPatternTokens.String;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            case '#':
                                t.Type = typeOfPatternTokens.Number;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            case '*':
                                t.Type = typeOfPatternTokens.Mix;
                                t.Fixed = node.Token.Trim().Substring(1);
                                break;
                            default:
                                t.Type = typeOfPatternTokens.Expression;
                                t.Fixed = node.Token.Trim();
                                break;
                        }
                        break;
                    // A bare word must appear literally in the code line.
                    case TypeOfTokens.Identificador:
                        t.Type = typeOfPatternTokens.ReservedWord;
                        t.Fixed = node.Token;
                        break;
                    // Operators, including the line-end token, must also match literally.
                    case TypeOfTokens.Operador:
                        t.Type = typeOfPatternTokens.Operator;
                        t.Fixed = node.Token;
                        break;
                    // Numbers and any other token kind are not accepted in a pattern.
                    default:
                        throw new Exception("Símbolo de patrón no reconocido");
                }
                // An Expression placeholder uses the following pattern token's Fixed text as its
                // terminator, and these checks reject an Expression, Identifier or ReservedWord in
                // that position.
                if(prev!=null)
                {
                    if (t.Type == typeOfPatternTokens.Expression && prev.Type == typeOfPatternTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con dos secuencias de expresiones consecutivas");
                    if (t.Type == typeOfPatternTokens.Identifier && prev.Type == typeOfPatternTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con un identificador siguiendo a una expresión");
                    if (t.Type == typeOfPatternTokens.ReservedWord && prev.Type == typeOfPatternTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con una palabra reservada siguiendo a una expresión");
                }
                Tokens.Add(t);
                prev = t;
            }
        }

        /// <summary>
        /// Obtains string representation of code lines between a terminator token and the beginning
        /// </summary>
        /// <param name="l">The token list</param>
        /// <param name="terminator">A string token that closes the expression</param>
        /// <param name="current">Index of the current token from which expression begins</param>
        /// <param name="i">Output index, where current tokenizer index will be positioned</param>
        private string getExpr(IList<TokenNode> l, string terminator, int current, out int i)
        {
            // Bracket depths: a terminator only counts when every '(' and '[' opened since current
            // has been closed. For tokens [x, =, f, (, a, ), ;] from index 2 with terminator ";",
            // '(' raises pi to 1, ')' lowers it to 0, then ';' matches, i becomes 5 and "f(a)" is
            // returned.
            string str = "";
            int pi = 0;
            int pi2 = 0;
            for (int ii = current; ii < l.Count; ii++)
            {
                if (l[ii].Token == "(")
                    pi++;
                if (l[ii].Token == "[")
                    pi2++;

                // An empty or blank terminator never matches, so the expression runs to the end of
                // the line. A closing bracket is tested before it closes its own pair, so the ')'
                // of "f(x)" does not end the expression.
                if (l[ii].Token == terminator && (pi+pi2) <= 0 && !(string.IsNullOrWhiteSpace(terminator)))
                {
                    // Points at the last consumed token, so the caller's i++ lands on the
                    // terminator, which the next pattern token then matches.
                    i = ii - 1;
                    return str;
                }

                // Tokens are joined with no separator, so "a + 1" comes back as "a+1".
                if (l[ii].Token == ")")
                    pi--;
                if (l[ii].Token == "]")
                    pi2--;
                // String tokens lost their quotes in the lexer; they are re-quoted here after
                // Writer.encodeCStr.
                if (l[ii].Type == TypeOfTokens.Cadena)
                    str += "\"" + Writer.encodeCStr(l[ii].Token) + "\"";
                else
                    str += l[ii].Token;
            }
            // No terminator was found: everything to the end was consumed, and the caller's i++
            // moves to Count.
            i = l.Count - 1;
            return str;
        }

        /// <summary>
        /// Evalúa la línea de código contra el patrón
        /// </summary>
        /// <param name="codeLine">La linea de código expresado como tokens parseado por el lexer</param>
        /// <returns>Diccionario con la equivalencia entre parámetro de la expresión (clave) y su valor correspondiente (valor), ó null en caso de no coincidir el patrón</returns>
        public Dictionary<string, string> Eval(IList<TokenNode> codeLine)
        {
            // i walks the code tokens and ii the pattern tokens; they drift apart because an
            // Expression may consume several code tokens. Example: pattern let "$v" = "&e" ;
            // against tokens [let, x, =, a, +, 1, ;] captures v = "x" and e = "a+1", ends with i
            // equal to 7, the token count, and matches.
            int i = 0;
            if (codeLine == null)
                return null;
            if (codeLine.Count < 1)
                return null;
            // A line with fewer tokens than the pattern is rejected before any matching.
            if (codeLine.Count < Tokens.Count)
                return null;

            // Keys are placeholder names; Dictionary.Add throws ArgumentException if a pattern
            // uses the same name twice.
            Dictionary<string, string> captures = new Dictionary<string, string>();
            for (int ii = 0; ii < Tokens.Count; ii++)
            {
                patternToken pt = Tokens[ii];
                string str = "";

                // The code line ran out before the pattern did, so it does not match.
                if (i> (codeLine.Count - 1))
                    return null;
                switch (pt.Type)
                {
                    case typeOfPatternTokens.ReservedWord:
                        if (codeLine[i].Token != pt.Fixed)
                            return null;
                        break;
                    case typeOfPatternTokens.Identifier:
                        if (codeLine[i].Type != TypeOfTokens.Identificador)
                            return null;
                        captures.Add(pt.Fixed, codeLine[i].Token);
                        break;
                    // The identifier must name an entry in defines, and that entry's stored text
                    // is captured in place of the identifier. Without a defines dictionary there
                    // is no match; an unknown identifier throws instead.
                    case typeOfPatternTokens.Definer:
                        if (codeLine[i].Type != TypeOfTokens.Identificador)
                            return null;
                        if (defines == null)
                            return null;
                        if (!defines.ContainsKey(codeLine[i].Token))
                            throw new Exception("No se ha definido el identificador " + codeLine[i].Token + ". Use una sentencia #def previa para especificarlo");
                        captures.Add(pt.Fixed, defines[codeLine[i].Token].text);
                        break;
                    case typeOfPatternTokens.Number:
                        if (codeLine[i].Type != TypeOfTokens.Numero)
                            return null;
                        captures.Add(pt.Fixed, codeLine[i].Token);
                        break;
                    // Mix takes a single number, string or identifier token.
                    case typeOfPatternTokens.Mix:
                        if (!(codeLine[i].Type == TypeOfTokens.Numero || codeLine[i].Type == TypeOfTokens.Cadena || codeLine[i].Type == TypeOfTokens.Identificador))
                            return null;
                        captures.Add(pt.Fixed, codeLine[i].Token);
                        break;
                    // String captures keep the lexer's unquoted, escape-decoded text.
                    case typeOfPatternTokens.String:
                        if (codeLine[i].Type != TypeOfTokens.Cadena)
                            return null;
                        captures.Add(pt.Fixed, codeLine[i].Token);
                        break;
                    case typeOfPatternTokens.Operator:
                        if (codeLine[i].Token != pt.Fixed)
                            return null;
                        break;
                    case typeOfPatternTokens.Expression:
                        // As the last pattern token, the Expression runs to the end of the line;
                        // otherwise the next pattern token's text ends it.
                        if (ii == (Tokens.Count - 1))
                            str = getExpr(codeLine, "", i, out i);
                        else
                            str = getExpr(codeLine, Tokens[ii + 1].Fixed, i, out i);
                        captures.Add(pt.Fixed, str);
                        break;
                }
                // Moves to the code token after the one just matched, or after the last one an
                // Expression consumed.
                i++;
            }
            // Leftover tokens mean no match: pattern set "$v" against [set, x, y] ends with i at 2
            // of 3 tokens and returns null.
            if (i < codeLine.Count)
                return null;
            return captures;
        }
    }
}
