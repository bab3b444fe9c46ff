/*
 * Content of a web section: one source string.
 */
namespace Manager.Interfaces.DTO
{
    public class WebDTO
    {
        public string source { get; set; }
    }
}
