using System;
using System.Collections.Generic;
using System.Text;
using Zenvitor.WinAPI;
using Zenvitor.WinAPI.Enums;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// Enumerates windows and can be extended by overriding OnWindowEnum
    /// </summary>
    public class WindowsEnumerator
    {
        // 记录所有窗口
        private List<WindowDetails> items;

        /// <summary>
        /// Gets the windows.
        /// </summary>
        /// <value>The items.</value>
        public List<WindowDetails> Items
        {
            get { return items; }
        }

        public WindowsEnumerator GetWindows()
        {
            GetWindows(IntPtr.Zero, null);
            return this;
        }

        public WindowsEnumerator GetWindows(WindowDetails parent)
        {
            if (parent != null)
            {
                GetWindows(parent.Handle, null);
            }
            else
            {
                GetWindows(IntPtr.Zero, null);
            }
            return this;
        }

        /// <summary>
        /// Get the Child windows of a supplied hWnd, can also produce a normalized "Text" as the parent of the window was passed
        /// </summary>
        /// <param name="hWndParent">IntPtr with the parent window handle, or IntPtr.Zero to retrieve all</param>
        /// <param name="classname">The classname to filter on, or null</param>
        /// <returns>A list with the windows</returns>
        public WindowsEnumerator GetWindows(IntPtr hWndParent, string classname)
        {
            // This must be assigned before EnumChildWindows, because the OnWindowEnum callback
            // appends to items.
            items = new List<WindowDetails>();

            List<WindowDetails> allItems = new List<WindowDetails>();
            // With IntPtr.Zero as the parent, Win32 enumerates the top-level windows.
            User32.EnumChildWindows(hWndParent, WindowEnum, 0);

            bool hasParameters = hWndParent != IntPtr.Zero;
            string hwndparent_text = null;
            if (hasParameters)
            {
                // Titles longer than the 260-character buffer are truncated.
                StringBuilder title = new StringBuilder(260, 260);
                User32.GetWindowText(hWndParent, title, title.Capacity);
                hwndparent_text = title.ToString();
            }

            foreach (WindowDetails window in items)
            {
                // When a parent is given, every child's Text is overwritten with the parent's
                // title rather than its own.
                if (hasParameters)
                {
                    window.Text = hwndparent_text;
                    window.ParentHandle = hWndParent;
                }
                // The class-name match is exact and case-sensitive.
                if (classname == null || window.ClassName.Equals(classname))
                {
                    if (!WindowDetails.IsIgnoredWindow(window))
                    {
                        allItems.Add(window);
                    }
                }
            }
            // After this, Items holds only the filtered, non-ignored windows.
            items = allItems;
            return this;
        }

        // We can do all the things in the Enum, but we want to stay flexible!
        private int WindowEnum(IntPtr hWnd, int lParam)
        {
            // Win32 treats 1 as continue and 0 as stop.
            if (OnWindowEnum(hWnd))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Called with the found hWnd
        /// </summary>
        /// <param name="hWnd">IntPtr</param>
        /// <returns>bool true to continue, false to stop</returns>
        protected virtual bool OnWindowEnum(IntPtr hWnd)
        {
            // Ignored handles are skipped here. Returning true keeps the enumeration running over
            // all remaining windows.
            if (!WindowDetails.IsIgnoredHandle(hWnd))
            {
                items.Add(new WindowDetails(hWnd));
            }
            return true;
        }

    }

}
