namespace RenvoRio.Web
{
    public class FatAnexoView
    {
        public string Nome { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// The file as a data URL, for example "data:application/pdf;base64,JVBE...".
        /// </summary>
        public string Base64 { get; set; }
    }
}
