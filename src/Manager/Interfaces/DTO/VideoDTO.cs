/*
 * Content of a video section: one source string.
 */
namespace Manager.Interfaces.DTO
{
    public class VideoDTO
    {
        public string source { get; set; }
    }
}
