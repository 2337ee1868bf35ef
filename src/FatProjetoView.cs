/*
 * Holds a project's reduced code and its apportioned value as a two-field record.
 */
namespace RenvoRio.Web
{
    public class FatProjetoView
    {
        public int Reduzido { get; set; }
        public decimal ValorRateio { get; set; }

        public override string ToString()
        {
            return $"{Reduzido};{ValorRateio.ToPtBrString()}";
        }
    }
}
