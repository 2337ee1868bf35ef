/*
 * Holds a payable's IR, ISS and INSS withholding figures plus the service location. ToString
 * writes them as one semicolon-separated record and passes it through AddEmpty with 27.
 */
namespace RenvoRio.Web
{
    public class FatRetencaoCpaView
    {
        public string EstadoPrest { get; set; }
        public string MunicipioPrest { get; set; }
        public int? CodigoServico { get; set; }
        public decimal? BaseIR { get; set; }
        public decimal? AliquotaIR { get; set; }
        public decimal? ValorIR { get; set; }
        public int? AgenteIR { get; set; }
        public string CodigoRetIR { get; set; }
        public decimal? BaseISS { get; set; }
        public decimal? AliquotaISS { get; set; }
        public decimal? ValorISS { get; set; }
        public int? AgenteISS { get; set; }
        public decimal? BaseINSS { get; set; }
        public decimal? AliquotaINSS { get; set; }
        public decimal? ValorINSS { get; set; }
        public string DataCompetenciaINSS { get; set; }

        /// <summary>
        /// Sixteen fields are written in a fixed order. A null int such as CodigoServico
        /// interpolates as empty text, so a missing value still keeps its separators. For example,
        /// with no CodigoServico, two semicolons follow MunicipioPrest, and every later field stays
        /// in its position.
        /// </summary>
        public override string ToString()
        {
            return ($"{EstadoPrest};{MunicipioPrest};{CodigoServico};{BaseIR.ToPtBrString()};{AliquotaIR.ToPtBrString()}" +
                $";{ValorIR.ToPtBrString()};{AgenteIR};{CodigoRetIR};{BaseISS.ToPtBrString()};{AliquotaISS.ToPtBrString()}" +
                $";{ValorISS.ToPtBrString()};{AgenteISS};" +
                $"{BaseINSS.ToPtBrString()};{AliquotaINSS.ToPtBrString()};{ValorINSS.ToPtBrString()};{DataCompetenciaINSS}")
                .AddEmpty(27);
        }
    }
}
