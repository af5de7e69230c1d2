using System;
using System.Collections;
using System.Collections.Generic;

namespace Caltafen
{
    /// <summary>
    /// Lexical analyser. Parses a string into tokens.
    /// </summary>
    public class Lexer
    {
        /// <summary>
        /// Messages are looked up by code minus one, so their order must match the ERROR_ constants
        /// 1 to 3.
        /// </summary>
        private string[] ErrorSintaxis = new string[3] { "Error 1 - Caracter inválido, no forma parte del alfabeto o está fuera de una constante de cadena", "Error 2 - Cadena sin terminar, falta delimitador", "Error 3 - Secuencia de escape inválida en cadena"    };

        private const int ERROR_CARACTER_INVALIDO = 1;
        private const int ERROR_CADENA_SIN_TERMINAR = 2;
        private const int ERROR_SECUENCIA_ESCAPE_INVALIDA = 3;

        private int pNumError = 0;
        /// <summary>
        /// Any character here becomes a single-character operator token; two-character operators
        /// are joined later by eGrammatic.
        /// </summary>
        private string cOperadores = "+-*/()=<>,;![]#$%&~^{}:|";
        /// <summary>
        /// Letters start identifiers; '_' and '@' count as letters, so an identifier may begin with
        /// them.
        /// </summary>
        private string cLetras = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_@";
        private string cNumeros = "0123456789";
        private char cPunto = '.';
        private char cBlanco = ' ';
        private char cMenos = '-';
        private string cAlfabeto = "";

        const char cComillaSimple = '\'';
        const char cComilla = '"';

        private string sExpresion = "";

        private int idx = 0;

        public bool TratarFinLineaComoToken { get; set; }
        /// <summary>
        /// Sets or retrieves a string to be the representant of a end of line token. By default, a carriage return and line feed string <code>"\r\n"</code> is set.
        /// </summary>
        public string TokenFinLinea { get; set; }

        /// <summary>
        /// If it is true, string constants are delimited either by a pair of simple quotes or by a pair of double quotes, indistinctly.
        /// If it is false, delimitation is made only by double quotes, being simple quote a invalid character to evaluate
        /// </summary>
        public bool UsarSimpleYDobleComilla { get; set; }

        /// <summary>
        /// If it is true, escape character \ is valid into string constants.
        /// </summary>
        public bool UsarEscapeEstiloC { get; set; }
        public bool ExcluirComentariosTipoC { get; set; }

        private void Init()
        {
            TokenFinLinea = "\r\n";
            // The default alphabet has no whitespace, which is fine because blanks are skipped
            // before the alphabet check.
            cAlfabeto = cOperadores + cLetras + cNumeros + cPunto.ToString() + "\"'"; //Datos originales
        }

        /// <summary>
        /// Sets or retrieves the set of characters accepted by the lexer
        /// </summary>
        public string Alfabeto
        {
            get
            {
                return cAlfabeto;
            }
            set
            {
                cAlfabeto = value;
            }
        }

        public Lexer()
        {
            Init();
            sExpresion = "";
        }
        public Lexer(string expr)
        {
            Init();
            sExpresion = expr;
        }

        /// <summary>
        /// String expression that is wanted to be parsed
        /// </summary>
        public string Expression
        {
            get
            {
                return sExpresion;
            }
            set
            {
                sExpresion = value;
            }
        }

        /// <summary>
        /// Clears error information
        /// </summary>
        public void ClearErrors()
        {
            pNumError = 0;
        }

        /// <summary>
        /// Returns a number indicating the current error code. In this case, only syntax errors are indicated. A value of 0 indicates no syntax errors
        /// </summary>
        public int ErrorCode { get { return pNumError; } }
        /// <summary>
        /// Returns a number indicating the current parse position
        /// </summary>
        public int CharIndex { get { return idx; } }

        /// <summary>
        /// Returns a string of syntax error description. If it is an empty string, no errors are reported.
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

