/*
 * Runs an invoice import against Oracle through one open connection. A package function stages CSV
 * lines under a sequence number, user and machine name. A package procedure then builds XML for
 * that sequence, which is read back from the staging table. Other statements look up the payable's
 * organization and action sequence, store the request and response JSON on the staged row, and add
 * or remove attachments for the action. Except in SetAnexo, every database error is rethrown as a
 * plain Exception that carries the original as its inner exception.
 */
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;

namespace RenvoRio.Web
{
    /// <summary>
    /// Data access for the invoice import tables. Every call runs on one connection that the
    /// constructor opens and Dispose closes, so one instance serves one user and machine at a
    /// time.
    /// </summary>
    public class SvcFinanceiro : IDisposable
    {
        /// <summary>
        /// When true, names get a schema prefix, and the schema differs by object (MGCUSTOM.,
        /// MGFIN. or MGGLO.). When false, names go unqualified and Oracle resolves them for the
        /// connecting user.
        /// </summary>
        private readonly bool _usaOwner;
        private readonly OracleConnection _connection;

        public SvcFinanceiro(int usuario, string connString, bool usaOwner)
        {
            Usuario = usuario;
            _usaOwner = usaOwner;
            // Taken from the process running this code. Together with Usuario it scopes every
            // staging-table read and update.
            Computador = Environment.MachineName;
            _connection = new OracleConnection(connString);
            // Opening here means a bad connection string or an unreachable database fails at
            // construction rather than on the first call.
            _connection.Open();
        }

