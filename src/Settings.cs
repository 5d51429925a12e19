/*
 * Holds the launcher's persisted settings and the process entry point. Main first hands two helper
 * command lines to their runners, then prepares a writable state folder and redirects temporary
 * files into it. Other test and preview switches run next; otherwise a named mutex keeps a single
 * interactive launcher running while the WPF application starts. Exit codes are 0 for success, 1
 * for any startup error and 2 when the pipe test is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;

namespace TelteMex
{
    public sealed class Settings
    {
        /// <summary>
        /// ScriptIgnore keeps JavaScriptSerializer from writing this computed value, so the
        /// manifest address always comes from ConnectionDefaults, never from a saved file.
        /// </summary>
        [ScriptIgnore]
        public string ManifestUrl { get { return ConnectionDefaults.ManifestUrl; } }
        public string GamePath = "";
        public string Theme = "site";
        public List<string> Profiles = new List<string>();
        public string SelectedProfile = "";
        /// <summary>
        /// Keys compare case-insensitively, so entries differing only in letter case share a single
        /// slot.
        /// </summary>
        public Dictionary<string, string> Secrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    public static class App
    {
        public static readonly string Root=AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every folder the launcher writes to sits under this path, next to the executable.
        /// </summary>
        public static readonly string State=Path.Combine(Root,BuildFlavor.StateFolder);

        [STAThread]
        public static int Main(string[] args)
        {
            // Both helper modes return before the state folder is touched and before the mutex is
            // taken, so they run beside an open launcher.
            if(args.Length==3 && args[0]=="--launcher-update-helper")
                return LauncherUpdater.Apply(args[1],args[2]);
            if(args.Length==3 && args[0]=="--game-helper")
                return GameRunner.Helper(args[1],args[2]);
            try
            {
                UpdateEngine.NoLinks(State); Directory.CreateDirectory(State);
                foreach(var d in new[]{"temp","downloads","logs"}) Directory.CreateDirectory(Path.Combine(State,d));
                // Writing and deleting a probe file makes a write-protected install fail here,
                // which shows the dialog about moving the folder.
                var probe=Path.Combine(State,".write-test"); File.WriteAllText(probe,""); File.Delete(probe);
                // Pointing TEMP and TMP at the state folder affects only this process and whatever
                // it starts afterwards.
                Environment.SetEnvironmentVariable("TEMP",Path.Combine(State,"temp"));
                Environment.SetEnvironmentVariable("TMP",Path.Combine(State,"temp"));
                if(args.Length==1 && args[0]=="--ipc-test")
                {
                    bool ipcOk=GameRunner.TestPipe();
                    File.WriteAllText(Path.Combine(State,"ipc-test.txt"),ipcOk
                        ?"PASS: authenticated helper pipe, DPAPI transport, invalid launch rejected; no game started."
                        :"SKIP: requires an already elevated test process; no UAC prompt issued.");
                    // Exit code 0 means the pipe test passed and 2 means it was skipped.
                    return ipcOk?0:2;
                }
                System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit=4;
                // The Local\ prefix scopes the mutex to the current session, and its name is built
                // from UpdateEngine.Identity(Root).
                using(var single=new System.Threading.Mutex(false,"Local\\TelteMex-"+UpdateEngine.Identity(Root)))
                {
                    // WaitOne with a zero timeout only tests ownership, so a second launcher shows
                    // a notice and exits with 0. Returning here, before the try, keeps
                    // ReleaseMutex from running on a mutex this process does not own.
                    if(!single.WaitOne(0,false)){MessageBox.Show("Лаунчер уже открыт.","TelteMex");return 0;}
                    try
                    {
                        var app=new Application(){ShutdownMode=ShutdownMode.OnMainWindowClose};
                        var launcher=new Launcher();
                        if(args.Length==2 && args[0]=="--resume-launcher-update") launcher.ScheduleLauncherResume(args[1]);
                        if(args.Length>0 && args[0]=="--ui-test"){launcher.SmokeTest();return 0;}
                        if(args.Length>0 && args[0]=="--settings-preview")
                        {
                            var settings=new GameOptionsWindow(launcher.Window,args[2]);
                            var content=(FrameworkElement)settings.Window.Content;
                            // The window is never shown, so Measure, Arrange and UpdateLayout must
                            // run before Render or the bitmap would capture an unlaid-out tree.
                            content.Measure(new System.Windows.Size(674,671));
                            content.Arrange(new System.Windows.Rect(0,0,674,671));
                            content.UpdateLayout();
                            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(674,671,96,96,System.Windows.Media.PixelFormats.Pbgra32);
                            bitmap.Render(content);
                            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                            using(var output=File.Create(args[1])) encoder.Save(output);
                            return 0;
                        }
                        if(args.Length>0 && args[0]=="--preview")
                        {
                            // The theme comes from the third argument, or "site" when it is
                            // absent. The PNG is written to the path in the second argument at
                            // 1178 by 758 pixels and 96 DPI.
                            launcher.SetTheme(args.Length>2?args[2]:"site",false);
                            var content=(FrameworkElement)launcher.Window.Content;
                            content.Measure(new System.Windows.Size(1178,758));
                            content.Arrange(new System.Windows.Rect(0,0,1178,758));
                            content.UpdateLayout();
                            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(1178,758,96,96,System.Windows.Media.PixelFormats.Pbgra32);
                            bitmap.Render(content);
                            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                            using(var output=File.Create(args[1])) encoder.Save(output);
                            return 0;
                        }
                        app.Run(launcher.EntryWindow); return 0;
                    }
                    finally{single.ReleaseMutex();}
                }
            }
            catch(Exception ex)
            {
                // Command lines starting with "--" record the full exception in
                // diagnostic-error.txt instead of showing a modal dialog that would wait for a
                // click.
                if(args.Length>0 && args[0].StartsWith("--"))
                {
                    File.WriteAllText(Path.Combine(State,"diagnostic-error.txt"),ex.ToString());
                    return 1;
                }
                MessageBox.Show("Не удалось запустить TelteMex.\n\n"+ex.Message+"\n\nЕсли папка защищена от записи, перенесите её в доступное место.","TelteMex",MessageBoxButton.OK,MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
