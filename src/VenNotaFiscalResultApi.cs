/*
 * Adds the series, number, sequence and transaction code to the API result envelope.
 */
namespace RenvoRio.Web
{
    public class VenNotaFiscalResultApi : ResultApi
    {
        public string Serie { get; set; }
        public int Numero { get; set; }
        public int AcaoMSequencia { get; set; }
        public int CodTransacao { get; set; }
    }
}
