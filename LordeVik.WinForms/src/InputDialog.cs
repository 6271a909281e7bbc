/*
 * Builds a modal form on the fly with one label and text box per InputField, stacked in 52-pixel
 * rows, followed by OK and Cancel buttons. It returns the typed texts in field order. InputField
 * only carries a label, a password-masking flag and a starting text, which Show reads once while
 * laying out the controls. The form and its controls are disposed when Show returns, so the texts
 * are copied into a new array first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    /// <summary>
    /// 通用简易输入对话框的输入字段，用于需要多字段输入的场景。
    /// </summary>
    public sealed class InputField
    {
        public string Label { get; }
        public bool Password { get; }
        public string Default { get; }

        public InputField(string label, bool password = false, string text = "")
        {
            Label = label;
            Password = password;
            // A null default becomes an empty string, so the text box never receives null.
            Default = text ?? "";
        }
    }

    public static class InputDialog
    {
        /// <summary>弹出对话框获取多字段输入。点击取消/关闭返回 null。</summary>
        public static string[] Show(IWin32Window owner, string title, params InputField[] fields)
        {
            using (var f = new Form())
            {
                f.Text = title;
                f.Font = new Font("Microsoft YaHei UI", 9F);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                // The height allows a 20-pixel margin, one 52-pixel row per field and 52 pixels
                // for the buttons; with 2 fields that is 20 + 104 + 52 = 176.
                f.ClientSize = new Size(360, 20 + fields.Length * 52 + 52);

                var boxes = new TextBox[fields.Length];
                int y = 14;
                for (int i = 0; i < fields.Length; i++)
                {
                    var lb = new Label { Text = fields[i].Label, Left = 16, Top = y, AutoSize = true };
                    var tb = new TextBox { Left = 16, Top = y + 20, Width = 328, Text = fields[i].Default };
                    if (fields[i].Password) tb.UseSystemPasswordChar = true;
                    f.Controls.Add(lb);
                    f.Controls.Add(tb);
                    boxes[i] = tb;
                    y += 52;
                }

                // With a client width of 360, OK starts at 158 and Cancel at 254, which leaves 6
                // pixels between them and 16 at the right edge.
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 90, Top = y + 6, Left = f.ClientSize.Width - 202 };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 90, Top = y + 6, Left = f.ClientSize.Width - 106 };
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                // Closing the window or pressing Escape gives Cancel, and Show then returns null;
                // Enter triggers OK through AcceptButton.
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var res = new string[fields.Length];
                // Texts are read before the using block disposes the form, and each index matches
                // the order of the fields argument.
                for (int i = 0; i < boxes.Length; i++) res[i] = boxes[i].Text;
                return res;
            }
        }
    }
}
