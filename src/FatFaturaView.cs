/*
 * Carries an invoice header together with its tax retentions, attachments, installments and cost
 * classes. ToString writes only the header's scalar fields as one semicolon-separated record.
 */
using System;
using System.Collections.Generic;

namespace RenvoRio.Web
{
    public class FatFaturaView : ICloneable
    {
        public string Operacao { get; set; }
        public string Origem { get; set; }
        public string TipoAgente { get; set; }
        public string CodigoAgente { get; set; }
        public string Numero { get; set; }
        public string DataEmissao { get; set; }
        public string DataEntrada { get; set; }
        public decimal ValorTotal { get; set; }
        public int CodigoFilial { get; set; }
        public int NumParcelas { get; set; }
        public string CondPagamento { get; set; }
        public int CodigoAcao { get; set; }
        public string TipoDocumento { get; set; }

        public virtual FatRetencaoCpaView RetencoesCPA { get; set; }
        public virtual ICollection<FatAnexoView> Anexos { get; set; }
        public virtual ICollection<FatMovimentoView> Movimentos { get; set; }
        public virtual ICollection<FatClasseView> Classes { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares RetencoesCPA and the Anexos,
        /// Movimentos and Classes collections with the original, and editing one of those changes
        /// both.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Twelve fields are written in this fixed order, and Origem is the only scalar property
        /// left out of the record.
        /// </summary>
        public override string ToString()
        {
            return $"{Operacao};{TipoAgente};{CodigoAgente};{Numero};{DataEmissao};{DataEntrada};{ValorTotal.ToPtBrString()};" +
                $"{CodigoFilial};{NumParcelas};{CondPagamento};{CodigoAcao};{TipoDocumento}";
        }
    }
}
