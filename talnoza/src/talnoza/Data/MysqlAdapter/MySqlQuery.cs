using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using talnoza.Data.DataAccess;

/**
 * Clase usada para crear un objeto que permita procesar una consuta a la base de datos indicada usando 
 * internamente MySql .NET de Oracle
 * 
 * @class MySqlQuery
 * @version 1.0
 * @date 15/ago/2018
 */
namespace talnoza.Data.MysqlAdapter
{
    public class MySqlQuery : Query
    {
        // variable que esta relacionada con la propiedad CommandTimeout, inicializada en 0
        private int pCommandTimeout = 0;
        // objeto de acceso actual (asignado en la creación del objeto)
        internal MySqlAccess ThisAccess;

        /* _____________________________________________________________________________________ Propiedades _____/ */
        
        /// <summary>
        /// Obtiene o establece el valor de tiempo de espera seg. para ejecutar un comando en el motor de datos relacional (por defecto el valor es 0)
        /// </summary>
        public int CommandTimeout
        {
            get { return pCommandTimeout; }
            set { pCommandTimeout = value; }
        }

        /// <summary>
        /// Ejecuta un comando SQL que devuelve un valor simple con la configuración de parámetros actual
        /// </summary>
        /// <returns>El valor resultado de la consulta</returns>
        public object scalar(string idcmd, Parameters pars)
        {
            MySqlCommand cmd = preparecommand(idcmd, pars);
            if (cmd == null) return null;
            try
            {
                return cmd.ExecuteScalar();
            }
            catch (Exception x)
            {
                ThisAccess.LastException.Exception = x;
                return(null);
            }
        }

        /// <summary>
        /// Ejecuta un comando SQL que devuelve un rowset
        /// </summary>
        /// <returns>El lector de datos a ser procesado por el llamador</returns>
        public object rowset(string idcmd, Parameters pars)
        {
            MySqlCommand cmd = preparecommand(idcmd, pars);
            if (cmd == null) return null;
            try
            {
                MySqlDataReader r = cmd.ExecuteReader();
                return r;
            }
            catch (Exception x)
            {
                ThisAccess.LastException.Exception = x;
                return(null);
            }
        }

        /// <summary>
        /// Obtiene un dataset
        /// </summary>
        /// <param name="idcmd">Identificador del comando en el diccionario de consultas</param>
        /// <param name="pars">Colección de parámetros bajo el patron clave => valor</param>
        /// <returns>El dataset con los registros solicitados</returns>
        public object dataset(string idcmd, Parameters pars)
        {
            MySqlCommand cmd = preparecommand(idcmd, pars);
            if (cmd == null) return null;
            try
            {
                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                System.Data.DataSet ds = new System.Data.DataSet();
                da.Fill(ds);
                da = null;
                cmd = null;
                return(ds);
            }
            catch (Exception x)
            {
                ThisAccess.LastException.Exception = x;
                return(null);
            }
        }

        /// <summary>
        /// Obtiene un Datatable
        /// </summary>
        /// <param name="idcmd">Identificador del comando en el diccionario de consultas</param>
        /// <param name="pars">Colección de parámetros bajo el patron clave => valor</param>
        /// <returns>El datatable con los registros solicitados</returns>
        public object datatable(string idcmd, Parameters pars)
        {
            MySqlCommand cmd = preparecommand(idcmd, pars);
            if (cmd == null) return null;
            try
            {
                MySqlDataReader rd = cmd.ExecuteReader();
                System.Data.DataTable dtb = new System.Data.DataTable();
                dtb.Load(rd);
                if (rd != null) rd.Close();
                dtb.TableName = "Table";
                return(dtb);
            }
            catch (Exception x)
            {
                ThisAccess.LastException.Exception = x;
                return(null);
            }
        }

        /// <summary>
        /// Ejecuta una instrucción SQL o llama un procedimiento SP dependiendo del idcmd usado
        /// </summary>
        /// <param name="idcmd">Identificador del comando en el diccionario de consultas</param>
        /// <returns>Devuelve -1: si existe error, 0: si no hay filas afectadas y un entero positivo con el no de filas afectadas</returns>
        public int execute(string idcmd, Parameters pcol)
        {
            MySqlCommand cmd = preparecommand(idcmd, pcol);
            if (cmd == null) return -1;
            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                ThisAccess.LastException.Exception = x;
                return(-1);
            }
        }

