/*
 * Fills in an invoice and its items before they are saved, and reads an invoice back along with
 * its receivables and settlements. Every query runs on the one connection held by the instance.
 * The municipality lookup is the exception: it goes through a SvcGlobal opened on its own
 * connection from the same connection string. NormalizaNotaFiscal works in a fixed order: header
 * codes, then project and cost center, then municipality, then each item. GetNotaFiscal returns an
 * AcaoMSequencia, and GetNotaFiscalCRE and GetNotaFiscalBXR each take such a sequence to list
 * rows.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;

namespace RenvoRio.Web
{
	/// <summary>
	/// Fills in invoice data and reads invoices, receivables and payments over one Oracle
	/// connection opened in the constructor and kept until Dispose.
	/// </summary>
	public class SvcVendas : IDisposable
	{
		/// <summary>
		/// When true, every table or view name is prefixed with its schema (MGGLO., MGCON., MGEST.,
		/// MGVEN. or MGFIN.); when false, names are written without a schema.
		/// </summary>
		private readonly bool _usaOwner;

		/// <summary>
		/// Opened once in the constructor and shared by every query of the instance, so the public
		/// methods can be called in any order until Dispose.
		/// </summary>
		private readonly OracleConnection _connection;

		/// <summary>
		/// Kept only so NormalizaNotaFiscal can create a SvcGlobal with the same settings.
		/// </summary>
		private readonly string _connString;

		/// <summary>
		/// The connection is opened here, so a bad connection string or an unreachable server fails
		/// at construction rather than at the first query.
		/// </summary>
		public SvcVendas(string connString, bool usaOwner)
		{
			_usaOwner = usaOwner;

			_connString = connString;

			// Abre conexão com o Oracle
			_connection = new OracleConnection(connString);
			_connection.Open();
		}

		public void Dispose()
		{
			// Disposes only this instance's connection; the SvcGlobal created in
			// NormalizaNotaFiscal is disposed by its own using.
			_connection.Dispose();
		}

		/// <summary>
		/// Changes the invoice and its items in place and returns nothing. The first failed lookup
		/// throws, and fields already set by then keep their new values.
		/// </summary>
		public void NormalizaNotaFiscal(VenNotaFiscal notaFiscal)
		{
			notaFiscal.SeqInCodigo = 1;

			notaFiscal.AgnTauStCodigo = "C";

			notaFiscal.AgnStTipoCodigo = "COD";

			// The lookup runs only if at least one reduced code is given; with both null,
			// ProjIdeStCodigo and CcfIdeStCodigo keep whatever the caller sent.
			if (notaFiscal.ProjInReduzido != null || notaFiscal.CcfInReduzido != null)
			{
				string ownerGlo = _usaOwner ? "MGGLO." : string.Empty;

				string ownerCon = _usaOwner ? "MGCON." : string.Empty;
				
				// Both reduced codes are bound in one query, each outer-joined to DUAL, so a code that
				// is null or unknown leaves its column null and the checks below name it.
				string cmdProjetoCentroCusto = "SELECT PRO.PRO_IDE_ST_CODIGO,CUS.CUS_IDE_ST_CODIGO FROM DUAL LEFT JOIN " + ownerGlo + "GLO_PROJETOS PRO ON PRO.PRO_TAB_IN_CODIGO = 57 AND PRO.PRO_PAD_IN_CODIGO = 1 AND PRO.PRO_IN_REDUZIDO = :pPRO_IN_REDUZIDO LEFT JOIN " + ownerCon + "CON_CENTRO_CUSTO CUS ON CUS.CUS_TAB_IN_CODIGO = 2 AND CUS.CUS_PAD_IN_CODIGO = 1 AND CUS.CUS_IN_REDUZIDO = :pCUS_IN_REDUZIDO";

				using (OracleCommand oraCmd = new OracleCommand(cmdProjetoCentroCusto, _connection))
				{
					oraCmd.Parameters.Add("pPRO_IN_REDUZIDO", OracleDbType.Int32).Value = notaFiscal.ProjInReduzido;

					oraCmd.Parameters.Add("pCUS_IN_REDUZIDO", OracleDbType.Int32).Value = notaFiscal.CcfInReduzido;

					try
					{
						using (OracleDataReader oraReader = oraCmd.ExecuteReader())
						{
							// If several rows match, the last one read wins. A code not found stays
							// null, so its element is left out of the XML.
							while (oraReader.Read())
							{
								notaFiscal.ProjIdeStCodigo = oraReader["PRO_IDE_ST_CODIGO"] as string;

								notaFiscal.CcfIdeStCodigo = oraReader["CUS_IDE_ST_CODIGO"] as string;
							}
						}
					}
					catch (Exception error)
					{
						// Rethrown with the same message and the original as InnerException, so
						// callers always catch a plain Exception.
						throw new Exception(error.Message, error);
					}

					// Only a code that was supplied can fail, e.g. ProjInReduzido = 10 with no
					// matching project throws here, while a null ProjInReduzido skips straight to
					// the cost center check.
					if (notaFiscal.ProjInReduzido != null && string.IsNullOrEmpty(notaFiscal.ProjIdeStCodigo))
					{
						throw new Exception("Projeto não encontrado.");
					}

					if (notaFiscal.CcfInReduzido != null && string.IsNullOrEmpty(notaFiscal.CcfIdeStCodigo))
					{
						throw new Exception("Centro de Custo não encontrado.");
					}
				}
			}

			// Verifica e recupera Municipio

			using SvcGlobal svcGlobal = new SvcGlobal(_connString, _usaOwner);

			// A result of 0 counts as not found and stops normalization before any item is
			// changed.
			int munInCodigo = svcGlobal.GetMunCodigo(notaFiscal.UfLocStSigla, notaFiscal.MunLocStNome);

			if (munInCodigo == 0)
			{
				throw new Exception($"Município [{notaFiscal.UfLocStSigla}/{notaFiscal.MunLocStNome}] não encontrado.");
			}

			// Prepara dados para gravação do ITEM da Nota Fiscal

			string ownerEst = _usaOwner ? "MGEST." : string.Empty;

			// Built once and rerun for each item with fresh parameters; it returns the product row
			// joined to its class row for the item's application code.
			string cmdItem = "SELECT PRO.NCM_IN_CODIGO,PRO.PRO_ST_DESCRICAO, CLA.TPC_ST_CLASSE,PRO.UNI_ST_UNIDADE,PRO.COS_IN_CODIGO FROM " + ownerEst + "EST_PRODUTOS PRO, " + ownerEst + "EST_PRODUTOCLASSE CLA WHERE PRO.PRO_TAB_IN_CODIGO = 100 AND PRO.PRO_PAD_IN_CODIGO = 1 AND PRO.PRO_IN_CODIGO = :pPRO_IN_CODIGO AND CLA.PRO_TAB_IN_CODIGO = PRO.PRO_TAB_IN_CODIGO AND CLA.PRO_PAD_IN_CODIGO = PRO.PRO_PAD_IN_CODIGO AND CLA.PRO_IN_CODIGO = PRO.PRO_IN_CODIGO AND CLA.APL_TAB_IN_CODIGO = 308 AND CLA.APL_PAD_IN_CODIGO = 1 AND CLA.APL_IN_CODIGO = :pAPL_IN_CODIGO";

			// Sequence numbers follow list order starting at 1, e.g. three items get 1, 2 and 3.
			int itnInSequencia = 0;

			foreach (VenNotaFiscalItem notaFiscalItem in notaFiscal.Itens)
			{
				// Items copy the header's project, cost center and location, so these copies must
				// come after the lookups above.
				notaFiscalItem.Operacao = notaFiscal.Operacao;

				notaFiscalItem.ItnInSequencia = ++itnInSequencia;

				notaFiscalItem.ProjIdeStCodigo = notaFiscal.ProjIdeStCodigo;

				notaFiscalItem.ProjInReduzido = notaFiscal.ProjInReduzido;

				notaFiscalItem.CusIdeStCodigo = notaFiscal.CcfIdeStCodigo;

				notaFiscalItem.CusInReduzido = notaFiscal.CcfInReduzido;

				notaFiscalItem.UfLocStSigla = notaFiscal.UfLocStSigla;

				notaFiscalItem.MunLocInCodigo = munInCodigo;

				notaFiscalItem.ItnReQuantidade = notaFiscalItem.Quantidade.ToString();

				// Written as the quantity is: the current culture's decimal separator, no group
				// separators and every decimal kept, e.g. 1234.567 gives "1234.567".
				notaFiscalItem.ItnReValorUnitario = notaFiscalItem.ValorUnitario.ToString();

				// Merchandise value is quantity times unit price, e.g. 3 × 12.5 = "37.5"; the
				// total is set equal to it, with no discounts or taxes added.
				notaFiscalItem.ItnReValorMercadoria = (notaFiscalItem.Quantidade * notaFiscalItem.ValorUnitario).ToString();

				notaFiscalItem.ItnReValorTotal = notaFiscalItem.ItnReValorMercadoria;

				notaFiscalItem.ItnBoTotaliza = "S";

				using (OracleCommand oraCmd = new OracleCommand(cmdItem, _connection))
				{
					oraCmd.Parameters.Add("pPRO_IN_CODIGO", OracleDbType.Int32).Value = notaFiscalItem.ProInCodigo;

					oraCmd.Parameters.Add("pAPL_IN_CODIGO", OracleDbType.Int32).Value = notaFiscalItem.AplInCodigo;

					try
					{
						using (OracleDataReader oraReader = oraCmd.ExecuteReader())
						{
							// This message also passes through the catch below, so it arrives
							// wrapped in an outer exception that has the same message.
							if (!oraReader.HasRows)
							{
								throw new Exception($"Tipo de Classe do Produto [{notaFiscalItem.ProInCodigo}] Aplicação [{notaFiscalItem.AplInCodigo}].");
							}

							while (oraReader.Read())
							{
								// A null text column becomes an empty string, because
								// DBNull.ToString() returns "".
								notaFiscalItem.ItnStDescricao = oraReader["PRO_ST_DESCRICAO"].ToString();

								notaFiscalItem.UniStUnidade = oraReader["UNI_ST_UNIDADE"].ToString();

								// A null NCM is left unset and a null service code goes out as 0.
								notaFiscalItem.NcmInCodigo = oraReader["NCM_IN_CODIGO"] is DBNull ? null : Convert.ToInt64(oraReader["NCM_IN_CODIGO"].ToString());

								notaFiscalItem.TpcStClasse = oraReader["TPC_ST_CLASSE"].ToString();

								notaFiscalItem.CosInCodigo = oraReader["COS_IN_CODIGO"] is DBNull ? 0 : Convert.ToInt32(oraReader["COS_IN_CODIGO"].ToString());
							}
						}
					}
					catch (Exception error)
					{
						throw new Exception(error.Message, error);
					}
				}
			}
		}

		/// <summary>
		/// pkMega holds seven ';'-separated parts in the order the parameters are bound below. An
		/// empty key returns an empty result, a key with no matching row returns null, and fewer
		/// than seven parts throws IndexOutOfRangeException before the query runs.
		/// </summary>
		public VenNotaFiscalResultApi GetNotaFiscal(string pkMega)
		{
			VenNotaFiscalResultApi notNotaFiscal = new VenNotaFiscalResultApi();

			if (string.IsNullOrEmpty(pkMega))
			{
				return notNotaFiscal;
			}

			string[] pks = pkMega.Split(';');

			string owner = _usaOwner ? "MGVEN." : string.Empty;

			string cmd = "SELECT SER_ST_CODIGO,NOT_IN_NUMERO,ACAOM_IN_SEQUENCIA FROM " + owner + "VEN_NOTAFISCAL WHERE ORG_TAB_IN_CODIGO = :pORG_TAB_IN_CODIGO AND ORG_PAD_IN_CODIGO = :pORG_PAD_IN_CODIGO AND ORG_IN_CODIGO = :pORG_IN_CODIGO AND ORG_TAU_ST_CODIGO = :pORG_TAU_ST_CODIGO AND SEQ_TAB_IN_CODIGO = :pSEQ_TAB_IN_CODIGO AND SEQ_IN_CODIGO = :pSEQ_IN_CODIGO AND NOT_IN_CODIGO = :pNOT_IN_CODIGO";

			using (OracleCommand oraCmd = new OracleCommand(cmd, _connection))
			{
				oraCmd.Parameters.Add("pORG_TAB_IN_CODIGO", OracleDbType.Int32).Value = pks[0];

				oraCmd.Parameters.Add("pORG_PAD_IN_CODIGO", OracleDbType.Int32).Value = pks[1];

				oraCmd.Parameters.Add("pORG_IN_CODIGO", OracleDbType.Int32).Value = pks[2];

				oraCmd.Parameters.Add("pORG_TAU_ST_CODIGO", OracleDbType.Varchar2).Value = pks[3];

				oraCmd.Parameters.Add("pSEQ_TAB_IN_CODIGO", OracleDbType.Int32).Value = pks[4];

				oraCmd.Parameters.Add("pSEQ_IN_CODIGO", OracleDbType.Int32).Value = pks[5];

				oraCmd.Parameters.Add("pNOT_IN_CODIGO", OracleDbType.Int32).Value = pks[6];

				try
				{
					using (OracleDataReader oraReader = oraCmd.ExecuteReader())
					{
						if (!oraReader.HasRows)
						{
							return null;
						}

						// If several rows match, the last one read wins.
						while (oraReader.Read())
						{
							notNotaFiscal.Serie = oraReader["SER_ST_CODIGO"].ToString();

							// A null number turns into "" and makes Convert.ToInt32 throw
							// FormatException, which the catch then wraps.
							notNotaFiscal.Numero = Convert.ToInt32(oraReader["NOT_IN_NUMERO"].ToString());

							notNotaFiscal.AcaoMSequencia = Convert.ToInt32(oraReader["ACAOM_IN_SEQUENCIA"].ToString());
						}

						return notNotaFiscal;
					}
				}
				catch (Exception error)
				{
					throw new Exception(error.Message, error);
				}
			}
		}

		/// <summary>
		/// There are three possible results. A sequence of 0 gives an empty anonymous object, a
		/// sequence with no rows gives null, and otherwise the result is a list with one anonymous
		/// object per row. Each property in that list is named after its column, and the JSON
		/// contract resolver keeps those names as written.
		/// </summary>
		public object GetNotaFiscalCRE(long acaoMSequencia)
		{
			if (acaoMSequencia == 0)
			{
				return new { };
			}

			string owner = _usaOwner ? "MGFIN." : string.Empty;

			// Only the schema prefix is put into the text; the sequence is bound as an Int64
			// parameter.
			string cmd = $"SELECT FRE_IN_NUMERO,MOV_ST_DOCUMENTO, MOV_DT_PRORROGADO,MOV_RE_VALOR,MOV_ST_PARCELA FROM {owner}FIN_VW_CONTASRECEBER WHERE ACAOM_IN_SEQUENCIA = :pACAOM_IN_SEQUENCIA";

			using (OracleCommand oraCmd = new OracleCommand(cmd, _connection))
			{
				oraCmd.Parameters.Add("pACAOM_IN_SEQUENCIA", OracleDbType.Int64).Value = acaoMSequencia;

				try
				{
					using (OracleDataReader oraReader = oraCmd.ExecuteReader())
					{
						if (!oraReader.HasRows)
						{
							return null;
						}

						List<object> cre = new List<object>();

						while (oraReader.Read())
						{
							cre.Add(new
							{
								FRE_IN_NUMERO = Convert.ToInt32(oraReader["FRE_IN_NUMERO"].ToString()),
								MOV_ST_DOCUMENTO = oraReader["MOV_ST_DOCUMENTO"].ToString(),
								MOV_DT_PRORROGADO = oraReader["MOV_DT_PRORROGADO"].ToString(),
								MOV_RE_VALOR = Convert.ToDouble(oraReader["MOV_RE_VALOR"].ToString()),
								MOV_ST_PARCELA = oraReader["MOV_ST_PARCELA"].ToString()
							});
						}

						return cre;
					}
				}
				catch (Exception error)
				{
					throw new Exception(error.Message, error);

				}
			}
		}

		/// <summary>
		/// Follows the same three-way result as GetNotaFiscalCRE, but filters the settlement view
		/// on ORIACAOM_IN_SEQUENCIA, and each row also carries the balance column
		/// SALDO_ATE_MOMENTO.
		/// </summary>
		public object GetNotaFiscalBXR(long acaoMSequencia)
		{
			if (acaoMSequencia == 0)
			{
				return new { };
			}

			string owner = _usaOwner ? "MGFIN." : string.Empty;

			string cmd = $"SELECT BXMOV_ST_DOCUMENTO, BXMOV_DT_DATADOCTO,BXMOV_RE_VALOR,BXMOV_ST_PARCELA, SALDO_ATE_MOMENTO FROM {owner}FIN_VW_BAIXASCRE WHERE ORIACAOM_IN_SEQUENCIA = :pACAOM_IN_SEQUENCIA";

			using (OracleCommand oraCmd = new OracleCommand(cmd, _connection))
			{
				oraCmd.Parameters.Add("pACAOM_IN_SEQUENCIA", OracleDbType.Int64).Value = acaoMSequencia;

				try
				{
					using (OracleDataReader oraReader = oraCmd.ExecuteReader())
					{
						if (!oraReader.HasRows)
						{
							return null;
						}

						List<object> bxr = new List<object>();

						while (oraReader.Read())
						{
							bxr.Add(new
							{
								BXMOV_ST_DOCUMENTO = oraReader["BXMOV_ST_DOCUMENTO"].ToString(),
								BXMOV_DT_DATADOCTO = oraReader["BXMOV_DT_DATADOCTO"].ToString(),
								BXMOV_RE_VALOR = Convert.ToDouble(oraReader["BXMOV_RE_VALOR"].ToString()),
								BXMOV_ST_PARCELA = oraReader["BXMOV_ST_PARCELA"].ToString(),
								SALDO_ATE_MOMENTO = Convert.ToDouble(oraReader["SALDO_ATE_MOMENTO"].ToString()),
							});
						}

						return bxr;
					}
				}
				catch (Exception error)
				{
					throw new Exception(error.Message, error);

				}
			}
		}
	}


	public enum LogNameType
	{
		Job = 0,
		Mxp = 1
	}
}
