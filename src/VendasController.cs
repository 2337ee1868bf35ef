/*
 * Issues sales invoices through the ERP and answers look-ups of an invoice by its ERP key and of
 * its CRE and BXR rows by action sequence. Posting normalises the invoice, serialises it to XML
 * for Integra and reads the issued invoice back by the returned key. Each look-up runs on its own
 * SvcVendas through Consulta, and failures answer 400 through Falha.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace RenvoRio.Web
{
    [Route("api/vendas/notafiscal")]
    public class VendasController : BaseController
    {
        public VendasController(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Completes the sales invoice from the ERP's data, has the ERP issue it and answers with
        /// its number, series and action sequence.
        /// </summary>
        [HttpPost]
        public IActionResult PostNotaFiscal([FromBody] VenNotaFiscal notaFiscal)
        {
            try
            {
                using var svcVendas = new SvcVendas(ConnString, UsaOwner);
                svcVendas.NormalizaNotaFiscal(notaFiscal);
                // Set after NormalizaNotaFiscal, so the exit date equals the emission date as it
                // stands once normalised.
                notaFiscal.NotDtSaida = notaFiscal.NotDtEmissao;
                var xml = new StringWriter();
                new XmlSerializer(typeof(VenNotaFiscal)).Serialize(xml, notaFiscal);
                // The empty callback means nothing records this job's request or reply; Integra
                // still throws on a reply with Erro.
                var retorno = Integra(xml.ToString(), (json, status, mensagem) => { });

                // A null result here makes the next line throw, which ends in Falha's 400 rather
                // than a 404.
                var result = svcVendas.GetNotaFiscal(retorno.Result.PkMega);
                result.CodTransacao = retorno.Result.CodTransacao;
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Falha(ex.Message);
            }
        }

        [HttpGet]
        public IActionResult GetNotaFiscal(string pkMega)
        {
            // pkMega comes from the query string, for example ?pkMega=53;1;1;G;54;1;500.
            return Consulta(svcVendas => svcVendas.GetNotaFiscal(pkMega));
        }

        [HttpGet("{acaoMSequencia}/cre")]
        public IActionResult GetNotaFiscalCRE(long acaoMSequencia)
        {
            return Consulta(svcVendas => svcVendas.GetNotaFiscalCRE(acaoMSequencia));
        }

        [HttpGet("{acaoMSequencia}/bxr")]
        public IActionResult GetNotaFiscalBXR(long acaoMSequencia)
        {
            return Consulta(svcVendas => svcVendas.GetNotaFiscalBXR(acaoMSequencia));
        }

        /// <summary>
        /// The look-up's answer, 404 when it finds nothing.
        /// </summary>
        private IActionResult Consulta(Func<SvcVendas, object> consulta)
        {
            try
            {
                using var svcVendas = new SvcVendas(ConnString, UsaOwner);
                var result = consulta(svcVendas);
                // The SvcVendas is disposed after each look-up; a null result gives an empty 404.
                return result == null ? NotFound() : Ok(result);
            }
            catch (Exception ex)
            {
                return Falha(ex.Message);
            }
        }
    }
}