        /// <summary>
        /// Prepara un objeto comand en base a un comando SQL y una colección de parámetros
        /// vinculados con el patron clave => valor
        /// </summary>
        /// <param name="idcmd">
        /// El identificador del comando SQL a ejecutar dentro del diccionario de consultas
        /// </param>
        /// <param name="pcol">La colección de parámetros</param>
        private MySqlCommand preparecommand(string idcmd, Parameters pcol)
        {
            // resolver la consulta desde el diccionario de consultas
            string sql = ThisAccess.DBEngine.SQLdictionary[idcmd];
            if(sql == null)
            {
                ThisAccess.LastException.Exception = new Exception("El Identificador de commando proporcionado no existe en el diccionario de consultas");
                return null;
            }

            // radicar el elemento SQL 
            MySqlCommand cmd = ThisAccess.DBEngine.commandFactory(sql);
            cmd.CommandTimeout = CommandTimeout;

            // verificar si la coleccion de parámetros existe y su tipificación
            if (pcol != null)
            {
                if (pcol.count > 0)
                {
                    // enviar los parámetros indicados (evitar que SQL ataque a la aplicación cuando estos sean proporcionados desde el exterior) mediante asignación directa y nombre directo
                    foreach (KeyValuePair<string, object> u in pcol)
                    {
                        if (u.Value == null) // null
                        {
                            if (cmd.CommandText.Contains("@{" + u.Key + "}"))
                                cmd.CommandText = cmd.CommandText.Replace("@{" + u.Key + "}", "NULL");
                            else
                                cmd.Parameters.Add(u.Key, MySqlDbType.String).Value = DBNull.Value;
                        }
                        else
                        {
                            switch (u.Value.GetType().Name.ToLower())
                            {
                                case "string": // Texto VARCHAR, TEXT, CHAR, etc..
                                    if (cmd.CommandText.Contains("@{" + u.Key + "}"))
                                    {
                                        string _u = MySqlHelper.EscapeString(u.Value.ToString()); 
                                        cmd.CommandText = cmd.CommandText.Replace("@{" + u.Key + "}", _u);
                                    }
                                    else
                                    {
                                        cmd.Parameters.Add("@" + u.Key, MySqlDbType.VarChar, u.Value.ToString().Length).Value = (string)u.Value;
                                    }
                                break;
                                case "short": case "int16": // (2) SMALLINT
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Int16).Value = (short)u.Value;
                                break;
                                case "int": case "int32": // (3) INT
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Int32).Value = (int)u.Value;
                                break;
                                case "long": case "int64": // (8) BIGINT
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Int64).Value = (long)u.Value;
                                break;
                                case "byte": case "byte[]": // datos binarios
                                    if (u.Value.GetType().IsArray)
                                    {
                                        cmd.Parameters.Add(u.Key, MySqlDbType.VarBinary, ((byte[])u.Value).Length).Value = (byte[])u.Value;
                                    }
                                    else
                                        cmd.Parameters.Add(u.Key, MySqlDbType.UByte).Value = (byte)u.Value;
                                break;
                                case "bool": case "boolean": // (16) BIT
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Bit).Value = (bool)u.Value;
                                break;
                                case "datetime": // (12) System.DateTime
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Datetime).Value = (DateTime)u.Value;
                                break;
                                case "decimal": // (0) DECIMAL
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Decimal).Value = (decimal)u.Value;
                                break;
                                case "float": case "single": // (4) FLOAT
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Float).Value = (Single)u.Value;
                                break;
                                case "double": // (5) DOUBLE
                                    cmd.Parameters.Add(u.Key, MySqlDbType.Double).Value = (double)u.Value;
                                break;
                                default: // ERR
                                    ThisAccess.LastException.Exception = new Exception("No es posible determinar el tipo de datos para el parámetro indicado: " + u.Key);
                                    return null;
                            }
                        }
                    }
                }
            }

            // devolver comando listo para procesar
            return(cmd);
        }

    }
}
