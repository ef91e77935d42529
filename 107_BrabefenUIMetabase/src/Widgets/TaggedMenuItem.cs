#region Using Directives

using System.ComponentModel;
using System.Windows.Forms;

#endregion Using Directives

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// A MenuItem that retains a secondary tag reference.
	/// </summary>
	public class TaggedMenuItem : MenuItem
	{
        #region Fields

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// The tag for this instance.
		/// </summary>
		private object m_tag2;

        #endregion Fields

        #region Constructor and Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public TaggedMenuItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
		
		#endregion

		#region Public Methods

		/// <summary>
		/// Gets/sets the second object tag.
		/// </summary>
		public object Tag2
		{
			get{return m_tag2;}
			set{m_tag2 = value;}
		}
		#endregion
	}
}
