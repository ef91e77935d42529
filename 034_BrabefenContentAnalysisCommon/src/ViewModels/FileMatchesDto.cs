/*
 * Exposes the matches found for a file, built from a FileMatchesInfo whose FileMatches text
 * becomes Matches.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class FileMatchesDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int FileId { get; set; }
        /// <summary>
        /// The sub-question, model type and regex ids are nullable and copied as they are, so a
        /// null stays null.
        /// </summary>
        public int? SubQuestionId { get; set; }
        public string Matches { get; set; }
        public int? ModelTypeId { get; set; }
        public int? RegexId { get; set; }


        public FileMatchesDto(FileMatchesInfo matchesInfo)
        {
            FileId = matchesInfo.FileId;
            SubQuestionId = matchesInfo.SubQuestionId;
            Matches = matchesInfo.FileMatches;
            ModelTypeId = matchesInfo.ModelTypeId;
            RegexId = matchesInfo.RegexId;
        }
    }
}
