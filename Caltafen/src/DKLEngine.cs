using System;

namespace Caltafen
{
    public enum DataTypes
    {
        /// <summary>
        /// Numeric, String and Null take 0, 1 and 2, and Object and Error are pinned to 10 and 99,
        /// so reordering or inserting members changes any stored or compared numeric value.
        /// </summary>
        Numeric, String, Null, Object = 10, Error = 99
    }

    /// <summary>
    /// Tipo de Token.
    /// </summary>
    public enum TypeOfTokens
    {
        /// <summary>
        /// Tipo desconocido
        /// </summary>
        Desconocido,
        /// <summary>
        /// Operador.
        /// </summary>
        Operador, 
        /// <summary>
        /// Número.
        /// </summary>
        Numero,
        /// <summary>
        /// Identificador.
        /// </summary>
        Identificador, 
        /// <summary>
        /// Cadena.
        /// </summary>
        Cadena
    };
    /// <summary>
    /// Tipo de símbolo.
    /// </summary>
    public enum TypeOfSymbols {
        /// <summary>
        /// Desconocido.
        /// </summary>
        Desconocido,
        /// <summary>
        /// Variable.
        /// </summary>
        Variable, 
        /// <summary>
        /// Función.
        /// </summary>
        Funcion,
        /// <summary>
        /// Número.
        /// </summary>
        Numero,
        /// <summary>
        /// Cadena.
        /// </summary>
        Cadena,
        /// <summary>
        /// Operador.
        /// </summary>
        Operador, 
        /// <summary>
        /// Expresión.
        /// </summary>
        Expresion,
        /// <summary>
        /// Sentencia.
        /// </summary>
        Sentencia
    };
    /// <summary>
    /// Interface para implementación de símbolo.
    /// </summary>
    public interface ISymbol {
        TypeOfSymbols Type { get; }
        string SymbolString { get; }
    }

    public interface IChild
    {
        childTypes Type { get; }
    }

    /// <summary>
    /// RegExpr is pinned to 99 and the other members count up from 0 in declaration order.
    /// </summary>
    enum typeOfPatternTokens
    {
        Identifier,
        ReservedWord,
        Operator,
        Expression,
        Definer,
        String,
        Number,
        Mix,
        RegExpr = 99
    }

    /// <summary>
    /// GTUtils.sourceObjectFromDKLElement descends only into Node children, so Text and CData
    /// content never becomes a SourceObject.
    /// </summary>
    public enum childTypes
    {
        Text, Node, CData
    }
}
