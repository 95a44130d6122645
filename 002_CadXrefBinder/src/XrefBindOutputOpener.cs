/*
 * Opens a finished bound drawing for the user. TryOpen refuses while any worker process is
 * running. If AutoCAD is running, it checks that every instance is responsive and shows no dialog
 * or text window, then opens the file through the running instance's COM automation object. An
 * already open document with a matching path is reused. With no AutoCAD running, the file goes to
 * the shell's default program. All COM access is late-bound through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CadXrefBinder
{
    internal static class XrefBindOutputOpener
    {
        /// <summary>
        /// Callback for EnumWindows; returning false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr windowHandle, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr windowHandle, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool IsHungAppWindow(IntPtr windowHandle);

        /// <summary>
        /// Checks run in order: the file exists, no worker is running, then the AutoCAD branch.
        /// Whenever AutoCAD is running the shell is never used, even if the COM open fails.
        /// </summary>
        public static bool TryOpen(string filePath, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                message = "绑定文件不存在";
                return false;
            }

            if (HasRunningWorker())
            {
                message = "参照绑定后台任务仍在运行，暂不打开绑定文件";
                return false;
            }

            // Processes are matched by name without extension. IsAutoCadSafeForOpen checks every
            // instance, but the COM call attaches to whichever instance GetActiveObject returns.
            Process[] cadProcesses = Process.GetProcessesByName("acad");
            if (cadProcesses.Length > 0)
            {
                if (!IsAutoCadSafeForOpen(cadProcesses, out message))
                {
                    return false;
                }

                return TryOpenInRunningAutoCad(filePath, out message);
            }

            try
            {
                // UseShellExecute lets Windows pick the program associated with the file type. The
                // message only confirms that the request was submitted.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory
                });
                message = "已提交打开文件: " + Path.GetFileName(filePath);
                return true;
            }
            catch (Exception ex)
            {
                message = "打开失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Makes the application visible, then either activates a matching open document or calls
        /// Documents.Open with false as the second argument. If Open throws, the collection is
        /// searched again, since the document may have opened anyway. Only if it is still absent is
        /// the error rethrown, with its COM message unwrapped.
        /// </summary>
        private static bool TryOpenInRunningAutoCad(string filePath, out string message)
        {
            message = string.Empty;
            try
            {
                object app = Marshal.GetActiveObject("AutoCAD.Application");
                SetComProperty(app, "Visible", true);
                object documents = GetComProperty(app, "Documents");
                if (documents == null)
                {
                    message = "无法获取 AutoCAD 文档集合";
                    return false;
                }

                object existing = FindOpenDocument(documents, filePath);
                if (existing != null)
                {
                    TryActivate(existing);
                    message = "绑定输出文件已打开: " + Path.GetFileName(filePath);
                    return true;
                }

                object opened;
                try
                {
                    opened = InvokeComMethod(documents, "Open", filePath, false);
                }
                catch (Exception openException)
                {
                    existing = FindOpenDocument(documents, filePath);
                    if (existing != null)
                    {
                        TryActivate(existing);
                        message = "已打开绑定文件: " + Path.GetFileName(filePath);
                        return true;
                    }

                    throw new InvalidOperationException(UnwrapComMessage(openException), openException);
                }

                if (opened != null)
                {
                    TryActivate(opened);
                }

                message = "已打开绑定文件: " + Path.GetFileName(filePath);
                return true;
            }
            catch (Exception ex)
            {
                message = "打开绑定文件失败: " + UnwrapComMessage(ex);
                return false;
            }
        }

        private static object FindOpenDocument(object documents, string filePath)
        {
            // A null Count becomes 0, so the loop is skipped.
            int count = Convert.ToInt32(GetComProperty(documents, "Count") ?? 0);
            for (int i = 0; i < count; i++)
            {
                object doc = null;
                try
                {
                    // Index 0 is tried first. If that call throws, the one-based index i + 1 is
                    // tried; if both fail, the slot is skipped.
                    doc = InvokeComMethod(documents, "Item", i);
                }
                catch
                {
                    try
                    {
                        doc = InvokeComMethod(documents, "Item", i + 1);
                    }
                    catch
                    {
                    }
                }

                if (doc == null)
                {
                    continue;
                }

                // FullName is preferred. Name is the fallback when FullName is blank, and a bare
                // name only matches if it resolves to the same full path against the current
                // directory.
                string fullName = Convert.ToString(GetComProperty(doc, "FullName")) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    fullName = Convert.ToString(GetComProperty(doc, "Name")) ?? string.Empty;
                }

                if (SamePath(fullName, filePath))
                {
                    return doc;
                }
            }

            return null;
        }

        /// <summary>
        /// An activation failure is ignored; the callers still report the file as open.
        /// </summary>
        private static void TryActivate(object document)
        {
            try
            {
                InvokeComMethod(document, "Activate");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any instance that is not responding, has a hung main window, or shows a likely modal
        /// window blocks the open. An exception while inspecting a process, for example because it
        /// exited, is also treated as blocking.
        /// </summary>
        private static bool IsAutoCadSafeForOpen(Process[] cadProcesses, out string message)
        {
            message = string.Empty;
            foreach (Process process in cadProcesses)
            {
                try
                {
                    if (!process.Responding || (process.MainWindowHandle != IntPtr.Zero && IsHungAppWindow(process.MainWindowHandle)))
                    {
                        message = "检测到 AutoCAD 当前无响应，暂不打开绑定文件";
                        return false;
                    }

                    if (HasLikelyModalDialog(process.Id))
                    {
                        message = "检测到 AutoCAD 可能有对话框或命令窗口，暂不打开绑定文件";
                        return false;
                    }
                }
                catch
                {
                    message = "无法确认 AutoCAD 当前是否空闲，暂不打开绑定文件";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A process with any of these names counts as a running job.
        /// </summary>
        private static bool HasRunningWorker()
        {
            return Process.GetProcessesByName("CadXrefBindJobWorker").Any()
                || Process.GetProcessesByName("CxbWorker").Any()
                || Process.GetProcessesByName("CxbCvt").Any();
        }

        /// <summary>
        /// Enumerates all top-level windows and keeps only the visible ones owned by the given
        /// process. A window matches if it has the standard dialog class #32770 or a title
        /// containing one of the listed Chinese or English phrases. The first match stops the
        /// enumeration. The callback runs synchronously, so found is set before EnumWindows
        /// returns.
        /// </summary>
        private static bool HasLikelyModalDialog(int processId)
        {
            bool found = false;
            EnumWindows((windowHandle, parameter) =>
            {
                int ownerProcess;
                GetWindowThreadProcessId(windowHandle, out ownerProcess);
                if (ownerProcess != processId || !IsWindowVisible(windowHandle))
                {
                    return true;
                }

                string className = GetClassName(windowHandle);
                string title = GetWindowTitle(windowHandle);
                if (className.Equals("#32770", StringComparison.OrdinalIgnoreCase)
                    || title.IndexOf("文本窗口", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("Text Window", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("选择文件", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = true;
                    return false;
                }

                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Late-bound property get. COM errors arrive wrapped in TargetInvocationException, which
        /// UnwrapComMessage strips off.
        /// </summary>
        private static object GetComProperty(object target, string name)
        {
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
        }

        private static void SetComProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object InvokeComMethod(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>
        /// A blank input on either side never matches. Both paths are made absolute, stripped of
        /// trailing separators and compared case-insensitively; for example, c:\Out\A.DWG matches
        /// C:\out\a.dwg. If normalizing throws, the strings are compared as they stand at that
        /// point.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                left = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                right = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Peels off reflection wrappers down to the innermost wrapped exception, so the message
        /// shows the COM error text.
        /// </summary>
        private static string UnwrapComMessage(Exception ex)
        {
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex.Message;
        }

        /// <summary>
        /// A title longer than the buffer is truncated, which can only affect the substring checks
        /// in HasLikelyModalDialog.
        /// </summary>
        private static string GetWindowTitle(IntPtr windowHandle)
        {
            var builder = new StringBuilder(512);
            GetWindowText(windowHandle, builder, builder.Capacity);
            return builder.ToString();
        }

        private static string GetClassName(IntPtr windowHandle)
        {
            var builder = new StringBuilder(256);
            GetClassName(windowHandle, builder, builder.Capacity);
            return builder.ToString();
        }
    }
}
