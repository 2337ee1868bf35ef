/*
 * Wraps one open Oracle connection and runs package calls and parameterized SQL against a staging
 * table, a posting table and an attachment table. Rows of the staging table are keyed by a
 * sequence number plus the Usuario code and the Computador name, so every method touching that
 * table filters on that same pair. When the owner flag is set, object names get a schema prefix,
 * which differs between the staging, posting and attachment objects. SetAnexo collects
 * per-attachment errors into a dictionary, while the other methods rethrow database errors as a
 * plain Exception with the provider's exception as InnerException.
 */
using Oracle.ManagedDataAccess.Client;

namespace RenvoRio.Web
{
    public class SvcContabil : IDisposable
    {
        /// <summary>
        /// When true, every statement prefixes its object names with a schema owner; when false,
        /// names resolve against the connecting user's own schema or synonyms.
        /// </summary>
        private readonly bool _usaOwner;
        private readonly OracleConnection _connection;

        /// <summary>
        /// Opens the connection immediately, and every method reuses it. The instance holds that
        /// one open connection until Dispose and is not meant to be shared across concurrent
        /// calls.
        /// </summary>
        public SvcContabil(int usuario, string connString, bool usaOwner)
        {
            Usuario = usuario;
            _usaOwner = usaOwner;
            // The machine name is half of the staging-row key, so calls from different machines
            // with the same Usuario read and write different rows.
            Computador = Environment.MachineName;
            _connection = new OracleConnection(connString);
            _connection.Open();
        }

        /// <summary>
        /// Settable after construction; changing it changes which staging rows later calls read and
        /// update.
        /// </summary>
        public int Usuario { get; set; }

        public string Computador { get; set; }

        public void Dispose()
        {
            // Releases the shared connection, so any method called afterwards fails on a disposed
            // connection.
            _connection.Dispose();
        }

