/*
 * Extension method that projects a CorpusInfo entity into the CorpusDto given to callers. It
 * copies the item id, source id and text, moving from the entity's ID spelling to the dto's Id
 * names.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;

namespace Brabefen.ContentAnalysis.Common.Mapper
{
    /// <summary>
    /// Corpus mapper
    /// </summary>
    public static class CorpusMapper
    {
        /// <summary>
        /// to convert model to dto
        /// </summary>
        public static CorpusDto ConvertToDto(this CorpusInfo info)
        {
            return new CorpusDto()
            {
                ItemId = info.ItemID,
                SourceId = info.SourceID,
                ItemText = info.ItemText
            };
        }
    }
}