        /// <summary>
        /// Parse sExpresion string and stores parsed tokens as nodes into a <seealso cref="TokenNode"/> list
        /// </summary>
        /// <returns><seealso cref="TokenNode"/> list containing parsed tokens, or null if there was an error</returns>
        public IList<TokenNode> Tokens()
        {
            // Returns null on the first error, with the error code left in ErrorCode; tokens read
            // so far are dropped.
            IList<TokenNode> node = new List<TokenNode>();
            char ch = '\0';
            TokenNode tk = null;

            ClearErrors();

            idx = 0;
            ch = Caracter();
            for(; ch != '\0'; ch = Caracter())
            {
                // With line ends as tokens, "\r\n" gives one token, and a lone '\r' or '\n' also
                // gives one.
                if(TratarFinLineaComoToken && (ch == '\r' || ch == '\n'))
                {
                    // Steps over the '\n' of a "\r\n" pair first, so the token's Position points
                    // at the '\n'.
                    if (ch == '\r' && Ver_Siguiente(false) == '\n') //Adelantar el \n en un \r\n
                        idx++;
                    tk = new TokenNode(TokenFinLinea, TypeOfTokens.Operador);
                    tk.Position = idx;
                    node.Add(tk);
                    idx++;
                    continue;
                }

                // Every character at or below ' ', control characters included, is treated as
                // blank.
                if (EsBlanco(ch) == true) //Ignorar espacios en blanco
                {
                    idx++;
                    continue;
                }
                // Must come before the type checks, because a character missing from Alfabeto is
                // rejected even if it is a letter or operator.
                if(cAlfabeto.IndexOf(ch)<0) //Ver si el caracter encontrado forma parte del alfabeto
                {
                    pNumError = ERROR_CARACTER_INVALIDO;
                    return null;
                }

                if (cLetras.IndexOf(ch) >= 0)//Identificadores
                {
                    tk = Token_Identificador();
                    if (tk == null)
                        return null;
                    node.Add(tk);
                    continue;
                }
                if((cNumeros.IndexOf(ch) >= 0) || (ch == cPunto))//Numeros y constantes numéricas
                {
                    tk = Token_Numero();
                    if (tk == null)
                        return null;
                    node.Add(tk);
                }
                else
                {
                    // tk is the last token built, so a '-' counts as a sign only at the start or
                    // after an operator other than ')'; "a-1" gives an operator and "(-1" a
                    // negative number.
                    if (EsNumeroNegativo(ch, tk))//Numeros negativos
                    {
                        // Spaces may sit between the sign and the digits, so "- 5" still gives the
                        // number "-5".
                        if((cNumeros+cPunto.ToString())
                            .IndexOf(Ver_Siguiente(true))>=0)
                        {
                            tk = Token_Numero();
                            if (tk == null)
                                return null;
                            node.Add(tk);
                            continue;
                        }
                    }
                    if ((cOperadores.IndexOf(ch) >= 0)) //Operadores
                    {
                        // Comment skipping is checked before '/' is taken as an operator; with it
                        // off, "//" gives two '/' tokens.
                        if (ExcluirComentariosTipoC && ch == '/' && 
                            (Ver_Siguiente(false) == '/' || Ver_Siguiente(false) == '*'))//Comentarios estilo bloque y multilínea, estilo c
                        {
                            int id = idx;
                            int t = ExcluirComentario(Ver_Siguiente(false) == '*');
                            // One line-end token is added per line skipped inside a comment, so
                            // line counts stay in step with the source.
                            if (TratarFinLineaComoToken)
                            {
                                for (int j = 1; j <= t; j++)
                                {
                                    var tk2 = new TokenNode(TokenFinLinea, TypeOfTokens.Operador);
                                    tk2.Position = id + j - 1;
                                    node.Add(tk2);
                                }
                            }
                            continue;
                        }
                        tk = new TokenNode(ch.ToString(), TypeOfTokens.Operador);
                        tk.Position = idx;
                        node.Add(tk);
                        idx++;
                    }
                    else
                    {
                        if (ch == cComilla || (UsarSimpleYDobleComilla && ch == cComillaSimple)) //Cadenas
                        {
                            tk = Token_Cadena(UsarSimpleYDobleComilla && ch == cComillaSimple);
                            if (tk == null)
                                return null;
                            node.Add(tk);
                        }
                        else
                        {
                            pNumError = ERROR_CARACTER_INVALIDO;
                            return null;
                        }
                    }
                }
            }

            return node;
        }
        /// <summary>
        /// True when the text at idx matches TokenFinLinea; only lengths 1 and 2 are handled,
        /// longer values never match.
        /// </summary>
        private bool EsEOL()
        {
            if (sExpresion == null)
                return false;
            if (idx > sExpresion.Length - 1)
                return false;
            switch (TokenFinLinea.Length)
            {
                case 1:
                    if (sExpresion[idx] == TokenFinLinea[0]) return true;
                    break;
                case 2:
                    if (idx > sExpresion.Length - 2) return false;
                    if ((sExpresion[idx] == TokenFinLinea[0]) && (sExpresion[idx + 1] == TokenFinLinea[1])) return true;
                    break;
            }
            return false;


        }
        /// <summary>
        /// Excluye el comentario en el que estemos ubicados. Devuelve la cantidad de líneas que se han omitido (solo tendrá relevancia en caso de omitir un comentario multilínea)
        /// </summary>
        private int ExcluirComentario(bool multiline)
        {
            char c;
            int omittedlines = 0;

            idx++; 
            idx++;//Ignorar // o /*

            c = Caracter(true);
            for (; c != '\0'; c = Caracter(true))
            {
                // A block comment left open runs to the end of the text without raising an error.
                if (multiline && c == '*' && Ver_Siguiente(false) == '/')
                {
                    idx += 2;
                    break;
                }
                // A line comment stops on the line-end character without consuming it, so the main
                // loop still emits its line-end token.
                if(!multiline && (c=='\r' || c=='\n'))
                {
                    break;
                }
                // Only text equal to TokenFinLinea is counted, so with the default "\r\n" a lone
                // '\n' inside a block comment is not counted.
                if (EsEOL())
                    omittedlines++;
                idx++;
            }

            return omittedlines;
        }
        /// <summary>
        /// Obtiene la constante de cadena en la que estemos ubicados, o null en caso de error
        /// </summary>
        private TokenNode Token_Cadena(bool useSimpleQuote)
        {
            string sTemp = "";
            char ch;

            char cChar = cComilla;
            int startpos = idx;

            if (useSimpleQuote)
                cChar = cComillaSimple;

            idx++;
            ch = Caracter();
            // The string ends only at the same kind of quote that opened it, so "it's" inside
            // double quotes is fine.
            for(; ch != cChar && ch != '\0' ; ch = Caracter())
            {
                // Caracter gives every blank as a space; the string keeps the blank as written.
                if (ch == cBlanco) ch = sExpresion[idx];
                if(ch == '\\' && UsarEscapeEstiloC)
                {
                    ch = ReplaceEscape(); //idx apunta a la letra de escape
                    // An escape of "\0" also returns '\0', but with no error code set, so it goes
                    // into the string as a character.
                    if (ch == '\0' && pNumError > 0)
                        return null;
                }
                sTemp += ch.ToString();
                idx++;
            }

            // Reaching the end of the text without the closing quote sets error 2.
            if(ch!=cChar)
            {
                pNumError = ERROR_CADENA_SIN_TERMINAR;
                return null;
            }
            idx++;

            var ret = new TokenNode(sTemp, TypeOfTokens.Cadena);
            ret.Position = startpos;
            return ret;
        }

