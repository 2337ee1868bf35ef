/*
 * Result envelope holding an error flag and string-keyed messages; the dictionary is never null.
 */
using System.Collections.Generic;

namespace RenvoRio.Web
{
    public class ResultApi
    {
        public ResultApi()
        {
            Mensagens = new Dictionary<string, string>();
        }

        public bool Erro { get; set; }
        public IDictionary<string, string> Mensagens { get; }
    }
}
