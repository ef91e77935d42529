/*
 * A borderless popup keeps a source list of suggestions and a list of suggestions already in use.
 * Any change to either list, or to the prefix filter, rebuilds an array of labels for entries
 * whose Name is nonempty, starts with the filter and is not in use. The selection is an index into
 * that array, moved by the arrow-key methods or by mouse hover, and UpdateHighlighting recolours
 * labels and scrolls to the selected one. Only a window of about thirty labels around the
 * selection is placed in the scrolling panel, and that window grows or is rebuilt as the selection
 * moves. A click raises SuggestionClicked with the label's suggestion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// A non-modal dialog that is used to display a list of suggestions.
	/// </summary>
	internal partial class AutoCompleteSuggestionDialog : Form
	{
		#region Fields/Constants
		/// <summary>
		/// When the selection comes within this many labels of the first or
		/// last added label, more labels are added.
		/// </summary>
		private const int LABEL_BUFFER_MIN = 10;

		/// <summary>
		/// The number of labels added before and after the selected label.
		/// </summary>
		private const int LABEL_BUFFER_MAX = 15;

		/// <summary>
		/// The list of all suggestions supported by this control.
		/// </summary>
		private List<IAutoCompleteSuggestion> m_autoCompleteSource = new List<IAutoCompleteSuggestion>();

		/// <summary>
		/// The list of all values which have already been used and should not be added
		/// to the suggestion list.
		/// </summary>
		private List<IAutoCompleteSuggestion> m_inUseSuggestions = new List<IAutoCompleteSuggestion>();

		/// <summary>
		/// An array of labels representing the suggestions.
		/// </summary>
		private Label[] m_activeLabels = null;

		/// <summary>
		/// The index of the selected label in the <c>m_activeLabels</c> array.
		/// </summary>
		private int m_iSelectedIndex = -1;

		/// <summary>
		/// The index of the first added suggestion label in <c>m_activeLabels</c>.
		/// </summary>
		private int m_iFirstAddedLabelIndex = -1;

		/// <summary>
		/// The index of the last added suggestion label in <c>m_activeLabels</c>.
		/// </summary>
		private int m_iLastAddedLabelIndex = -1;

		/// <summary>
		/// The selected suggestion.
		/// </summary>
		private IAutoCompleteSuggestion m_selectedSuggestion = null;

		/// <summary>
		/// The handle of the window that owns this dialog.
		/// </summary>
		private IWin32Window m_owner = null;

		/// <summary>
		/// The filter to apply to the suggestion names.  All suggestions that do
		/// not begin with this text are hidden.
		/// </summary>
		private string m_sFilter = String.Empty;

		/// <summary>
		/// True if the dialog has been shown once.
		/// </summary>
		private bool m_bShown = false;
		#endregion

		#region Constructors/Destructors
		/// <summary>
		/// Creates a new AutoCompleteSuggestionDialog.
		/// </summary>
		public AutoCompleteSuggestionDialog(IWin32Window owner)
		{
			// Creates w_pSuggestionList and w_labelToolTip, which every later method uses, so it
			// must run before anything else.
			InitializeComponent();

			m_owner = owner;

			// Once the Shown event has set m_bShown, Show only toggles Visible and does not call
			// the base Show with the owner again.
			Shown += new EventHandler(this_Shown);
		}
		#endregion

		#region Events
		/// <summary>
		/// Defines the signature of the <c>SuggestionClicked</c> event.
		/// </summary>
		public delegate void SuggestionClickedEventHandler(IAutoCompleteSuggestion suggestion);

		/// <summary>
		/// Fires when the user clicks on a suggestion.
		/// </summary>
		public event SuggestionClickedEventHandler SuggestionClicked;

		/// <summary>
		/// Fires the <c>SuggestionClicked</c> event handler.
		/// </summary>
		private void FireSuggestionClicked(IAutoCompleteSuggestion suggestionValue)
		{
			if (SuggestionClicked != null)
				SuggestionClicked(suggestionValue);
		}

		/// <summary>
		/// Raised when this form has been shown for the first time.
		/// </summary>
		private void this_Shown(object sender, EventArgs e)
		{
			m_bShown = true;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets the selected suggestion value.
		/// </summary>
		public IAutoCompleteSuggestion SelectedValue
		{
			get 
			{
				// The index is not clamped when labels are rebuilt, so it can be -1 or past the
				// end; both cases return null.
				if (m_iSelectedIndex >= 0 && m_iSelectedIndex < m_activeLabels.Length)
				{
					return m_activeLabels[m_iSelectedIndex].Tag as IAutoCompleteSuggestion;
				}

				return null;
			}
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Adds to the list of suggestions.
		/// </summary>
		public void AddSuggestions(IAutoCompleteSuggestion[] suggestions)
		{
			// Duplicates are kept, so adding the same suggestion twice gives two labels.
			m_autoCompleteSource.AddRange(suggestions);
			UpdateLabels();
		}

		/// <summary>
		/// Clears the list of suggestions.
		/// </summary>
		public void ClearSuggestions()
		{
			m_autoCompleteSource.Clear();
			UpdateLabels();
		}

		/// <summary>
		/// Sets the list of suggestions that are already in use.
		/// </summary>
		public void SetInUseSuggestions(IAutoCompleteSuggestion[] suggestions)
		{
			// The new array replaces the old one; UpdateLabels tests membership with
			// List.Contains, which uses the suggestion's Equals.
			m_inUseSuggestions.Clear();
			m_inUseSuggestions.AddRange(suggestions);
			UpdateLabels();
		}

		/// <summary>
		/// Sets the value to filter against. 
		/// </summary>
		public void SetStartsWith(string sStartsWith)
		{
			string sPrevFilter = m_sFilter;

			m_sFilter = sStartsWith; 

			// Example: going from "ab" to "abc" narrows the list, so the highlighted suggestion is
			// remembered and UpdateLabels finds it again by reference. Going from "abc" to "a", or
			// to or from empty, forgets it. This prefix test is case-sensitive, unlike the
			// filtering in UpdateLabels, so going from "ab" to "ABC" also forgets it.
			if (!String.IsNullOrEmpty(sPrevFilter) && !String.IsNullOrEmpty(m_sFilter) && m_sFilter.StartsWith(sPrevFilter))
			{
				if (m_iSelectedIndex >= 0 && m_activeLabels.Length > m_iSelectedIndex)
				{
					m_selectedSuggestion = m_activeLabels[m_iSelectedIndex].Tag as IAutoCompleteSuggestion;
				}
			}
			else
			{
				m_selectedSuggestion = null;
			}
			
			// If the remembered suggestion is among the new matches, UpdateLabels overwrites this
			// index; otherwise the first match is highlighted.
			m_iSelectedIndex = 0;
			UpdateLabels();
		}

		/// <summary>
		/// Highlights the next suggestion.
		/// </summary>
		public void HighlightNextSuggestion()
		{
			// Arrow movement drops the remembered suggestion; from now on the selection is only
			// the index.
			m_selectedSuggestion = null;

			// Wraps around: with 5 labels, 4 goes to 0. With no selection it starts at 0, even if
			// the array is empty.
			if (m_iSelectedIndex == -1 || m_iSelectedIndex == m_activeLabels.Length - 1)
			{
				m_iSelectedIndex = 0;
			}
			else
			{
				m_iSelectedIndex += 1;
			}

			UpdateHighlighting();
		}

		/// <summary>
		/// Highlights the previous suggestion.
		/// </summary>
		public void HighlightPreviousSuggestion()
		{
			m_selectedSuggestion = null;

			// With 5 labels, 0 wraps to 4; with no labels the index becomes -1.
			if (m_iSelectedIndex == -1 || m_iSelectedIndex == 0)
			{
				m_iSelectedIndex = m_activeLabels.Length - 1;
			}
			else
			{
				m_iSelectedIndex -= 1;
			}

			UpdateHighlighting();
		}

		/// <summary>
		/// Shows the dialog.
		/// </summary>
		public new void Show()
		{
			if (Visible)
				return;

			// With no matches there is nothing to show, and UpdateLabels keeps the form hidden.
			if (m_activeLabels == null || m_activeLabels.Length == 0)
				return;

			if (!m_bShown)
				base.Show(m_owner);

			Visible = true;
		}

		/// <summary>
		/// Hides the dialog.
		/// </summary>
		public new void Hide()
		{
			// Only the window is hidden; the filter, lists and selection stay, so reopening shows
			// the same state.
			if (!Visible)
				return;


			Visible = false;
		}

		/// <summary>
		/// Determines whether the control will handle input of the specified
		/// key.
		/// </summary>
		/// <param name="keyData">The key to query the control for</param>
		/// <returns>Whether this control wants the input of this key.</returns>
		public bool WantsInputKey(Keys keyData)
		{
			// A hidden popup claims no keys, so the host keeps its normal handling. keyData
			// carries modifier bits, so Shift+Down does not match.
			if (!Visible)
				return false;

			switch (keyData)
			{
				case Keys.Enter:
				case Keys.Up:
				case Keys.Down:
					return true;

				default:
					return false;
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Updates the labels in the [internal] suggestion list.
		/// </summary>
		private void UpdateLabels()
		{
			// Each rebuild starts from an empty panel with no loaded window.
			if (m_activeLabels != null)
			{
				foreach (Label oldLabel in m_activeLabels)
				{
					w_labelToolTip.SetToolTip(oldLabel, null);
					oldLabel.Dispose();
				}
			}
			w_pSuggestionList.Controls.Clear();
			m_iFirstAddedLabelIndex = -1;
			m_iLastAddedLabelIndex = -1;

			// A null filter becomes empty, which means no filtering.
			if (String.IsNullOrEmpty(m_sFilter))
				m_sFilter = String.Empty;

			List<Label>	addedLabels = new List<Label>();

			int iIndex = -1;

			for (int i = 0; i < m_autoCompleteSource.Count; i++)
			{
				IAutoCompleteSuggestion suggestion = m_autoCompleteSource[i];

				string sValue = suggestion.Name;

				if (string.IsNullOrEmpty(sValue)) 
				    continue;
				
				// Current-culture, case-insensitive prefix: filter "ta" keeps "Table" and "TAX".
				if (!string.IsNullOrEmpty(m_sFilter) && !sValue.StartsWith(m_sFilter, StringComparison.CurrentCultureIgnoreCase)) 
				    continue;

				// Membership uses Equals here, while the selection match below uses reference
				// identity.
				if (!m_inUseSuggestions.Contains(suggestion)) 
                {
					string sDetailedValue = suggestion.DetailedName;

					Label l = new Label();
					l.AutoEllipsis = true;
					l.BackColor = SystemColors.Window;
					l.Dock = DockStyle.Top;
					l.ForeColor = SystemColors.ControlText;
					l.Location = new System.Drawing.Point(0, 15);
					l.Size = new Size(235, 15);
					l.TabIndex = 1;
					// The label shows DetailedName, but filtering uses Name; the tooltip shows the
					// full text when AutoEllipsis cuts it.
					l.Text = sDetailedValue;
					l.Tag = suggestion;
					l.TextAlign = ContentAlignment.MiddleLeft;
					l.Click += new EventHandler(suggestionLabel_Click);
					l.MouseEnter += new EventHandler(suggestionLabel_MouseEnter);
					w_labelToolTip.SetToolTip(l, sDetailedValue);

					addedLabels.Add(l);

					// Counts only the labels created, so iIndex is the position in m_activeLabels,
					// not in the source list.
					iIndex++;

					// If the remembered suggestion is not among the matches, m_iSelectedIndex
					// keeps the value set before this rebuild.
					if (m_selectedSuggestion != null && object.ReferenceEquals(m_selectedSuggestion, suggestion))
					{
						m_iSelectedIndex = iIndex;
					}
				}
			}

			m_activeLabels = addedLabels.ToArray();

			// With no matches the panel stays empty, the form keeps its previous height and is hidden.
			if (m_activeLabels.Length == 0)
			{
				if (Visible)
					Visible = false;
				return;
			}

			// initially only add a certain number of labels
			for (int i = Math.Max(0, m_iSelectedIndex - LABEL_BUFFER_MAX); i < m_activeLabels.Length && i < m_iSelectedIndex + LABEL_BUFFER_MAX; i++)
			{
				// The window runs from selected-15 to selected+14: with selection 40 of 100,
				// labels 25..54 are loaded; with selection -1, labels 0..13.
				w_pSuggestionList.Controls.Add(m_activeLabels[i]);
				// Top-docked controls dock in reverse z-order, so BringToFront stacks each new
				// label below the earlier ones, keeping array order from top to bottom.
				m_activeLabels[i].BringToFront();

				m_iLastAddedLabelIndex = i;
				if (i < m_iFirstAddedLabelIndex || m_iFirstAddedLabelIndex == -1)
					m_iFirstAddedLabelIndex = i;
			}

			// resize form to the smaller of the two: 6 suggestions, or all suggestions
            int visibleCount = Math.Min(6, m_activeLabels.Length);

            // Account for the one pixel border.
            int newHeight = 15 * visibleCount + 2;
            // The height counts the shown matches: 20 entries with 3 matches give 15*3+2 = 47
            // pixels.
            Height = newHeight;

			// Besides recolouring, this may widen the loaded window around the selection.
			UpdateHighlighting();

			if (Visible && m_activeLabels.Length == 0)
				Visible = false;
		}


		/// <summary>
		/// Called when the mouse enters a suggestion label.  Highlights
		/// the label under the cursor.
		/// </summary>
		private void suggestionLabel_MouseEnter(object sender, EventArgs e)
		{
			if (!(sender is Label))
				return;

			// Hover moves the selection like the arrow keys, but keeps any remembered suggestion.
			SelectLabel((Label) sender);
		}

		/// <summary>
		/// Called when the mouse clicks a suggestion label.
		/// </summary>
		private void suggestionLabel_Click(object sender, EventArgs e)
		{
			if (!(sender is Label))
				return;

			SelectLabel((Label) sender);

			// Tag holds the suggestion that UpdateLabels attached to the label.
			IAutoCompleteSuggestion value = (sender as Label).Tag as IAutoCompleteSuggestion;

			if (value == null)
				return;

			FireSuggestionClicked(value);
		}

		/// <summary>
		/// Highlights the specified label.
		/// </summary>
		/// <param name="labelToSelect"></param>
		private void SelectLabel(Label labelToSelect)
		{
			// A linear search by reference; a label not in the current array leaves the selection
			// unchanged.
			int iIndex = -1;

			for (int i = 0; i < m_activeLabels.Length; i++)
			{
				if (object.ReferenceEquals(m_activeLabels[i], labelToSelect))
				{
					iIndex = i;
					break;
				}
			}

			if (iIndex >= 0)
			{
				m_iSelectedIndex = iIndex;
				UpdateHighlighting();
			}
		}

		/// <summary>
		/// Highlights the selected label.
		/// </summary>
		private void UpdateHighlighting()
		{
			for (int i = 0; i < m_activeLabels.Length; i++)
			{
				if (i == m_iSelectedIndex)
				{
					// Every label in the array is recoloured, loaded or not, so labels added to
					// the panel later already have the right colours.
					if (m_activeLabels[i].BackColor != SystemColors.Highlight)
						m_activeLabels[i].BackColor = SystemColors.Highlight;

					if (m_activeLabels[i].ForeColor != SystemColors.HighlightText)
						m_activeLabels[i].ForeColor = SystemColors.HighlightText;
				}
				else
				{
					if (m_activeLabels[i].BackColor != SystemColors.Window)
						m_activeLabels[i].BackColor = SystemColors.Window;

					if (m_activeLabels[i].ForeColor != SystemColors.ControlText)
						m_activeLabels[i].ForeColor = SystemColors.ControlText;
				}
			}

			// The window grows when the selection is within 10 of a loaded end and more labels lie
			// beyond that end. Example: with 25..54 loaded of 100, selection 45 gives 45+10 = 55 >
			// 54, and 54 < 99.
			if (m_iSelectedIndex + LABEL_BUFFER_MIN > m_iLastAddedLabelIndex && m_iLastAddedLabelIndex < m_activeLabels.Length - 1 ||
				m_iSelectedIndex - LABEL_BUFFER_MIN < m_iFirstAddedLabelIndex && m_iFirstAddedLabelIndex > 0)
			{
				SuspendLayout();

				// The selection jumped outside the loaded range, for example by wrapping from 0 to
				// the last label, so the window is rebuilt around it.
				if (m_iSelectedIndex > m_iLastAddedLabelIndex || m_iSelectedIndex < m_iFirstAddedLabelIndex)
				{
					w_pSuggestionList.Controls.Clear();
					m_iFirstAddedLabelIndex = -1;
					m_iLastAddedLabelIndex = -1;

					for (int i = Math.Max(0, m_iSelectedIndex - LABEL_BUFFER_MAX); i < Math.Min(m_activeLabels.Length, m_iSelectedIndex + LABEL_BUFFER_MAX); i++)
					{
						w_pSuggestionList.Controls.Add(m_activeLabels[i]);
						m_activeLabels[i].BringToFront();

						m_iLastAddedLabelIndex = i;
						if (i < m_iFirstAddedLabelIndex || m_iFirstAddedLabelIndex == -1)
							m_iFirstAddedLabelIndex = i;
					}
				}
				else
				{
					// want to add things front to back
					for (int i = m_iFirstAddedLabelIndex - 1; i >= Math.Max(0, m_iSelectedIndex - LABEL_BUFFER_MAX); i--)
					{
						w_pSuggestionList.Controls.Add(m_activeLabels[i]);
						// SendToBack docks the label above all loaded labels, so prepending from
						// first-1 downward keeps the array order.
						m_activeLabels[i].SendToBack();

						m_iFirstAddedLabelIndex = i;
						// AutoScrollPosition reads back negative, so negating Y gives the positive
						// offset the setter expects; the offset is then moved by one label height.
						w_pSuggestionList.AutoScrollPosition = new Point(w_pSuggestionList.AutoScrollPosition.X, -w_pSuggestionList.AutoScrollPosition.Y - m_activeLabels[i].Height);

						if (i > m_iLastAddedLabelIndex || m_iLastAddedLabelIndex == -1)
							m_iLastAddedLabelIndex = i;
					}

					// Appends after the last loaded label up to selected+14. Example: with 25..54
					// loaded and selection 45, labels 55..59 are added.
					for (int i = m_iLastAddedLabelIndex + 1; i < m_activeLabels.Length && i < m_iSelectedIndex + LABEL_BUFFER_MAX; i++)
					{
						w_pSuggestionList.Controls.Add(m_activeLabels[i]);
						m_activeLabels[i].BringToFront();

						m_iLastAddedLabelIndex = i;
						if (i < m_iFirstAddedLabelIndex || m_iFirstAddedLabelIndex == -1)
							m_iFirstAddedLabelIndex = i;
					}
				}
				ResumeLayout();
			}

			// invalid selection
			if (m_iSelectedIndex < 0 || m_iSelectedIndex >= m_activeLabels.Length)
			{
                // With no valid selection the list scrolls back to the top.
                w_pSuggestionList.AutoScrollPosition = new Point(0, 0);
                return;
			}

			Label activeLabel = m_activeLabels[m_iSelectedIndex];
			if (activeLabel == null) 
			    return;
            // Scrolls the panel only as far as needed to show the selected label.
            w_pSuggestionList.ScrollControlIntoView(activeLabel);
		}

		#endregion
	}
}
