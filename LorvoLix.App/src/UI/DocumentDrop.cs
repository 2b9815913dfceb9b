/*
 * Turns files dropped onto a window into an open or convert callback, or into a refusal message.
 * Attach wires the window's tunnelling drag events: enter and over only show a copy cursor for
 * file drops, and the drop itself passes the data to Handle. Handle looks only at the first
 * dropped path, while HandleConvert takes the first supported path from the whole list. Both build
 * refusals through RefusalFor from the first dropped path.
 */
using LorvoLix.App.Platform;
using LorvoLix.Core.Documents;
using System;
using System.IO;
using System.Windows;

namespace LorvoLix.App.UI
{
    /// <summary>
    /// Drag-and-drop of files onto a reader or converter window. Only the first dropped file is
    /// handed on.
    /// </summary>
    internal static class DocumentDrop
    {
        /// <param name="defer">
        /// Consulted on every event: true means a control closer to the pointer is accepting the
        /// drag, so the window must leave it alone.
        /// </param>
        public static void Attach(Window window, Action<string> open, Action<string> refuse,
                                  Func<DragEventArgs, bool> defer = null)
        {
            // Preview events tunnel from the window down, so the window sees the drag before its
            // controls and defer lets a nearer control claim it. A null defer never defers, since
            // null != true.
            window.AllowDrop = true;
            window.PreviewDragEnter += delegate (object _, DragEventArgs e) { if (defer?.Invoke(e) != true) ShowEffect(e); };
            window.PreviewDragOver  += delegate (object _, DragEventArgs e) { if (defer?.Invoke(e) != true) ShowEffect(e); };
            window.PreviewDrop      += delegate (object _, DragEventArgs e)
            {
                if (defer?.Invoke(e) == true || !e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }
                // Marked handled before the callbacks run, so the drop stops routing to child
                // controls.
                e.Handled = true;
                Handle(e.Data, open, refuse);
            };
        }

        /// <summary>
        /// If the dropped data holds a file, open it when it is openable or refuse it otherwise,
        /// and return true; false when there is no file.
        /// </summary>
        public static bool Handle(IDataObject data, Action<string> open, Action<string> refuse)
        {
            var path = FirstFile(data);
            if (path == null)
            {
                return false;
            }
            // DroppedFiles is given the shell shortcut resolver, so the path passed to open may
            // differ from the dropped one; null leads to a refusal.
            var openable = DroppedFiles.SupportedPath(path, ShellShortcut.Target, DroppedFiles.Openable);
            if (openable != null)
            {
                open(openable);
            }
            else
            {
                refuse(RefusalFor(path));
            }
            return true;
        }

        /// <summary>Conversion menu counterpart: convert the first supported file if there is one.</summary>
        public static bool HandleConvert(IDataObject data, Action<string> convert, Action<string> refuse)
        {
            var files = Files(data);
            if (files is not { Length: > 0 })
            {
                return false;
            }
            // Unlike Handle, every dropped path is tried; the refusal still names the first one.
            var importable = DroppedFiles.FirstSupported(files, ShellShortcut.Target);
            if (importable != null)
            {
                convert(importable);
            }
            else
            {
                refuse(RefusalFor(files[0]));
            }
            return true;
        }

        /// <summary>
        /// The message for a refused drop, naming the extension that was tried; a folder counts
        /// as having none.
        /// </summary>
        private static string RefusalFor(string dropped)
        {
            var resolved = DroppedFiles.Resolve(dropped);
            // Uses the resolved path and, where Followed returns one, its target, so the extension
            // named is that of what was tried; the raw path is used when Resolve gives null.
            var path = resolved != null ? DroppedFiles.Followed(resolved, ShellShortcut.Target) ?? resolved : dropped;
            // A folder yields an empty extension.
            var ext = Directory.Exists(path) ? string.Empty : DocumentImporter.ExtensionOf(path);
            return DocumentImportException.UnsupportedType(ext).Message;
        }

        private static string[] Files(IDataObject data)
        {
            if (!data.GetDataPresent(DataFormats.FileDrop))
            {
                return null;
            }
            // Null when the payload is not a string array, which callers treat the same as no
            // file.
            return data.GetData(DataFormats.FileDrop) as string[];
        }

        private static string FirstFile(IDataObject data)
        {
            var files = Files(data);
            return files is { Length: > 0 } ? files[0] : null;
        }

        internal static void ShowEffect(DragEventArgs e)
        {
            // Copy is offered only for file drops; other data is left unhandled so the default
            // effect applies.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }
}
