using System.Windows.Controls;
using System.Windows.Input;

namespace MTDiagnosticTool
{
    /// <summary>
    /// A TextBox that takes only digits.
    /// </summary>
    public class NumericOnlyTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                }
            }
            base.OnPreviewTextInput(e);
        }
    }

    /// <summary>
    /// A TextBox that takes only letters.
    /// </summary>
    public class LettersOnlyTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsLetter(c))
                {
                    e.Handled = true;
                }
            }
            base.OnPreviewTextInput(e);
        }
    }

    /// <summary>
    /// A TextBox whose text must follow Mask, one mask character per position: '0' takes a
    /// digit, 'L' a letter, 'A' a letter or digit, and any other character only itself. Input
    /// that would break the mask or run past its end is refused.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
        public string Mask { get; set; }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!string.IsNullOrEmpty(Mask))
            {
                string text = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, e.Text);
                if (!Fits(text))
                {
                    e.Handled = true;
                }
            }
            base.OnPreviewTextInput(e);
        }

        private bool Fits(string text)
        {
            if (text.Length > Mask.Length)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char m = Mask[i];
                char c = text[i];
                bool ok = m == '0' ? char.IsDigit(c)
                        : m == 'L' ? char.IsLetter(c)
                        : m == 'A' ? char.IsLetterOrDigit(c)
                        : c == m;
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
