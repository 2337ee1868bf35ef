/*
 * Looks up a municipality code by state abbreviation and name over an Oracle connection that the
 * constructor opens and Dispose closes. When the owner flag is set, the table name gets the MGGLO.
 * prefix.
 */
using Oracle.ManagedDataAccess.Client;
using System;

namespace RenvoRio.Web
{
    public class SvcGlobal : IDisposable
    {
        private readonly bool _usaOwner;
        private readonly OracleConnection _connection;

        public SvcGlobal(string connString, bool usaOwner)
        {
            _usaOwner = usaOwner;
            _connection = new OracleConnection(connString);
            _connection.Open();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// Both comparisons ignore case. ROWNUM = 1 keeps only the first match Oracle returns, with
        /// no ordering, and the result is 0 when nothing matches.
        /// </summary>
        public int GetMunCodigo(string ufSigla, string munNome)
        {
            int result = 0;
            string owner = _usaOwner ? "MGGLO." : string.Empty;
            string query = $"SELECT MUN_IN_CODIGO FROM {owner}GLO_MUNICIPIO WHERE UPPER(UF_ST_SIGLA) = UPPER(:pUF_ST_SIGLA) AND UPPER(MUN_ST_NOME) LIKE UPPER(:pMUN_ST_NOME) AND ROWNUM = 1";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pUF_ST_SIGLA", OracleDbType.Varchar2).Value = ufSigla;
            // Wrapped in % so that any name containing the text matches. Any % or _ inside munNome
            // also acts as a wildcard.
            cmd.Parameters.Add("pMUN_ST_NOME", OracleDbType.Varchar2).Value = $"%{munNome}%";

            try
            {
                using var reader = cmd.ExecuteReader();
                if (!reader.HasRows)
                {
                    return result;
                }

                while (reader.Read())
                {
                    result = Convert.ToInt32(reader["MUN_IN_CODIGO"].ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return result;
        }
    }
}
