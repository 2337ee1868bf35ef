using System.Collections.Generic;

namespace RenvoRio.Web
{
    public class LctLancamentoView
    {
        public string Tipo { get; set; }
        public int Organizacao { get; set; }
        public int Sequencia { get; set; }
        public int Codigo { get; set; }

        /// <summary>
        /// The entry's lines in the ERP text format, staged one by one with GetCsvLct.
        /// </summary>
        public virtual ICollection<string> Linhas { get; set; }
        public virtual ICollection<FatAnexoView> Anexos { get; set; }
    }
}
