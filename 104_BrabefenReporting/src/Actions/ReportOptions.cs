/*
 * Holds report settings on top of ActionOptions: a name, an output folder and two flags whose
 * defaults the constructor sets.
 */
using Brabefen.Actions;

namespace Brabefen.Reporting.Actions
{
    public class ReportOptions : ActionOptions
    {
        /// <summary>
        /// Both strings start empty, so they read as empty rather than null until set; the setters
        /// store any value unchanged, including null.
        /// </summary>
        private string _reportName = string.Empty;
        private string _outputFolder = string.Empty;

        /// <summary>
        /// Defaults are non-recursive with overwrite on; an object initializer runs after this and
        /// can change either.
        /// </summary>
        public ReportOptions()
        {
            this.Recursive = false;
            this.Overwrite = true;
        }

        public bool Overwrite { get; set; }

        public string ReportName
        {
            get
            {
                return this._reportName;
            }
            set
            {
                this._reportName = value;
            }
        }

        public string OutputFolder
        {
            get
            {
                return this._outputFolder;
            }
            set
            {
                this._outputFolder = value;
            }
        }

        public bool Recursive { get; set; }
    }
}