        public string GetCsvLct(string tipo, string linha)
        {
            var owner = _usaOwner ? "MGCUSTOM." : string.Empty;
            var cmdText = owner + "CUS_PCK_IMPCON.F_GET_CSVLCT";

            using (OracleCommand cmd = new OracleCommand(cmdText, _connection))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // The return-value parameter is added first because ODP.NET binds parameters by
                // position unless BindByName is set, and a function's result occupies the first
                // position; it is sized 100.
                cmd.Parameters.Add(new OracleParameter("pRESULT", OracleDbType.Varchar2, 100)).Direction = System.Data.ParameterDirection.ReturnValue;
                // The input parameters follow in the package function's declared order, which
                // position binding depends on.
                cmd.Parameters.Add(new OracleParameter("pTIPO", OracleDbType.Varchar2, System.Data.ParameterDirection.Input)).Value = tipo;
                cmd.Parameters.Add(new OracleParameter("pLINHA", OracleDbType.Varchar2, System.Data.ParameterDirection.Input)).Value = linha;
                cmd.Parameters.Add(new OracleParameter("pUSUARIO", OracleDbType.Int32, System.Data.ParameterDirection.Input)).Value = Usuario;
                cmd.Parameters.Add(new OracleParameter("pCOMPUTADOR", OracleDbType.Varchar2, System.Data.ParameterDirection.Input)).Value = Computador;

                try
                {
                    cmd.ExecuteNonQuery();

                    // The returned provider value is turned into text with ToString before being
                    // handed back.
                    return cmd.Parameters["pRESULT"].Value.ToString();
                }
                catch (Exception ex)
                {
                    // Callers only see the base Exception type; the provider's error details stay
                    // reachable through InnerException.
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public string GetXmlLct(int sequencial)
        {
            var xmlResult = string.Empty;
            var owner = _usaOwner ? "MGCUSTOM." : string.Empty;

            var cmdText = owner + "CUS_PCK_IMPCON.P_SET_XMLLCT";

            using (OracleCommand cmd = new OracleCommand(cmdText, _connection))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // Added in the procedure's parameter order, since binding is by position.
                cmd.Parameters.Add("pSEQUENCIAL", OracleDbType.Int32, System.Data.ParameterDirection.Input).Value = sequencial;
                cmd.Parameters.Add("pUSUARIO", OracleDbType.Int32, System.Data.ParameterDirection.Input).Value = Usuario;
                cmd.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2, System.Data.ParameterDirection.Input).Value = Computador;

                try
                {
                    // The procedure is expected to write the XML into the staging row that the
                    // SELECT below reads, so both steps must use the same sequencial, Usuario and
                    // Computador.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }

                cmdText = "SELECT LCN_ST_XML FROM " + owner + "CUS_TB_IMP_LCTCON WHERE LCN_IN_SEQUENCIAL = :LCN_IN_SEQUENCIAL AND USU_IN_CODIGO = :USU_IN_CODIGO AND COMP_ST_NOME = :COMP_ST_NOME";

                using (var command = new OracleCommand(cmdText, _connection))
                {
                    // The Add order matches the placeholder order in the SQL text, which position
                    // binding needs.
                    command.Parameters.Add("LCN_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
                    command.Parameters.Add("USU_IN_CODIGO", OracleDbType.Int32).Value = Usuario;
                    command.Parameters.Add("COMP_ST_NOME", OracleDbType.Varchar2).Value = Computador;

                    try
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            // If several rows match, the last one read wins; if none match, the
                            // empty string from the start is returned.
                            while (reader.Read())
                            {
                                // A NULL column arrives as DBNull, whose ToString gives an empty
                                // string.
                                xmlResult = reader["LCN_ST_XML"].ToString();
                            }

                            return xmlResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a posting's organization, sequence and code back onto the staging row so the two
        /// can be linked.
        /// </summary>
        public int SetCodLct(int sequencial, int organizacao, int sequencia, int codigo)
        {
            var owner = _usaOwner ? "MGCUSTOM." : string.Empty;

            var sql = "UPDATE " + owner + "CUS_TB_IMP_LCTCON SET ORG_IN_CODIGO = :ORG_IN_CODIGO, LAN_SEQ_IN_CODIGO = :LAN_SEQ_IN_CODIGO, LAN_IN_CODIGO = :LAN_IN_CODIGO WHERE LCN_IN_SEQUENCIAL = :LCN_IN_SEQUENCIAL AND USU_IN_CODIGO = :USU_IN_CODIGO AND COMP_ST_NOME = :COMP_ST_NOME";

            using (var command = new OracleCommand(sql, _connection))
            {
                // The Add order follows the SET list and then the WHERE list, matching the
                // placeholders one for one.
                command.Parameters.Add("ORG_IN_CODIGO", OracleDbType.Int32).Value = organizacao;
                command.Parameters.Add("LAN_SEQ_IN_CODIGO", OracleDbType.Int32).Value = sequencia;
                command.Parameters.Add("LAN_IN_CODIGO", OracleDbType.Int32).Value = codigo;
                command.Parameters.Add("LCN_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
                command.Parameters.Add("USU_IN_CODIGO", OracleDbType.Int32).Value = Usuario;
                command.Parameters.Add("COMP_ST_NOME", OracleDbType.Varchar2).Value = Computador;

                try
                {
                    // Returns the number of rows updated, which is 0 when no staging row has this
                    // sequencial, user and machine.
                    return command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Reads the action sequence number stored on a posting, found by the posting's
        /// organization, sequence and code; SetAnexo and DelAnexo take this number as the
        /// attachment key.
        /// </summary>
        public int GetAcaoMSequencia(LctLancamentoView lancto)
        {
            var result = 0;
            // This lookup uses its own owner prefix, separate from the staging and attachment
            // objects.
            var owner = _usaOwner ? "MGCON." : string.Empty;

            var sql = "SELECT ACAOM_IN_SEQUENCIA FROM " + owner + "CON_LANCAMENTO WHERE ORG_TAB_IN_CODIGO = 53 AND ORG_PAD_IN_CODIGO = 1 AND ORG_IN_CODIGO = :ORG_IN_CODIGO AND ORG_TAU_ST_CODIGO = 'G' AND LAN_TAB_IN_CODIGO = 53 AND LAN_SEQ_IN_CODIGO = :LAN_SEQ_IN_CODIGO AND LAN_IN_CODIGO = :LAN_IN_CODIGO";

            // CreateCommand binds the command to the shared open connection, like the explicit
            // constructor used elsewhere.
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.Add("ORG_IN_CODIGO", OracleDbType.Int32).Value = lancto.Organizacao;
                command.Parameters.Add("LAN_SEQ_IN_CODIGO", OracleDbType.Int32).Value = lancto.Sequencia;
                command.Parameters.Add("LAN_IN_CODIGO", OracleDbType.Int32).Value = lancto.Codigo;

                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // With no matching posting, 0 is returned; with several, the last row's
                        // value is kept.
                        while (reader.Read())
                        {
                            result = Convert.ToInt32(reader["ACAOM_IN_SEQUENCIA"].ToString());
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Stores each non-empty attachment of the posting as a row keyed by acaoMSequencia and
        /// returns errors per attachment name instead of throwing, so an empty dictionary means no
        /// insert failed.
        /// </summary>
        public IDictionary<string, string> SetAnexo(LctLancamentoView lancto, int acaoMSequencia)
        {
            var messages = new Dictionary<string, string>();
            var owner = _usaOwner ? "MGGLO." : string.Empty;

            // Each loop pass runs this query again, so every attachment draws a fresh sequence
            // value for its primary key.
            var sqlSelect = $"SELECT {owner}GLO_SEQ_ANEXO.NEXTVAL AS ANX_IN_SEQUENCIAL FROM DUAL";

            using (var cmdSelect = new OracleCommand(sqlSelect, _connection))
            {
                // The insert command is built once and reused for all attachments, with its
                // parameters rebuilt on each pass.
                var sqlInsert = $"INSERT INTO {owner}GLO_ANEXO (ANX_IN_SEQUENCIAL,ANX_ST_NOMETABELA,ANX_ST_CHAVEPK,ANX_ST_FORM,ANX_BO_PUBLICO,ANX_BL_ARQUIVO,ANX_ST_NOME,ANX_ST_DESCRICAO) " +
                    "VALUES (:ANX_IN_SEQUENCIAL,:ANX_ST_NOMETABELA,:ANX_ST_CHAVEPK,:ANX_ST_FORM,:ANX_BO_PUBLICO,:ANX_BL_ARQUIVO,:ANX_ST_NOME,:ANX_ST_DESCRICAO)";

                using (var cmdInsert = new OracleCommand(sqlInsert, _connection))
                {
                    foreach (var anexo in lancto.Anexos)
                    {
                        // Attachments without content are skipped silently and leave no entry in
                        // the returned dictionary.
                        if (string.IsNullOrEmpty(anexo.Base64))
                        {
                            continue;
                        }

                        try
                        {
                            using (var reader = cmdSelect.ExecuteReader())
                            {
                                var seq = 0;
                                while (reader.Read())
                                {
                                    seq = Convert.ToInt32(reader["ANX_IN_SEQUENCIAL"]);
                                }

                                // If no sequence value was read, the attachment is skipped without
                                // an error entry.
                                if (seq == 0)
                                {
                                    continue;
                                }

                                // Clearing is needed because the same command is reused; otherwise
                                // each pass would append a second set of parameters after the
                                // previous one.
                                cmdInsert.Parameters.Clear();
                                cmdInsert.Parameters.Add("ANX_IN_SEQUENCIAL", OracleDbType.Int32).Value = seq;
                                cmdInsert.Parameters.Add("ANX_ST_NOMETABELA", OracleDbType.Varchar2).Value = "GLO_ACAOMOVIMENTO";
                                // The integer key is bound as text, and DelAnexo binds the same
                                // way so its filter matches these rows.
                                cmdInsert.Parameters.Add("ANX_ST_CHAVEPK", OracleDbType.Varchar2).Value = acaoMSequencia;
                                cmdInsert.Parameters.Add("ANX_ST_FORM", OracleDbType.Varchar2).Value = "Contabilidade";
                                cmdInsert.Parameters.Add("ANX_BO_PUBLICO", OracleDbType.Varchar2).Value = "S";

                                // Drops a data-URL prefix by skipping "base64" plus its comma; for
                                // "data:image/png;base64,AAAA", "base64" is found at 15, so the
                                // payload starts at 22, giving "AAAA".
                                var base64Arch = anexo.Base64.Substring(anexo.Base64.IndexOf("base64") + 7);

                                // A malformed payload throws a FormatException here, which the
                                // catch below records as that attachment's error.
                                cmdInsert.Parameters.Add("ANX_BL_ARQUIVO", OracleDbType.Blob).Value = Convert.FromBase64String(base64Arch);
                                cmdInsert.Parameters.Add("ANX_ST_NOME", OracleDbType.Varchar2).Value = anexo.Nome;
                                cmdInsert.Parameters.Add("ANX_ST_DESCRICAO", OracleDbType.Varchar2).Value = anexo.Descricao;

                                // Runs without a transaction from this class, so attachments
                                // inserted before a later failure stay stored.
                                cmdInsert.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Set by key, so of two failing attachments with the same Nome the
                            // last one's error is kept and the loop goes on.
                            messages[$"setAnxMessage - [{anexo.Nome}]"] = ex.Message;
                            messages[$"setAnxStackTrace - [{anexo.Nome}]"] = ex.StackTrace;
                            continue;
                        }
                    }
                }
            }  
            // Holds two entries, message and stack trace, per failed attachment name.
            return messages;
        }

        /// <summary>
        /// Removes every attachment row that has the same table-name literal and key that SetAnexo
        /// writes, and returns how many were deleted.
        /// </summary>
        public int DelAnexo(int acaoMSequencia)
        {
            var owner = _usaOwner ? "MGGLO." : string.Empty;

            var sql = "DELETE FROM " + owner + "GLO_ANEXO WHERE ANX_ST_NOMETABELA = 'GLO_ACAOMOVIMENTO' AND ANX_ST_CHAVEPK = :ANX_ST_CHAVEPK";

            using (var command = new OracleCommand(sql, _connection))
            {
                command.Parameters.Add("ANX_ST_CHAVEPK", OracleDbType.Varchar2).Value = acaoMSequencia;

                try
                {
                    return command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public int SetJsonRequest(int sequencial, string jsonString)
        {
            var owner = _usaOwner ? "MGCUSTOM." : string.Empty;

            // The JSON is bound as a CLOB so that text longer than a VARCHAR2 bind allows can be
            // stored.
            var cmdText = "UPDATE " + owner + "CUS_TB_IMP_LCTCON SET LCN_ST_REQUEST = :pLCN_ST_JSON WHERE LCN_IN_SEQUENCIAL = :pLCN_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";

            using (var command = new OracleCommand(cmdText, _connection))
            {
                command.Parameters.Add("pLCN_ST_JSON", OracleDbType.Clob).Value = jsonString;
                command.Parameters.Add("pLCN_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
                command.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
                command.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;

                try
                {
                    // Returns the number of rows updated; 0 means no staging row matched the
                    // sequencial, user and machine.
                    return command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public int SetJsonResponse(int sequencial, string jsonString, string status, string mensagem)
        {
            var owner = _usaOwner ? "MGCUSTOM." : string.Empty;

            // Stores the response JSON together with a status and a message on the same staging
            // row in a single update.
            var cmdText = "UPDATE " + owner + "CUS_TB_IMP_LCTCON SET LCN_ST_RESPONSE = :pLCN_ST_JSON, LCN_CH_INTEGRA = :pLCN_CH_INTEGRA, LCN_ST_MENSAGEM = :pLCN_ST_MENSAGEM WHERE LCN_IN_SEQUENCIAL = :pLCN_IN_SEQUENCIAL AND USU_IN_CODIGO = :pUSUARIO AND COMP_ST_NOME = :pCOMPUTADOR";

            using (var command = new OracleCommand(cmdText, _connection))
            {
                // All three text values are bound as CLOBs, in the order of the SET list, with the
                // key values after them in WHERE order.
                command.Parameters.Add("pLCN_ST_JSON", OracleDbType.Clob).Value = jsonString;
                command.Parameters.Add("pLCN_CH_INTEGRA", OracleDbType.Clob).Value = status;
                command.Parameters.Add("pLCN_ST_MENSAGEM", OracleDbType.Clob).Value = mensagem;
                command.Parameters.Add("pLCN_IN_SEQUENCIAL", OracleDbType.Int32).Value = sequencial;
                command.Parameters.Add("pUSUARIO", OracleDbType.Int32).Value = Usuario;
                command.Parameters.Add("pCOMPUTADOR", OracleDbType.Varchar2).Value = Computador;

                try
                {
                    // Returns the number of rows updated, 0 when the key matches no row.
                    return command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }
    }
}
