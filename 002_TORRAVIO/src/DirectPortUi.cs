using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    // Helpers de UI equivalentes aos dos forms WinForms.
    internal static class DirectPortUi
    {
        // Cabeçalho com logo + texto.
        public static object Content(string text, ImageSource image)
        {
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (image != null)
                panel.Children.Add(new Image
                {
                    Source = image,
                    Height = 56,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            panel.Children.Add(new TextBlock
                { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 140 });
            return panel;
        }

        // Simula o CellLeave do WinForms: dispara quando o foco sai da célula
        // mesmo clicando fora do grade (componentes não-texto, etc).
        public static void AttachCellLeave(DataGridView grid, DataGridViewCellEventHandler cellLeave)
        {
            DataGridViewCellEventArgs last = null;
            grid.CellEnter += (s, e) =>
            {
                var prev = last;
                last = e;
                // Re-entering the same cell, or the very first entry, raises no leave.
                if (prev != null && (prev.RowIndex != e.RowIndex || prev.ColumnIndex != e.ColumnIndex))
                    cellLeave(grid, prev);
            };
            grid.Grid.IsKeyboardFocusWithinChanged += (s, e) =>
            {
                // Only losing focus counts here. Clearing last means that when focus comes back,
                // the first CellEnter does not raise a second leave for the same cell.
                if ((bool)e.NewValue || last == null) return;
                var prev = last;
                last = null;
                cellLeave(grid, prev);
            };
        }

        // Faz o grid reavaliar os CellStyles de uma coluna (DataGridView.InvalidateCell).
        public static void RefreshColumn(DataGridView grid, DataGridViewColumn column)
        {
            int index = column.Index;
            // Removing the column and inserting it again at the same index makes the grid rebuild
            // its cells, so the styles are evaluated again while the column order stays the same.
            grid.Columns.Remove(column);
            grid.Columns.Insert(index, column);
        }

        // Máscara ##/##/####: agrupa os dígitos inserindo o separador de data
        // da cultura atual. Separador já presente no texto também é aceito.
        public static void AttachDateMask(TextBox box)
        {
            bool busy = false;
            box.TextChanged += (s, e) =>
            {
                if (busy) return;
                string masked = ApplyDateMask(box.Text);
                if (masked == box.Text) return;
                // Setting Text below raises TextChanged again, and this flag stops that nested
                // call.
                busy = true;
                try
                {
                    box.Text = masked;
                    // Replacing Text moves the caret, so it is put back at the end, where the user
                    // types.
                    box.CaretIndex = masked.Length;
                }
                finally
                {
                    busy = false;
                }
            };
            box.PreviewTextInput += (s, e) =>
            {
                // Only the first character of each input is checked.
                if (!string.IsNullOrEmpty(e.Text) && !char.IsDigit(e.Text[0]))
                    e.Handled = true;
            };
        }

        internal static string ApplyDateMask(string input)
        {
            string sep = CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator;
            var sb = new StringBuilder();
            int pos = 0;
            const string pattern = "00/00/0000";
            foreach (char c in input ?? "")
            {
                // Only the ten pattern positions are filled and extra input is dropped. The output
                // can be longer than ten characters when the culture separator has more than one
                // character.
                if (pos >= pattern.Length) break;
                if (pattern[pos] == '/')
                {
                    // A typed separator fills the separator slot, so "12/" and "12" both become
                    // "12" plus the separator.
                    if (sep.Contains(c) || c == '/')
                    {
                        sb.Append(sep);
                        pos++;
                        continue;
                    }
                    // A digit arriving at a separator slot gets the separator written first. For
                    // example, "12032024" with "/" becomes "12/03/2024".
                    sb.Append(sep);
                    pos++; // posição do separador; segue tratando o caractere
                }
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                    pos++;
                }
            }
            return sb.ToString();
        }

        // Liga o ContentTemplateSelector do ContentPresenter "content" do
        // template ao ItemTemplateSelector do próprio combo, para que o item
        // exibido use o template correto.
        public static void FixComboDisplay(params ComboBoxEx[] combos)
        {
            foreach (var combo in combos)
            {
                // Template parts can be found only after load, so unloaded combos wait for Loaded.
                if (combo.IsLoaded) Apply(combo);
                else combo.Loaded += (s, e) => Apply(combo);
            }
        }

        private static void Apply(ComboBoxEx combo)
        {
            combo.ApplyTemplate();
            // Templates without a "content" part are left unchanged.
            if (combo.Template?.FindName("content", combo) is ContentPresenter cp)
                cp.SetBinding(ContentPresenter.ContentTemplateSelectorProperty,
                    new Binding("ItemTemplateSelector") { Source = combo });
        }
    }
}
