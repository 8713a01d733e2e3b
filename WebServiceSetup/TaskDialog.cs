/*
 * Shows Windows Task Dialogs through comctl32's TaskDialogIndirect, and falls back to a plain
 * user32 MessageBox when that entry point cannot be found. The static helpers build a TaskDialog
 * instance with an icon and texts, then call the instance Show. Show copies the public fields into
 * a marshalled TASKDIALOGCONFIG, parents it to the thread's active window and returns the
 * verification checkbox state. The nested native class holds the structures, flags, icon ids,
 * message numbers and callback delegate that describe the unmanaged layout. GetDescription turns
 * an exception into a multi-line report of its type, error codes, trimmed stack frames and inner
 * exceptions, which the exception overload of Show uses as the expanded text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WebServiceSetup
{
    /// <summary>
    /// Holds the texts and icon for one dialog in public fields; Show reads them afresh on every
    /// call and keeps no other state between calls.
    /// </summary>
    internal class TaskDialog
    {
        /// <summary>
        /// Wrapper for unmanaged, native code calls.
        /// Contains the interface to the Win32 API for the Task Dialog.
        /// </summary>
        internal static class TaskDialogNativeMethods 
        {
            // Constants
            internal const int TASKDIALOG_IDEALWIDTH = 0;
            internal const int TASKDIALOG_BUTTON_SHIELD_ICON = 1;
            /// <summary>
            /// Base value 0x0400 (1024) that each TDM_ message number below adds its offset to.
            /// </summary>
            internal const int WM_USER = 0x0400;

            internal const int NO_DEFAULT_BUTTON_SPECIFIED = 0;

            /// <summary>
            /// With PreserveSig false the HRESULT is not handed back; a failing code is raised as
            /// an exception instead, so the method is void and the three results arrive through out
            /// parameters.
            /// </summary>
            [DllImport("comctl32.dll", CharSet = CharSet.Auto, SetLastError = true, PreserveSig = false,
                EntryPoint = "TaskDialogIndirect")]
            internal static extern void TaskDialogIndirect([In] TASKDIALOGCONFIG pTaskConfig,
                out int pnButton, out int pnRadioButton,
                out bool pVerificationFlagChecked);


            /// <summary>
            /// A class rather than a struct, so the marshaller passes it by reference as the
            /// pointer the native call expects; fields must keep this order because Sequential
            /// layout maps them one by one onto the native structure, with Pack 4 setting
            /// alignment.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
            internal class TASKDIALOGCONFIG
            {
                /// <summary>
                /// Must hold the marshalled size of this object; Show fills it from Marshal.SizeOf
                /// before the call.
                /// </summary>
                internal uint cbSize;
                internal IntPtr hwndParent;
                internal IntPtr hInstance;
                /// <summary>
                /// TASKDIALOG_FLAGS
                /// </summary>
                internal TASKDIALOG_FLAGS dwFlags;

                /// <summary>
                /// TASKDIALOG_COMMON_BUTTON
                /// </summary>
                internal TASKDIALOG_COMMON_BUTTON_FLAGS dwCommonButtons;

                /// <summary>
                /// Each LPWStr field is marshalled as a pointer to a UTF-16 string, and a null
                /// field becomes a null pointer.
                /// </summary>
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszWindowTitle;

                /// <summary>
                /// Pointer-wide union holding either an icon handle or a resource id; without
                /// TDF_USE_HICON_MAIN the native side reads it as an id.
                /// </summary>
                internal TASKDIALOGCONFIG_ICON_UNION MainIcon;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszMainInstruction;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszContent;
                /// <summary>
                /// Count and pointer for an array of TASKDIALOG_BUTTON entries; Show leaves both at
                /// zero.
                /// </summary>
                internal uint cButtons;
                internal IntPtr pButtons;
                internal int nDefaultButton;
                internal uint cRadioButtons;
                internal IntPtr pRadioButtons;
                internal int nDefaultRadioButton;

                /// <summary>
                /// Show fills this only for non-empty verification text, so otherwise a null
                /// pointer reaches native code and no checkbox is drawn.
                /// </summary>
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszVerificationText;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszExpandedInformation;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszExpandedControlText;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszCollapsedControlText;

                internal TASKDIALOGCONFIG_ICON_UNION FooterIcon;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszFooter;
                /// <summary>
                /// PFTASKDIALOGCALLBACK
                /// </summary>
                internal PFTASKDIALOGCALLBACK pfCallback;
                internal IntPtr lpCallbackData;
                /// <summary>
                /// Zero lets the dialog choose its own width, the same value as
                /// TASKDIALOG_IDEALWIDTH.
                /// </summary>
                internal uint cxWidth;
            }

            /// <summary>
            /// Native layout of one custom button: the id reported when it is clicked and a pointer
            /// to its label.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
            internal struct TASKDIALOG_BUTTON
            {
                internal int nButtonID;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string pszButtonText;

                public TASKDIALOG_BUTTON(int n, string txt)
                {
                    this.nButtonID = n;
                    this.pszButtonText = txt;
                }
            }

            /// <summary>
            /// Same parameter shape as the TaskDialogIndirect import, for binding that function
            /// through a delegate.
            /// </summary>
            internal delegate int TDIDelegate([In] TASKDIALOGCONFIG pTaskConfig,
                out int pnButton, out int pnRadioButton,
                out bool pVerificationFlagChecked);

            /// <summary>
            /// Bits combined with | into dwFlags; Show sets TDF_ENABLE_HYPERLINKS and
            /// TDF_VERIFICATION_FLAG_CHECKED, so a verification checkbox starts out checked.
            /// </summary>
            [Flags]
            internal enum TASKDIALOG_FLAGS
            {
                NONE = 0x000000000,
                TDF_ENABLE_HYPERLINKS = 0x0000001,
                TDF_USE_HICON_MAIN = 0x0000002,
                TDF_USE_HICON_FOOTER = 0x0000004,
                TDF_ALLOW_DIALOG_CANCELLATION = 0x0000008,
                TDF_USE_COMMAND_LINKS = 0x0000010,
                TDF_USE_COMMAND_LINKS_NO_ICON = 0x0000020,
                TDF_EXPAND_FOOTER_AREA = 0x0000040,
                TDF_EXPANDED_BY_DEFAULT = 0x0000080,
                TDF_VERIFICATION_FLAG_CHECKED = 0x0000100,
                TDF_SHOW_PROGRESS_BAR = 0x0000200,
                TDF_SHOW_MARQUEE_PROGRESS_BAR = 0x0000400,
                TDF_CALLBACK_TIMER = 0x0000800,
                TDF_POSITION_RELATIVE_TO_WINDOW = 0x0001000,
                TDF_RTL_LAYOUT = 0x0002000,
                TDF_NO_DEFAULT_RADIO_BUTTON = 0x0004000
            }


            internal enum TASKDIALOG_ICON_ELEMENT
            {
                TDIE_ICON_MAIN                  = 0,
                TDIE_ICON_FOOTER                = 1
            }

            /// <summary>
            /// Stock icon ids are small negative numbers cast to ushort: -2 becomes 65534 and -4
            /// becomes 65532, values the native side reads as resource ordinals.
            /// </summary>
            internal enum TD_ICON
            {
                TD_WARNING_ICON                 = unchecked((ushort)(-1)), // ushort.MaxValue
                TD_ERROR_ICON                   = unchecked((ushort)(-2)),
                TD_INFORMATION_ICON             = unchecked((ushort)(-3)),
                TD_SHIELD_ICON                  = unchecked((ushort)(-4))
            }

            [Flags]
            internal enum TASKDIALOG_COMMON_BUTTON_FLAGS : int
            {
                TDCBF_OK_BUTTON                 = 0x0001,
                TDCBF_YES_BUTTON                = 0x0002,
                TDCBF_NO_BUTTON                 = 0x0004,
                TDCBF_CANCEL_BUTTON             = 0x0008,
                TDCBF_RETRY_BUTTON              = 0x0010,
                TDCBF_CLOSE_BUTTON              = 0x0020
            }

            /// <summary>
            /// Values TaskDialogIndirect writes to pnButton when a common button closes the dialog.
            /// </summary>
            internal enum TASKDIALOG_COMMON_BUTTON_RETURN_ID
            {
                IDOK                    = 1,
                IDCANCEL                = 2,
                IDABORT                 = 3,
                IDRETRY                 = 4,
                IDIGNORE                = 5,
                IDYES                   = 6,
                IDNO                    = 7,
                IDCLOSE                 = 8
            }

            /// <summary>
            /// Element selectors sent as wParam with the text-setting messages; with no explicit
            /// values they run 0 to 3 in declaration order.
            /// </summary>
            internal enum TASKDIALOG_ELEMENTS
            {
                TDE_CONTENT,
                TDE_EXPANDED_INFORMATION,
                TDE_FOOTER,
                TDE_MAIN_INSTRUCTION
            }

            /// <summary>
            /// Codes the dialog passes as msg to PFTASKDIALOGCALLBACK.
            /// </summary>
            internal enum TASKDIALOG_NOTIFICATIONS
            {
                TDN_CREATED                       = 0,
                TDN_NAVIGATED                     = 1,
                TDN_BUTTON_CLICKED                = 2, // wParam = button
                TDN_HYPERLINK_CLICKED             = 3,
                TDN_TIMER                         = 4, // wParam = milliseconds since dialog created or timer reset
                TDN_DESTROYED                     = 5,
                TDN_RADIO_BUTTON_CLICKED          = 6, // wParam = button
                TDN_DIALOG_CONSTRUCTED            = 7,
                TDN_VERIFICATION_CLICKED          = 8, // wParam = 1 if checkbox checked, 0 if not, lParam is unused and always 0
                TDN_HELP                          = 9,
                TDN_EXPANDO_BUTTON_CLICKED        = 10 // wParam = 0 (dialog is now collapsed), wParam != 0 (dialog is now expanded)
            }

            /// <summary>
            /// Messages sent to the open dialog window, each WM_USER plus an offset;
            /// TDM_NAVIGATE_PAGE, for example, is 1024 + 101 = 1125.
            /// </summary>
            internal enum TASKDIALOG_MESSAGES
            {
                TDM_NAVIGATE_PAGE                       = WM_USER + 101,
                TDM_CLICK_BUTTON                        = WM_USER + 102, // wParam = button
                TDM_SET_MARQUEE_PROGRESS_BAR            = WM_USER + 103, // wParam = 0 (nonMarque) wParam != 0 (Marquee)
                TDM_SET_PROGRESS_BAR_STATE              = WM_USER + 104, // wParam = new progress state
                TDM_SET_PROGRESS_BAR_RANGE              = WM_USER + 105, // lParam = MAKELPARAM(nMinRange, nMaxRange)
                TDM_SET_PROGRESS_BAR_POS                = WM_USER + 106, // wParam = new position
                TDM_SET_PROGRESS_BAR_MARQUEE            = WM_USER + 107, // wParam = 0 (stop marquee), wParam != 0 (start marquee), lparam = speed (milliseconds between repaints)
                TDM_SET_ELEMENT_TEXT                    = WM_USER + 108, // wParam = element (TASKDIALOG_ELEMENTS), lParam = new element text (LPCWSTR)
                TDM_CLICK_RADIO_BUTTON                  = WM_USER + 110, // wParam = radio button
                TDM_ENABLE_BUTTON                       = WM_USER + 111, // lParam = 0 (disable), lParam != 0 (enable), wParam = button
                TDM_ENABLE_RADIO_BUTTON                 = WM_USER + 112, // lParam = 0 (disable), lParam != 0 (enable), wParam = radio button
                TDM_CLICK_VERIFICATION                  = WM_USER + 113, // wParam = 0 (unchecked), 1 (checked), lParam = 1 (set key focus)
                TDM_UPDATE_ELEMENT_TEXT                 = WM_USER + 114, // wParam = element (TASKDIALOG_ELEMENTS), lParam = new element text (LPCWSTR)
                TDM_SET_BUTTON_ELEVATION_REQUIRED_STATE = WM_USER + 115, // wParam = button, lParam = 0 (elevation not required), lParam != 0 (elevation required)
                TDM_UPDATE_ICON                         = WM_USER + 116  // wParam = icon element (TASKDIALOG_ICON_ELEMENTS), lParam = new icon (hIcon if TDF_USE_HICON_* was set, PCWSTR otherwise)
            }

            /// <summary>
            /// Progress bar states sent as wParam with TDM_SET_PROGRESS_BAR_STATE.
            /// </summary>
            internal enum PBST
            {
                PBST_NORMAL = 0x0001,
                PBST_ERROR = 0x0002,
                PBST_PAUSED = 0x0003
            }



            /// <summary>
            /// All three fields share offset 0, and spacer makes the union as wide as a pointer, 4
            /// bytes in a 32-bit process and 8 in a 64-bit one, so later TASKDIALOGCONFIG fields
            /// land where native code expects them.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
            internal struct TASKDIALOGCONFIG_ICON_UNION
            {
                [FieldOffset(0)]
                internal int hMainIcon;
                [FieldOffset(0)]
                internal int pszIcon;
                [FieldOffset(0)]
                internal IntPtr spacer; //Size-based padding to ensure correct layout on 64-bit

                /// <summary>
                /// Writes in this order because the fields overlap: spacer first zeroes every byte,
                /// then hMainIcon sets the low 4 bytes last. For ICON.ERROR, i is 65534, giving
                /// 0x000000000000FFFE in a 64-bit process; writing spacer last would wipe i.
                /// </summary>
                internal TASKDIALOGCONFIG_ICON_UNION(int i) : this()
                {
                    spacer = IntPtr.Zero;
                    pszIcon = 0;
                    hMainIcon = i;
                }
            }

            /// <summary>
            /// Callback signature: the dialog's window handle, a TASKDIALOG_NOTIFICATIONS code, its
            /// two parameters and the lpCallbackData value.
            /// </summary>
            internal delegate int PFTASKDIALOGCALLBACK(IntPtr hwnd,
                uint msg, IntPtr wParam, IntPtr lParam, IntPtr lpRefData);
        }

        /// <summary>
        /// Standard icons that the Task Dialog can display.
        /// </summary>
        public enum ICON
        {
            /// <summary>
            /// No icon. By default, main header is blue and footer
            /// is gray.
            /// </summary>
            NONE = 0,
            /// <summary>
            /// Warning icon.  Main header is blue by default.
            /// </summary>
            WARNING = unchecked((ushort)(-1)), // TD_WARNING_ICON
            /// <summary>
            /// Error icon.  Main header is blue by default.
            /// </summary>
            ERROR = unchecked((ushort)(-2)), // TD_ERROR_ICON
            /// <summary>
            /// Information icon.  Main header is blue by default.
            /// </summary>
            INFORMATION = unchecked((ushort)(-3)), // TD_INFORMATION_ICON,
            /// <summary>
            /// Shield icon.  Intended to indicate the need for elevated
            /// permissions.  Main header remains white by default.
            /// </summary>
            SHIELD = unchecked((ushort)(-4)) // TD_SHIELD_ICON
        }

        /// <summary>
        /// Empty strings reach native code as empty strings, not null pointers; only
        /// VerificationText is dropped when empty.
        /// </summary>
        public ICON MainIcon = ICON.NONE;
        public string MainInstruction = "";
        public string Content = "";
        public string ExpandedInformation = "";
        public string Footer = "";
        public string WindowTitle = "";
        public string VerificationText = "";
        /// <summary>
        /// Set only by ShowError's initializer; when null, pfCallback is null and the dialog
        /// invokes no callback.
        /// </summary>
        private TaskDialogNativeMethods.PFTASKDIALOGCALLBACK Callback;

        [DllImport("comctl32.dll", CharSet = CharSet.Auto, SetLastError = true, PreserveSig = false,
            EntryPoint = "TaskDialogIndirect")]
        private static extern void TaskDialogIndirect(TaskDialogNativeMethods.TASKDIALOGCONFIG pTaskConfig,
            out int pnButton, out int pnRadioButton, out bool pVerificationFlagChecked);

        /// <summary>
        /// Overload taking raw pointers for the three results, so a caller can pass IntPtr.Zero for
        /// any it does not need.
        /// </summary>
        [DllImport("comctl32.dll", CharSet = CharSet.Auto, SetLastError = true, PreserveSig = false,
            EntryPoint = "TaskDialogIndirect")]
        private static extern void TaskDialogIndirect(TaskDialogNativeMethods.TASKDIALOGCONFIG pTaskConfig,
            IntPtr pnButton, IntPtr pnRadioButton, IntPtr pVerificationFlagChecked);

        /// <summary>
        /// Fallback display; the type argument carries MB_ icon flags chosen in Show.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBox")]
        static extern int MessageBox([In] IntPtr hWnd, [In, MarshalAs(UnmanagedType.LPTStr)] string text, [In, MarshalAs(UnmanagedType.LPTStr)] string caption, [In] uint type);

        /// <summary>
        /// Returns the active window attached to the calling thread's message queue, or zero when
        /// there is none; used as owner of each dialog.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Constructs an instance of the wrapper class and invokes the 
        /// underlying Win32 native API method for the Task Dialog.  
        /// </summary>

        public static void Show(string mainInstruction, string content = "", string title = "", string footer = "")
        {
            // Information icon and no expanded text; the checkbox result Show returns is ignored.
            var o = new TaskDialog()
            {
                MainInstruction = mainInstruction,
                MainIcon = ICON.INFORMATION,
                Content = content,
                WindowTitle = title,
                Footer = footer
            };

            o.Show();

        }

        public static bool ShowWithCheckBox(string mainInstruction, string content = "", string title = "", string verificationText = "")
        {

            var o = new TaskDialog()
            {
                MainInstruction = mainInstruction,
                MainIcon = ICON.INFORMATION,
                Content = content,
                WindowTitle = title,
                VerificationText = verificationText
            };
            // Returns the checkbox state at close; because Show sets
            // TDF_VERIFICATION_FLAG_CHECKED, leaving the box untouched yields true.
            return o.Show();
        }

        /// <summary>
        /// The one helper that sets Callback and ExpandedInformation, the latter shown in the
        /// collapsible section.
        /// </summary>
        public static void ShowError(string mainInstruction, string content = "", string expandedInformation = "", string title = "", string footer = "", TaskDialogNativeMethods.PFTASKDIALOGCALLBACK callback = null)
        {

            var o = new TaskDialog()
            {
                MainInstruction = mainInstruction,
                MainIcon = ICON.ERROR,
                Content = content,
                ExpandedInformation = expandedInformation,
                WindowTitle = title,
                Footer = footer,
                Callback = callback
            };

            o.Show();
        }

        /// <summary>
        /// Content is the exception message, expanded text is the GetDescription report, and the
        /// window title is fixed.
        /// </summary>
        public static void Show(string mainInstruction, Exception exception)
        {
            try
            {
                ShowError(mainInstruction, exception.Message, GetDescription(exception), "Pyramid Web Service Setup");
            }
            catch (Exception ex)
            {
                // Reached when building or showing the dialog throws; the message box then shows
                // the full ToString of both the original and the new exception, so neither is
                // lost.
                MessageBox(GetActiveWindow(), "Ett fel inträffade.\n" + exception.ToString() + "\n\nNär detta fel behandlades inträffade ett nytt fel:\n" + ex.ToString(), "Pyramid Web Service Setup (TaskDialog.cs)", 0);
            }
        }

        /// <summary>
        /// Returns the verification checkbox state, or false when the MessageBox fallback runs.
        /// </summary>
        public bool Show()
        {

            TaskDialogNativeMethods.TASKDIALOGCONFIG task =
                new TaskDialogNativeMethods.TASKDIALOGCONFIG();
            // Uses the marshalled size, which changes with pointer width, so it is computed at run
            // time rather than fixed.
            task.cbSize = (uint)Marshal.SizeOf(task);
            task.dwFlags =
                TaskDialogNativeMethods.TASKDIALOG_FLAGS.TDF_ENABLE_HYPERLINKS |
                TaskDialogNativeMethods.TASKDIALOG_FLAGS.TDF_VERIFICATION_FLAG_CHECKED;
            task.pszMainInstruction = this.MainInstruction;
            // Casts ICON to its number, 0 for NONE or 65532 to 65535 for the stock icons, read as
            // a resource id because TDF_USE_HICON_MAIN is not set.
            task.MainIcon = new TaskDialogNativeMethods.TASKDIALOGCONFIG_ICON_UNION((int)this.MainIcon);
            task.pszContent = this.Content;
            task.pszExpandedInformation =
                this.ExpandedInformation;
            task.pszFooter = this.Footer;
            task.pszWindowTitle = this.WindowTitle;
            if (!String.IsNullOrEmpty(
                this.VerificationText))
            {
                task.pszVerificationText = this.VerificationText;
            }
            // Read once and reused as the MessageBox owner in the fallback path.
            task.hwndParent = GetActiveWindow();
            task.pfCallback = Callback;

            int button;
            int radioButton;
            // Initialised because the out assignment never happens when the call throws, yet the
            // fallback still returns this value.
            bool verificationFlagChecked = false;

            try
            {
                // Blocks until the user closes the dialog; exceptions other than
                // EntryPointNotFoundException pass to the caller.
                TaskDialogIndirect(task, out button, out radioButton,
                    out verificationFlagChecked);
            }
            catch (EntryPointNotFoundException)
            {
                // Reached when the loaded comctl32 has no TaskDialogIndirect export; maps icons to
                // MB_ICONERROR (0x10), MB_ICONWARNING (0x30) and MB_ICONINFORMATION (0x40).
                Dictionary<ICON, uint> icons = new Dictionary<ICON, uint>() {
                    { ICON.ERROR, 0x00000010 },
                    { ICON.WARNING, 0x00000030 },
                    { ICON.INFORMATION, 0x00000040 }
                };

                uint iconValue = 0;
                // SHIELD and NONE have no entry, so TryGetValue leaves 0 and the box shows no
                // icon.
                icons.TryGetValue(MainIcon, out iconValue);

                // Joins all texts with blank lines, so empty parts still leave their line breaks;
                // there is no counterpart for the verification checkbox.
                MessageBox(task.hwndParent,
                    MainInstruction + "\n\n\n" + Content + "\n\n" + ExpandedInformation + "\n\n" + Footer, WindowTitle, iconValue);
            }

            return verificationFlagChecked;
        }

        /// <summary>
        /// Takes dynamic so properties such as NativeErrorCode or FileName bind at run time on
        /// whatever exception type arrives.
        /// </summary>
        public static string GetDescription(dynamic ex)
        {
            string s = ex.GetType().Name + "\n";

            // Matches the exact type name, so derived types such as ArgumentNullException get no
            // extra line.
            switch ((string)ex.GetType().Name)
            {
                case "Win32Exception":
                    // Writes the code as lowercase hex then decimal, so 5 appears as 0x5 (5).
                    s += "NativeErrorCode: 0x" + ex.NativeErrorCode.ToString("x") + " (" + ex.NativeErrorCode + ")\n";
                    break;
                case "COMException":
                    s += "ErrorCode: 0x" + ex.ErrorCode.ToString("x") + " (" + ex.ErrorCode + ")\n";
                    break;
                case "SEHException":
                    s += "ErrorCode: 0x" + ex.ErrorCode.ToString("x") + " (" + ex.ErrorCode + ")\n";
                    // Marshal.GetExceptionCode gives the code of the exception currently being
                    // handled on this thread, added as a second line.
                    int nativeError = System.Runtime.InteropServices.Marshal.GetExceptionCode();
                    s += "ExceptionCode: 0x" + nativeError.ToString("x") + " (" + nativeError + ")\n";
                    break;
                case "FileNotFoundException":
                case "FileLoadException":
                    s += "FileName: " + ex.FileName + "\nFusionLog: " + ex.FusionLog + "\n";
                    break;
                case "ArgumentException":
                    s += "ParamName: " + ex.ParamName + "\n";
                    break;
            }

            s += "\n";

            // true asks for file names and line numbers, which appear only when symbol files are
            // available.
            var frames = new System.Diagnostics.StackTrace(ex, true);

            for (int i = 0; i < frames.FrameCount; i++)
            {
                var fr = frames.GetFrame(i);
                // Stops at the first frame outside this assembly that follows one inside it, while
                // foreign frames before this assembly's first frame are kept. For frames
                // framework, app, app, framework, framework the loop prints indices 0 to 2 and
                // breaks at 3.
                if (fr.GetMethod().Module.Assembly != System.Reflection.Assembly.GetExecutingAssembly() && i > 0 && frames.GetFrame(i - 1).GetMethod().Module.Assembly == System.Reflection.Assembly.GetExecutingAssembly())
                    break;
                s += fr.GetMethod().Name;
                if (fr.GetFileName() != null)
                {
                    string file = System.IO.Path.GetFileName(fr.GetFileName());
                    // Appends only the file name without directories plus the line number, for
                    // example " (TaskDialog.cs:378)".
                    s += string.Format(" ({1}:{2})", fr.GetMethod().Name, file, fr.GetFileLineNumber());
                }
                s += "\n";
            }

            if (ex.InnerException != null)
            {
                // Recurses, so each inner exception adds its message and its own full report, one
                // nested section per level of the chain.
                s += "\nInre undantag:\n" + ex.InnerException.Message + "\n\n" + GetDescription(ex.InnerException);
            }

            return s;
        }
    }
}
