/*
 * Loads a profile's tags, works out which tags a file's detected content types satisfy, and hands
 * model and name-dictionary checks to data classes after narrowing them to the sub-questions a
 * profile uses. Each method creates its own data object per call and keeps no state.
 */
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Model
{
    public class AnalysisHelper
    {
        public IEnumerable<TagInfo> GetProfileTags(int profileId)
        {
            var profile = new ProfileData();
            return profile.GetProfileTags(profileId);
        }

        public IEnumerable<int> DetectFileTags(IEnumerable<int> contentTypes, IEnumerable<TagInfo> profileTags)
        {
            // Repeated content types are ignored, e.g. {3, 5, 5} acts as {3, 5}.
            var detectedContentTypes = contentTypes.Distinct();
            IList<int> detectedTags = new List<int>();
            foreach (var tag in profileTags)
            {
                var matched = false;
                switch ((TagOperator)tag.Operator)
                {
                    // OR matches when any search term's SubQuestionID was detected; with types {3,
                    // 5}, terms {5, 9} match.
                    case TagOperator.OR:
                        matched = tag.SearchTerms.Any(s => detectedContentTypes.Contains(s.SubQuestionID));
                        break;
                    // AND needs every term detected: {3, 5} matches and {3, 9} does not, and a tag
                    // with no terms matches, because All is true on an empty list.
                    case TagOperator.AND:
                        matched = tag.SearchTerms.All(s => detectedContentTypes.Contains(s.SubQuestionID));
                        break;
                    default:
                        // Any other operator is accepted only for a tag with exactly one term;
                        // otherwise the tag is logged and left out.
                        if (tag.SearchTerms != null && tag.SearchTerms.Count == 1)
                            matched = tag.SearchTerms.Any(s => detectedContentTypes.Contains(s.SubQuestionID));
                        else
                            Logger.Instance.Info($"Could not found the operator for tag {tag.TagId}");
                        break;
                }

                if (matched)
                {
                    detectedTags.Add(tag.TagId);
                }
            }

            // Tag IDs come back in profile-tag order, one for each matching tag.
            return detectedTags;
        }

        public void EnsureModelExists(IEnumerable<int> profileQuestionList, List<ModelInfo> modelList, ModelTypes modelType)
        {
            var questionListToCheck = modelList.Where(model => profileQuestionList.Contains(model.SubQuestionID)).ToList();
            var modelInstance = new ModelData();
            modelInstance.EnsureModelExists(questionListToCheck, modelType);
        }

        public void EnsureNameDictionaryExists(IEnumerable<int> profileQuestionList, IEnumerable<ModelInfo> modelList)
        {
            var searchTermId = TrainedModel.Instance.SearchTerms["name"];
            if (!profileQuestionList.Contains(searchTermId))
            {
                return;
            }
            // SingleOrDefault passes null on to the dictionary check when no model has this
            // sub-question, and it throws if more than one does.
            var nameModel = modelList.SingleOrDefault(p => p.SubQuestionID.Equals(searchTermId));
            var nameInstance = new NameDictionaryData();
            nameInstance.EnsureNameDictionaryExists(nameModel);
        }
    }
}
