using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace RenvoRio.Web
{
    /// <summary>
    /// The settings that every job reads, the integration call and the failure answer.
    /// </summary>
    public abstract class BaseController : Controller
    {
        protected BaseController(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        protected IConfiguration Configuration { get; }
        protected string ConnString => Configuration.GetConnectionString("Oracle");
        protected bool UsaOwner => Configuration.GetValue<bool>("UsaOwner");
        protected int Usuario => Configuration.GetValue<int>("Usuario");

        /// <summary>
        /// Sends the XML to the integration service and hands its reply, as JSON, its status ("S" or
        /// "N") and its message, to setJsonResponse, even when it fails; a reply with Erro throws
        /// its message.
        /// </summary>
        protected MegaIntegradorModel Integra(string xml, Action<string, string, string> setJsonResponse)
        {
            MegaIntegradorModel retorno;
            try
            {
                retorno = new SvcIntegrador(Configuration["UrlIntegrador"]).IntegraXml(xml);
            }
            catch (Exception ex)
            {
                setJsonResponse(null, "N", ex.Message);
                throw;
            }

            setJsonResponse(JsonConvert.SerializeObject(retorno), retorno.Result.Erro ? "N" : "S", retorno.Result.Mensagem);
            if (retorno.Result.Erro)
            {
                throw new Exception(retorno.Result.Mensagem);
            }

            return retorno;
        }

        protected IActionResult Falha(string mensagem)
        {
            var result = new ResultApi { Erro = true };
            result.Mensagens.Add("Mensagem", mensagem);
            return BadRequest(result);
        }
    }
}
