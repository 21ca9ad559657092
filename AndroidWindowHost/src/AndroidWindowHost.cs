/*
 * Finds one visible top-level window with a fixed title and checks that its process runs the
 * expected executable from a set install folder. It then reparents that window into a host window
 * whose handle and process id come in as arguments. After attaching, it prints ATTACHED and reads
 * standard input line by line. "hide" hides the embedded window, four integers move and resize it
 * scaled by the host's DPI, and "detach" or end of input stops. On exit, the saved parent, style
 * and rectangle are restored if embedding succeeded, and any error message goes to standard error
 * with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class AndroidWindowHost
{
    [DllImport("user32.dll", EntryPoint = "EnumWindows")] private static extern bool EnumWindows(EnumProc f, IntPtr p);
    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder t, int n);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "GetParent")] private static extern IntPtr GetParent(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError=true)] private static extern IntPtr SetParent(IntPtr h, IntPtr parent);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError=true)] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(IntPtr h, out Rect r);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(IntPtr h, IntPtr z, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "ShowWindow")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("kernel32.dll", EntryPoint = "SetLastError")] private static extern void SetLastError(uint code);
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError=true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")] private static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// Returns the full executable path of a process and throws if the process cannot be opened or
    /// queried; once opened, the handle is closed on every path.
    /// </summary>
    static string ImagePath(uint pid)
    {
        IntPtr h = OpenProcess(0x1000/*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (h == IntPtr.Zero) throw new Exception("Process identity not accessible");
        try {
            // n passes the buffer size in characters and receives the written length.
            StringBuilder b = new StringBuilder(32768); uint n = (uint)b.Capacity;
            if (!QueryFullProcessImageName(h, 0, b, ref n)) throw new Exception("Process identity query failed");
            return b.ToString();
        } finally { CloseHandle(h); }
    }
    /// <summary>
    /// Keeps windows with the exact title that are visible and whose process image lies under the
    /// named subfolder of either Program Files folder with the expected file name. Windows whose
    /// process cannot be inspected are skipped by the empty catch, and zero or several matches
    /// throw, so no ambiguous pick is made.
    /// </summary>
    static IntPtr Find()
    {
        List<IntPtr> matches = new List<IntPtr>();
        EnumWindows(delegate(IntPtr h, IntPtr p){
            StringBuilder sb = new StringBuilder(256); GetWindowText(h, sb, 256);
            // Returning true continues enumeration, so every candidate is counted.
            if (sb.ToString() != "拼多多" || !IsWindowVisible(h)) return true;
            uint pid; GetWindowThreadProcessId(h, out pid);
            try {
                string image = ImagePath(pid);
                string[] roots = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
                // The appended separator stops a sibling folder whose name only starts with the
                // same text from matching, and break avoids adding one window twice when both
                // roots are equal.
                foreach (string root in roots) if (!String.IsNullOrEmpty(root) && image.StartsWith(Path.Combine(root, "Tencent", "Androws") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(image).Equals("Androws.exe", StringComparison.OrdinalIgnoreCase)) { matches.Add(h); break; }
            } catch {}
            return true;
        }, IntPtr.Zero);
        if (matches.Count != 1) throw new Exception("Require exactly one official Tencent Pinduoduo window; matches=" + matches.Count);
        return matches[0];
    }
    private delegate bool EnumProc(IntPtr h, IntPtr p);

    static int Main(string[] args)
    {
        // These values are captured before any change so the finally block can undo the embedding.
        IntPtr child = IntPtr.Zero, originalParent = IntPtr.Zero; int originalStyle = 0; Rect original = new Rect(); bool attached = false;
        try {
            if (args.Length != 2) throw new Exception("Invalid host arguments");
            // args[0] is the host handle as a decimal number and args[1] the process id that must
            // own it; a mismatch or dead handle aborts before anything is changed.
            IntPtr host = new IntPtr(Int64.Parse(args[0])); uint hostPid; GetWindowThreadProcessId(host, out hostPid);
            if (hostPid != UInt32.Parse(args[1]) || !IsWindow(host)) throw new Exception("Host window identity mismatch");
            child = Find(); originalParent = GetParent(child); originalStyle = GetWindowLong(child, -16); GetWindowRect(child, out original);
            // Clearing the last error makes the code read next belong to SetParent, and success is
            // judged by reading the parent back.
            SetLastError(0);
            SetParent(child, host);
            int error = Marshal.GetLastWin32Error(); if (GetParent(child) != host) throw new Exception("Android window embedding failed (Windows error " + error + ")");
            attached = true;
            // Index -16 is the window style; the child bit is set and the top bit, the popup flag,
            // is cleared.
            SetWindowLong(child, -16, (originalStyle | 0x40000000/*WS_CHILD*/) & 0x7FFFFFFF/*clear WS_POPUP*/);
            // Flushing delivers the signal to a reading process at once.
            Console.WriteLine("ATTACHED"); Console.Out.Flush();
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line == "detach") break;
                // If either window has vanished, the loop ends and the method returns 0.
                if (!IsWindow(child) || !IsWindow(host)) break;
                if (line == "hide") ShowWindow(child, 0);
                else {
                    // Malformed or out-of-range lines are ignored. Values are in 96-DPI units; at
                    // 144 DPI the scale is 1.5, so "10 20 800 600" becomes position 15,30 and size
                    // 1200x900.
                    string[] p = line.Split(' '); if (p.Length != 4) continue; int x,y,w,h; if (!Int32.TryParse(p[0],out x)||!Int32.TryParse(p[1],out y)||!Int32.TryParse(p[2],out w)||!Int32.TryParse(p[3],out h)||x<0||y<0||w<100||h<100||w>10000||h>10000) continue; double scale = GetDpiForWindow(host)/96.0; if (scale <= 0) scale = 1;
                    // The flags keep the Z order, skip activation and show the window.
                    SetWindowPos(child, IntPtr.Zero, (int)(x*scale), (int)(y*scale), (int)(w*scale), (int)(h*scale), 0x0004|0x0010|0x0040);
                }
            }
            return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        finally {
            // Restores only once the parent change was confirmed; the saved rectangle is in screen
            // coordinates.
            if (attached && IsWindow(child)) { SetParent(child, originalParent); SetWindowLong(child, -16, originalStyle); SetWindowPos(child, IntPtr.Zero, original.Left, original.Top, original.Right-original.Left, original.Bottom-original.Top, 0x0004|0x0010|0x0040); }
        }
    }
}
