/*
 * Base user control whose virtual members by default return null or an empty name and discard
 * assigned values, so a plain instance supplies no settings, data source or filter expression.
 */
using System.Windows.Forms;
 using Brabefen.Metabase.Data;
using Brabefen.UI.Metabase.Explorer;
    namespace Brabefen.UI.Metabase.Widgets
{ 
	public class FilterControl : System.Windows.Forms.UserControl
	{
		public virtual object Settings
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		public virtual string ControlName
		{
			get
			{
				return string.Empty;
			}
		}

		public virtual MetabaseItemCollectionView DataSource
		{
			get
			{
				return null;
			}
			set
			{
			}
		}
		
		public virtual FilterExpression GetFilterExpression()
		{
			return null;
		}
	}
}
