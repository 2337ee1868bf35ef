// Stand-in for the ERP's integration web service, not the ERP's code: it answers the SOAP call
// MegaIntegradorService___IntegraXML and plays the ERP's part in the plainest way that lets the
// project's code run, writing the ERP rows of each document into the stand-in database of
// stubs/erp.sql. Settings: ConnectionString and Organizacao (the ERP organisation, default 1).
using System.Globalization;
using System.Xml.Linq;
using Npgsql;

var app = WebApplication.CreateBuilder(args).Build();
string connString = app.Configuration["ConnectionString"];
int org = app.Configuration.GetValue("Organizacao", 1);
const int SeqTab = 54;
var ptBr = CultureInfo.GetCultureInfo("pt-BR");
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
    string xml = envelope.Descendants("Xml").First().Value;

    using var connection = new NpgsqlConnection(connString);
    connection.Open();
    (bool erro, string mensagem, string pkMega) result;
    using (var transaction = connection.BeginTransaction())
    {
        try
        {
            result = Integra(XElement.Parse(xml), connection);
            transaction.Commit();
        }
        catch (Exception ex)
        {
            result = (true, ex.Message, null);
        }
    }

    var codTransacao = Next(connection, "mgglo.glo_seq_transacao");
    var reply = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
        new XElement(soap + "Body", new XElement("MegaIntegradorService___IntegraXMLResponse",
            new XElement("Result", new XElement("Erro", result.erro), new XElement("Mensagem", result.mensagem),
                new XElement("CodTransacao", codTransacao), new XElement("PKMega", result.pkMega)))));
    return Results.Content(reply.ToString(SaveOptions.DisableFormatting), "text/xml");
});

app.Run();

(bool, string, string) Integra(XElement doc, NpgsqlConnection connection)
{
    int acaoM = Next(connection, "mgglo.glo_seq_acaomovimento");
    switch (doc.Name.LocalName)
    {
        case "NotaFiscal" when !doc.Elements("ItemNotaFiscal").Any():
            return (true, "Nota fiscal sem itens.", null);
        case "NotaFiscal":
            int seqIn = (int)doc.Element("SEQ_IN_CODIGO");
            string serie = (string)doc.Element("SER_ST_CODIGO");
            int notCodigo = Next(connection, "mgven.ven_seq_notafiscal");
            int numero = Convert.ToInt32(Execute(connection, "SELECT COALESCE(MAX(not_in_numero), 0) + 1 FROM mgven.ven_notafiscal WHERE org_in_codigo = $1 AND ser_st_codigo = $2", org, serie));
            Execute(connection, "INSERT INTO mgven.ven_notafiscal VALUES (53, 1, $1, 'G', $2, $3, $4, $5, $6, $7)", org, SeqTab, seqIn, notCodigo, serie, numero, acaoM);
            foreach (var parcela in doc.Elements("Parcelas"))
            {
                Execute(connection, "INSERT INTO mgfin.fin_vw_contasreceber VALUES ($1, $2, $3, $4, $5, $6)", acaoM, numero,
                    (string)parcela.Element("MOV_ST_DOCUMENTO"), (string)parcela.Element("MOV_ST_PARCELA"),
                    DateTime.Parse((string)parcela.Element("MOV_DT_VENCTO"), ptBr), decimal.Parse((string)parcela.Element("MOV_RE_VALORMOE"), ptBr));
            }

            return (false, $"Nota fiscal [{serie}/{numero}] incluída.", $"53;1;{org};G;{SeqTab};{seqIn};{notCodigo}");
        case "Fatura":
            int cpa = Next(connection, "mgfin.fin_seq_contaspagar");
            Execute(connection, "INSERT INTO mgfin.fin_vw_contaspagar VALUES (53, 1, $1, 'G', $2, 53, 1, $3, $4, $5, $6, $7)", org,
                (int)doc.Element("FIL_IN_CODIGO"), (int)doc.Element("AGN_IN_CODIGO"), (string)doc.Element("AGN_TAU_ST_CODIGO"),
                (int)doc.Element("FPA_IN_NUMERO"), cpa, acaoM);
            Execute(connection, "INSERT INTO mgfin.fin_movimento VALUES ($1, $2, $3, 1)", org, acaoM, Next(connection, "mgfin.fin_seq_movimento"));
            return (false, $"Fatura [{(string)doc.Element("FPA_IN_NUMERO")}] incluída.", $"53;1;{org};G;{cpa}");
        case "Lancamento" when !doc.Elements("Linha").Any():
            return (true, "Lançamento sem linhas.", null);
        case "Lancamento":
            int lanSeq = Next(connection, "mgcon.con_seq_lancamento");
            int lanIn = Next(connection, "mgcon.con_seq_lancamento");
            Execute(connection, "INSERT INTO mgcon.con_lancamento VALUES (53, 1, $1, 'G', 53, $2, $3, $4)", org, lanSeq, lanIn, acaoM);
            return (false, $"Lançamento [{lanIn}] incluído.", $"53;1;{org};G;53;{lanSeq};{lanIn}");
        default:
            return (true, $"Documento [{doc.Name.LocalName}] não reconhecido.", null);
    }
}

int Next(NpgsqlConnection connection, string sequence)
{
    return Convert.ToInt32(Execute(connection, "SELECT nextval($1::regclass)", sequence));
}

object Execute(NpgsqlConnection connection, string sql, params object[] values)
{
    using var command = new NpgsqlCommand(sql, connection);
    foreach (var value in values)
    {
        command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
    }

    return command.ExecuteScalar();
}
