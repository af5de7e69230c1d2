/*
 * A function-call symbol: the text constructor stores its text both as the symbol text and as Id,
 * the name the solver looks up; Args holds argument symbols, each evaluated before the call.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class Function : Symbol
    {
        private String pid="";
        private IList<ISymbol> pargs=new List<ISymbol>();
        public Function():base()
        {
            Type = TypeOfSymbols.Funcion;
        }
        public Function(String symb)
        {
            Type = TypeOfSymbols.Funcion;
            SymbolString = symb;
            Id = symb;
        }
        public string Id { get => pid; set => pid = value; }
        public IList<ISymbol> Args { get => pargs; set => pargs = value; }
    }
}
