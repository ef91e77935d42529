/*
 * Keeps the shared TrainedModel name dictionary in step with the name-dictionary model. It clears
 * the dictionary when the model is missing or inactive; otherwise it loads lower-cased names from
 * proc_GetNameDictionary once and leaves a non-empty dictionary untouched.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Brabefen.ContentAnalysis.Data
{
    public class NameDictionaryData
    {
        public void EnsureNameDictionaryExists(ModelInfo modelTypeList)
        {
            if (modelTypeList == null || !modelTypeList.Active)
            {
                // The null-conditional call skips the clear when no dictionary has ever been set.
                TrainedModel.Instance.NameDictionary?.Clear();
                return;
            }

            if (TrainedModel.Instance.NameDictionary != null && TrainedModel.Instance.NameDictionary.Any())
            {
                return;
            }
            IEnumerable<string> trainednameDictList = RetriveNameDictionary();
            TrainedModel.Instance.SetNameDic(trainednameDictList);
        }


        public IEnumerable<string> RetriveNameDictionary()
        {
            IList<string> names = new List<string>();
            DBConnection connection = new DBConnection();

            using (IDataReader dsNames = connection.GetDataReaderUsingCommand("proc_GetNameDictionary"))
            {
                while (dsNames.Read())
                {
                    // Names are lower-cased with the invariant culture, so "ABC" and "abc" in the
                    // database both become "abc", and duplicates are kept in the list.
                    string name = dsNames["Name"].ConvertToString().ToLowerInvariant();
                    names.Add(name);
                }
            }

            return names;
        }

    }
}
