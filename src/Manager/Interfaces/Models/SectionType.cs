/*
 * The kinds of section; six of them have a content DTO here.
 */
namespace Manager.Interfaces.Models
{
    public enum SectionType
    {
        Map,
        Slider,
        Video,
        Web,
        Menu,
        Quizz,
        Puzzle,
        Memory,
        MultipleChoice
    }
}
