/*
 * A quiz question type with no fields; it serializes as an empty object.
 */
namespace Manager.Interfaces.DTO
{
    public class QuestionDTO
    {
    }
}
