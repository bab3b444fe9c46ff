/*
 * One text in one language; lists of them give section titles and descriptions.
 */
namespace Manager.Interfaces.DTO
{
    public class TranslationDTO
    {
        public string language { get; set; }
        public string value { get; set; }
    }
}
