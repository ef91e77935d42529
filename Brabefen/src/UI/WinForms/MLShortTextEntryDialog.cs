using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Brabefen.UI.WinForms;

namespace Brabefen
{
    /// <summary>What a text-entry field accepts; BoolOnly, IntegerOnly and DecimalOnly values come back typed.</summary>
    public enum TextEntryType
    {
        None,
        BoolOnly,
        IntegerOnly,
        DecimalOnly
    }

    public enum TextBoxSize
    {
        Small,
        Medium,
        Large
    }

    /// <summary>Asks for several named values at once; ReturnDictionary holds them after OK.</summary>
    public class MLShortTextEntryDialog : SimpleDialog
    {
        private readonly List<KeyValuePair<string, TextEntryType>> m_fields = new List<KeyValuePair<string, TextEntryType>>();
        private readonly Dictionary<string, Control> m_inputs = new Dictionary<string, Control>();

        public MLShortTextEntryDialog(string title, string fieldName, TextBoxSize size, TextEntryType type)
        {
            Text = title;
            Rows.AutoScroll = true;
            Add(fieldName, "", type);
            OkButton.Click += (s, e) => Collect();
        }

        public Dictionary<string, object> ReturnDictionary { get; } = new Dictionary<string, object>();

        public void Add(string fieldName, string defaultValue, TextEntryType type)
        {
            Control input = type == TextEntryType.BoolOnly
                ? (Control)new CheckBox { Checked = defaultValue == "True" }
                : new TextBox { Text = defaultValue };
            m_fields.Add(new KeyValuePair<string, TextEntryType>(fieldName, type));
            m_inputs[fieldName] = AddRow(fieldName, input);
            Height = Math.Min(600, 140 + 30 * m_fields.Count);
        }

        /// <summary>Reads every field into ReturnDictionary; a malformed number keeps the dialog open.</summary>
        internal void Collect()
        {
            foreach (KeyValuePair<string, TextEntryType> field in m_fields)
            {
                Control input = m_inputs[field.Key];
                try
                {
                    switch (field.Value)
                    {
                        case TextEntryType.BoolOnly: ReturnDictionary[field.Key] = ((CheckBox)input).Checked; break;
                        case TextEntryType.IntegerOnly: ReturnDictionary[field.Key] = int.Parse(input.Text, CultureInfo.InvariantCulture); break;
                        case TextEntryType.DecimalOnly: ReturnDictionary[field.Key] = float.Parse(input.Text, CultureInfo.InvariantCulture); break;
                        default: ReturnDictionary[field.Key] = input.Text; break;
                    }
                }
                catch (FormatException)
                {
                    FlatXtraMessageBox.Show(field.Key + " must be a number.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                    return;
                }
            }
        }
    }
}
