/*
 * Content of a quiz section: its list of questions.
 */
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class QuizzDTO
    {
        public List<QuestionDTO> questions { get; set; }
    }
}
