/*
 * Takes an invoice as JSON, writes it as ERP text lines into one staging row, integrates the row's
 * XML through Integra and then ties the row to the ERP payable by organisation and action
 * sequence. The answer gathers Integra's message, the attachment results, the ERP key, the
 * payable's code and its movement. Any exception ends in Falha's 400.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace RenvoRio.Web
{
    [Route("api/financeiro")]
    public class FinanceiroController : BaseController
    {
        public FinanceiroController(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Stages the invoice's lines in one import row, has the ERP integrate its XML and, on
        /// success, links the row to the ERP's payable and attaches the files.
        /// </summary>
        [HttpPost("fatura")]
        public IActionResult PostFatura([FromBody] FatFaturaView fatura)
        {
            try
            {
                using var svcFinanceiro = new SvcFinanceiro(Usuario, ConnString, UsaOwner);
                // The first call passes 0, and the number it returns goes to every later call, so
                // all lines land in the same row; Origem goes with each line.
                int sequencial = svcFinanceiro.GetCsvFat(0, fatura.ToString(), fatura.Origem);
                if (fatura.RetencoesCPA != null)
                {
                    svcFinanceiro.GetCsvFat(sequencial, fatura.RetencoesCPA.ToString(), fatura.Origem);
                }

                // Movimentos and Classes must not be null, or the foreach throws and the request
                // ends in Falha; RetencoesCPA and each centre's Projetos may be null.
                foreach (FatMovimentoView movimento in fatura.Movimentos)
                {
                    svcFinanceiro.GetCsvFat(sequencial, movimento.ToString(), fatura.Origem);
                }

                // Line order is header, retentions, movements, then per class either its ToString
                // alone or its ToCusProString followed by each centre and that centre's projects.
                // Two movements, one class with one centre and one project, and one plain class
                // give 1 + 1 + 2 + 3 + 1 = 8 lines.
                foreach (FatClasseView classe in fatura.Classes)
                {
                    if (classe.CentrosCusto == null || classe.CentrosCusto.Count == 0)
                    {
                        svcFinanceiro.GetCsvFat(sequencial, classe.ToString(), fatura.Origem);
                        continue;
                    }

                    svcFinanceiro.GetCsvFat(sequencial, classe.ToCusProString(), fatura.Origem);
                    foreach (FatCentroCustoView centroCusto in classe.CentrosCusto)
                    {
                        svcFinanceiro.GetCsvFat(sequencial, centroCusto.ToString(), fatura.Origem);
                        foreach (FatProjetoView projeto in centroCusto.Projetos ?? Enumerable.Empty<FatProjetoView>())
                        {
                            svcFinanceiro.GetCsvFat(sequencial, projeto.ToString(), fatura.Origem);
                        }
                    }
                }

                svcFinanceiro.SetJsonRequest(sequencial, JsonConvert.SerializeObject(fatura));
                var retorno = Integra(svcFinanceiro.GetXmlFat(sequencial),
                    (json, status, mensagem) => svcFinanceiro.SetJsonResponse(sequencial, json, status, mensagem));

                // Only field 2 of the ERP key, the organisation, is used; the action sequence
                // comes from the staged invoice.
                int organizacao = Convert.ToInt32(retorno.Result.PkMega.Split(';')[2]);
                int acaoMSequencia = svcFinanceiro.GetAcaoMSequencia(fatura);
                // Unlike the entry job, the action sequence is looked up before anything is
                // stored, and SetCodFat receives it together with the organisation.
                svcFinanceiro.SetCodFat(sequencial, organizacao, acaoMSequencia);
                var result = new ResultApi();
                result.Mensagens.Add("Mensagem", retorno.Result.Mensagem);
                if (fatura.Anexos != null)
                {
                    // A non-null Anexos, even an empty one, clears the attachments stored under
                    // this action sequence before the new ones are added.
                    svcFinanceiro.DelAnexo(acaoMSequencia);
                    foreach (var mensagem in svcFinanceiro.SetAnexo(fatura, acaoMSequencia))
                    {
                        result.Mensagens.Add(mensagem);
                    }
                }

                result.Mensagens.Add("PKMega", retorno.Result.PkMega);
                // CodFat and Movimento are read back after SetCodFat, with the same organisation
                // and action sequence.
                result.Mensagens.Add("CodFat", svcFinanceiro.GetCodFat(organizacao, acaoMSequencia).ToString());
                result.Mensagens.Add("Movimento", svcFinanceiro.GetMovimento(organizacao, acaoMSequencia));
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Falha(ex.Message);
            }
        }
    }
}
