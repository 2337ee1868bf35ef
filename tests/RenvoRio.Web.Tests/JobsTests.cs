/*
 * Runs each job end to end over HTTP against the service built from Startup, then checks the ERP
 * tables through Erp.Read. The tests cover the invoice's staging row, lines and attachments, the
 * entry's stored keys, an issued sales invoice and its instalments, a seeded invoice, and the 400
 * answers. Every test gets its own client, built from the shared factory with the Oracle
 * connection string overridden.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using RenvoRio.Web;
using Xunit;

namespace RenvoRio.Web.Tests
{
    /// <summary>
    /// One test a job, over HTTP through Startup, on the stand-ins that stubs/run.sh starts.
    /// </summary>
    public class JobsTests : IClassFixture<WebApplicationFactory<Startup>>
    {
        /// <summary>
        /// Two attachments as data URLs; the attachment checks expect their names back sorted as
        /// a.pdf, b.txt.
        /// </summary>
        private static readonly object[] Anexos =
        {
            new { nome = "a.pdf", descricao = "Nota", base64 = "data:application/pdf;base64,JVBERi0=" },
            new { nome = "b.txt", descricao = "Recibo", base64 = "data:text/plain;base64,b2k=" }
        };

        private readonly HttpClient _client;

        /// <summary>
        /// Timeout=3 limits the wait for a free pooled connection to three seconds, so an exhausted
        /// pool fails the request rather than stalling the test.
        /// </summary>
        public JobsTests(WebApplicationFactory<Startup> factory)
        {
            // A pool of two connections, which the jobs exhaust if a service keeps its own open.
            _client = factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Oracle"] = Erp.ConnString + ";Maximum Pool Size=2;Timeout=3"
            }))).CreateClient();
        }

        /// <summary>
        /// Posts body as JSON when one is given and sends a GET otherwise. Every reply must carry a
        /// JSON body, since an empty one, such as a bare 404, makes JsonDocument.Parse throw.
        /// </summary>
        private async Task<(HttpStatusCode status, JsonElement json)> Send(string url, object body = null)
        {
            var response = body == null ? await _client.GetAsync(url)
                : await _client.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        /// <summary>
        /// Each product becomes an item of 2 × 300 = 600, so products 1001 and 1002 total 1200,
        /// which matches the instalments of 700,00 and 500,00 given in pt-BR form. No products
        /// gives an invoice without items.
        /// </summary>
        private static object NotaFiscal(string municipio, params int[] produtos)
        {
            return new
            {
                codigoFilial = 1, serie = "9", dataEmissao = "14/12/2026", projeto = 10, centroCusto = 20, estado = "RJ", municipio,
                itens = produtos.Select(p => new { codigoProduto = p, aplicacao = 1, quantidade = 2, valorUnitario = 300 }),
                parcelas = new[]
                {
                    new { movStDocumento = "NF9", movStParcela = "1", movDtVencto = "14/01/2027", movReValorMoe = "700,00" },
                    new { movStDocumento = "NF9", movStParcela = "2", movDtVencto = "14/02/2027", movReValorMoe = "500,00" }
                }
            };
        }

        [Fact]
        public async Task FaturaIsStagedIntegratedAndAttached()
        {
            // Expected lines: header, retentions, two movements, class 311 with centre 20 and
            // project 10 (three lines) and class 312, 8 in all.
            var (status, json) = await Send("api/financeiro/fatura", new
            {
                operacao = "I", origem = "P", tipoAgente = "F", codigoAgente = "10", numero = "8001", dataEmissao = "01/12/2026",
                valorTotal = 1000.5, codigoFilial = 1, numParcelas = 2,
                retencoesCPA = new { estadoPrest = "RJ", municipioPrest = "Rio de Janeiro", baseISS = 1000, aliquotaISS = 5, valorISS = 50 },
                movimentos = new[] { new { documento = "8001", parcela = "1", valorParcela = 500.25 }, new { documento = "8001", parcela = "2", valorParcela = 500.25 } },
                classes = new object[]
                {
                    new { reduzido = 311, natureza = "D", valorRateio = 600, centrosCusto = new[] { new { reduzido = 20, valorRateio = 600, projetos = new[] { new { reduzido = 10, valorRateio = 600 } } } } },
                    new { reduzido = 312, natureza = "D", valorRateio = 400.5 }
                },
                anexos = Anexos
            });

            Assert.Equal(HttpStatusCode.OK, status);
            var mensagens = json.GetProperty("Mensagens");
            int codFat = int.Parse(mensagens.GetProperty("CodFat").GetString());
            // CodFat is the payable's CPA_IN_AP, and the subquery uses it to find the action
            // sequence that keys the staging row.
            var row = Erp.Read("SELECT FTF_ST_LINHAS, FTF_ST_XML, FTF_ST_REQUEST, FTF_ST_RESPONSE, FTF_CH_INTEGRA FROM CUS_TB_IMP_FATFIN WHERE ORG_IN_CODIGO = 1 " +
                "AND ACAOM_IN_SEQUENCIA = (SELECT ACAOM_IN_SEQUENCIA FROM FIN_VW_CONTASPAGAR WHERE CPA_IN_AP = :p0)",
                new[] { "FTF_ST_LINHAS", "FTF_ST_XML", "FTF_ST_REQUEST", "FTF_ST_RESPONSE", "FTF_CH_INTEGRA" }, codFat).Single();
            var linhas = (string[])row[0];
            Assert.Equal(8, linhas.Length);
            // Only prefixes are compared, so trailing fields may change. Class 311, staged with
            // ToCusProString, shows 0 in its third field, while class 312, staged with ToString,
            // shows 400,5 in pt-BR form.
            Assert.Equal(("RJ;Rio de Janeiro;;;;;;;1000;5;50", "311;D;0;", "20;600", "10;600", "312;D;400,5;"),
                (linhas[1][..33], linhas[4][..8], linhas[5], linhas[6], linhas[7][..12]));
            Assert.Contains("<FPA_IN_NUMERO>8001</FPA_IN_NUMERO>", (string)row[1]);
            Assert.Contains("\"Numero\":\"8001\"", (string)row[2]);
            Assert.Contains(mensagens.GetProperty("PKMega").GetString(), (string)row[3]);
            // S is the status Integra records for a reply without Erro.
            Assert.Equal("S", row[4]);
            // Attachments are keyed by the action sequence as text, hence the CAST in the join.
            Assert.Equal(new object[] { "a.pdf", "b.txt" }, Erp.Read("SELECT ANX_ST_NOME FROM GLO_ANEXO, FIN_VW_CONTASPAGAR WHERE ANX_ST_CHAVEPK = CAST(ACAOM_IN_SEQUENCIA AS VARCHAR(20)) " +
                "AND CPA_IN_AP = :p0 ORDER BY ANX_ST_NOME", new[] { "ANX_ST_NOME" }, codFat).Select(r => r[0]));
        }

        [Fact]
        public async Task LancamentoStoresTheErpKeysAndAttaches()
        {
            var (status, json) = await Send("api/contabil/lancamento", new { tipo = "LCT", linhas = new[] { "1;D;100", "2;C;60", "3;C;40" }, anexos = Anexos });

            Assert.Equal(HttpStatusCode.OK, status);
            // Fields 2, 5 and 6 of PKMega are the organisation, sequence and code the controller
            // stores, so they find the staging row.
            var pks = json.GetProperty("Mensagens").GetProperty("PKMega").GetString().Split(';');
            var row = Erp.Read("SELECT LCN_ST_LINHAS, LCN_CH_INTEGRA FROM CUS_TB_IMP_LCTCON WHERE ORG_IN_CODIGO = :p0 AND LAN_SEQ_IN_CODIGO = :p1 AND LAN_IN_CODIGO = :p2",
                new[] { "LCN_ST_LINHAS", "LCN_CH_INTEGRA" }, int.Parse(pks[2]), int.Parse(pks[5]), int.Parse(pks[6])).Single();
            // Three lines posted, three lines stored, and the row marked S.
            Assert.Equal((3, "S"), (((string[])row[0]).Length, row[1]));
            Assert.Equal(new object[] { "a.pdf", "b.txt" }, Erp.Read("SELECT ANX_ST_NOME FROM GLO_ANEXO, CON_LANCAMENTO WHERE ANX_ST_CHAVEPK = CAST(ACAOM_IN_SEQUENCIA AS VARCHAR(20)) " +
                "AND ANX_ST_FORM = 'Contabilidade' AND LAN_IN_CODIGO = :p0 ORDER BY ANX_ST_NOME", new[] { "ANX_ST_NOME" }, int.Parse(pks[6])).Select(r => r[0]));
        }

        [Fact]
        public async Task NotaFiscalIsIssuedAndListsItsInstalments()
        {
            var (status, json) = await Send("api/vendas/notafiscal", NotaFiscal("Rio", 1001, 1002));

            Assert.Equal(HttpStatusCode.OK, status);
            // Number 1 holds only while series 9 has no invoice before this test runs.
            Assert.Equal(("9", 1), (json.GetProperty("Serie").GetString(), json.GetProperty("Numero").GetInt32()));
            Assert.True(json.GetProperty("CodTransacao").GetInt32() > 0);
            // Looks up the CRE rows by the issued invoice's action sequence; they must be the
            // posted instalments of 700 and 500.
            var (_, cre) = await Send($"api/vendas/notafiscal/{json.GetProperty("AcaoMSequencia").GetInt32()}/cre");
            Assert.Equal(new[] { ("1", 700.0), ("2", 500.0) },
                cre.EnumerateArray().Select(p => (p.GetProperty("MOV_ST_PARCELA").GetString(), p.GetProperty("MOV_RE_VALOR").GetDouble())));
        }

        [Fact]
        public async Task SeededNotaFiscalIsFoundByItsKeyWithItsPayment()
        {
            // Relies on rows already in the database: an invoice with this key, series 1, number
            // 77 and action sequence 900, and a BXR row for document NF77 with SALDO_ATE_MOMENTO
            // 400.
            var (status, json) = await Send("api/vendas/notafiscal?pkMega=53;1;1;G;54;1;500");
            var (_, bxr) = await Send("api/vendas/notafiscal/900/bxr");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(("1", 77, 900), (json.GetProperty("Serie").GetString(), json.GetProperty("Numero").GetInt32(), json.GetProperty("AcaoMSequencia").GetInt32()));
            Assert.Equal(("NF77", 400.0), (bxr[0].GetProperty("BXMOV_ST_DOCUMENTO").GetString(), bxr[0].GetProperty("SALDO_ATE_MOMENTO").GetDouble()));
        }

        [Fact]
        public async Task FailuresAnswer400WithTheirMessage()
        {
            // Posts an unknown municipality, an invoice without items and an entry without lines.
            // Each must answer 400; the first two are checked by message, the third only by its
            // Erro flag.
            var municipio = await Send("api/vendas/notafiscal", NotaFiscal("Atlântida", 1001));
            var semItens = await Send("api/vendas/notafiscal", NotaFiscal("Rio"));
            var semLinhas = await Send("api/contabil/lancamento", new { tipo = "LCT", linhas = new string[0] });

            Assert.Equal(new[] { HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.BadRequest }, new[] { municipio.status, semItens.status, semLinhas.status });
            Assert.Equal("Município [RJ/Atlântida] não encontrado.", municipio.json.GetProperty("Mensagens").GetProperty("Mensagem").GetString());
            Assert.Equal("Nota fiscal sem itens.", semItens.json.GetProperty("Mensagens").GetProperty("Mensagem").GetString());
            Assert.True(semLinhas.json.GetProperty("Erro").GetBoolean());
        }
    }
}
