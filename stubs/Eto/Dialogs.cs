// Stand-in of Eto.Forms over Windows Forms for running the plug-in on Mono.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Swf = System.Windows.Forms;

namespace Eto.Forms
{
    /// <summary>
    /// Only OK and YesNo exist here, while Eto's MessageBoxButtons also has OKCancel and
    /// YesNoCancel; likewise MessageBoxType here lacks Eto's Warning and Error.
    /// </summary>
    public enum MessageBoxButtons
    {
        OK,
        YesNo
    }

    public enum MessageBoxType
    {
        Information,
        Question
    }

    public enum MessageBoxDefaultButton
    {
        Default,
        No
    }

    public enum DialogResult
    {
        None,
        Ok,
        Cancel,
        Yes,
        No
    }

    public class Dialog<T> : Window
    {
        private T _result;

        public T ShowModal(Window owner)
        {
            EnsureSyncContext();
            _result = default;
            Form.ShowDialog(owner != null && owner.Form.Visible ? owner.Form : null);
            return _result;
        }

        public Task<T> ShowModalAsync(Window owner)
        {
            EnsureSyncContext();
            var source = new TaskCompletionSource<T>();
            SynchronizationContext.Current.Post(_ => source.TrySetResult(ShowModal(owner)), null);
            return source.Task;
        }

        public void Close(T result)
        {
            _result = result;
            Form.Close();
        }
    }

    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption)
        {
            return Show(parent, text, caption, MessageBoxButtons.OK, MessageBoxType.Information, MessageBoxDefaultButton.Default);
        }

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton)
        {
            var owner = parent?.ControlObject.FindForm();
            var result = Swf.MessageBox.Show(
                owner,
                text,
                caption,
                buttons == MessageBoxButtons.YesNo ? Swf.MessageBoxButtons.YesNo : Swf.MessageBoxButtons.OK,
                type == MessageBoxType.Question ? Swf.MessageBoxIcon.Question : Swf.MessageBoxIcon.Information,
                buttons == MessageBoxButtons.YesNo && defaultButton == MessageBoxDefaultButton.No ? Swf.MessageBoxDefaultButton.Button2 : Swf.MessageBoxDefaultButton.Button1);

            // Mono captures the mouse for a pressed control only after its focus change (which may have opened this box) returns.
            SynchronizationContext.Current?.Post(_ => ReleaseCapture(owner), null);
            return FileFilter.Map(result);
        }

        private static void ReleaseCapture(Swf.Control control)
        {
            if (control != null)
            {
                control.Capture = false;
                foreach (Swf.Control child in control.Controls)
                {
                    ReleaseCapture(child);
                }
            }
        }
    }

    /// <summary>
    /// Keeps only an internal pattern string built from the name and extensions, without the Name
    /// and Extensions properties that Eto's FileFilter exposes.
    /// </summary>
    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions)
        {
            Pattern = name + "|" + string.Join(";", extensions.Select(x => "*" + x));
        }

        internal string Pattern { get; }

        internal static DialogResult Map(Swf.DialogResult result)
        {
            switch (result)
            {
                case Swf.DialogResult.OK:
                    return DialogResult.Ok;
                case Swf.DialogResult.Yes:
                    return DialogResult.Yes;
                case Swf.DialogResult.No:
                    return DialogResult.No;
                case Swf.DialogResult.Cancel:
                    return DialogResult.Cancel;
                default:
                    return DialogResult.None;
            }
        }
    }

    public abstract class FileDialog
    {
        private readonly Swf.FileDialog _dialog;

        internal FileDialog(Swf.FileDialog dialog)
        {
            _dialog = dialog;
        }

        public string Title { get; set; }

        public string FileName
        {
            get => _dialog.FileName;
            set => _dialog.FileName = value;
        }

        public List<FileFilter> Filters { get; } = new List<FileFilter>();

        public DialogResult ShowDialog(Control parent)
        {
            _dialog.Title = Title;
            _dialog.Filter = string.Join("|", Filters.Select(x => x.Pattern));
            return FileFilter.Map(_dialog.ShowDialog(parent?.ControlObject.FindForm()));
        }
    }

    public class OpenFileDialog : FileDialog
    {
        public OpenFileDialog()
            : base(new Swf.OpenFileDialog())
        {
        }
    }

    public class SaveFileDialog : FileDialog
    {
        public SaveFileDialog()
            : base(new Swf.SaveFileDialog())
        {
        }
    }
}
