/*
 * Runs SvcVendas and SvcFinanceiro against the database behind Erp.ConnString and checks what the
 * jobs depend on. It covers how NormalizaNotaFiscal fills codes, municipality and item values or
 * throws, and how the lookups answer an empty or unmatched key. It also checks how SetAnexo stores
 * attachments and reports failures. Each test creates its own service in a using, so it is
 * disposed when the test ends.
 */
using System.Globalization;
using RenvoRio.Web;
using Xunit;

namespace RenvoRio.Web.Tests
{
    /// <summary>
    /// The rules of the Svc* classes that the jobs rest on, on the stand-in database.
    /// </summary>
    public class SvcTests
    {
        /// <summary>
        /// Builds a note for project 10, cost centre 20 and state RJ with one item per product
        /// code, each of quantity 3 at 12.5 under application 1. Tests then change fields to reach
        /// the other cases.
        /// </summary>
        private static VenNotaFiscal NotaFiscal(string municipio, params int[] produtos)
        {
            return new VenNotaFiscal
            {
                ProjInReduzido = 10, CcfInReduzido = 20, UfLocStSigla = "RJ", MunLocStNome = municipio,
                Itens = produtos.Select(p => new VenNotaFiscalItem { ProInCodigo = p, AplInCodigo = 1, Quantidade = 3, ValorUnitario = 12.5m }).ToList()
            };
        }

        [Fact]
        public void NormalizaNotaFiscalFillsCodesMunicipalityAndItems()
        {
            // Pins the culture so that decimal text asserted below, such as 1234.567, does not
            // depend on the machine running the test.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var notaFiscal = NotaFiscal("niterói", 1001, 1002, 1004);
            notaFiscal.Itens[1].ValorUnitario = 1234.567m;
            var soProjeto = NotaFiscal("Rio", 1001);
            // These two notes each carry only one of project or cost centre, to show that each
            // code is filled only when its reduced key is set.
            soProjeto.CcfInReduzido = null;
            var soCentroCusto = NotaFiscal("Rio", 1001);
            soCentroCusto.ProjInReduzido = null;

            using var svcVendas = new SvcVendas(Erp.ConnString, Erp.UsaOwner);
            svcVendas.NormalizaNotaFiscal(notaFiscal);
            svcVendas.NormalizaNotaFiscal(soProjeto);
            svcVendas.NormalizaNotaFiscal(soCentroCusto);

            Assert.Equal((1, "C", "COD", "01.001", "1.1.001"),
                (notaFiscal.SeqInCodigo, notaFiscal.AgnTauStCodigo, notaFiscal.AgnStTipoCodigo, notaFiscal.ProjIdeStCodigo, notaFiscal.CcfIdeStCodigo));
            var item = notaFiscal.Itens[1];
            // The second item gets sequence 2, so numbering is 1-based by position, and it takes
            // the note's project and cost centre codes. The lower-case municipality name still
            // resolves to a code.
            Assert.Equal((2, 3303302, "01.001", "1.1.001", 20), (item.ItnInSequencia, item.MunLocInCodigo, item.ProjIdeStCodigo, item.CusIdeStCodigo, item.CusInReduzido));
            // Totals are quantity times unit price, 3 × 1234.567 = 3703.701, given as text for
            // both ValorMercadoria and ValorTotal.
            Assert.Equal(("3", "1234.567", "3703.701", "3703.701", "S"), (item.ItnReQuantidade, item.ItnReValorUnitario, item.ItnReValorMercadoria, item.ItnReValorTotal, item.ItnBoTotaliza));
            Assert.Equal(("Licença de software", "UN", 85232000L, "P", 107), (item.ItnStDescricao, item.UniStUnidade, item.NcmInCodigo, item.TpcStClasse, item.CosInCodigo));
            // Product 1004 has no NCM and a zero service code, yet normalising still succeeds.
            Assert.Equal(("Suporte", null, 0), (notaFiscal.Itens[2].ItnStDescricao, notaFiscal.Itens[2].NcmInCodigo, notaFiscal.Itens[2].CosInCodigo));
            Assert.Equal(("01.001", null, null, "1.1.001"), (soProjeto.ProjIdeStCodigo, soProjeto.CcfIdeStCodigo, soCentroCusto.ProjIdeStCodigo, soCentroCusto.CcfIdeStCodigo));
        }

