/*
 * Maps tags between TagInfo and TagDto in both directions and hands the nested SearchTerms list to
 * the SubQuestionMapper list overloads. It also copies a ReportDetailInfo into a ReportDetailDto
 * field for field.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;

namespace Brabefen.ContentAnalysis.Common.Mapper
{
    /// <summary>
    /// Tag Mapper
    /// </summary>
    public static class TagMapper
    {
        /// <summary>
        /// To convert model to dto
        /// </summary>
        public static TagDto ConvertToDto(this TagInfo info)
        {
            // A null SearchTerms list stays null instead of reaching the list overload, whose
            // foreach would throw on it; an empty list maps to a new empty list.
            return new TagDto()
            {
                TagId = info.TagId,
                TagName = info.TagName,
                Operator = info.Operator,
                Tenant = info.Tenant,
                SearchTerms = info.SearchTerms == null ? null : info.SearchTerms.ConvertToDto()
            };
        }

        /// <summary>
        /// To convert dto to model
        /// </summary>
        public static TagInfo ConvertToInfo(this TagDto dto)
        {
            // Same null guard as the other direction; search terms coming back from a dto keep
            // only their id and title.
            return new TagInfo()
            {
                TagId = dto.TagId,
                TagName = dto.TagName,
                Operator = dto.Operator,
                Tenant = dto.Tenant,
                SearchTerms = dto.SearchTerms == null ? null : dto.SearchTerms.ConvertToInfo()
            };
        }
        /// <summary>
        /// To convert model to dto
        /// </summary>
        public static ReportDetailDto ConvertToDto(this ReportDetailInfo info)
        {
            return new ReportDetailDto()
            {
                FilesUploaded = info.FilesUploaded,
                FilesProcessed = info.FilesProcessed,
                None = info.None,
                Mild = info.Mild,
                Moderate = info.Moderate,
                Severe = info.Severe,
                RegexCheckMatches = info.RegexCheckMatches
            };
        }
    }
}
