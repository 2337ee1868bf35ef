/*
 * Maps an XML response. XmlSerializer fills the root element and its Result child, which holds the
 * error flag, message, transaction code and returned key.
 */
using System;
using System.Xml.Serialization;

namespace RenvoRio.Web
{
    [Serializable]
    [XmlRoot(ElementName = "MegaIntegradorService___IntegraXMLResponse")]
    public class MegaIntegradorModel
    {
        /// <summary>
        /// Result is created here, so it is not null even when the response has no Result element.
        /// </summary>
        public MegaIntegradorModel()
        {
            Result = new ResultMegaModel();
        }

        [XmlElement(ElementName = "Result")]
        public ResultMegaModel Result { get; set; }
    }

    [Serializable]
    public class ResultMegaModel
    {
        [XmlElement(ElementName = "Erro")]
        public bool Erro { get; set; }
        [XmlElement(ElementName = "Mensagem")]
        public string Mensagem { get; set; }
        [XmlElement(ElementName = "CodTransacao")]
        public int CodTransacao { get; set; }
        [XmlElement(ElementName = "PKMega")]
        public string PkMega { get; set; }
    }

}
