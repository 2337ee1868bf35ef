using System.Collections.Generic;

namespace RenvoRio.Web
{
    public class FatCentroCustoView
    {
        public int Reduzido { get; set; }
        public decimal ValorRateio { get; set; }

        public virtual ICollection<FatProjetoView> Projetos { get; set; }

        /// <summary>
        /// Cost centre allocation line, in the same two-field form as FatProjetoView.
        /// </summary>
        public override string ToString()
        {
            return $"{Reduzido};{ValorRateio.ToPtBrString()}";
        }
    }
}
