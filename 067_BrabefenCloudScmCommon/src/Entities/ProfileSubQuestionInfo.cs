/*
 * Profile search term entry, with an optional id, a title, a description, an integer weight and a
 * visibility.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class ProfileSubQuestionInfo
    {
        public int? SubQuestionId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int Weight { get; set; }

        public int? Visibility { get; set; }
    }
}