        /// <summary>
        /// Entered with idx on the backslash; returns the replacement and leaves idx on the escape
        /// letter, for the caller to step past.
        /// </summary>
        private char ReplaceEscape()
        {
            char c;
            // Looks ahead with blank skipping, so a backslash followed by spaces and 'n' is still
            // read as "\n".
            switch (Ver_Siguiente(true))
            {
                case 'n':
                    c = '\n';
                    break;
                case 't':
                    c = '\t';
                    break;
                case 'v':
                    c = '\v';
                    break;
                case 'b':
                    c = '\b';
                    break;
                case 'r':
                    c = '\r';
                    break;
                case 'f':
                    c = '\f';
                    break;
                case 'a':
                    c = '\a';
                    break;
                case '\\':
                    c = '\\';
                    break;
                case '\'':
                    c = '\'';
                    break;
                case '"':
                    c = '"';
                    break;
                case '0':
                    c = '\0';
                    break;
                default:
                    pNumError = ERROR_SECUENCIA_ESCAPE_INVALIDA;
                    return '\0';
            }

            // Steps over the blanks too, onto the escape letter that was read.
            do idx++; while (EsBlanco(sExpresion[idx]));
            return c;
        }
        
        private TokenNode Token_Identificador()
        {
            string sTemp = "";
            char ch;
            int startpos = idx;

            ch = Caracter();
            // After the first character, digits and '.' are allowed too, so "a.b1" is one
            // identifier.
            for (; ((cNumeros.IndexOf(ch) >= 0) || (ch == cPunto)) || ((cLetras.IndexOf(ch) >= 0)) ; ch = Caracter())
            {
                sTemp += ch.ToString();
                idx++;
            }
            var ret = new TokenNode(sTemp, TypeOfTokens.Identificador);
            ret.Position = startpos;
            return ret;
        }

