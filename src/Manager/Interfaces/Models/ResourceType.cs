/*
 * The kinds of media a Resource can hold.
 */
namespace Manager.Interfaces.Models
{
    public enum ResourceType
    {
        Image,
        Movie,
        Flyer
    }
}
