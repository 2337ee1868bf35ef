/*
 * Wraps a document in a SOAP envelope, posts it to the configured URL and turns the reply's
 * IntegraXMLResponse element into a MegaIntegradorModel. Every failure surfaces as a plain
 * Exception carrying the original message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace RenvoRio.Web
{
    /// <summary>
    /// Sends a document to the ERP's integration web service (SOAP) and reads its reply.
    /// </summary>
    public class SvcIntegrador
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// One HttpClient serves all instances, so each call reuses its connections instead of
        /// opening new ones.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly string _url;

        public SvcIntegrador(string url)
        {
            _url = url;
        }

        public MegaIntegradorModel IntegraXml(string xml)
        {
            // The document goes in as the text of Xml, so LINQ to XML escapes its markup rather
            // than nesting it as elements.
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement("MegaIntegradorService___IntegraXML", new XElement("Xml", xml))));

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _url)
                {
                    Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
                };
                using var response = Client.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream());
                string reply = reader.ReadToEnd();
                // The body is read before the status check so the error can carry it, for example
                // "Integrador: HTTP 500 Internal Server Error: " followed by the reply.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Integrador: HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {reply}");
                }

                // The reply's Body holds the response element that MegaIntegradorModel is rooted at.
                var result = XDocument.Parse(reply).Descendants().First(e => e.Name.LocalName == "MegaIntegradorService___IntegraXMLResponse");
                return (MegaIntegradorModel)new XmlSerializer(typeof(MegaIntegradorModel)).Deserialize(result.CreateReader());
            }
            catch (Exception ex)
            {
                // Rewrapping keeps the message unchanged, so Integra reports the inner failure's
                // own text, and keeps the inner exception; a reply without the response element
                // fails through First and ends here too.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
