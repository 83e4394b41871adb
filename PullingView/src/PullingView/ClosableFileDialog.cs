using System;
using System.Threading;
using System.Windows.Forms;
using Zennorio.Log;
using JetBrains.Annotations;

namespace PullingView
{
    /// <summary>
    /// Wraps a file dialog and checks for stale references before using it.
    /// </summary>
    /// <remarks>
    /// A dialog can be rarely orphaned if it's parent window is closed before the dialog, but
    /// the thread calling <see cref="FileDialog.ShowDialog()"/> belongs to a view model.
    /// </remarks>
    internal class ClosableFileDialog : IDisposable
    {
        private readonly object syncLock = new object();
        private readonly FormWithHandle dummyForm = new FormWithHandle();

        private readonly FileDialog fileDialog;

        private ClosableFileDialog(FileDialog fd)
        {
            fileDialog = fd ?? throw new ArgumentNullException(nameof(fd));
        }

        public void Dispose()
        {
            try
            {
                lock (syncLock)
                {
                    dummyForm.Dispose();
                    fileDialog?.Dispose();
                }
            }
            catch (Exception e)
            {
                FLog.Warn("Failed to dispose ClosableFileDialog!", e);
            }
        }

        /// <summary>
        /// Publishes the wrapper in field so that ForceClose can reach it from another thread, and
        /// clears field afterwards only if it still holds this wrapper.
        /// </summary>
        internal static DialogResult ShowDialogAndDispose(FileDialog dialog,
            ref ClosableFileDialog field,
            [CanBeNull] Form owner,
            out string fileName)
        {
            var dialogWraper = new ClosableFileDialog(dialog);
            try
            {
                // dispose previous dialog, if any
                Interlocked.Exchange(ref field, dialogWraper)?.Dispose();

                // display dialog
                var result = dialogWraper.ShowDialog(owner);

                // return filename or abort result
                lock (dialogWraper.syncLock)
                {
                    // The dummy form is disposed only by ForceClose or Dispose, so in that case
                    // the user's selection is discarded.
                    if (dialogWraper.dummyForm.IsDisposed)
                    {
                        result = DialogResult.Abort;
                        fileName = null;
                        return result;
                    }
                    fileName = dialog.FileName;
                }
                return result;
            }
            finally
            {
                // Only clears the field if no newer dialog has replaced this one.
                Interlocked.CompareExchange(ref field, null, dialogWraper);
                dialogWraper?.Dispose();
            }
        }

        /// <summary>
        /// The dialog is owned by a hidden form placed over the real owner, so closing that hidden
        /// form ends the modal dialog without touching the owner.
        /// </summary>
        private DialogResult ShowDialog([CanBeNull] Form owner)
        {
            lock (syncLock)
            {
                if (dummyForm.IsDisposed)
                    return DialogResult.Abort;

                dummyForm.Owner = owner;
                if(owner != null)
                    dummyForm.Bounds = owner.Bounds;
            }

            // Called outside the lock because it blocks until the dialog closes; holding the lock
            // would block ForceClose.
            return fileDialog.ShowDialog(dummyForm);
        }

        internal static void ForceClose(ref ClosableFileDialog closableDialog)
        {
            try
            {
#pragma warning disable 420,662
                // Compare-exchange of null against null is a volatile read of the shared field.
                var wrapper = Interlocked.CompareExchange(ref closableDialog, null, null);
#pragma warning restore 420,662

                // nothing to close
                if (wrapper == null)
                    return;

                lock (wrapper.syncLock)
                {
                    if (wrapper.dummyForm.IsDisposed)
                        return;

                    wrapper.dummyForm.Close();
                    wrapper.dummyForm.Dispose();
                }
            }
            catch (Exception e)
            {
                FLog.Warn("Failed to force close file dialog!", e);
            }
        }

        /// <summary>
        /// A blank form with a created handle.
        /// </summary>
        /// <remarks>
        /// Needed to make a blank form being owener when passed to
        /// the dialog's ShowDialog() method.
        /// </remarks>
        private class FormWithHandle : Form
        {
            internal FormWithHandle()
            {
                // The handle must exist before the form can act as a dialog owner.
                CreateHandle();
                ShowInTaskbar = false;
            }
        }
    }
}
