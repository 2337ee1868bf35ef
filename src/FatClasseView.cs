/*
 * Holds one cost-class line and writes it as a semicolon-separated record: ToString puts
 * ValorRateio in the third field, while ToCusProString always puts a literal 0 there.
 */
using System.Collections.Generic;

namespace RenvoRio.Web
{
    public class FatClasseView
    {
        public int Reduzido { get; set; }
        public string Natureza { get; set; }
        public decimal ValorRateio { get; set; }

        public virtual ICollection<FatCentroCustoView> CentrosCusto { get; set; }

        public override string ToString()
        {
            return $"{Reduzido};{Natureza};{ValorRateio.ToPtBrString()}"
                .AddEmpty(18);
        }

        public string ToCusProString()
        {
            return $"{Reduzido};{Natureza};0"
                .AddEmpty(18);
        }
    }
}
