/*
 * Shows record-list status for a Workspace in a four-panel status bar. Assigning Workspace
 * detaches this control's handlers from the previous list. It then takes the workspace's
 * Records.ListView as the data source. It hooks that list's ListChanged event and, when the list
 * is an ISelectableList, its selection and current-index events. Each of these handlers redraws
 * the list and selection panels through UpdateListStatus, while the action handlers write a
 * message and a state into the two action panels.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Brabefen.Actions;
using Brabefen.Metabase;
using Brabefen.Metabase.Interfaces;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// Summary description for StatusBarControl.
	/// </summary>
	public class StatusBarControl : System.Windows.Forms.UserControl
	{
		#region Fields

        private System.Windows.Forms.StatusBar w_statusBar;
		private System.Windows.Forms.StatusBarPanel w_statusBarPanelListStatus;
		private System.Windows.Forms.StatusBarPanel w_statusBarNumSelected;
		private System.Windows.Forms.StatusBarPanel w_statusBarActionMessage;
		private System.Windows.Forms.StatusBarPanel w_statusBarPanelActionStatus;
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// The workspace being monitored.
		/// </summary>
		private Workspace m_workspace;

		/// <summary>
		/// Cached binding list datasource for convenience.
		/// </summary>
		IBindingList m_dataSource;

		/// <summary>
		/// Used to unhook the event handler in widget's Dispose method.
		/// </summary>
		private EventHandler m_selectedIndicesChangedHandler;

		/// <summary>
		/// Used to unhook the event handler in widget's Dispose method.
		/// </summary>
		private EventHandler m_currentIndexChangedHandler;

		/// <summary>
		/// Used to unhook the event handler in widget's Dispose method.
		/// </summary>
		private ListChangedEventHandler m_listChangedHandler;
		#endregion

		#region Constructor and Destructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public StatusBarControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            // Assigning null runs the Workspace setter, which removes this control's handlers from
            // the list before the components and base are disposed.
            if (disposing)
                Workspace = null;
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		#endregion

		/// <summary>
		/// Designer supported initialization method.
		/// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusBarControl));
            this.w_statusBar = new System.Windows.Forms.StatusBar();
            this.w_statusBarActionMessage = new System.Windows.Forms.StatusBarPanel();
            this.w_statusBarPanelActionStatus = new System.Windows.Forms.StatusBarPanel();
            this.w_statusBarPanelListStatus = new System.Windows.Forms.StatusBarPanel();
            this.w_statusBarNumSelected = new System.Windows.Forms.StatusBarPanel();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarActionMessage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarPanelActionStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarPanelListStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarNumSelected)).BeginInit();
            this.SuspendLayout();
            // 
            // w_statusBar
            // 
            resources.ApplyResources(this.w_statusBar, "w_statusBar");
            this.w_statusBar.Name = "w_statusBar";
            this.w_statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.w_statusBarActionMessage,
            this.w_statusBarPanelActionStatus,
            this.w_statusBarPanelListStatus,
            this.w_statusBarNumSelected});
            this.w_statusBar.ShowPanels = true;
            this.w_statusBar.SizingGrip = false;
            // 
            // w_statusBarActionMessage
            // 
            this.w_statusBarActionMessage.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            resources.ApplyResources(this.w_statusBarActionMessage, "w_statusBarActionMessage");
            // 
            // w_statusBarPanelActionStatus
            // 
            resources.ApplyResources(this.w_statusBarPanelActionStatus, "w_statusBarPanelActionStatus");
            // 
            // w_statusBarPanelListStatus
            // 
            resources.ApplyResources(this.w_statusBarPanelListStatus, "w_statusBarPanelListStatus");
            // 
            // w_statusBarNumSelected
            // 
            resources.ApplyResources(this.w_statusBarNumSelected, "w_statusBarNumSelected");
            // 
            // StatusBarControl
            // 
            this.Controls.Add(this.w_statusBar);
            this.Name = "StatusBarControl";
            resources.ApplyResources(this, "$this");
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarActionMessage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarPanelActionStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarPanelListStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.w_statusBarNumSelected)).EndInit();
            this.ResumeLayout(false);

        }

		#region Public Properties
		
		/// <summary>
		/// Gets/sets the Workspace to monitor.
		/// </summary>
		public Workspace Workspace
		{
			get{return m_workspace;}
			set
			{
				// Handlers are removed with the same delegates saved when they were added. This
				// must happen before m_dataSource is replaced, or the old list would keep calling
				// into this control.
				if (m_dataSource != null)
				{
					m_dataSource.ListChanged -= 
						this.m_listChangedHandler;
					m_listChangedHandler = null;

					if (m_dataSource is ISelectableList)
					{
						((ISelectableList)m_dataSource).SelectedIndicesChanged -=
							this.m_selectedIndicesChangedHandler;
						m_selectedIndicesChangedHandler = null;

						((ISelectableList)m_dataSource).CurrentIndexChanged -=
							this.m_currentIndexChangedHandler;
						m_currentIndexChangedHandler = null;
					}
				}

				m_workspace = value;

				// A null workspace leaves no data source, so no events are hooked and
				// UpdateListStatus returns at once.
				m_dataSource = (m_workspace != null) ? m_workspace.Records.ListView : null;
				
				if (m_dataSource != null)
				{
					m_listChangedHandler = 
						new ListChangedEventHandler(On_dataSource_ListChanged);
					m_dataSource.ListChanged += 
						this.m_listChangedHandler;

					if (m_dataSource is ISelectableList)
					{
						m_selectedIndicesChangedHandler = 
							new EventHandler(On_dataSource_SelectedIndicesChanged);
						((ISelectableList)m_dataSource).SelectedIndicesChanged +=
							this.m_selectedIndicesChangedHandler;

						m_currentIndexChangedHandler = 
							new EventHandler(On_dataSource_CurrentIndexChanged);
						((ISelectableList)m_dataSource).CurrentIndexChanged +=
							this.m_currentIndexChangedHandler;
					}
				}

				// Refreshes right away so the panels reflect the new list without waiting for its
				// first event.
				UpdateListStatus();
			}
		}
		#endregion 

		#region Private Methods
		
		private void UpdateActionStatus(string strMessage, string strStatus)
		{
			w_statusBarActionMessage.Text = strMessage;
			w_statusBarPanelActionStatus.Text = strStatus; 
		}

		private void UpdateListStatus()
		{
			// With no workspace the panels keep whatever text they last showed.
			if (Workspace == null)
				return;

			string strStatus = "";

			if (m_dataSource is ISelectableList)
			{
				ISelectableList oSelectableList = 
					(ISelectableList)m_dataSource;
				// CurrentIndex is zero-based, so one is added for display, and an empty list shows
				// 0 instead of using the index. With 5 items and CurrentIndex 2 the panel reads "3
				// / 5", or "3 / 5 (Filtered)" when the list is filtered.
				int iCurrentNum = 
					(m_dataSource.Count == 0) ? 0 : oSelectableList.CurrentIndex + 1;
				strStatus += iCurrentNum.ToString() + " / "; 
			}

			// A list that is not an ISelectableList shows only its count, such as "5".
			strStatus += m_dataSource.Count; 

			if (m_dataSource is IFilterableList)
			{
				IFilterableList oFilterableList = 
					(IFilterableList)m_dataSource;
				if (oFilterableList.IsFiltered)
					strStatus += " (Filtered)";
			}

			w_statusBarPanelListStatus.Text = strStatus;

			if (m_dataSource is ISelectableList)
			{
				ISelectableList oSelectableList =
					(ISelectableList)m_dataSource;
				// The selection count is capped at the list's item count, so 7 selected indices
				// over a 4-item list display as "4 items selected".
				int iNumSelected = Math.Min(oSelectableList.SelectedIndices.Length, m_dataSource.Count);
				// Exactly one selection reads "1 node selected"; every other count, zero included,
				// uses "items".
				string strNodes = (iNumSelected == 1) ? " node" : " items";
				w_statusBarNumSelected.Text = iNumSelected + strNodes + " selected";
			}
		}
		#endregion 

		#region Event Handlers
		
		private void On_dataSource_CurrentIndexChanged(object sender, EventArgs e)
		{
			this.UpdateListStatus();
		}

		private void On_dataSource_SelectedIndicesChanged(object sender, EventArgs e)
		{
			this.UpdateListStatus();
		}

		private void On_dataSource_ListChanged(object sender, ListChangedEventArgs e)
		{
			this.UpdateListStatus();
		}

		/// <summary>
		/// Starting or finishing a batch clears both action panels.
		/// </summary>
		private void On_currentAction_BatchStarted(object sender)
		{
			this.UpdateActionStatus(string.Empty, string.Empty);
		}
		
		private void On_currentAction_BatchFinished(object sender)
		{
			this.UpdateActionStatus(string.Empty, string.Empty);
		}

		/// <summary>
		/// Both the started and finished handlers show the action's message with the status
		/// "Running"; the item and the progress counts are not displayed.
		/// </summary>
		private void On_currentAction_ActionStarted(object sender, object currentItem, string strMessage, int iCurrent, int iTotal)
		{
            this.UpdateActionStatus(strMessage, "Running");
		}
		
		private void On_currentAction_ActionFinished(object sender, object currentItem, string strMessage,int iCurrent, int iTotal)
		{
			this.UpdateActionStatus(strMessage, "Running");
		}
		#endregion
	}
}
