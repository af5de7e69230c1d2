using System;

namespace Caltafen
{
    /// <summary>
    /// The expression engine: lexes the expression, builds its tree and evaluates it with Core.
    /// Lexer and grammar errors, and an empty expression, come back as an error item.
    /// </summary>
    public class Engine
    {
        public eSolver Core { get; } = new eSolver();
        public bool UsarEscapeEstiloC { get; set; }
        public bool UsarSimpleYDobleComilla { get; set; }
        public string Expression { get; set; }

        public DataItem EVal()
        {
            DataItem result = new DataItem();
            Lexer lexer = new Lexer(Expression ?? "");
            lexer.UsarEscapeEstiloC = UsarEscapeEstiloC;
            lexer.UsarSimpleYDobleComilla = UsarSimpleYDobleComilla;
            var tokens = lexer.Tokens();
            if (tokens == null)
            {
                result.Error(lexer.ErrorMessage);
                return result;
            }
            eGrammatic grammatic = new eGrammatic(tokens);
            grammatic.Init();
            var tree = grammatic.Tree();
            if (tree == null || tree.Count < 1)
            {
                result.Error(grammatic.ErrorCode > 0 ? grammatic.ErrorMessage : "Expresión vacía");
                return result;
            }
            Core.Tree = tree;
            return Core.Eval();
        }
    }

    /// <summary>
    /// Text helpers for writing code back out.
    /// </summary>
    public class Writer
    {
        /// <summary>
        /// Escapes a string the way Lexer.ReplaceEscape reads it back.
        /// </summary>
        public static string encodeCStr(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\v': sb.Append("\\v"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\a': sb.Append("\\a"); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\0': sb.Append("\\0"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
