/*
 * Holds one invoice installment and writes it as a six-field semicolon-separated record, which
 * ToString then passes through AddEmpty with 12.
 */
namespace RenvoRio.Web
{
    public class FatMovimentoView
    {
        public string Documento { get; set; }
        public string Parcela { get; set; }
        public string DataVencimento { get; set; }
        public string DataProrrogado { get; set; }
        public decimal ValorParcela { get; set; }
        public string Complemento { get; set; }

        public override string ToString()
        {
            return $"{Documento};{Parcela};{DataVencimento};{DataProrrogado};{ValorParcela.ToPtBrString()};{Complemento}"
                .AddEmpty(12);
        }
    }
}
