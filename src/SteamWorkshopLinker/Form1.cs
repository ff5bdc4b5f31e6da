/*
 * Acts as a hidden launcher for a mod folder that sits beside the game's own files. The
 * constructor checks for the mod's csgo/gameinfo.txt and links the mod's csgo/maps/workshop (or
 * all of csgo/maps) and csgo/panorama/fonts to the matching folders one level up. It then starts
 * the game through Steam or through the parent folder's srcds.exe, passing along the launcher's
 * own arguments. After that, the Load handler creates any missing placeholder folders or files and
 * exits the application.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace cscomoddb
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds the native Windows calls and the role check used by the form.
        /// </summary>
        internal static class Win32
        {
            public const Int32 SW_SHOWMAXIMIZED = 3;

            internal enum SymLinkFlag
            {
                File = 0,
                Directory = 1
            }

            /// <summary>
            /// SetLastError keeps the Win32 error code of a failed call readable through
            /// Marshal.GetLastWin32Error; the one-byte return marshalling matches the native
            /// BOOLEAN result.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLink", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool CreateSymbolicLink(String lpSymlinkFileName, String lpTargetFileName, SymLinkFlag dwFlags);

            [DllImport("user32.dll", EntryPoint = "ShowWindow")]
            public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

            public static Boolean IsAdministrator()
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                        .IsInRole(WindowsBuiltInRole.Administrator);
            }
        };

        /// <summary>
        /// Picks between linking only maps/workshop (true) and linking the whole maps folder
        /// (false); both CreateWorkshopSymlink and Form1_Load branch on it.
        /// </summary>
        private bool workshopOnly = true;

        public Form1(string[] args)
        {
            InitializeComponent();
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            string modPath = AppDomain.CurrentDomain.BaseDirectory;
            bool executeMode = false;

            // Are we in Executable path?
            if (System.IO.File.Exists(modPath + "../srcds.exe"))
            {
                executeMode = true;
            }

            // Returning here skips linking and launching, but the form still loads and Form1_Load
            // still runs.
            if (!File.Exists(modPath + "/csgo/gameinfo.txt"))
            {
                MessageBox.Show("You don't have the mod installed, only the EXE is there?", "Mod is Missing!");
                return;
            }

            CreateWorkshopSymlink();

            CreateFontSymlink();

            // GetDirectoryName only strips the trailing separator, so X\mymod\ gives X\mymod, and
            // GetFileName then yields mymod.
            string modname = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));

            // Each argument gets a leading space and is not quoted, so an argument containing
            // spaces reaches the game as several arguments.
            string concatedArgs = "";
            foreach (string arg in args)
                concatedArgs += " " + arg;

            // With no srcds.exe one level up, the game starts through Steam's run URL for app 730;
            // otherwise srcds.exe is started directly.
            if (!executeMode)
                Process.Start("steam://run/730//-game " + modname + "\\csgo -untrusted" + concatedArgs + " -language csco");
            else
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "../srcds.exe", "-game " + modname + "/csgo -steam" + concatedArgs + " -language csco");
        }

        public void CreateWorkshopSymlink()
        {
            string modPath = AppDomain.CurrentDomain.BaseDirectory;

            if (workshopOnly)
            {
                // A plain file at the link path is deleted, and an empty real directory is
                // removed. A non-empty directory or an existing link stays, so the link call below
                // fails, and its result is ignored.
                if (File.Exists(modPath + "/csgo/maps/workshop"))
                {
                    File.Delete(modPath + "/csgo/maps/workshop");
                }
                else if (Directory.Exists(modPath + "/csgo/maps/workshop"))
                {
                    // Tests for a reparse point by searching the flags enum's text for the
                    // ReparsePoint name.
                    if (!File.GetAttributes(modPath + "/csgo/maps/workshop").ToString().Contains("ReparsePoint") && Directory.GetFileSystemEntries(modPath + "/csgo/maps/workshop").Length == 0)
                    {
                        Directory.Delete(modPath + "/csgo/maps/workshop");
                    }
                }

                // The link lives in the mod folder and points at the parent folder's
                // csgo/maps/workshop.
                CreateSymLink(modPath + "/csgo/maps/workshop", modPath + "../csgo/maps/workshop", true);
            }
            else
            {
                if (File.Exists(modPath + "/csgo/maps"))
                {
                    File.Delete(modPath + "/csgo/maps");
                }
                else if (Directory.Exists(modPath + "/csgo/maps"))
                {
                    if (!File.GetAttributes(modPath + "/csgo/maps").ToString().Contains("ReparsePoint") && Directory.GetFileSystemEntries(modPath + "/csgo/maps").Length == 0)
                    {
                        Directory.Delete(modPath + "/csgo/maps");
                    }
                }

                CreateSymLink(modPath + "/csgo/maps", modPath + "../csgo/maps", true);
            }
        }

        void CreateFontSymlink()
        {
            string modPath = AppDomain.CurrentDomain.BaseDirectory;
            // Only a plain file is cleared here; an existing directory stays, and the link call
            // then fails without notice.
            if (File.Exists(modPath + "/csgo/panorama/fonts"))
            {
                File.Delete(modPath + "/csgo/panorama/fonts");
            }

            CreateSymLink(modPath + "/csgo/panorama/fonts", modPath + "../csgo/panorama/fonts", true);
        }

        /// <summary>
        /// Runs after the constructor, so the links may already exist. In that case the existence
        /// checks skip creating the placeholders.
        /// </summary>
        void Form1_Load(object sender, EventArgs e)
        {
            if (workshopOnly)
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps");
                }
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps/workshop"))
                {
                    File.Create(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps/workshop");
                }
            }
            else
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps"))
                {
                    File.Create(AppDomain.CurrentDomain.BaseDirectory + "/csgo/maps");
                }
            }

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/csgo/panorama"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/csgo/panorama");
            }

            // Ends the message loop right after loading, so the minimized form is never used
            // interactively.
            Application.Exit();
        }

        /// <summary>
        /// where is the new link path and fromWhere is its target; the native success flag is
        /// returned unchanged.
        /// </summary>
        public static Boolean CreateSymLink(string where, string fromWhere, bool isDirectory = false)
        {
            return Win32.CreateSymbolicLink(where, fromWhere, isDirectory ? Win32.SymLinkFlag.Directory : Win32.SymLinkFlag.File);
        }
    }
}
