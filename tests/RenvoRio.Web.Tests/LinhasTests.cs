/*
 * Checks the text that each invoice view writes with ToString or ToCusProString. Fields are joined
 * with ';' in a fixed column order and decimals use a comma. Unset columns are kept as empty
 * fields, so each line has the field count its layout expects.
 */
using RenvoRio.Web;
using Xunit;

namespace RenvoRio.Web.Tests
{
    /// <summary>
    /// The ';'-separated lines that the invoice flow stages with GetCsvFat.
    /// </summary>
    public class LinhasTests
    {
        [Fact]
        public void FaturaHeaderWritesFieldsInLayoutOrderWithPtBrDecimals()
        {
            // Origem is set but does not appear in the expected line, which goes straight from
            // Operacao to TipoAgente.
            var fatura = new FatFaturaView
            {
                Operacao = "I", Origem = "P", TipoAgente = "F", CodigoAgente = "10", Numero = "123",
                DataEmissao = "01/12/2026", DataEntrada = "02/12/2026", ValorTotal = 1234.5m, CodigoFilial = 1,
                NumParcelas = 2, CondPagamento = "30", CodigoAcao = 7, TipoDocumento = "NF"
            };

            // ValorTotal 1234.5m is written as 1234,5 with the pt-BR decimal comma, and
            // CodigoFilial, NumParcelas and CodigoAcao print as bare integers.
            Assert.Equal("I;F;10;123;01/12/2026;02/12/2026;1234,5;1;2;30;7;NF", fatura.ToString());
        }

        [Fact]
        public void RetencaoKeepsTheColumnsOfAnAbsentTaxAndHas27Fields()
        {
            var retencao = new FatRetencaoCpaView
            {
                EstadoPrest = "RJ", MunicipioPrest = "Rio de Janeiro", CodigoServico = 1401,
                BaseIR = 1000m, AliquotaIR = 1.5m, ValorIR = 15m, AgenteIR = 5, CodigoRetIR = "1708",
                BaseINSS = 1000m, AliquotaINSS = 11m, ValorINSS = 110m, DataCompetenciaINSS = "12/2026"
            };

            var linha = retencao.ToString();

            // IR fills fields 4 to 8, and the unset tax between IR and INSS still takes four empty
            // fields (9 to 12). INSS therefore starts at field 13, and eleven empty fields close
            // the line.
            Assert.Equal("RJ;Rio de Janeiro;1401;1000;1,5;15;5;1708;;;;;1000;11;110;12/2026;;;;;;;;;;;", linha);
            Assert.Equal(27, linha.Split(';').Length);
        }

        [Fact]
        public void MovimentoIsPaddedTo12Fields()
        {
            var movimento = new FatMovimentoView
            {
                Documento = "123", Parcela = "1", DataVencimento = "10/01/2027", DataProrrogado = "11/01/2027",
                ValorParcela = 617.25m, Complemento = "Parcela 1"
            };

            Assert.Equal("123;1;10/01/2027;11/01/2027;617,25;Parcela 1;;;;;;", movimento.ToString());
        }

        [Fact]
        public void ClasseLinesHave18FieldsAndTheCostCentreFormSendsZero()
        {
            var classe = new FatClasseView { Reduzido = 311, Natureza = "D", ValorRateio = 99.9m };

            // The same view prints ValorRateio 99.9 as 99,9 in ToString but as 0 in
            // ToCusProString, and the other fifteen columns stay empty in both.
            Assert.Equal("311;D;99,9;;;;;;;;;;;;;;;", classe.ToString());
            Assert.Equal("311;D;0;;;;;;;;;;;;;;;", classe.ToCusProString());
            Assert.Equal(18, classe.ToCusProString().Split(';').Length);
        }
    }
}