        /// <summary>
        /// Settable after construction, and each call reads the current value, so changing it
        /// switches which staging rows the filtered statements touch.
        /// </summary>
        public int Usuario { get; set; }
        public string Computador { get; set; }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// Sends one CSV line with its import type to the package function and returns the
        /// function's integer result.
        /// </summary>
        public int GetCsvFat(int sequencial, string linha, string origem)
        {
            int result;
            string owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            string query = $"{owner}CUS_PCK_IMPFIN.F_GET_CSVFAT";
            using (var cmd = new OracleCommand(query, _connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Parameters are bound by position, since BindByName keeps its default. The return
                // value must therefore be added first and the inputs must follow the function's
                // signature order.
                cmd.Parameters.Add("pRESULT", OracleDbType.Int32, ParameterDirection.ReturnValue);
                cmd.Parameters.Add("pSEQUENCIAL", OracleDbType.Int32, ParameterDirection.Input).Value = sequencial;
                cmd.Parameters.Add("pLINHA", OracleDbType.Varchar2, ParameterDirection.Input).Value = linha;
                cmd.Parameters.Add("pTIPOIMP", OracleDbType.Char, ParameterDirection.Input).Value = origem;
                cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32, ParameterDirection.Input).Value = Usuario;
                cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2, ParameterDirection.Input).Value = Computador;

                try
                {
                    cmd.ExecuteNonQuery();
                    // The output comes back as a provider value rather than an int, so it is
                    // turned into text and parsed.
                    result = Convert.ToInt32(cmd.Parameters["pRESULT"].Value.ToString());
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Takes two steps on the same session. The procedure first fills the XML for the staged
        /// sequence, and the query then reads it back.
        /// </summary>
        public string GetXmlFat(int sequencial)
        {
            string result = string.Empty;
            string owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            string query = $"{owner}CUS_PCK_IMPFIN.P_SET_XMLFAT";
            using (var cmd = new OracleCommand(query, _connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Bound by position, so this order must match the procedure's parameter list.
                cmd.Parameters.Add("pSEQUENCIAL", OracleDbType.Int32, ParameterDirection.Input).Value = sequencial;
                cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32, ParameterDirection.Input).Value = Usuario;
                cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2, ParameterDirection.Input).Value = Computador;

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }

            // Runs after the procedure so it sees that procedure's writes. It filters on user and
            // machine as well as the sequence.
            query = $"SELECT FTF_ST_XML FROM {owner}CUS_TB_IMP_FATFIN WHERE FTF_IN_SEQUENCIAL = :pFTF_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";
            using var cmd1 = new OracleCommand(query, _connection);
            cmd1.Parameters.Add("pFTF_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
            cmd1.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
            cmd1.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;
            try
            {
                using var reader = cmd1.ExecuteReader();
                while (reader.Read())
                {
                    // If several rows match, the last one read wins. A NULL column turns into an
                    // empty string, and so does no row at all.
                    result = reader["FTF_ST_XML"].ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the view has no matching row, as distinct from the 0 that
        /// GetAcaoMSequencia gives. Otherwise it returns CPA_IN_AP from the last row read.
        /// </summary>
        public int? GetCodFat(int organizacao, int acaoMSequencia)
        {
            int result = 0;
            string owner = _usaOwner ? "MGFIN." : string.Empty;
            string query = $"SELECT CPA_IN_AP FROM {owner}FIN_VW_CONTASPAGAR WHERE ORG_IN_CODIGO = :pORG_IN_CODIGO AND ACAOM_IN_SEQUENCIA = :pACAOM_IN_SEQUENCIA";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pORG_IN_CODIGO", OracleDbType.Int32).Value = organizacao;
            cmd.Parameters.Add("pACAOM_IN_SEQUENCIA", OracleDbType.Int32).Value = acaoMSequencia;
            try
            {
                using var reader = cmd.ExecuteReader();
                if (!reader.HasRows)
                {
                    return null;
                }

                while (reader.Read())
                {
                    // A NULL column becomes an empty string here, which fails to parse and
                    // surfaces through the rethrown exception.
                    result = Convert.ToInt32(reader["CPA_IN_AP"].ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the number of staging rows updated. It is 0 when no row matches the sequence
        /// under the current user and machine.
        /// </summary>
        public int SetCodFat(int sequencial, int organizacao, int acaoMSequencia)
        {
            string owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            string query = $"UPDATE {owner}CUS_TB_IMP_FATFIN SET ORG_IN_CODIGO = :pORG_IN_CODIGO, ACAOM_IN_SEQUENCIA = :pACAOM_IN_SEQUENCIA WHERE FTF_IN_SEQUENCIAL = :pFTF_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";
            using var cmd = new OracleCommand(query, _connection);
            // Placeholders bind by position, so these Add calls must stay in the order the
            // placeholders appear in the statement text. The same holds for every statement in
            // this class.
            cmd.Parameters.Add("pORG_IN_CODIGO", OracleDbType.Int32).Value = organizacao;
            cmd.Parameters.Add("pACAOM_IN_SEQUENCIA", OracleDbType.Int32).Value = acaoMSequencia;
            cmd.Parameters.Add("pFTF_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
            cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
            cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;

            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Finds the action sequence of the payable that matches the invoice's number, branch,
        /// agent code and agent type. The other codes in the WHERE clause are fixed. Returns 0 when
        /// nothing matches and the last row's value when several do.
        /// </summary>
        public int GetAcaoMSequencia(FatFaturaView fatura)
        {
            int result = 0;
            string owner = _usaOwner ? "MGFIN." : string.Empty;
            string query = $"SELECT ACAOM_IN_SEQUENCIA FROM {owner}FIN_VW_CONTASPAGAR WHERE FPA_IN_NUMERO = :pFPA_IN_NUMERO AND ORG_TAB_IN_CODIGO = 53 AND ORG_PAD_IN_CODIGO = 1 " +
                            "AND FIL_IN_CODIGO = :pFIL_IN_CODIGO AND ORG_TAU_ST_CODIGO = 'G' AND AGN_TAB_IN_CODIGO = 53 AND AGN_PAD_IN_CODIGO = 1 " +
                            "AND AGN_IN_CODIGO = :pAGN_IN_CODIGO AND AGN_TAU_ST_CODIGO = :pAGN_TAU_ST_CODIGO";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pFPA_IN_NUMERO", OracleDbType.Int32).Value = fatura.Numero;
            cmd.Parameters.Add("pFIL_IN_CODIGO", OracleDbType.Int32).Value = fatura.CodigoFilial;
            cmd.Parameters.Add("pAGN_IN_CODIGO", OracleDbType.Int32).Value = fatura.CodigoAgente;
            cmd.Parameters.Add("pAGN_TAU_ST_CODIGO", OracleDbType.Varchar2).Value = fatura.TipoAgente;

            try
            {
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    result = Convert.ToInt32(reader["ACAOM_IN_SEQUENCIA"].ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Inserts one attachment row per non-empty file, keyed by the action sequence as text. A
        /// failure on one file is recorded and the loop moves on to the rest. The result maps
        /// "setAnxMessage - [name]" and "setAnxStackTrace - [name]" to the error, so of two failing
        /// files with the same name the last one's error is kept.
        /// </summary>
        public IDictionary<string, string> SetAnexo(FatFaturaView fatura, int acaoMSequencia)
        {
            var dict = new Dictionary<string, string>();
            string owner = _usaOwner ? "MGGLO." : string.Empty;

            // The sequence query is run once per file, so each insert gets its own key.
            string query = $"SELECT {owner}GLO_SEQ_ANEXO.NEXTVAL AS ANX_IN_SEQUENCIAL FROM DUAL";
            using (var cmd1 = new OracleCommand(query, _connection))
            {
                query = $"INSERT INTO {owner}GLO_ANEXO (ANX_IN_SEQUENCIAL,ANX_ST_NOMETABELA,ANX_ST_CHAVEPK,ANX_ST_FORM,ANX_BO_PUBLICO,ANX_BL_ARQUIVO,ANX_ST_NOME,ANX_ST_DESCRICAO) " +
                        "VALUES (:ANX_IN_SEQUENCIAL,:ANX_ST_NOMETABELA,:ANX_ST_CHAVEPK,:ANX_ST_FORM,:ANX_BO_PUBLICO,:ANX_BL_ARQUIVO,:ANX_ST_NOME,:ANX_ST_DESCRICAO)";
                using var cmd2 = new OracleCommand(query, _connection);
                foreach (FatAnexoView anexo in fatura.Anexos)
                {
                    if (string.IsNullOrEmpty(anexo.Base64))
                    {
                        continue;
                    }

                    try
                    {
                        // Declared inside the try, so the reader is disposed at the end of each
                        // iteration and cmd1 can run again for the next file.
                        using var reader = cmd1.ExecuteReader();
                        int sequencial = 0;
                        while (reader.Read())
                        {
                            sequencial = Convert.ToInt32(reader["ANX_IN_SEQUENCIAL"]);
                        }

                        // A file that gets no key is skipped silently, with no entry in the
                        // result.
                        if (sequencial == 0)
                        {
                            continue;
                        }

                        // Required because cmd2 is reused for every file. Without it, parameters
                        // would pile up and the positional binding would go wrong.
                        cmd2.Parameters.Clear();
                        cmd2.Parameters.Add("ANX_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
                        cmd2.Parameters.Add("ANX_ST_NOMETABELA", OracleDbType.Varchar2).Value = "GLO_ACAOMOVIMENTO";
                        // The int is bound as Varchar2, so the key is stored as decimal text.
                        // DelAnexo matches on that same text.
                        cmd2.Parameters.Add("ANX_ST_CHAVEPK", OracleDbType.Varchar2).Value = acaoMSequencia;
                        cmd2.Parameters.Add("ANX_ST_FORM", OracleDbType.Varchar2).Value = fatura.Origem == "P" ? "Contas a Pagar" : "Contas a Receber";
                        cmd2.Parameters.Add("ANX_BO_PUBLICO", OracleDbType.Varchar2).Value = "S";
                        // Expects a data URL and keeps what follows "base64" plus one character.
                        // For "data:x;base64,AAAA", IndexOf gives 7 and the slice starts at 14,
                        // leaving "AAAA". Without the marker, IndexOf returns -1 and the slice
                        // starts at index 6.
                        var base64 = anexo.Base64[(anexo.Base64.IndexOf("base64") + 7)..];
                        cmd2.Parameters.Add("ANX_BL_ARQUIVO", OracleDbType.Blob).Value = Convert.FromBase64String(base64);
                        cmd2.Parameters.Add("ANX_ST_NOME", OracleDbType.Varchar2).Value = anexo.Nome;
                        cmd2.Parameters.Add("ANX_ST_DESCRICAO", OracleDbType.Varchar2).Value = anexo.Descricao;
                        cmd2.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the key query, from decoding and from the insert
                        // alike. Files after the failing one are still processed.
                        dict["setAnxMessage - [" + anexo.Nome + "]"] = ex.Message;
                        dict["setAnxStackTrace - [" + anexo.Nome + "]"] = ex.StackTrace;
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Deletes every attachment stored for the action under the GLO_ACAOMOVIMENTO table name
        /// and returns how many rows were removed. A result of 0 is not an error.
        /// </summary>
        public int DelAnexo(int acaoMSequencia)
        {
            string owner = _usaOwner ? "MGGLO." : string.Empty;
            string query = $"DELETE FROM {owner}GLO_ANEXO WHERE ANX_ST_NOMETABELA = 'GLO_ACAOMOVIMENTO' AND ANX_ST_CHAVEPK = :ANX_ST_CHAVEPK";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("ANX_ST_CHAVEPK", OracleDbType.Varchar2).Value = acaoMSequencia;

            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the movement code and entry number joined by a semicolon, such as "15;3", taken
        /// from the last matching row. Returns an empty string when there is none, and a NULL
        /// column shows as nothing on its side of the semicolon.
        /// </summary>
        public string GetMovimento(int organizacao, int acaoMSequencia)
        {
            string result = string.Empty;
            string owner = _usaOwner ? "MGFIN." : string.Empty;
            string query = $"SELECT MOV_SEQ_IN_CODIGO,MOV_IN_NUMLANCTO FROM {owner}FIN_MOVIMENTO WHERE ORG_IN_CODIGO = :pORG_IN_CODIGO AND ACAOM_IN_SEQUENCIA = :pACAOM_IN_SEQUENCIA";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pORG_IN_CODIGO", OracleDbType.Int32).Value = organizacao;
            cmd.Parameters.Add("pACAOM_IN_SEQUENCIA", OracleDbType.Int32).Value = acaoMSequencia;

            try
            {
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    result = $"{reader["MOV_SEQ_IN_CODIGO"]};{reader["MOV_IN_NUMLANCTO"]}";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Writes the JSON as a CLOB into the staged row's request column and returns the number of
        /// rows updated. The result is 0 when the sequence, user and machine don't match.
        /// </summary>
        public int SetJsonRequest(int sequencial, string jsonString)
        {
            string owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            string query = $"UPDATE {owner}CUS_TB_IMP_FATFIN SET FTF_ST_REQUEST = :pFTF_ST_JSON WHERE FTF_IN_SEQUENCIAL = :pFTF_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pFTF_ST_JSON", OracleDbType.Clob).Value = jsonString;
            cmd.Parameters.Add("pFTF_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
            cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
            cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;

            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the response JSON, status and message in one update and returns the number of
        /// rows updated.
        /// </summary>
        public int SetJsonResponse(int sequencial, string jsonString, string status, string mensagem)
        {
            string owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            string query = $"UPDATE {owner}CUS_TB_IMP_FATFIN SET FTF_ST_RESPONSE = :pFTF_ST_JSON, FTF_CH_INTEGRA = :pFTF_CH_INTEGRA, FTF_ST_MENSAGEM = :pFTF_ST_MENSAGEM WHERE FTF_IN_SEQUENCIAL = :pFTF_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";
            using var cmd = new OracleCommand(query, _connection);
            cmd.Parameters.Add("pFTF_ST_JSON", OracleDbType.Clob).Value = jsonString;
            // All three text values are bound as CLOB.
            cmd.Parameters.Add("pFTF_CH_INTEGRA", OracleDbType.Clob).Value = status;
            cmd.Parameters.Add("pFTF_ST_MENSAGEM", OracleDbType.Clob).Value = mensagem;
            cmd.Parameters.Add("pFTF_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
            cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
            cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;

            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
