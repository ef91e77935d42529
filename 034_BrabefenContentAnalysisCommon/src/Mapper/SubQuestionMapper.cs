/*
 * Converts sub-questions between the SubQuestionsInfo entity and SubQuestionDto in both
 * directions, one at a time or as lists. The list overloads walk the input in order and call the
 * single-item overloads, so the output has the same order and length. The directions differ:
 * toward the dto the description and visibility are carried, while back toward the entity only the
 * id and title are set.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.Mapper
{
    /// <summary>
    /// Sub Question Mapper
    /// </summary>
    public static class SubQuestionMapper
    {
        /// <summary>
        /// To convert model to dto
        /// </summary>
        public static SubQuestionDto ConvertToDto(this SubQuestionsInfo info)
        {
            return new SubQuestionDto()
            {
                SubQuestionId = info.SubQuestionID,
                Title = info.Title,
                Description = info.SubQuestionDesc,
                Visibility = info.Visibility
            };
        }

        /// <summary>
        /// To convert model to dto
        /// </summary>
        public static List<SubQuestionDto> ConvertToDto(this List<SubQuestionsInfo> infoList)
        {
            var dtoList = new List<SubQuestionDto>();
            // A null list makes foreach throw, and a null element throws inside the single-item
            // overload; an empty list gives back an empty list.
            foreach (var item in infoList)
            {
                dtoList.Add(item.ConvertToDto());
            }
            return dtoList;
        }

        /// <summary>
        /// To convert dto to model
        /// </summary>
        public static SubQuestionsInfo ConvertToInfo(this SubQuestionDto dto)
        {
            // Description and Visibility are not read here, so they stay at their defaults on the
            // new entity.
            return new SubQuestionsInfo()
            {
                SubQuestionID = dto.SubQuestionId,
                Title = dto.Title
            };
        }

        /// <summary>
        /// To convert dto to model
        /// </summary>
        public static List<SubQuestionsInfo> ConvertToInfo(this List<SubQuestionDto> dtos)
        {
            var infoList = new List<SubQuestionsInfo>();
            foreach (var item in dtos)
            {
                infoList.Add(item.ConvertToInfo());
            }
            return infoList;
        }
    }
}