        [Fact]
        public void NormalizaNotaFiscalRefusesUnknownProjectMunicipalityAndUnclassedProduct()
        {
            using var svcVendas = new SvcVendas(Erp.ConnString, Erp.UsaOwner);
            var semProjeto = NotaFiscal("Rio", 1001);
            semProjeto.ProjInReduzido = 99;

            // Each failing case throws a plain Exception whose message names what was missing,
            // such as the state and municipality pair or the product and application.
            Assert.Equal("Projeto não encontrado.", Assert.Throws<Exception>(() => svcVendas.NormalizaNotaFiscal(semProjeto)).Message);
            Assert.Equal("Município [RJ/Campinas] não encontrado.", Assert.Throws<Exception>(() => svcVendas.NormalizaNotaFiscal(NotaFiscal("Campinas", 1001))).Message);
            Assert.Equal("Tipo de Classe do Produto [1003] Aplicação [1].", Assert.Throws<Exception>(() => svcVendas.NormalizaNotaFiscal(NotaFiscal("Rio", 1001, 1003))).Message);
        }

        [Fact]
        public void LookUpsAnswerEmptyForNoKeyAndNullForAnUnknownOne()
        {
            using var svcVendas = new SvcVendas(Erp.ConnString, Erp.UsaOwner);

            // An empty key gives an object with Numero 0 rather than null, while a well-formed key
            // with no match gives null. GetNotaFiscalCRE(0) returns a type with no properties.
            Assert.Equal(0, svcVendas.GetNotaFiscal("").Numero);
            Assert.Null(svcVendas.GetNotaFiscal("53;1;1;G;54;1;9999"));
            Assert.Empty(svcVendas.GetNotaFiscalCRE(0).GetType().GetProperties());
        }

        [Fact]
        public void SetAnexoSkipsEmptyFilesInsertsGoodOnesAndReportsBrokenOnes()
        {
            var fatura = new FatFaturaView
            {
                Origem = "P",
                Anexos = new List<FatAnexoView>
                {
                    new FatAnexoView { Nome = "vazio.pdf" },
                    new FatAnexoView { Nome = "nota.pdf", Descricao = "Nota", Base64 = "data:application/pdf;base64,JVBERi0=" },
                    new FatAnexoView { Nome = "quebrado.pdf", Base64 = "data:application/pdf;base64,%%%" }
                }
            };

            using var svcFinanceiro = new SvcFinanceiro(1, Erp.ConnString, Erp.UsaOwner);
            // The first attachment has no Base64 and is skipped without a report, the second is
            // stored, and the third fails to decode.
            var result = svcFinanceiro.SetAnexo(fatura, 424242);

            // Only the failure is reported, as a message entry and a stack trace entry, each keyed
            // with the file name.
            Assert.Equal(new[] { "setAnxMessage - [quebrado.pdf]", "setAnxStackTrace - [quebrado.pdf]" }, result.Keys);
            Assert.Contains("FromBase64String", result["setAnxStackTrace - [quebrado.pdf]"]);
            // Single() checks that exactly one row was written for key 424242. Origem P stores the
            // form as Contas a Pagar, and only the bytes after the data URI prefix are saved.
            var anexo = Erp.Read("SELECT ANX_ST_NOME, ANX_ST_FORM, ANX_BL_ARQUIVO FROM GLO_ANEXO WHERE ANX_ST_CHAVEPK = :p0",
                new[] { "ANX_ST_NOME", "ANX_ST_FORM", "ANX_BL_ARQUIVO" }, "424242").Single();
            Assert.Equal(("nota.pdf", "Contas a Pagar", "%PDF-"), (anexo[0], anexo[1], System.Text.Encoding.ASCII.GetString((byte[])anexo[2])));
        }
    }
}
