/*
 * Takes an accounting entry as JSON, stages each of its text lines, sends the staged entry's XML
 * through Integra and, once the ERP accepts it, writes the ERP's key back to the staging row and
 * replaces the entry's attachments. Every step shares one SvcContabil and the sequential number
 * the staging returns. Any exception, Integra's included, ends in Falha's 400.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace RenvoRio.Web
{
    [Route("api/contabil")]
    public class ContabilController : BaseController
    {
        public ContabilController(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Stages the entry's lines, has the ERP integrate its XML and, on success, stores the ERP's
        /// keys in the import row and attaches the files.
        /// </summary>
        [HttpPost("lancamento")]
        public IActionResult PostLancamento([FromBody] LctLancamentoView lancto)
        {
            try
            {
                using var svcContabil = new SvcContabil(Usuario, ConnString, UsaOwner);
                int sequencial = 0;
                foreach (string linha in lancto.Linhas)
                {
                    // Each call returns a staging number and only the last one is kept; an empty
                    // Linhas leaves it at 0 and a null one throws.
                    sequencial = Convert.ToInt32(svcContabil.GetCsvLct(lancto.Tipo, linha));
                }

                svcContabil.SetJsonRequest(sequencial, JsonConvert.SerializeObject(lancto));
                var retorno = Integra(svcContabil.GetXmlLct(sequencial),
                    (json, status, mensagem) => svcContabil.SetJsonResponse(sequencial, json, status, mensagem));

                // For a key such as 53;1;1;G;53;7;8, fields 2, 5 and 6 give organisation 1,
                // sequence 7 and code 8. A shorter key throws here, after Integra has already
                // recorded an S reply.
                string[] pks = retorno.Result.PkMega.Split(';');
                lancto.Organizacao = Convert.ToInt32(pks[2]);
                lancto.Sequencia = Convert.ToInt32(pks[5]);
                lancto.Codigo = Convert.ToInt32(pks[6]);
                svcContabil.SetCodLct(sequencial, lancto.Organizacao, lancto.Sequencia, lancto.Codigo);
                // Runs only after the three fields are set on lancto, since it is handed the whole
                // entry.
                int acaoMSequencia = svcContabil.GetAcaoMSequencia(lancto);
                var result = new ResultApi();
                result.Mensagens.Add("Mensagem", retorno.Result.Mensagem);
                result.Mensagens.Add("PKMega", retorno.Result.PkMega);
                if (lancto.Anexos != null)
                {
                    // A non-null Anexos, even an empty one, first removes the attachments stored
                    // under this action sequence; a null one leaves them as they are.
                    svcContabil.DelAnexo(acaoMSequencia);
                    foreach (var mensagem in svcContabil.SetAnexo(lancto, acaoMSequencia))
                    {
                        result.Mensagens.Add(mensagem);
                    }
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return Falha(ex.Message);
            }
        }
    }
}