        private bool EsNumeroNegativo(char c, TokenNode tk)
        {
            if (c != cMenos)
                return false;
            if (tk == null)
                return true; //Si es el primer caracter
            if (tk.Type == TypeOfTokens.Operador && tk.Token != ")" && tk.Token != "]" && tk.Token != "}")
                return true; //Si el anterior no fué un ')', ']' o '}'

            return false;
            
        }
        /// <summary>
        /// Obtiene la expresión numérica en la que estemos ubicados
        /// </summary>
        /// <returns>Token numérico parseado y su valor correspondiente, o null en caso de error</returns>
        private TokenNode Token_Numero()
        {
            string sTemp = "";
            char ch;
            bool decimalflag = false;
            int startpos = idx;

            ch = Caracter();

            // Spaces after a leading '-' are skipped and left out of the token text.
            if (ch == cMenos)
            {
                sTemp += ch.ToString();
                idx++;
                for (; idx <= sExpresion.Length - 1; idx++)
                {
                    if (!EsBlanco(sExpresion[idx]))
                    {
                        ch = Caracter();
                        break;
                    }
                }
            }


            for ( ;(cNumeros.IndexOf(ch) >= 0) || (ch == cPunto) ; ch = Caracter())
            {
                sTemp += ch.ToString();
                // A second '.' sets error 1, so "1.2.3" is rejected; "." alone gives the number
                // token ".".
                if (decimalflag && (ch == cPunto))//Solo una coma para decimales
                {
                    pNumError = ERROR_CARACTER_INVALIDO;
                    return null;
                }
                if (ch == cPunto) decimalflag = true;
                idx++;
            }
            var ret = new TokenNode(sTemp, TypeOfTokens.Numero);
            ret.Position = startpos;
            return ret;
        }

        private void irAlPrincipio()
        {
            idx = 0;
        }

        private bool EsBlanco(char c)
        {
            if (c <= ' ')
                return true;
            else
                return false;
        }

        /// <summary>
        /// Devuelve el caracter siguiente incrementando el índice de la cadena
        /// </summary>
        private char sig_caracter()
        {
            if (sExpresion == null)
                return '\0';

            // Returns '\0' on the last character too, so this never returns the final character of
            // the text.
            if (idx + 1 > sExpresion.Length-1)
                return '\0';

            idx++;
            return sExpresion[idx-1];
        }
        /// <summary>
        /// Evaluates next character without incrementing internal index
        /// </summary>
        /// <param name="flg">Switch to jump white spaces</param>
        /// <returns>Next character, jumping white spaces if it is true, or a byte 0 otherwise</returns>
        private char Ver_Siguiente(bool flg)
        {
            if (sExpresion == null)
                return '\0';

            // At the last character there is no next one, and '\0' is returned.
            if (idx + 1 > sExpresion.Length-1)
                return '\0';

            if (flg)
            {
                for (int i = idx + 1; i <= sExpresion.Length - 1; i++)
                {
                    if (!EsBlanco(sExpresion[i]))
                        return sExpresion[i];
                }
            }
            else
            {
                if (EsBlanco(sExpresion[idx + 1]))
                {
                    //flg false para que no evalúe \r\n cuando ya estamos en un token
                    if (TratarFinLineaComoToken && (sExpresion[idx + 1] == '\r' || sExpresion[idx + 1] == '\n'))
                        return sExpresion[idx + 1];
                    return cBlanco;
                }
                else
                {
                    return sExpresion[idx + 1];
                }
            }
            // Reached only when skipping blanks and nothing but blanks follows.
            return '\0';
        }
        /// <summary>
        /// Read the current character. Doesn't advance character index pointer.
        /// </summary>
        private char Caracter(bool flinea = false)
        {
            if (sExpresion == null)
                return '\0';
            
            if (idx > sExpresion.Length - 1)
                return '\0';

            if (EsBlanco(sExpresion[idx]))
            {
                // flinea lets comment skipping see line ends even when they are not tokens.
                if (TratarFinLineaComoToken | flinea)
                    if (sExpresion[idx] == '\r' || sExpresion[idx] == '\n')
                        return sExpresion[idx];
                // Every blank is returned as a space, so callers need only test for ' '.
                return cBlanco;
            }
            return sExpresion[idx];

        }
    }
}
