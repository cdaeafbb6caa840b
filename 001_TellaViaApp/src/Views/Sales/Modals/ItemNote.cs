/*
 * Edits the note for one cart line: the constructor fills the name label and note box, Enter
 * raises Confirmed, and Note then returns the trimmed text, or null when blank.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

using TellaVia.App.Localization;

namespace TellaVia.App.Views.Sales.Modals
{
    /// <summary>Notes for a single cart line. Read-only name header for context, then the note.</summary>
    public partial class ItemNote : UserControl
    {
        public event EventHandler? Confirmed;

        public ItemNote(string itemName, string? note)
        {
            InitializeComponent();
            ItemName.Text = itemName;
            NoteBox.Text = note ?? "";
            // The caret goes to the end so that typing adds to an existing note.
            NoteBox.CaretIndex = NoteBox.Text.Length;
        }

        public TextBox FirstField => NoteBox;
        public string? Note => string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

        private void Note_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Confirmed?.Invoke(this, EventArgs.Empty);
        }
    }
}
