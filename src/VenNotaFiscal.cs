/*
 * Models a sales invoice that is bound from JSON and written out as XML. JsonProperty names bind
 * the incoming camelCase keys, and the XmlElement and XmlAttribute names shape the output.
 * XmlIgnore keeps JSON-only inputs out of the XML, such as the state, the municipality, and each
 * item's quantity and unit price. The invoice nests items, observations and installments, each
 * carrying an OPERACAO attribute that defaults to "I". The ShouldSerialize methods are honoured by
 * both XmlSerializer and Json.NET, and they drop optional elements that have no value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RenvoRio.Web
{
    [Serializable]
    [XmlRoot(ElementName = "NotaFiscal")]
    public class VenNotaFiscal
    {
        /// <summary>
        /// XmlSerializer runs this constructor before it reads attributes. A document that carries
        /// OPERACAO replaces the "I" default, and a document without it keeps "I".
        /// </summary>
        public VenNotaFiscal()
        {
            Operacao = "I";
        }

        [XmlAttribute(AttributeName = "OPERACAO")]
        public string Operacao { get; set; }
        /// <summary>
        /// Non-nullable ints are always written, so an unset code goes out as 0 rather than being
        /// left out.
        /// </summary>
        [JsonProperty("codigoFilial")]
        [XmlElement(ElementName = "FIL_IN_CODIGO")]
        public int FilInCodigo { get; set; }
        [JsonProperty("serie")]
        [XmlElement(ElementName = "SER_ST_CODIGO")]
        public string SerStCodigo { get; set; }
        [JsonProperty("tipoDocFiscal")]
        [XmlElement(ElementName = "TDF_IN_CODIGO")]
        public int TdfInCodigo { get; set; }
        [JsonProperty("dataEmissao")]
        [XmlElement(ElementName = "NOT_DT_EMISSAO")]
        public string NotDtEmissao { get; set; }
        [JsonProperty("dataCompNfse")]
        [XmlElement(ElementName = "NOT_DT_COMPETENCIANFSE")]
        public string NotDtCompetenciaNFSe { get; set; }
        /// <summary>
        /// This property has no JsonProperty, so Json.NET binds it from a key that matches the
        /// property name, ignoring case. A null string here is left out of the XML.
        /// </summary>
        [XmlElement(ElementName = "NOT_DT_SAIDA")]
        public string NotDtSaida { get; set; }
        [JsonProperty("condPagamento")]
        [XmlElement(ElementName = "COND_ST_CODIGO")]
        public string CondStCodigo { get; set; }
        [JsonProperty("tipoDocumento")]
        [XmlElement(ElementName = "TPD_IN_CODIGO")]
        public int TpdInCodigo { get; set; }
        [JsonProperty("codigoAcao")]
        [XmlElement(ElementName = "ACAO_IN_CODIGO")]
        public int AcaoInCodigo { get; set; }
        [XmlElement(ElementName = "SEQ_IN_CODIGO")]
        public int SeqInCodigo { get; set; }
        [XmlElement(ElementName = "AGN_TAU_ST_CODIGO")]
        public string AgnTauStCodigo { get; set; }
        /// <summary>
        /// The JSON key codigoAgente fills the property that is written as CALC_AGN_ST_CODIGO, so
        /// the JSON and XML names differ in more than case.
        /// </summary>
        [JsonProperty("codigoAgente")]
        [XmlElement(ElementName = "CALC_AGN_ST_CODIGO")]
        public string AgnStCodigo { get; set; }
        [XmlElement(ElementName = "CALC_AGN_ST_TIPOCODIGO")]
        public string AgnStTipoCodigo { get; set; }

        [XmlElement(ElementName = "CCF_IDE_ST_CODIGO")]
        public string CcfIdeStCodigo { get; set; }
        /// <summary>
        /// IsNullOrEmpty leaves the element out for both null and "". Without this method, an empty
        /// string would produce an empty CCF_IDE_ST_CODIGO element.
        /// </summary>
        public bool ShouldSerializeCcfIdeStCodigo()
        {
            return !String.IsNullOrEmpty(CcfIdeStCodigo);
        }

        [JsonProperty("centroCusto")]
        [XmlElement(ElementName = "CCF_IN_REDUZIDO")]
        public int? CcfInReduzido { get; set; }
        /// <summary>
        /// HasValue leaves the element out only for null, so a value of 0 is still written as
        /// CCF_IN_REDUZIDO with 0.
        /// </summary>
        public bool ShouldSerializeCcfInReduzido()
        {
            return CcfInReduzido.HasValue;
        }

        [XmlElement(ElementName = "PROJ_IDE_ST_CODIGO")]
        public string ProjIdeStCodigo { get; set; }
        public bool ShouldSerializeProjIdeStCodigo()
        {
            return !String.IsNullOrEmpty(ProjIdeStCodigo);
        }

        [JsonProperty("projeto")]
        [XmlElement(ElementName = "PROJ_IN_REDUZIDO")]
        public int? ProjInReduzido { get; set; }
        public bool ShouldSerializeProjInReduzido()
        {
            return ProjInReduzido.HasValue;
        }

        /// <summary>
        /// XmlIgnore keeps these two location values JSON-only: they bind from estado and municipio
        /// but never appear in the NotaFiscal XML.
        /// </summary>
        [JsonProperty("estado")]
        [XmlIgnore]
        public string UfLocStSigla { get; set; }

        [JsonProperty("municipio")]
        [XmlIgnore]
        public string MunLocStNome { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as a repeated ItemNotaFiscal element directly
        /// under NotaFiscal, with no wrapping element. A null or empty list writes none.
        /// </summary>
        [JsonProperty("itens")]
        [XmlElement(ElementName = "ItemNotaFiscal")]
        public List<VenNotaFiscalItem> Itens { get; set; }

        [JsonProperty("observacoes")]
        [XmlElement(ElementName = "ObservacaoNF")]
        public List<VenNotaFiscalObs> Observacoes { get; set; }
        /// <summary>
        /// A null list and an empty list both leave out the ObservacaoNF elements, so callers may
        /// leave Observacoes unset.
        /// </summary>
        public bool ShouldSerializeObservacoes()
        {
            return Observacoes != null && Observacoes.Count > 0;
        }

        [JsonProperty("parcelas")]
        [XmlElement(ElementName = "Parcelas")]
        public List<VenNotaFiscalFin> Parcelas { get; set; }
        /// <summary>
        /// The same rule applies here: zero installments means no Parcelas elements.
        /// </summary>
        public bool ShouldSerializeParcelas()
        {
            return Parcelas != null && Parcelas.Count > 0;
        }
    }

    /// <summary>
    /// One installment: document, installment, due date and amount are all strings, and the
    /// sequence and day-difference values are optional.
    /// </summary>
    [Serializable]
    public class VenNotaFiscalFin
    {
        public VenNotaFiscalFin()
        {
            Operacao = "I";
        }

        [XmlAttribute(AttributeName = "OPERACAO")]
        public string Operacao { get; set; }
        [XmlElement(ElementName = "MOV_ST_DOCUMENTO")]
        public string MovStDocumento { get; set; }
        [XmlElement(ElementName = "MOV_ST_PARCELA")]
        public string MovStParcela { get; set; }
        [XmlElement(ElementName = "MOV_DT_VENCTO")]
        public string MovDtVencto { get; set; }
        /// <summary>
        /// The amount is a string, so the caller's text is written as given; this class does no
        /// decimal formatting.
        /// </summary>
        [XmlElement(ElementName = "MOV_RE_VALORMOE")]
        public string MovReValorMoe { get; set; }
        [XmlElement(ElementName = "HCOB_IN_SEQUENCIA")]
        public int? HcobInSequencia { get; set; }
        /// <summary>
        /// A null value leaves out HCOB_IN_SEQUENCIA, and the same HasValue rule applies to
        /// MOV_RE_DIFDIAS below.
        /// </summary>
        public bool ShouldSerializeHcobInSequencia()
        {
            return HcobInSequencia.HasValue;
        }
        [XmlElement(ElementName = "MOV_RE_DIFDIAS")]
        public int? MovReDifDias { get; set; }
        public bool ShouldSerializeMovReDifDias()
        {
            return MovReDifDias.HasValue;
        }

    }

    [Serializable]
    public class VenNotaFiscalItem
    {
        public VenNotaFiscalItem()
        {
            Operacao = "I";
        }

        [XmlAttribute(AttributeName = "OPERACAO")]
        public string Operacao { get; set; }
        [XmlElement(ElementName = "ITN_IN_SEQUENCIA")]
        public int ItnInSequencia { get; set; }
        /// <summary>
        /// Only ProInCodigo, AplInCodigo and TpcStClasse carry JSON names in this class; the other
        /// item properties bind by their own names, ignoring case.
        /// </summary>
        [XmlElement(ElementName = "PRO_IN_CODIGO")]
        [JsonProperty("codigoProduto")]
        public int ProInCodigo { get; set; }
        [XmlElement(ElementName = "UNI_ST_UNIDADE")]
        public string UniStUnidade { get; set; }
        /// <summary>
        /// Quantidade and ValorUnitario never reach the XML. The ITN_RE_QUANTIDADE and
        /// ITN_RE_VALORUNITARIO strings must be set for those values to be written.
        /// </summary>
        [XmlIgnore]
        public decimal Quantidade { get; set; }
        [XmlElement(ElementName = "ITN_RE_QUANTIDADE")]
        public string ItnReQuantidade { get; set; }
        [XmlIgnore]
        public decimal ValorUnitario { get; set; }
        [XmlElement(ElementName = "ITN_RE_VALORUNITARIO")]
        public string ItnReValorUnitario { get; set; }
        [XmlElement(ElementName = "ITN_RE_VALORMERCADORIA")]
        public string ItnReValorMercadoria { get; set; }
        [XmlElement(ElementName = "APL_IN_CODIGO")]
        [JsonProperty("aplicacao")]
        public int AplInCodigo { get; set; }
        [XmlElement(ElementName = "ITN_ST_DESCRICAO")]
        public string ItnStDescricao { get; set; }
        /// <summary>
        /// The description, the three ISS strings and the total all use IsNullOrEmpty, so "" leaves
        /// the element out just as null does.
        /// </summary>
        public bool ShouldSerializeItnStDescricao()
        {
            return !String.IsNullOrEmpty(ItnStDescricao);
        }
        [XmlElement(ElementName = "ITN_RE_BASEISS")]
        public string ItnReBaseIss { get; set; }
        public bool ShouldSerializeItnReBaseIss()
        {
            return !String.IsNullOrEmpty(ItnReBaseIss);
        }
        [XmlElement(ElementName = "ITN_RE_ALIQISS")]
        public string ItnReAliqIss { get; set; }
        public bool ShouldSerializeItnReAliqIss()
        {
            return !String.IsNullOrEmpty(ItnReAliqIss);
        }
        [XmlElement(ElementName = "ITN_RE_VALORISS")]
        public string ItnReValorIss { get; set; }
        public bool ShouldSerializeItnReValorIss()
        {
            return !String.IsNullOrEmpty(ItnReValorIss);
        }
        [XmlElement(ElementName = "TPC_ST_CLASSE")]
        [JsonProperty("tipoClasse")]
        public string TpcStClasse { get; set; }
        [XmlElement(ElementName = "ITN_RE_VALORTOTAL")]
        public string ItnReValorTotal { get; set; }
        public bool ShouldSerializeItnReValorTotal()
        {
            return !String.IsNullOrEmpty(ItnReValorTotal);
        }

        [XmlElement(ElementName = "CFOP_IDE_ST_CODIGO")]
        public string CfopIdeStCodigo { get; set; }

        [XmlElement(ElementName = "CFOP_IN_CODIGO")]
        public int CfopInCodigo { get; set; }

        [XmlElement(ElementName = "PROJ_IDE_ST_CODIGO")]
        public string ProjIdeStCodigo { get; set; }
        /// <summary>
        /// This method checks only for null, unlike the invoice-level one. ProjIdeStCodigo = ""
        /// writes an empty PROJ_IDE_ST_CODIGO element here but nothing on the invoice.
        /// </summary>
        public bool ShouldSerializeProjIdeStCodigo()
        {
            return ProjIdeStCodigo != null;
        }

        [XmlElement(ElementName = "PROJ_IN_REDUZIDO")]
        public int? ProjInReduzido { get; set; }
        public bool ShouldSerializeProjInReduzido()
        {
            return ProjInReduzido.HasValue;
        }

        [XmlElement(ElementName = "CUS_IDE_ST_CODIGO")]
        public string CusIdeStCodigo { get; set; }
        public bool ShouldSerializeCusIdeStCodigo()
        {
            // The same null-only rule applies, so an empty string still produces a
            // CUS_IDE_ST_CODIGO element.
            return CusIdeStCodigo != null;
        }

        [XmlElement(ElementName = "CUS_IN_REDUZIDO")]
        public int? CusInReduzido { get; set; }
        public bool ShouldSerializeCusInReduzido()
        {
            return CusInReduzido.HasValue;
        }

        /// <summary>
        /// A null value leaves out NCM_IN_CODIGO, and any value, including 0, is written.
        /// </summary>
        [XmlElement(ElementName = "NCM_IN_CODIGO")]
        public long? NcmInCodigo { get; set; }
        public bool ShouldSerializeNcmInCodigo()
        {
            return NcmInCodigo.HasValue;
        }

        /// <summary>
        /// This is a string rather than a bool, so the caller's exact text is written, and null
        /// leaves it out, as for the other strings that have no ShouldSerialize method.
        /// </summary>
        [XmlElement(ElementName = "ITN_BO_TOTALIZA")]
        public string ItnBoTotaliza { get; set; }

        [XmlElement(ElementName = "ITN_ST_PEDIDOCLIENTE")]
        public string ItnStPedidoCliente { get; set; }


        [XmlElement(ElementName = "COS_IN_CODIGO")]
        public int CosInCodigo { get; set; }

        /// <summary>
        /// This item-level UfLocStSigla is written to the XML, unlike the invoice's estado value,
        /// and MunLocInCodigo is a numeric code.
        /// </summary>
        [XmlElement(ElementName = "UF_LOC_ST_SIGLA")]
        public string UfLocStSigla { get; set; }

        [XmlElement(ElementName = "MUN_LOC_IN_CODIGO")]
        public int MunLocInCodigo { get; set; }

    }

    /// <summary>
    /// A free-text observation on the invoice, typed by NOB_CH_TIPOOBSERVACAO.
    /// </summary>
    [Serializable]
    public class VenNotaFiscalObs
    {
        public VenNotaFiscalObs()
        {
            Operacao = "I";
        }

        [XmlAttribute(AttributeName = "OPERACAO")]
        public string Operacao { get; set; }
        [XmlElement(ElementName = "NOB_CH_TIPOOBSERVACAO")]
        public string NobChTipoObservacao { get; set; }
        [XmlElement(ElementName = "NOB_ST_OBSERVACAO")]
        public string NobStObservacao { get; set; }
    }
}
