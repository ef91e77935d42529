/*
 * A RichTextBox that lets the user pick one or more IAutoCompleteSuggestion items from a source
 * list, with matches shown in a popup AutoCompleteSuggestionDialog placed under the box. Key,
 * selection and focus handlers route through UpdateValue, which rebuilds Text from m_currentValues
 * plus leftover typed text joined by "; ". They also call UpdateSuggestions, which filters the
 * popup by the word being typed. m_currentValues is the shared state, and the text spans of values
 * are recomputed from Text on every query by GetValuePositions. Two flags stop re-entry:
 * m_bUpdatingValues makes the SelectedValues setter skip its text reset and rebuild while
 * UpdateValue runs, and m_bApplyingFormatting makes the SelectionChanged handler ignore the caret
 * moves that formatting makes. Leaving the box, or pressing Enter with no popup open, goes through
 * FinalizeValue and raises ValueCommited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>
    /// A textbox that provides for auto-completing selected from in a source
    /// </summary>
    public class AutoCompleteTextBox : RichTextBox
    {
        //###### Members
        const int
            START_POSITION = 0,
            END_POSITION = 1;

        /// <summary>
        /// Created lazily by ShowSuggestions. UpdateSuggestions and the highlight methods return
        /// early while it is null, so filtering only starts once the popup has been shown.
        /// </summary>
        private AutoCompleteSuggestionDialog m_dlgSuggestions; //Display for suggestions

        /// <summary>
        /// The loaded flag is cleared whenever the source changes, so the next UpdateSuggestions
        /// pushes the full source into the dialog again. m_bUpdatingValues is true only while
        /// UpdateValue runs.
        /// </summary>
        private bool m_bSuggestionsLoadedToList, //Is the suggestions list loaded from the Suggestion source
            m_bUnderlineValues = true, //Should selected values be underlined
            m_bUpdatingValues, //Are the values being updated in the textbox
            m_bMultipleValues, //Are multiple values allowed simultaneously
            m_bApplyingFormatting; //Is formatting being applied 

        /// <summary>
        /// The SelectedValues setter accepts only items contained in the source. The order of
        /// m_currentValues sets the order of names in the text and the row indices used with
        /// GetValuePositions.
        /// </summary>
        private List<IAutoCompleteSuggestion>
            m_autoCompleteSource = new List<IAutoCompleteSuggestion>(), //The source of all available suggestions
            m_currentValues = new List<IAutoCompleteSuggestion>(); //The list of current selected values

        /// <summary>
        /// The SelectedValues setter restores EntryValue into Text when called from outside
        /// UpdateValue, and then clears it. ExitValue is refreshed on every read of SelectedValues.
        /// </summary>
        private string m_entryValue = string.Empty, //The value in the textbox on entry to the edit control
            m_exitValue = string.Empty; //The value in the textbox at the time of last focus exit

        //###### Constructors

        public AutoCompleteTextBox()
        {
            InitializeComponent();
            this.Multiline = false;

            // Underlining is reapplied after every text change, including the changes UpdateValue
            // makes.
            this.TextChanged += new EventHandler(this_TextChanged);
        }

        //###### Properties

        [Category("Data")]
        public IAutoCompleteSuggestion[] SelectedValues
        {
            // Reading has a side effect: it stores the current Text into ExitValue. It returns an
            // empty array when nothing is selected and only the first value in single-value mode,
            // and it is always a new array.
            get
            {
                ExitValue = this.Text;
                if (m_currentValues.Count == 0)
                { return new IAutoCompleteSuggestion[] { }; }

                if (!m_bMultipleValues)
                { return new IAutoCompleteSuggestion[] { m_currentValues[0] }; }

                return m_currentValues.ToArray();
            }
            // Clears the selection and then adds only the given items that are in the source,
            // skipping duplicates. Example with source {A,B}, input {C,A,A,B} and multiple values
            // on: C is skipped, A is added, the second A is skipped, and B is added, giving [A,B].
            // A null or empty input leaves nothing selected, and the text stays at EntryValue.
            set
            {
                m_currentValues.Clear();
                if (!m_bUpdatingValues)
                {
                    Text = EntryValue;
                    EntryValue = string.Empty;
                }

                if (value == null || value.Length == 0)
                { return; }

                for (int i = 0; i < value.Length; i++)
                {
                    if (!m_autoCompleteSource.Contains(value[i]))
                    { continue; }

                    if(!m_currentValues.Contains(value[i]))
                    { m_currentValues.Add(value[i]); }

                    // In single-value mode the first item that is found in the source is kept and
                    // the rest are ignored.
                    if (!m_bMultipleValues) //If not multiple values, stop as we don't support these
                    { break; }
                }

                // Inside UpdateValue the flag is set, so only the list is refilled here; this
                // prevents recursion.
                if (!m_bUpdatingValues)
                { UpdateValue(false); }
            }
        }

        public string EntryValue
        {
            get { return m_entryValue; }
            set { m_entryValue = value; }
        }

        public string ExitValue
        {
            get { return m_exitValue; }
            private set { m_exitValue = value; }
        }

        [Category("Behavior")]
        [DefaultValue(false)]
        [Description("Defines if the edit control will allow multiple values.")]
        public bool MultipleValues
        {
            get { return m_bMultipleValues; }
            set { m_bMultipleValues = value; }
        }

        [Category("Behavior")]
        [DefaultValue(true)]
        [Description("Defines if the edit control should underline selected suggestions to differentiate them from manual input.")]
        public bool UnderlineValues
        {
            get { return m_bUnderlineValues; }
            set { m_bUnderlineValues = value; }
        }

        /// <summary>
        /// Passes through to base; the override carries DefaultValue(false), matching the value set
        /// in the constructor.
        /// </summary>
        [DefaultValue(false)]
        public override bool Multiline
        {
            get { return base.Multiline; }
            set { base.Multiline = value; }
        }

        //###### Methods

        public void AddSuggestions(IAutoCompleteSuggestion[] suggestions)
        {
            // Appends without removing duplicates and marks the dialog list stale. It also pushes
            // the list at once if the dialog already exists.
            if (suggestions == null)
            { throw new ArgumentNullException("suggestions"); }

            this.m_autoCompleteSource.AddRange(suggestions);
            m_bSuggestionsLoadedToList = false;
            UpdateSuggestions();
        }

        public void ClearSuggestions()
        {
            // Only the source is emptied; values already selected stay in m_currentValues.
            m_autoCompleteSource.Clear();
            m_bSuggestionsLoadedToList = false;
            UpdateSuggestions();
        }

        /// <summary>
        /// Decides which keys the control keeps as input. The dialog is asked first. Otherwise Alt
        /// combinations, Tab, Enter and Escape are refused, while printable keys, numpad digits and
        /// operators, and the editing and caret keys listed below are accepted.
        /// </summary>
        public bool WantsInputKey(Keys keyData)
        {
            if (m_dlgSuggestions != null && !m_dlgSuggestions.IsDisposed)
            {
                bool bWantsAllValues = m_dlgSuggestions.WantsInputKey(keyData);
                if (bWantsAllValues)
                { return true; }
            }

            // Splitting off the modifiers lets Shift+A still fall in the letter range below.
            Keys kModifier = keyData & Keys.Modifiers;
            Keys keyCode = keyData & Keys.KeyCode;

            if ((kModifier & Keys.Alt) > 0)
            { return false; }

            switch (keyCode)
            {
                case Keys.Tab:
                case Keys.Enter:
                case Keys.Escape:
                    return false;
            }

            //Letters
            if (keyCode >= Keys.A && keyCode <= Keys.Z)
            { return true; }

            //Most Numbers
            if (keyCode >= Keys.D0 && keyCode <= Keys.D9)
            { return true; }

            //Numpad Numbers
            if (keyCode >= Keys.NumPad0 && keyCode <= Keys.NumPad9)
            { return true; }

            //Symbols, Above numbers
            if (keyCode >= Keys.Oem1 && keyCode <= Keys.OemBackslash)
            { return true; }

            //Numpad Symbols
            if (keyCode >= Keys.Multiply && keyCode <= Keys.Divide)
            { return true; }

            switch (keyCode)
            {
                case Keys.Back:
                case Keys.Space:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Right:
                case Keys.Delete:
                    return true;
            }

            // Up, Down and all other keys are refused here unless the dialog claimed them above.
            return false;
        }

        /// <summary>
        /// Closes and disposes the popup and unhooks the owner form's Move handler. A new delegate
        /// for the same method and target compares equal, so the removal matches the one added in
        /// ShowSuggestions.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing
                && m_dlgSuggestions != null
                && !m_dlgSuggestions.IsDisposed)
            {
                m_dlgSuggestions.Close();
                m_dlgSuggestions.Dispose();
                m_dlgSuggestions = null;
            }

            // If the control is no longer on a form, FindForm returns null and nothing is
            // unhooked.
            Form frmOwner = disposing ? FindForm() : null;
            if (frmOwner != null)
            {
                frmOwner.Move -= new EventHandler(ParentForm_Move);
            }

            base.Dispose(disposing);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Routes the framework's input-key query through the same rules that callers of
            // WantsInputKey see.
            return WantsInputKey(keyData);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this_KeyDown);
            this.SelectionChanged += new System.EventHandler(this_SelectionChanged);
            this.VisibleChanged += new System.EventHandler(this_VisibleChanged);
            this.Enter += new System.EventHandler(this_Enter);
            this.Leave += new System.EventHandler(this_Leave);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this_KeyPress);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this_KeyUp);
            this.Move += new System.EventHandler(this_Move);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Runs after the key has edited the text. Back and Delete rebuild the text, drop values
        /// whose names no longer appear, and refresh the popup. Return, Up and Down were already
        /// handled in KeyDown. For other keys, single-value mode drops a selected value once the
        /// text stops matching it, while multiple-value mode leaves the text and only refilters.
        /// </summary>
        private void this_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Back:
                    UpdateValue(true);
                    UpdateSuggestions();
                    ShowSuggestions();
                    break;
                case Keys.Return:
                    break;
                case Keys.Delete:
                    UpdateValue(true);
                    UpdateSuggestions();
                    ShowSuggestions();
                    break;
                case Keys.Up:
                case Keys.Down:
                    break;
                default:
                    if (!m_bMultipleValues)
                    { UpdateValue(true); }
                    UpdateSuggestions();
                    ShowSuggestions();
                    break;
            }
        }

        /// <summary>
        /// Enter inserts the highlighted suggestion if the popup is visible and commits otherwise.
        /// Up and Down move the highlight only while the popup is visible. Left and Back act on
        /// whole values when the caret sits right after one. Setting Handled stops the default
        /// caret move or single-character delete.
        /// </summary>
        private void this_KeyDown(object sender,
             KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    if (m_dlgSuggestions != null && m_dlgSuggestions.Visible)
                    {
                        InsertHighlightedSuggestion();
                        HideSuggestions();
                        e.Handled = true;
                    } else {
                        FinalizeValue();
                        e.Handled = true;
                    }
                    break;
                case Keys.Up:
                    if (m_dlgSuggestions != null
                        && m_dlgSuggestions.Visible)
                    {
                        HighlightPreviousSuggestion();
                        e.Handled = true;
                    }
                    break;
                case Keys.Down:
                    if (m_dlgSuggestions != null
                        && m_dlgSuggestions.Visible)
                    {

                        HighlightNextSuggestion();
                        e.Handled = true;
                    }
                    break;
                case Keys.Left:
                    if (CursorIsAtEndOfValue())
                    {
                        MoveCursorToEndOfPreviousValue();
                        e.Handled = true;
                    }
                    break;
                case Keys.Back:
                    if (CursorIsAtEndOfValue())
                    {
                        RemoveValuePreceedingCursor();
                        e.Handled = true;
                    }
                    break;
                case Keys.Right:
                    break;
            }

            // Ctrl+Space reopens the popup, but only once the dialog has been created by an
            // earlier ShowSuggestions.
            if (e.Control && e.KeyCode == Keys.Space && m_dlgSuggestions != null)
            {
                UpdateSuggestions();
                ShowSuggestions();
            }
        }

        /// <summary>
        /// Drops selected values whose names were edited out of the text, then notifies listeners.
        /// </summary>
        private void FinalizeValue()
        {
            UpdateValue(true);
            FireValueCommited();
        }

        /// <summary>
        /// Each selected value claims one trimmed text segment with an identical Name, and values
        /// with no segment count as missing. Missing values are dropped when bRemoveMissing is set.
        /// Example with multiple values, selected [Alpha, Beta] and text "Alpha; Bet; x": Alpha
        /// matches and Beta is missing and dropped, leaving "Bet" and "x". The text becomes "Alpha;
        /// Bet; x; " and the selection becomes [Alpha].
        /// </summary>
        private void UpdateValue(bool bRemoveMissing)
        {
            m_bUpdatingValues = true;
            int iOriginalPosition = SelectionStart;

            // Reading the property here also refreshes ExitValue, and in single-value mode it
            // yields at most one value.
            List<IAutoCompleteSuggestion> selectedValues = new List<IAutoCompleteSuggestion>(SelectedValues);
            List<IAutoCompleteSuggestion> missingValues = new List<IAutoCompleteSuggestion>();

            string[] sRealValues = GetValues(Text);
            List<string> values = new List<string>();
            for (int i = 0; i < sRealValues.Length; i++)
            {
                values.Add(sRealValues[i].Trim());
            }

            //Work out which values we don't have names for
            for (int i = 0; i < selectedValues.Count; i++)
            {
                IAutoCompleteSuggestion value = selectedValues[i];
                bool bFound = false;
                for (int j = 0; j < values.Count; j++)
                {
                    string sRealValue = values[j].Trim();
                    if (value.Name == sRealValue)
                    {
                        bFound = true;
                        // The matched segment is consumed, so a second selected value with the
                        // same name needs its own segment.
                        values.Remove(sRealValue);
                        break;
                    }
                }
                if (!bFound)
                {
                    missingValues.Add(value);
                }
            }
            
            //Should we remove any values
            if (bRemoveMissing)
            {
                foreach (IAutoCompleteSuggestion suggestion in missingValues)
                {
                    selectedValues.Remove(suggestion);
                }
            }

            List<int[]> positions = new List<int[]>();

            string newText = string.Empty;

            for (int i = 0; i < selectedValues.Count; i++)
            {
                IAutoCompleteSuggestion value = selectedValues[i];
                if (i > 0)
                {
                    newText = newText + "; ";
                }

                int cursorPosition = newText.Length;
                int length = value.Name.Length;
                positions.Add(new int[] {cursorPosition, length});

                newText = newText + value.Name;
            }

            if (m_bMultipleValues)
            {
                EnsureEnd(ref newText);
            }

            if (values.Count > 0)
            {
                if (m_bMultipleValues)
                {
                    newText = newText + string.Join("; ", values.ToArray());
                } else
                {
                    // In single-value mode unmatched typed text wins: the name built above is
                    // replaced by the last leftover segment.
                    newText = values[values.Count - 1];
                }
            }

            if (m_bMultipleValues)
            {
                EnsureEnd(ref newText);
            }

            // Assigning Text raises TextChanged, so formatting is reapplied at this point.
            this.Text = newText;
            // Keeps the caret where it was, clamped when the new text is shorter.
            this.SelectionStart = Math.Min(this.Text.Length, iOriginalPosition);
            if (bRemoveMissing)
            {
                // m_bUpdatingValues is still true, so the setter only refills m_currentValues and
                // does not call back into UpdateValue.
                this.SelectedValues = selectedValues.ToArray();
            }

            m_bUpdatingValues = false;
        }

        /// <summary>
        /// Leaves a trailing "; " so the next typed text starts a new value. "A" and "A;" both
        /// become "A; ", "A; " stays unchanged, and empty text stays empty.
        /// </summary>
        private void EnsureEnd(ref string text)
        {
            //Make sure the first value is ended with ending
            if (!string.IsNullOrEmpty(text))
            {
                if (text.EndsWith(";"))
                {
                    text = text + " ";
                }
                else if (!text.EndsWith("; "))
                {
                    text = text + "; ";
                }
            }
        }

        /// <summary>
        /// Resets all text to regular, then underlines occurrences of each selected name found by
        /// whole-word Find. Find selects each match, so SelectionFont applies to it and the next
        /// search starts after it. A name that is selected n times so far underlines its first n
        /// occurrences, so [A, A] marks two occurrences. The caret and selection are restored at
        /// the end.
        /// </summary>
        private void ApplyFormatting()
        {
            m_bApplyingFormatting = true;
            try
            {
                int iCursorPos = this.SelectionStart;
                int iCursorLength = this.SelectionLength;
                this.SelectAll();
                this.SelectionFont = new Font(Font, FontStyle.Regular);
                if (m_bUnderlineValues)
                {
                    Dictionary<string, int> dCounters = new Dictionary<string, int>();
                    foreach (IAutoCompleteSuggestion value in m_currentValues)
                    {
                        this.SelectionStart = 0;
                        this.SelectionLength = 0;

                        if (dCounters.ContainsKey(value.Name))
                        {
                            dCounters[value.Name] = dCounters[value.Name] + 1;
                        }
                        else
                        {
                            dCounters.Add(value.Name, 1);
                        }

                        int iCounter = 0;
                        // Stops when the previous match reaches the end of the text or no further
                        // whole-word match exists.
                        while (this.SelectionStart + this.SelectionLength < this.Text.Length
                            && this.Find(value.Name, this.SelectionStart + this.SelectionLength
                            , this.Text.Length, RichTextBoxFinds.WholeWord)
                            >= 0)
                        {
                            iCounter++;
                            this.SelectionFont = BuildUnderlineFont();
                            if (iCounter >= dCounters[value.Name])
                            { break; }
                        }
                    }
                }
                this.SelectionStart = iCursorPos;
                this.SelectionLength = iCursorLength;
            }
            finally
            { m_bApplyingFormatting = false; }
        }

        //###### Events
        private EventHandler m_valueCommited; //Value commited handler

        /// <summary>
        /// Subscription is lock-free: the combined delegate is swapped in only if the field still
        /// holds the value read, and the loop retries otherwise.
        /// </summary>
        public event EventHandler ValueCommited
        {
            add
            {
                EventHandler current = m_valueCommited;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)System.Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref m_valueCommited, updated, expected);
                } while (current != expected);
            }
            remove
            {
                EventHandler current = m_valueCommited;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref m_valueCommited, updated, expected);
                } while (current != expected);
            }
        }

        private void FireValueCommited()
        {
            // Raised only by FinalizeValue, with empty event arguments.
            if (m_valueCommited != null)
            {
                m_valueCommited(this, new EventArgs());
            }
        }

        //###### Private Methods

        private void ShowSuggestions()
        {
            // A hidden textbox never opens the popup.
            if (!Visible)
            { return; }

            if (m_dlgSuggestions == null
                || m_dlgSuggestions.IsDisposed)
            {
                // The dialog is owned by the containing form and is reused until it is disposed.
                m_dlgSuggestions = new AutoCompleteSuggestionDialog(FindForm());
                m_dlgSuggestions.SuggestionClicked += new AutoCompleteSuggestionDialog.SuggestionClickedEventHandler(m_dlgSuggestions_SuggestionClicked);
            }

            UpdateSuggestionListLocation();
            m_dlgSuggestions.Show();
            Form frm = FindForm();
            if (frm != null)
            {
                // Removing before adding keeps exactly one Move subscription, however often the
                // popup is shown.
                frm.Move -= new EventHandler(ParentForm_Move);
                frm.Move += new EventHandler(ParentForm_Move);
            }
            // Puts focus back on the textbox so typing continues here.
            this.Focus();
        }

        private void HideSuggestions()
        {
            if (m_dlgSuggestions == null || m_dlgSuggestions.IsDisposed)
            { return; }

            m_dlgSuggestions.Hide();
        }

        /// <summary>
        /// Inserts whatever the dialog reports as highlighted; the suggestionValue argument is not
        /// used.
        /// </summary>
        private void m_dlgSuggestions_SuggestionClicked(IAutoCompleteSuggestion suggestionValue)
        {
            InsertHighlightedSuggestion();
            HideSuggestions();
        }

        private IAutoCompleteSuggestion GetHighlightedSuggestion()
        {
            // Called only when the dialog exists: from Enter while it is visible, or from its own
            // click event.
            return m_dlgSuggestions.SelectedValue;
        }

        private void HighlightNextSuggestion()
        {
            if (m_dlgSuggestions == null)
            { return; }

            m_dlgSuggestions.HighlightNextSuggestion();
        }

        private void HighlightPreviousSuggestion()
        {
            if (m_dlgSuggestions == null)
            { return; }

            m_dlgSuggestions.HighlightPreviousSuggestion();
        }

        /// <summary>
        /// The full source is reloaded into the dialog only when it is stale. The in-use values and
        /// the prefix filter are set on every call.
        /// </summary>
        private void UpdateSuggestions()
        {
            if (m_dlgSuggestions == null)
            { return; }

            if (!m_bSuggestionsLoadedToList)
            {
                m_dlgSuggestions.ClearSuggestions();
                m_dlgSuggestions.AddSuggestions(m_autoCompleteSource.ToArray());
                m_bSuggestionsLoadedToList = true;
            }

            m_dlgSuggestions.SetInUseSuggestions(m_currentValues.ToArray());

            string sPartialWord = GetPartialWord();
            m_dlgSuggestions.SetStartsWith(sPartialWord);
        }

        /// <summary>
        /// In single-value mode this is empty once a value is selected, and the trimmed text
        /// otherwise. In multiple-value mode it is the trimmed text after the last ';'. For
        /// example, "Alpha; Be" gives "Be" and "Alpha; " gives "".
        /// </summary>
        private string GetPartialWord()
        {
            if (!MultipleValues)
            {
                if (m_currentValues.Count >= 1)
                { return string.Empty; }
                return Text.Trim();
            }
            int iLastDivider = Text.LastIndexOf(';');
            string sPartialWord = Text;

            if (iLastDivider != -1)
            {
                sPartialWord = iLastDivider == Text.Length
                    ? string.Empty
                    : Text.Substring(iLastDivider + 1); //+1 to remove divider
            }
            sPartialWord = sPartialWord.Trim();
            return sPartialWord;
        }

        private string[] GetValues()
        {
            return GetValues(this.Text);
        }

        /// <summary>
        /// Splits on "; " or ";", drops empty pieces and trims the rest. For example, "A; B;;C "
        /// gives ["A","B","C"].
        /// </summary>
        private string[] GetValues(string sContent)
        {
            string sValue = sContent;
            string[] sValues = sValue.Split(new string[] { "; ", ";" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < sValues.Length; i++)
            {
                sValues[i] = sValues[i].Trim();
            }
            return sValues;
        }

        private List<string> GetListValues(string sContent)
        {
            List<string> list = new List<string>();
            string[] values = GetValues(sContent);
            list.AddRange(values);
            return list;
        }

        /// <summary>
        /// In single-value mode the suggestion replaces the value and the whole text. In
        /// multiple-value mode a partly typed tail after the last ';' is cut first, and the text is
        /// cut entirely if it has no ';'. The value is then added if new and the text rebuilt.
        /// Example: "Alpha; Be" with Beta highlighted is cut to "Alpha;" and rebuilt as "Alpha;
        /// Beta; ".
        /// </summary>
        private void InsertHighlightedSuggestion()
        {
            IAutoCompleteSuggestion suggestion = GetHighlightedSuggestion();
            if (suggestion == null)
            {
                return;
            }

            if (!MultipleValues)
            {
                m_currentValues.Clear();
                m_currentValues.Add(suggestion);
                Text = suggestion.Name;
                SelectionStart = Text.Length;
                return;
            }

            if (!Text.Trim().EndsWith(";")) //in the middle of the final value
            {
                int iLastPos = Text.LastIndexOf(";");
                Text = Text.Substring(0, iLastPos + 1);
            }

            if (!m_currentValues.Contains(suggestion))
            {
                m_currentValues.Add(suggestion);
            }

            // Passes false so the just-added value, which is not yet in the text, is kept and
            // written in.
            UpdateValue(false);

            SelectionStart = Text.Length;
        }

        private Font BuildUnderlineFont()
        {
            return new Font(this.Font, FontStyle.Underline);
        }

        /// <summary>
        /// Places the popup one pixel below the textbox's bottom-left corner in screen coordinates,
        /// at least 200 pixels wide, keeping its height.
        /// </summary>
        private void UpdateSuggestionListLocation()
        {
            if (Parent == null || m_dlgSuggestions == null)
            { return; }

            Point p = PointToScreen(new Point());
            p.X = p.X;
            p.Y = p.Y + Height + 1;

            m_dlgSuggestions.Location = p;
            int iWidth = Math.Max(200, Width);
            m_dlgSuggestions.Size = new Size(iWidth, m_dlgSuggestions.Height);
        }

        private void this_Leave(object sender, EventArgs e)
        {
            // Hides the popup before committing, so the popup is closed before ValueCommited is
            // raised.
            HideSuggestions();
            FinalizeValue();
        }

        private void this_Enter(object sender, EventArgs e)
        {
            // In multiple-value mode a separator is added so new typing starts a fresh value. In
            // single-value mode all text is selected so typing replaces it.
            if (m_bMultipleValues && !this.Text.Trim().EndsWith(";") && this.Text.Length > 0)
            {
                this.Text += "; ";
            }

            if (!m_bMultipleValues)
            {
                this.SelectionStart = 0;
                this.SelectionLength = this.Text.Length;
            } else
            {
                this.SelectionStart = this.Text.Length;
            }
            ShowSuggestions();
        }

        private void this_VisibleChanged(object sender, EventArgs e)
        {
            // Keeps the popup from staying on screen after the textbox is hidden.
            if (!Visible)
            { HideSuggestions(); }
        }

        void this_Move(object sender, EventArgs e)
        {
            UpdateSuggestionListLocation();
        }

        private void ParentForm_Move(object sender, EventArgs e)
        {
            UpdateSuggestionListLocation();
        }

        private void this_TextChanged(object sender, EventArgs e)
        {
            ApplyFormatting();
        }

        /// <summary>
        /// Keeps the caret out of the middle of a selected value by snapping it to the value's end.
        /// For example, with "Alpha;" spanning 0 to 6, a caret at 3 moves to 6. Moves made by
        /// formatting and a caret at 0 are ignored.
        /// </summary>
        private void this_SelectionChanged(object sender, EventArgs e)
        {
            if (m_bApplyingFormatting)
            { return; }

            int iCursorPosition = GetCursorPosition();
            if (iCursorPosition == START_POSITION)
            { return; }

            if (CursorIsInsideValue())
            {
                int[,] aiPositions = GetValuePositions();
                for (int i = 0; i < aiPositions.GetLength(0); i++)
                {
                    int iStart = aiPositions[i, START_POSITION];
                    int iEnd = aiPositions[i, END_POSITION];

                    if (iCursorPosition >= iStart && iCursorPosition < iEnd)
                    {
                        this.SelectionStart = iEnd;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// For any character but Backspace, a caret that is neither at the end nor inside the word
        /// being typed is moved to the end, so the character is appended there instead of landing
        /// inside a selected value.
        /// </summary>
        private void this_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar != (char)Keys.Back)
            {
                if (!CursorIsAtEndOfLine() && !CursorIsInsidePartialWord())
                {
                    this.SelectionStart = this.Text.Length;
                }
            }
        }

        private int GetCursorPosition()
        {
            return this.SelectionStart;
        }

        private bool CursorIsAtEndOfLine()
        {
            int iLineEnd = this.Text.Length;
            int iCursorPosition = GetCursorPosition();
            return (iCursorPosition == iLineEnd);
        }

        private bool CursorIsAtStartOfLine()
        {
            int iCursorPosition = GetCursorPosition();
            return (iCursorPosition == 0);
        }

        /// <summary>
        /// Single-value mode gives one span from 0 to the name's length, or none. In multiple-value
        /// mode each value's Name plus ";" is searched after the previous hit for the same name, so
        /// repeats map to successive occurrences. Ends include the ';'. Example "A; B; A; " with
        /// [A,B,A] gives 0–2, 3–5 and 6–8. A name that is not found gets start -1.
        /// </summary>
        private int[,] GetValuePositions()
        {
            if (!MultipleValues)
            {
                if (m_currentValues.Count == 0)
                {
                    return new int[0, 2];
                } else
                {
                    IAutoCompleteSuggestion suggestion = m_currentValues[0];
                    int[,] startsEnds = new int[1, 2];
                    startsEnds[0, START_POSITION] = 0;
                    startsEnds[0, END_POSITION] = suggestion.Name.Length;
                    return startsEnds;
                }
            }

            IAutoCompleteSuggestion[] values = SelectedValues;
            Dictionary<string, int> lastFindMap = new Dictionary<string, int>();
            int[,] Positions = new int[values.Length, 2];

            for (int i = 0; i < values.Length; i++)
            {
                string sOriginalValue = values[i].Name + ";";
                int iStartFindAt = 0;
                if (lastFindMap.ContainsKey(sOriginalValue))
                {
                    iStartFindAt = lastFindMap[sOriginalValue] + 1;
                }                

                int iStart = this.Text.IndexOf(sOriginalValue, iStartFindAt);
                if (lastFindMap.ContainsKey(sOriginalValue))
                {
                    lastFindMap[sOriginalValue] = iStart;
                } else
                {
                    lastFindMap.Add(sOriginalValue, iStart);
                }

                Positions[i, START_POSITION] = iStart;
                Positions[i, END_POSITION] = iStart + sOriginalValue.Length;
            }
            return Positions;
        }

        /// <summary>
        /// Used for Backspace right after a value. The value is found, the caret moves to the end
        /// of the previous value, the value is removed from the list and its name from the text
        /// segments, and the text is rebuilt. In single-value mode the text is cleared.
        /// </summary>
        private void RemoveValuePreceedingCursor()
        {
            if (!CursorIsAtEndOfValue())
            { return; }

            IAutoCompleteSuggestion preceedingValue = GetValuePreceedingCursor();
            MoveCursorToEndOfPreviousValue();
            int iSelectionStart = this.SelectionStart;
            m_currentValues.Remove(preceedingValue);
            if (MultipleValues)
            {
                List<string> temp = GetListValues(Text);
                temp.Remove(preceedingValue.Name);
                Text = string.Join("; ", temp.ToArray());
            } else
            {
                Text = string.Empty;
            }
            if (iSelectionStart >= 0)
            {
                SelectionStart = iSelectionStart;
            }
            else
            {
                SelectionStart = Text.Length;
            }
            UpdateValue(false);
        }

        /// <summary>
        /// False at the end of the text or when there is no partial word. Otherwise the caret
        /// counts as inside when it is at or after the last occurrence of the partial word. For
        /// example, in "Alpha; Be" with the caret at 7, "Be" starts at 7, so the result is true.
        /// </summary>
        private bool CursorIsInsidePartialWord()
        {
            if (CursorIsAtEndOfLine())
            { return false; }

            int iCursorPosition = GetCursorPosition();
            string sPartialWord = GetPartialWord();
            if (string.IsNullOrEmpty(sPartialWord))
            { return false; }

            int iPartialWordStart = Text.LastIndexOf(sPartialWord);

            return (iCursorPosition >= iPartialWordStart);
        }

        private IAutoCompleteSuggestion GetValuePreceedingCursor()
        {
            if (!CursorIsAtEndOfValue())
            { return null; }

            // The character just before the caret belongs to the value that ends at the caret.
            IAutoCompleteSuggestion value =
                GetValueAtPosition(GetCursorPosition() - 1);
            return value;
        }

        private IAutoCompleteSuggestion GetValueAtOrPreceedingCursor()
        {
            if (CursorIsInsideValue())
            {
                return GetValueAtPosition(GetCursorPosition());
            }

            if (CursorIsAtEndOfValue())
            {
                return GetValuePreceedingCursor();
            }

            return null;
        }

        /// <summary>
        /// Span rows follow SelectedValues order, so a row index maps straight to a value. Returns
        /// null when no span contains the position.
        /// </summary>
        private IAutoCompleteSuggestion GetValueAtPosition(int iPosition)
        {
            int[,] aiPositions = GetValuePositions();
            for (int i = 0; i < aiPositions.GetLength(0); i++)
            {
                if (iPosition >= aiPositions[i, START_POSITION]
                    && iPosition < aiPositions[i, END_POSITION])
                {
                    return SelectedValues[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The index in m_currentValues is used as the span row, since both follow the same order.
        /// The first value sends the caret to 0, and any other value sends it to the end of the
        /// value before it.
        /// </summary>
        private void MoveCursorToEndOfPreviousValue()
        {
            IAutoCompleteSuggestion currentValue = GetValueAtOrPreceedingCursor();

            if (currentValue == null)
            { return; }

            int iCurrentIndex = m_currentValues.IndexOf(currentValue);

            if(iCurrentIndex == 0)
            {
                SelectionStart = 0;
                return;
            }
            
            iCurrentIndex--;

            int[,] aiPositions = GetValuePositions();
            int iTargetPosition = aiPositions[iCurrentIndex, END_POSITION];

            this.SelectionStart = iTargetPosition;
        }

        /// <summary>
        /// True when the caret equals a span's end, which is just past the ';' in multiple-value
        /// mode or past the name in single-value mode. Spans are checked in order, and landing
        /// inside an earlier span returns false first.
        /// </summary>
        private bool CursorIsAtEndOfValue()
        {
            if (CursorIsAtStartOfLine())
            { return false; }

            if (CursorIsInsidePartialWord())
            { return false; }

            int iPosition = GetCursorPosition();
            int[,] aiPositions = GetValuePositions();

            for (int i = 0; i <
                aiPositions.GetLength(0); i++)
            {
                int iStart = aiPositions[i, START_POSITION];
                int iEnd = aiPositions[i, END_POSITION];

                if (iPosition == iEnd)
                {
                    return true; ;
                }

                if (iPosition >= iStart && iPosition < iEnd)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the caret is strictly inside a span, excluding the start and end of the
        /// text and the word being typed.
        /// </summary>
        private bool CursorIsInsideValue()
        {
            if (CursorIsAtEndOfLine())
            { return false; }

            if (CursorIsAtStartOfLine())
            { return false; }

            if (CursorIsInsidePartialWord())
            { return false; }

            int iPosition = GetCursorPosition();
            int[,] aiPositions = GetValuePositions();

            for (int i = 0; i <
                aiPositions.GetLength(0); i++)
            {
                int iStart = aiPositions[i, START_POSITION];
                int iEnd = aiPositions[i, END_POSITION];

                if (iPosition >= iStart && iPosition < iEnd)
                { return true; }
            }

            return false;
        }
    }
}
