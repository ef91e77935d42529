/*
 * Settings for the validate action. RemoveMissingTerms starts as false, so by default a run only
 * reports missing terms.
 */
using Brabefen.Actions;

namespace Brabefen.UI.Metabase.DataTypes.Actions
{
    public class ValidateTaxonomyValuesOptions : ActionOptions
    {
        private bool m_bRemoveMissingTerms = false;

        public bool RemoveMissingTerms
        {
            get
            {
                return m_bRemoveMissingTerms;
            }
            set
            {
                m_bRemoveMissingTerms = value;
            }
        }
    }
}
