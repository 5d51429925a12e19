/*
 * Runs a game launcher with two windows. The main window is loaded from embedded XAML, and a
 * borderless sign-in window is built in code; the credential controls are moved from the main
 * window into the sign-in window. Signing in authenticates, fetches and verifies a rights
 * envelope, then swaps to the main window with a server list. While the main window is shown, a
 * 30-second timer re-reads the release manifest and re-verifies the client whenever its signature
 * changes. Updates and sign-in or launch run under the CancellationTokenSource kept in operation
 * or loginOperation, and the update, sign-in, launch and settings paths return early while either
 * is set. Saved profiles and encrypted passwords live in a settings JSON file that is replaced
 * through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace TelteMex
{
    /// <summary>
    /// Holds all launcher UI state in fields and runs on the WPF dispatcher thread. Progress
    /// callbacks from worker threads are the only code that hops back through
    /// Dispatcher.BeginInvoke.
    /// </summary>
    public sealed class Launcher
    {
        /// <summary>
        /// Main window parsed from the MainWindow.xaml resource. UI&lt;T&gt; looks names up in its
        /// name scope, so controls later moved into loginWindow are still found by name.
        /// </summary>
        public readonly Window Window;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private Settings settings;
        /// <summary>
        /// Non-null while an update or check runs; loginOperation is non-null while signing in or
        /// launching. RefreshLaunch, SetBusy and OnClosing all read these two fields to decide what
        /// is allowed.
        /// </summary>
        private CancellationTokenSource operation;
        private CancellationTokenSource loginOperation;
        /// <summary>
        /// Set when a close was requested during an operation. The window is then closed from that
        /// operation's finally block after cancellation unwinds.
        /// </summary>
        private bool closeAfterCancel;
        /// <summary>
        /// refreshingProfiles stops the Profiles SelectionChanged handler from saving while the
        /// list is being rebuilt. verifiedClient is true only after a check found zero remaining
        /// files; most state changes reset it to false.
        /// </summary>
        private bool refreshingProfiles, verifiedClient;
        /// <summary>
        /// Parsed rights from Entitlements.Verify. The raw envelope next to it is passed unchanged
        /// to the game start data.
        /// </summary>
        private AccountRights signedRights;
        private string signedRightsEnvelope;
        private StackPanel rightsBadges;
        private Image gmBadge, premiumBadge;
        /// <summary>
        /// lastPaint and lastPhase throttle progress repaints. They are shared with worker-thread
        /// callbacks and guarded by lock(this).
        /// </summary>
        private DateTime lastPaint = DateTime.MinValue;
        private string lastPhase = "";
        /// <summary>
        /// signedSession and signedLifetime only hold values briefly inside SignIn. signedAccount
        /// plus signedSecret are what make PublicAuthenticated true.
        /// </summary>
        private RfSession signedSession;
        private CancellationTokenSource signedLifetime;
        private string signedAccount, signedSecret;
        private RfConnectionInfo signedConfig;
        private readonly DispatcherTimer sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        /// <summary>
        /// Slide keys double as theme names and image file names; index 0, "site", is the home
        /// slide.
        /// </summary>
        private readonly string[] slides = new string[] { "site", "acc", "bcc", "ccc" };
        private int slideIndex;
        private readonly DispatcherTimer slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private readonly List<Button> slideDots = new List<Button>();
        private readonly List<TextBlock> outlines = new List<TextBlock>();
        private Window loginWindow;
        private bool publicClosing;
        /// <summary>
        /// Last manifest signature that was checked. An empty string forces the next
        /// RefreshPublicRelease to run a check.
        /// </summary>
        private string releaseSignature = "";
        private bool releaseBusy;
        /// <summary>
        /// Incremented on every sign-in swap and sign-out, so an in-flight release refresh can tell
        /// that the session it started under is gone.
        /// </summary>
        private int authEpoch;
        private TextBlock releaseLabel;
        private readonly List<TextBlock> serviceLabels = new List<TextBlock>();
        private readonly DispatcherTimer releaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private TextBox revealedPassword;
        private Button passwordEye;
        private System.Windows.Shapes.Line eyeSlash;
        private bool revealingPassword;
        /// <summary>
        /// Guard that stops PasswordChanged and TextChanged from echoing each other's updates back
        /// and forth.
        /// </summary>
        private bool syncingPassword;
        /// <summary>
        /// launcherRequired blocks game readiness until the launcher itself is updated.
        /// restartingLauncher makes UpdateClient close the window once a helper has been started.
        /// </summary>
        private bool launcherRequired, restartingLauncher;

        /// <summary>
        /// Returns null when the name is missing or the element has another type. Callers
        /// dereference directly, so a renamed XAML element surfaces as a NullReferenceException.
        /// </summary>
        private T UI<T>(string name) where T : class
        {
            return Window.FindName(name) as T;
        }

        /// <summary>
        /// Construction order matters: settings load first, then the XAML window, then the outline
        /// copies (SetTheme reads the outlines list), then the handlers, and finally the reveal
        /// field and the sign-in shell. Those last two move controls between panels.
        /// </summary>
        public Launcher()
        {
            settings = Load();
            // The resource name must match the embedded XAML exactly, or GetManifestResourceStream
            // returns null and loading fails.
            using (Stream xaml = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml")) Window = (Window)XamlReader.Load(xaml);
            Window.Icon = BitmapFrame.Create(new Uri(System.IO.Path.Combine(App.Root, "assets", "launcher.ico")));
            UI<Image>("HeaderCrest").Source = LoadImage("site-crest.png");
            UI<Image>("SiteCrest").Source = LoadImage("site-crest.png");
            UI<Border>("ProfilePanel").Background = new LinearGradientBrush(Color.FromRgb(27, 27, 21), Color.FromRgb(15, 18, 13), 90);
            UI<TextBlock>("UpdateFile").Margin = new Thickness(0, 2, 0, 2);
            ((FrameworkElement)UI<TextBlock>("TransferStats").Parent).Margin = new Thickness(0, 2, 0, 0);
            // Walks up from the clicked element through visual or logical parents and leaves the
            // click to any ButtonBase found, so the title-bar buttons still work. DragMove throws
            // InvalidOperationException if the left button is no longer down; that case is
            // ignored.
            UI<Grid>("TitleBar").PreviewMouseLeftButtonDown += (s, e) =>
            { DependencyObject o = e.OriginalSource as DependencyObject; while (o != null) { if (o is ButtonBase) return; o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o); } try { Window.DragMove(); e.Handled = true; } catch (InvalidOperationException) { } };
            Click("Minimize", () => Window.WindowState = WindowState.Minimized); Click("CloseWindow", () => Window.Close());
            AddOutlines();
            for (int i = 0; i < slides.Length; i++)
            {
                // Copies the loop variable, because a C# for-loop variable is shared by all
                // closures; without the copy every dot would select slides.Length.
                int index = i;
                // The first dot gets a home tooltip; the others show their theme key in upper
                // case.
                Button dot = new Button { Content = "●", Width = 32, Height = 25, Padding = new Thickness(0), Margin = new Thickness(3, 0, 3, 0), ToolTip = i == 0 ? "Главная" : slides[i].ToUpperInvariant() };
                dot.Click += (s, e) => SelectSlide(index, true);
                slideDots.Add(dot);
                UI<StackPanel>("SlideIndicators").Children.Add(dot);
            }
            // Advances with wrap-around, for example from index 3 to (3 + 1) % 4 = 0.
            slideTimer.Tick += (s, e) => SelectSlide((slideIndex + 1) % slides.Length, false);
            Window.Loaded += (s, e) => slideTimer.Start();
            // Stopping the carousel and clearing the sign-in on close cancels and disposes any
            // session state held in fields.
            Window.Closed += (s, e) => { slideTimer.Stop(); ClearSignIn(); };
            // Signs the user out on a tick unless a login or launch is running.
            sessionTimer.Tick += (s, e) => { if (loginOperation == null) { ClearSignIn(); Status("Сессия выбора сервера истекла. Войдите снова."); } };
            Click("HeroSite", () => Open("https://www.game-portal.example/")); Click("NavNews", () => Open("https://www.game-portal.example/")); Click("NavAccount", () => Open("https://www.game-portal.example/rfo/register.php"));
            ClickAsync("AccountSite", SignIn); Click("SignOut", ClearSignIn); Click("NavHome", () => Status("Главная · выберите проверку или обновление клиента"));
            // The folder button is hidden, but ChooseFolder is still reached from UpdateClient,
            // Launch and the folder checks.
            Click("ChooseFolder", ChooseFolder); UI<Button>("ChooseFolder").Visibility = Visibility.Collapsed;
            Click("SettingsTop", ShowSettings);
            Click("AddProfile", AddProfile); Click("RemoveProfile", RemoveProfile);
            ComboBox profiles = UI<ComboBox>("Profiles");
            // Replaces the ComboBox template with an editable TextBox part named
            // PART_EditableTextBox, which lets the login be typed, limited to 12 characters. A
            // toggle bound two-way to IsDropDownOpen and a popup list at least as wide as the box
            // complete the template.
            profiles.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>\r\n    <Grid><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'/>\r\n     <TextBox x:Name='PART_EditableTextBox' Margin='9,3,31,3' Padding='0' Background='Transparent' BorderThickness='0' Foreground='{TemplateBinding Foreground}' CaretBrush='White' VerticalContentAlignment='Center' MaxLength='12'/>\r\n     <ToggleButton Width='28' HorizontalAlignment='Right' Focusable='False' Content='⌄' Foreground='{TemplateBinding Foreground}' Background='Transparent' BorderThickness='0' IsChecked='{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}'/>\r\n     <Popup x:Name='PART_Popup' IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'><Border Background='#1B1B17' BorderBrush='#514636' BorderThickness='1' MinWidth='{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}'><ScrollViewer MaxHeight='200'><ItemsPresenter/></ScrollViewer></Border></Popup>\r\n    </Grid></ControlTemplate>");
            // Enter in the login box saves the profile; errors go to the status line instead of
            // escaping the handler.
            profiles.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; try { AddProfile(); } catch (Exception ex) { Status(ex.Message); } } };
            UI<Button>("AddProfile").ToolTip = "Сохранить логин и зашифрованный пароль";
            PasswordBox password = UI<PasswordBox>("AccountPassword");
            // Enter in the password box signs in. This async void handler must catch its own
            // exceptions, so any failure becomes a generic status message.
            password.KeyDown += async (s, e) => { if (e.Key == Key.Return) { e.Handled = true; try { await SignIn(); } catch { Status("Не удалось выполнить вход."); } } };
            ListBox servers = UI<ListBox>("Servers"); servers.SelectionChanged += (s, e) => RefreshLaunch();
            ClickAsync("CheckFiles", () => Update(false)); ClickAsync("UpdateButton", () => Update(true));
            // One cancel button serves both slots, so it stops whichever of update, sign-in or
            // launch is running.
            Click("CancelUpdate", () => { if (operation != null) operation.Cancel(); if (loginOperation != null) loginOperation.Cancel(); });
            ClickAsync("LaunchButton", Launch); UI<Button>("UpdateButton").Visibility = Visibility.Collapsed;
            // Ignored while RefreshProfiles rebuilds the list. Otherwise it stores the new
            // selection, loads its saved password and persists the choice.
            UI<ComboBox>("Profiles").SelectionChanged += (s, e) => { if (refreshingProfiles) return; try { settings.SelectedProfile = UI<ComboBox>("Profiles").SelectedItem as string ?? ""; LoadSecret(); Save(); } catch { Status("Не удалось сохранить выбранный профиль. Проверьте доступ к папке state."); } };
            Window.Closing += OnClosing;
            // Save here writes back the normalized settings from Load. SetupPasswordReveal must
            // run before CreatePublicShell, because it wraps the password box inside
            // CredentialsPanel before that panel is moved to the sign-in window.
            RefreshProfiles(); SetTheme("site", false); RefreshFolder(); Save(); SetupPasswordReveal(); CreatePublicShell();
        }
        /// <summary>
        /// Wraps a synchronous handler so any exception is shown in the status line rather than
        /// crashing the dispatcher.
        /// </summary>
        private void Click(string name, Action action)
        { UI<Button>(name).Click += (s, e) => { try { action(); } catch (Exception ex) { Status(ex.Message); } }; }
        /// <summary>
        /// Async counterpart of Click. The lambda is async void, so the try/catch around the await
        /// is the only place its exceptions can be handled.
        /// </summary>
        private void ClickAsync(string name, Func<Task> action)
        {
            UI<Button>(name).Click += async (s, e) =>
            {
                try { await action(); }
                catch (Exception ex) { Status(ex.Message); }
            };
        }

        /// <summary>
        /// Returns fresh defaults when the file is absent. Otherwise it normalizes the loaded data:
        /// it drops blank profile names, removes case-insensitive duplicates keeping the first, and
        /// truncates to BuildFlavor.ProfileCapacity. For example, ["Bob", "bob", " ", "Ann"]
        /// becomes ["Bob", "Ann"].
        /// </summary>
        private Settings Load()
        {
            string path = System.IO.Path.Combine(App.State, "settings.json");
            if (!File.Exists(path)) return new Settings();
            try
            {
                Settings loaded = json.Deserialize<Settings>(File.ReadAllText(path));
                // A file containing JSON null deserializes to null; throwing sends it down the
                // same backup-and-reset path as malformed JSON.
                if (loaded == null) throw new InvalidDataException();
                loaded.Profiles = (loaded.Profiles ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(BuildFlavor.ProfileCapacity).ToList();
                // Rebuilds Secrets with a case-insensitive comparer to match the profile lookups.
                // If the file has keys differing only in case, this constructor throws and the
                // catch treats the file as corrupt.
                loaded.Secrets = new Dictionary<string, string>(loaded.Secrets ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                return loaded;
            }
            catch
            {
                // Copies the unreadable file aside with a UTC timestamp suffix and starts from
                // defaults. The original stays in place until the next Save replaces it.
                string backup = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Copy(path, backup); return new Settings();
            }
        }
        /// <summary>
        /// Writes UTF-8 without a BOM to a ".new" file and then swaps it in with File.Replace, or
        /// File.Move the first time. An interrupted write leaves the previous settings file intact.
        /// </summary>
        private void Save()
        {
            string path = System.IO.Path.Combine(App.State, "settings.json");
            File.WriteAllText(path + ".new", json.Serialize(settings), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(path + ".new", path, null); else File.Move(path + ".new", path);
        }
        /// <summary>
        /// Resolves App.Root to an absolute path; callers still test the result for an empty
        /// string.
        /// </summary>
        private string GameRoot() { return System.IO.Path.GetFullPath(App.Root); }
        private void RefreshFolder()
        {
            // Any folder change drops verification, so the launch button shows the update action
            // until a new check passes.
            verifiedClient = false;
            RefreshLaunch();
            string root = GameRoot();
            UI<TextBlock>("FolderLabel").Text = root == "" ? "Папка клиента не выбрана" : root;
            if (root != "" && !Directory.Exists(root)) { Status("Папка недоступна — выберите её заново"); return; }
            if (root != "")
            {
                // A pending-<identity>.txt marker in the state folder means an earlier update
                // stopped part-way; it is keyed by UpdateEngine.Identity of the root.
                bool interrupted = File.Exists(System.IO.Path.Combine(App.State, "pending-" + UpdateEngine.Identity(root) + ".txt"));
                if (interrupted) Status("Обновление не завершено — нажмите «Обновить» для продолжения");
                else Status("Готов к проверке файлов");
            }
        }
        private void ChooseFolder()
        {
            // Ignored while an update runs, so the target folder cannot change under it.
            if (operation != null) return;
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Выберите существующую папку клиента или создайте новую", ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                SelectClientFolder(dialog.SelectedPath);
            }
        }
        private void SelectClientFolder(string selectedPath)
        {
            // Clears releaseSignature so the next release poll re-checks against the new folder.
            // The full path goes through UpdateEngine.NoLinks before any other validation.
            releaseSignature = ""; string selected = System.IO.Path.GetFullPath(selectedPath); UpdateEngine.NoLinks(selected);
            string trimmedSelected = selected.TrimEnd('\\');
            // Rejects a drive root by comparing the trimmed path with its own path root. "C:\"
            // trims to "C:", which equals GetPathRoot("C:\") trimmed.
            if (trimmedSelected.Equals(System.IO.Path.GetPathRoot(selected).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Выберите отдельную папку клиента, а не корень диска.");
            // Appending a separator to both sides makes the prefix test respect folder boundaries.
            // With state at C:\L\state, the folder C:\L\state2 gives "C:\L\state2\", which does
            // not start with "C:\L\state\".
            string selectedWithBoundary = selected.TrimEnd('\\') + "\\";
            string stateWithBoundary = App.State.TrimEnd('\\') + "\\";
            if (selectedWithBoundary.StartsWith(stateWithBoundary, StringComparison.OrdinalIgnoreCase)) throw new IOException("Нельзя использовать служебную папку state как папку клиента.");
            Uri uri = new Uri(App.Root), chosen = new Uri(selected.TrimEnd('\\') + "\\");
            // On the same scheme and drive, stores a path relative to App.Root using backslashes.
            // For example, root C:\Games\L\ and chosen C:\Games\Client\ give "../Client/", stored
            // as "..\Client\". Otherwise the absolute path is stored.
            settings.GamePath = uri.Scheme == chosen.Scheme && System.IO.Path.GetPathRoot(App.Root) == System.IO.Path.GetPathRoot(selected) ? Uri.UnescapeDataString(uri.MakeRelativeUri(chosen).ToString()).Replace('/', '\\') : selected;
            // An empty relative result, as when the same folder is picked, is stored as ".".
            if (string.IsNullOrEmpty(settings.GamePath)) settings.GamePath = ".";
            Save(); RefreshFolder();
        }

        /// <summary>
        /// Rebuilds the profile list while refreshingProfiles suppresses the selection handler. The
        /// stored selection is restored if present, otherwise the first profile is used, and the
        /// actual selection is written back to settings.
        /// </summary>
        private void RefreshProfiles()
        {
            refreshingProfiles = true;
            try
            {
                var profiles = UI<ComboBox>("Profiles");
                // Settings.Profiles is a plain List that raises no change notifications, so
                // ItemsSource is cleared and reassigned to force the ComboBox to show additions
                // and removals.
                profiles.ItemsSource = null;
                profiles.ItemsSource = settings.Profiles;
                profiles.SelectedItem = settings.SelectedProfile;
                if (profiles.SelectedIndex < 0 && settings.Profiles.Count > 0) profiles.SelectedIndex = 0;
                settings.SelectedProfile = profiles.SelectedItem as string ?? "";
            }
            finally { refreshingProfiles = false; }
            // Runs after the guard is lifted, so the password box matches whatever profile ended
            // up selected.
            LoadSecret();
        }
        /// <summary>
        /// Always hides any revealed text and clears the password box and Remember box first. They
        /// are filled back in only when the selected profile has a stored secret that
        /// Credentials.Read can turn back into the password.
        /// </summary>
        private void LoadSecret()
        {
            SetPasswordVisible(false, false);
            PasswordBox password = UI<PasswordBox>("AccountPassword");
            password.Clear(); UI<CheckBox>("RememberAccount").IsChecked = false; string secret;
            // A failing Credentials.Read leaves the box empty and Remember unchecked, and the
            // stored secret is kept as is.
            if (settings.SelectedProfile != "" && settings.Secrets.TryGetValue(settings.SelectedProfile, out secret)) try { password.Password = Credentials.Read(settings.SelectedProfile, secret); UI<CheckBox>("RememberAccount").IsChecked = true; } catch { Status("Не удалось расшифровать профиль на этом ПК. Введите пароль заново."); }
        }
        /// <summary>
        /// Saves the typed login with its password. Both values go through RfSession.Fixed before
        /// anything is stored, so if that call throws, the caller's handler reports it and settings
        /// stay unchanged.
        /// </summary>
        private void AddProfile()
        {
            string name = UI<ComboBox>("Profiles").Text.Trim();
            if (name.Length == 0) { Status("Введите логин и нажмите + или Enter"); return; }
            string password = UI<PasswordBox>("AccountPassword").Password;
            RfSession.Fixed(name); RfSession.Fixed(password);
            // Matching is case-insensitive, and the capacity limit only applies to new names; an
            // existing login can always have its secret replaced.
            bool exists = settings.Profiles.Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (!exists && settings.Profiles.Count >= BuildFlavor.ProfileCapacity) { Status("Можно сохранить до " + BuildFlavor.ProfileCapacity + " аккаунтов"); return; }
            // Only the value returned by Credentials.Protect is persisted; the plain password
            // never reaches settings.json, which SmokeTest checks.
            string encrypted = Credentials.Protect(name, password);
            if (!exists) settings.Profiles.Add(name);
            settings.Secrets[name] = encrypted;
            settings.SelectedProfile = name; Save(); RefreshProfiles();
            Status("Аккаунт сохранён. Пароль зашифрован Windows DPAPI.");
        }
        private void RemoveProfile()
        {
            // Nothing happens when no profile is selected. Otherwise the name and its secret are
            // removed, and RefreshProfiles falls back to the first remaining profile.
            var name = UI<ComboBox>("Profiles").SelectedItem as string; if (name == null) return;
            settings.Profiles.Remove(name); settings.Secrets.Remove(name); settings.SelectedProfile = ""; RefreshProfiles(); Save();
        }
        /// <summary>
        /// BitmapCacheOption.OnLoad decodes the whole file during EndInit so the file is not held
        /// open. Freeze makes the image immutable so it can be shared freely.
        /// </summary>
        private BitmapImage LoadImage(string name)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(System.IO.Path.Combine(App.Root, "assets", name));
            image.EndInit(); image.Freeze(); return image;
        }
        /// <summary>
        /// Unknown theme keys fall back to "site". The home slide centers the hero text at the
        /// bottom; race slides put a 310-wide block on the right.
        /// </summary>
        public void SetTheme(string theme, bool save)
        {
            if (!new[] { "site", "acc", "bcc", "ccc" }.Contains(theme)) theme = "site";
            settings.Theme = theme;
            bool site = theme == "site";
            UI<Image>("HeroImage").Source = LoadImage(theme + ".png");
            UI<Image>("SiteCrest").Visibility = site ? Visibility.Visible : Visibility.Collapsed;
            UI<StackPanel>("HeroCopy").HorizontalAlignment = site ? HorizontalAlignment.Center : HorizontalAlignment.Right;
            UI<StackPanel>("HeroCopy").Width = site ? double.NaN : 310;
            UI<StackPanel>("HeroCopy").VerticalAlignment = site ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            UI<StackPanel>("HeroCopy").Margin = new Thickness(25, 0, 22, site ? 54 : 24);
            UI<TextBlock>("HeroSubtitle").TextWrapping = TextWrapping.Wrap;
            UI<TextBlock>("HeroTitle").Text = site ? "Империи рушатся.\nМонеты остаются." : "ТВОЯ ВОЙНА.\nТВОИ ПРАВИЛА.";
            UI<TextBlock>("HeroTitle").FontSize = site ? 27 : 30;
            UI<TextBlock>("HeroTitle").LineHeight = site ? 31 : 35;
            foreach (string name in new[] { "HeroTitle", "RaceLabel", "HeroSubtitle" }) UI<TextBlock>(name).TextAlignment = site ? TextAlignment.Center : TextAlignment.Left;
            UI<Button>("HeroSite").HorizontalAlignment = site ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            UI<TextBlock>("RaceLabel").Text = site ? "КАРТЕЛЛА · КРОВАВАЯ РУДА" : (theme == "acc" ? "ACCRETIA EMPIRE" : (theme == "bcc" ? "BELLATO UNION" : "CORA ALLIANCE"));
            UI<TextBlock>("RaceLabel").Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(site ? "#C9A56B" : (theme == "acc" ? "#E5848E" : (theme == "bcc" ? "#85BDF0" : "#D1A2ED"))));
            UI<TextBlock>("HeroSubtitle").Text = site ? "Золото помнит тех, кто за него сражался." : (theme == "acc" ? "Сталь, воля и новая история на Новусе." : (theme == "bcc" ? "Технологии, свобода и сила единства." : "Вера, наследие и сила за пределами видимого."));
            // One frozen image brush is shared by both styled buttons instead of building one per
            // button.
            ImageBrush siteButton = new ImageBrush(LoadImage("site-button.png")) { Stretch = Stretch.Fill }; siteButton.Freeze();
            foreach (string name in new[] { "HeroSite", "UpdateButton" })
            {
                Button button = UI<Button>(name); button.Background = siteButton; button.BorderThickness = new Thickness(0);
                button.Foreground = new SolidColorBrush(Color.FromRgb(230, 204, 151)); button.FontFamily = new FontFamily("Georgia");
            }
            UI<Button>("HeroSite").Width = 202; UI<Button>("HeroSite").Height = 48;
            // Keeps the carousel position in step with the theme, so the next timer tick advances
            // from whatever slide is showing.
            slideIndex = Array.IndexOf(slides, theme);
            for (int i = 0; i < slideDots.Count; i++) { slideDots[i].Foreground = i == slideIndex ? Brushes.Gold : Brushes.Gray; slideDots[i].Opacity = i == slideIndex ? 1 : 0.65; }
            // Outline copies are hidden on the home slide only and shown on every race slide.
            foreach (TextBlock outline in outlines) outline.Visibility = site ? Visibility.Hidden : Visibility.Visible;
            if (save) Save();
        }
        /// <summary>
        /// A manual pick restarts the timer so a full ten seconds pass before the next automatic
        /// advance. The restart only happens once the window is loaded, matching the start in the
        /// Loaded handler.
        /// </summary>
        private void SelectSlide(int index, bool manual)
        {
            SetTheme(slides[index], false);
            if (manual) { slideTimer.Stop(); if (Window.IsLoaded) slideTimer.Start(); }
        }
        /// <summary>
        /// Replaces each of three text blocks with a Grid holding eight black copies shifted 1.2 px
        /// in every direction around it, then the original on top. That draws an outline; with
        /// three blocks the outlines list holds 24 copies.
        /// </summary>
        private void AddOutlines()
        {
            foreach (string name in new[] { "HeroTitle", "RaceLabel", "HeroSubtitle" })
            {
                TextBlock source = UI<TextBlock>(name);
                // Assumes each named TextBlock sits directly in a Panel; the cast fails otherwise.
                Panel host = (Panel)source.Parent;
                int index = host.Children.IndexOf(source);
                host.Children.Remove(source);
                // The original margin moves to the wrapper grid and the text inside gets zero
                // margin, so the copies and the source overlap exactly.
                Grid outline = new Grid { Margin = source.Margin };
                source.Margin = new Thickness(0);
                host.Children.Insert(index, outline);
                // The x and y loops each run over -1, 0 and 1 and skip (0, 0), giving the eight
                // neighbouring offsets.
                foreach (int x in new[] { -1, 0, 1 })
                    foreach (int y in new[] { -1, 0, 1 })
                        if (x != 0 || y != 0)
                        {
                            TextBlock copy = new TextBlock { Foreground = Brushes.Black, IsHitTestVisible = false, RenderTransform = new TranslateTransform(x * 1.2, y * 1.2) };
                            // Each copy binds text, font, wrapping and alignment to the source, so
                            // later SetTheme changes to the text or size carry over to the
                            // outline.
                            foreach (DependencyProperty property in new[] { TextBlock.TextProperty, TextBlock.FontFamilyProperty, TextBlock.FontSizeProperty, TextBlock.FontWeightProperty, TextBlock.LineHeightProperty, TextBlock.TextWrappingProperty, TextBlock.TextAlignmentProperty })
                                BindingOperations.SetBinding(copy, property, new Binding(property.Name) { Source = source });
                            outline.Children.Add(copy); outlines.Add(copy);
                        }
                outline.Children.Add(source);
            }
        }
        
        /// <summary>
        /// Sets the tooltip as well as the text, so long messages stay readable when the status
        /// line is clipped.
        /// </summary>
        private void Status(string text)
        {
            UI<TextBlock>("UpdateStatus").Text = text;
            UI<TextBlock>("UpdateStatus").ToolTip = text;
        }
        /// <summary>
        /// Formats byte counts with 1024-based steps. For example, 1536 gives "1.5 КБ" and
        /// 1073741824 gives "1.00 ГБ"; the decimal mark follows the current culture.
        /// </summary>
        private static string Bytes(long n)
        { if (n < 1024) return n + " Б"; if (n < 1048576) return (n / 1024.0).ToString("0.0") + " КБ"; if (n < 1073741824) return (n / 1048576.0).ToString("0.0") + " МБ"; return (n / 1073741824.0).ToString("0.00") + " ГБ"; }
        /// <summary>
        /// The check button passes install = false and full = true; the update button passes
        /// install = true and full = false.
        /// </summary>
        private async Task Update(bool install) { await UpdateClient(install, !install); }
        /// <summary>
        /// Runs a check or update under the operation slot. It reads the manifest, lets the
        /// launcher-update step veto, installs a client archive when a bootstrap is needed, then
        /// runs the engine and counts the files still differing.
        /// </summary>
        private async Task UpdateClient(bool install, bool full)
        {
            // Returns silently when anything else is running; the same guard appears in SignIn,
            // Launch and ShowSettings.
            if (operation != null || loginOperation != null) return;
            if (install && UpdateEngine.GameRunning()) { Status("Закройте все окна игры перед обновлением файлов."); return; }
            // Updating requires a signed-in account, so an unauthenticated call returns before any
            // await; SmokeTest relies on this to call it synchronously.
            if (!PublicAuthenticated) { Status("Сначала войдите в аккаунт."); return; }
            string root = GameRoot();
            // Offers the folder picker when the root is missing and gives up quietly if the picked
            // folder still does not exist.
            if (root == "" || !Directory.Exists(root)) { ChooseFolder(); root = GameRoot(); if (root == "" || !Directory.Exists(root)) return; }
            verifiedClient = false;
            var cts = new CancellationTokenSource();
            // operation is set before SetBusy so the RefreshLaunch inside it already sees the
            // update as running and disables launching.
            operation = cts;
            SetBusy(true);
            lastPaint = DateTime.MinValue; lastPhase = "";
            try
            {
                Status("Проверка версии Launcher…");
                // A separate engine without progress reporting only reads the manifest, so the
                // launcher check happens before any client file is touched.
                var release = await new UpdateEngine(App.State, null, null).ReadManifest(new Uri(settings.ManifestUrl), cts.Token);
                // A false result means a launcher update is required, or a restart helper has been
                // started; returning here still runs the finally block, which closes the window
                // when restartingLauncher is set.
                if (!await CheckLauncherUpdate(release, install, cts.Token)) return;
                bool recoveryPending = BootstrapInstaller.Pending(root, App.State);
                // An unfinished client installation can only be resumed by an install run; a plain
                // check stops here.
                if (recoveryPending && !install)
                {
                    Status("Установка клиента не завершена — нажмите «Обновить».");
                    return;
                }
                // Called from worker threads. The download phase for the archive file gets its own
                // label, and repaints are throttled under lock(this): a repeat of the same phase
                // within 90 ms is dropped, while a phase change is always shown.
                var onProgress = new Action<UpdateProgress>(p =>
                {
                    if (release.Archive != null && p.File == release.Archive.File.Path && p.Phase == "Загрузка файлов") p.Phase = "Загрузка архива клиента";
                    lock (this)
                    {
                        if (p.Phase == lastPhase && (DateTime.UtcNow - lastPaint).TotalMilliseconds < 90) return;
                        lastPaint = DateTime.UtcNow; lastPhase = p.Phase;
                    }
                    Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Status(p.Phase);
                        UI<TextBlock>("UpdateFile").Text = string.IsNullOrEmpty(p.File) ? "SHA-256 · проверка целостности" : p.File;
                        // Percent uses bytes when a transfer total is known and otherwise files
                        // checked. For example, 50 MB of 200 MB gives 25%, and 30 of 120 files
                        // also gives 25%; with neither known it shows 0.
                        double pct = p.Total > 0 ? 100.0 * p.Done / p.Total : (p.Count > 0 ? 100.0 * p.Checked / p.Count : 0);
                        UI<ProgressBar>("TotalProgress").Value = Math.Min(100, pct);
                        UI<TextBlock>("Percent").Text = pct.ToString("0") + "%";
                        UI<TextBlock>("TransferStats").Text = p.Total > 0 ? Bytes(p.Done) + " / " + Bytes(p.Total) + "  ·  " + Bytes((long)p.Speed) + "/с  ·  осталось " + Bytes(Math.Max(0, p.Total - p.Done)) : "Проверено " + p.Checked + " / " + p.Count + " файлов";
                    }));
                });
                var engine = new UpdateEngine(App.State, onProgress, null, true);
                string zip = null;
                // A bootstrap install first calls BootstrapInstaller.Space, then downloads the
                // archive and unpacks it on a worker thread. After that it forces a full
                // verification pass over the unpacked files.
                if (install && release.Archive != null && BootstrapInstaller.Needed(root, App.State))
                {
                    BootstrapInstaller.Space(root, App.State, release.Archive);
                    Status("Загрузка архива клиента…");
                    zip = await engine.FetchArchive(release.Archive, new Uri(settings.ManifestUrl), cts.Token);
                    await Task.Run(() => BootstrapInstaller.Install(root, App.State, zip, release, onProgress, cts.Token, null, true));
                    full = true;
                }
                // Resuming an unfinished installation also forces a full pass.
                if (recoveryPending) full = true;
                // engine.Run runs off the UI thread and returns how many files still differ from
                // the manifest; zero is the only result that marks the client verified.
                int remaining = await Task.Run(() => engine.Run(root, new Uri(settings.ManifestUrl), install, cts.Token, full));
                if (remaining == 0)
                {
                    // The bootstrap is marked complete only after a verification pass found
                    // nothing left to fix.
                    if (recoveryPending || zip != null) BootstrapInstaller.Complete(root, App.State, zip, release.Files);
                    verifiedClient = true;
                    Status("Клиент проверен и готов к запуску");
                    UI<TextBlock>("UpdateFile").Text = "Из кеша: " + engine.CacheHits + " · SHA-256: " + engine.HashChecks;
                }
                else Status("Обнаружены изменения: " + remaining + " файлов · нажмите «Обновить»");
            }
            catch (OperationCanceledException) { Status("Остановлено. Частичные загрузки сохранены для продолжения."); }
            catch (Exception ex) { Status("Ошибка: " + ex.Message); File.AppendAllText(System.IO.Path.Combine(App.State, "logs", "launcher.log"), DateTime.UtcNow.ToString("o") + " updater " + ex.GetType().Name + Environment.NewLine); }
            finally
            {
                // Clears the operation slot before SetBusy(false) so the launch button is
                // re-evaluated as idle. A close requested during the run, or a pending launcher
                // restart, happens only now.
                operation = null; cts.Dispose(); SetBusy(false); RefreshLaunch();
                if (closeAfterCancel || restartingLauncher) Window.Close();
            }
        }
        /// <summary>
        /// Loads an embedded PNG, crops it to the given rectangle and scales it to 22 px high,
        /// keeping the aspect ratio. For the GM crop 1862 × 578, the width is 22 × 1862 / 578 ≈
        /// 70.9. Badges start collapsed.
        /// </summary>
        private Image CreateRightsBadge(string name, string resource, Int32Rect bounds)
        {
            BitmapImage source = new BitmapImage();
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                // A missing resource gives a null stream, so it is reported explicitly instead of
                // failing inside BitmapImage.
                if (input == null) throw new IOException("Не найден ресурс отметки " + name);
                source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = input; source.EndInit(); source.Freeze();
            }
            CroppedBitmap cropped = new CroppedBitmap(source, bounds); cropped.Freeze();
            Image badge = new Image
            {
                Source = cropped, Height = 22, Width = 22.0 * bounds.Width / bounds.Height,
                Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = name, Visibility = Visibility.Collapsed
            };
            RenderOptions.SetBitmapScalingMode(badge, BitmapScalingMode.HighQuality);
            AutomationProperties.SetName(badge, name);
            return badge;
        }
        private void RefreshRightsLabel()
        {
            // The badge panel is built once, on first use, and inserted just before the settings
            // button in that button's parent StackPanel.
            if (rightsBadges == null)
            {
                rightsBadges = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                gmBadge = CreateRightsBadge("GM", "BadgeGM.png", new Int32Rect(138, 108, 1862, 578));
                premiumBadge = CreateRightsBadge("Premium", "BadgePremium.png", new Int32Rect(47, 168, 2079, 401));
                rightsBadges.Children.Add(gmBadge);
                rightsBadges.Children.Add(premiumBadge);
                StackPanel header = (StackPanel)UI<Button>("SettingsTop").Parent;
                header.Children.Insert(header.Children.IndexOf(UI<Button>("SettingsTop")), rightsBadges);
            }
            // Each badge is visible only when the verified rights carry that flag, and the panel
            // collapses when neither is set or the user is signed out.
            bool gm = signedRights != null && signedRights.gm;
            bool premium = signedRights != null && signedRights.ActivePremium;
            gmBadge.Visibility = gm ? Visibility.Visible : Visibility.Collapsed;
            premiumBadge.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;
            rightsBadges.Visibility = gm || premium ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Recomputes the launch button. It is enabled only when signed in, a server is selected,
        /// nothing is running and the folder exists. Its label switches to the update action when a
        /// launcher update is required, a bootstrap is pending, or the client is unverified; Launch
        /// then routes the click to UpdateClient.
        /// </summary>
        private void RefreshLaunch()
        {
            string root = GameRoot();
            bool hasWorld = PublicAuthenticated && UI<ListBox>("Servers").SelectedItem is RfWorld;
            bool needsUpdate = launcherRequired || (root != "" && BootstrapInstaller.Pending(root, App.State)) || !verifiedClient;
            var launch = UI<Button>("LaunchButton");
            launch.Content = needsUpdate ? "ОБНОВИТЬ" : "ЗАПУСТИТЬ ИГРУ";
            launch.Width = 190;
            launch.IsEnabled = hasWorld && operation == null && loginOperation == null && root != "" && Directory.Exists(root);
            launch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(launch.IsEnabled ? "#9B2334" : "#29291C"));
            launch.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(launch.IsEnabled ? "#D34B5B" : "#756339"));
            launch.ToolTip = hasWorld ? (needsUpdate ? "Загрузить обновление клиента" : "Запустить игру на выбранном сервере") : "Сначала войдите в аккаунт";
        }
        /// <summary>
        /// Hides a revealed password before locking the form. It then toggles every input and
        /// action button plus the cancel button, and re-evaluates launch readiness.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (busy) SetPasswordVisible(false, false);
            // passwordEye exists only after SetupPasswordReveal, so SetBusy calls made before then
            // skip it.
            if (passwordEye != null) { passwordEye.IsEnabled = !busy; revealedPassword.IsEnabled = !busy; }
            foreach (string name in new[] { "ChooseFolder", "CheckFiles", "UpdateButton", "LaunchButton", "SettingsTop", "AddProfile", "RemoveProfile", "AccountSite", "SignOut" }) UI<Button>(name).IsEnabled = !busy;
            UI<ListBox>("Servers").IsEnabled = !busy; UI<ComboBox>("Profiles").IsEnabled = !busy;
            UI<PasswordBox>("AccountPassword").IsEnabled = !busy; UI<CheckBox>("RememberAccount").IsEnabled = !busy;
            UI<Button>("CancelUpdate").Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            RefreshLaunch();
        }
        /// <summary>
        /// Drops all sign-in state: rights, badges, the session timer, and any session and token
        /// source still held. Clearing signedAccount and signedSecret makes PublicAuthenticated
        /// false. The method can be called repeatedly, because each disposal checks for null first.
        /// </summary>
        private void ClearSignIn()
        {
            signedRights = null; signedRightsEnvelope = null;
            if (rightsBadges != null)
                gmBadge.Visibility = premiumBadge.Visibility = rightsBadges.Visibility = Visibility.Collapsed;
            sessionTimer.Stop();
            if (signedLifetime != null) signedLifetime.Cancel();
            if (signedSession != null) signedSession.Dispose();
            signedSession = null; if (signedLifetime != null) signedLifetime.Dispose(); signedLifetime = null;
            signedAccount = null; signedSecret = null; signedConfig = null;
            UI<ListBox>("Servers").ItemsSource = null;
            UI<StackPanel>("ServersPanel").Visibility = Visibility.Collapsed;
            UI<StackPanel>("CredentialsPanel").Visibility = Visibility.Visible;
            UI<StackPanel>("LoginActions").Visibility = Visibility.Visible;
            RefreshLaunch();
        }
        /// <summary>
        /// Shows the server list with the first server selected and swaps the credential panels
        /// out. It clears the password box, so anything that reads the typed password has to run
        /// before this.
        /// </summary>
        private void ShowServers(List<RfWorld> worlds)
        {
            UI<ListBox>("Servers").ItemsSource = worlds;
            UI<ListBox>("Servers").SelectedIndex = 0;
            UI<TextBlock>("SignedInAccount").Text = "Аккаунт: " + signedAccount;
            UI<StackPanel>("CredentialsPanel").Visibility = Visibility.Collapsed;
            UI<StackPanel>("LoginActions").Visibility = Visibility.Collapsed;
            UI<StackPanel>("ServersPanel").Visibility = Visibility.Visible;
            UI<PasswordBox>("AccountPassword").Clear(); RefreshLaunch();
        }
        /// <summary>
        /// Renders the main window content at a fixed 1178 × 758 and writes it as a PNG into the
        /// state folder; it is used only by SmokeTest.
        /// </summary>
        private void SaveTestPreview(string name)
        {
            FrameworkElement root = (FrameworkElement)Window.Content;
            root.Measure(new Size(1178, 758)); root.Arrange(new Rect(0, 0, 1178, 758)); root.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(1178, 758, 96, 96, PixelFormats.Pbgra32); bitmap.Render(root);
            PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream output = File.Create(System.IO.Path.Combine(App.State, name))) encoder.Save(output);
        }
        /// <summary>
        /// Signs in under loginOperation. It authenticates on a worker thread, fetches and verifies
        /// rights, optionally saves the profile, keeps only an encrypted secret, then shows the
        /// server list and switches to the main window.
        /// </summary>
        private async Task SignIn()
        {
            if (operation != null || loginOperation != null) return;
            SetPasswordVisible(false, false);
            // Any previous session is cleared first, so a failed attempt leaves the user fully
            // signed out.
            ClearSignIn();
            string account = UI<ComboBox>("Profiles").Text.Trim();
            string password = UI<PasswordBox>("AccountPassword").Password;
            RfSession.Fixed(account); RfSession.Fixed(password);
            bool remember = UI<CheckBox>("RememberAccount").IsChecked == true;
            // Falls back to App.Root when no client folder is set, so RfConnectionInfo.Load still
            // has a folder to read.
            string root = GameRoot(); if (root == "") root = App.Root;
            var cts = new CancellationTokenSource();
            loginOperation = cts;
            SetBusy(true);
            RfSession session = null; bool keepLogin = false;
            try
            {
                UI<TextBlock>("AccountStatus").Text = "Проверка логина и пароля…";
                Status("Вход в аккаунт…");
                RfConnectionInfo config = RfConnectionInfo.Load(root, false);
                // The session logs each line it reports to auth.log with a UTC timestamp.
                session = new RfSession(cts.Token, line => File.AppendAllText(System.IO.Path.Combine(App.State, "logs", "auth.log"), DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine));
                var worlds = await Task.Run(() => session.Authenticate(account, password, config));
                // Checked after the blocking call returns, because Authenticate only sees the
                // token through the session.
                cts.Token.ThrowIfCancellationRequested();
                UI<TextBlock>("AccountStatus").Text = "Проверка Premium / GM…";
                // Rights are fetched with the same credentials against the configured host and
                // verified for this account before being trusted for badges.
                signedRightsEnvelope = await Task.Run(() => Entitlements.Fetch(account, password, cts.Token, config.Host));
                signedRights = Entitlements.Verify(signedRightsEnvelope, account);
                // AddProfile reads the login and password from the controls, which still hold the
                // typed values; ShowServers clears the password box a few lines later.
                if (remember) AddProfile();
                // Only the value from Credentials.Protect is kept in signedSecret; Launch later
                // reads it back to get the password.
                signedSecret = Credentials.Protect(account, password); signedAccount = account; signedConfig = config;
                // The session and token source sit in fields only while the server list and badges
                // are built. Lines after that clear them and reset keepLogin, so the finally block
                // disposes both and Launch authenticates with a fresh session.
                signedSession = session; signedLifetime = cts; keepLogin = true;
                ShowServers(worlds);
                RefreshRightsLabel();
                signedSession = null; signedLifetime = null; keepLogin = false;
                EnterPublicMain(); Status("Выберите сервер и нажмите «Запустить игру».");
            }
            catch (Exception ex)
            {
                // Distinguishes a user cancel from a real failure by asking the token source
                // rather than the exception type.
                string error = cts.IsCancellationRequested ? "Вход отменён." : "Вход не выполнен: " + ex.Message;
                UI<TextBlock>("AccountStatus").Text = error;
                Status(error);
            }
            finally
            {
                password = null; loginOperation = null;
                // Disposes the session and token source unless a failure struck while they were
                // still owned by the fields; in that case ClearSignIn disposes them later.
                if (!keepLogin) { if (session != null) session.Dispose(); cts.Dispose(); }
                SetBusy(false);
                if (closeAfterCancel) Window.Close();
            }
            // Runs after finally, so the release check starts with the login slot free; it is
            // skipped if the user asked to close.
            if (PublicAuthenticated && !closeAfterCancel) await RefreshPublicRelease();
        }
        /// <summary>
        /// Routes the launch button. A pending bootstrap or launcher update runs an install, and so
        /// does an unverified client while the game is closed; each of these returns without
        /// launching. Otherwise a check runs first, and only a still-verified client continues to
        /// start the game.
        /// </summary>
        private async Task Launch()
        {
            if (operation != null || loginOperation != null) return;
            var world = UI<ListBox>("Servers").SelectedItem as RfWorld;
            if (!PublicAuthenticated || world == null) { Status("Сначала войдите в аккаунт."); return; }
            string root = GameRoot();
            if (root != "" && BootstrapInstaller.Pending(root, App.State)) { await UpdateClient(true, false); return; }
            if (launcherRequired) { await UpdateClient(true, false); return; }
            // While a game is already running, files cannot be replaced, so only a read-only check
            // runs. A verified result continues to start another instance.
            if (UpdateEngine.GameRunning()) { await UpdateClient(false, false); if (!verifiedClient || launcherRequired) return; }
            else
            {
                if (!verifiedClient) { await UpdateClient(true, false); return; }
                await UpdateClient(false, false);
                if (!verifiedClient || launcherRequired) return;
            }
            // Turns the stored secret back into the password, which is used only inside this
            // method and set to null in finally.
            string account = signedAccount, password = Credentials.Read(signedAccount, signedSecret);
            root = GameRoot();
            if (root == "" || !Directory.Exists(root)) { ChooseFolder(); return; }
            // A leftover pending marker means an update was interrupted, so launching is refused
            // until it is finished.
            if (File.Exists(System.IO.Path.Combine(App.State, "pending-" + UpdateEngine.Identity(root) + ".txt"))) { Status("Сначала завершите обновление клиента"); return; }
            try { GameSessions.Check(signedAccount); } catch (Exception ex) { Status(ex.Message); return; }
            // The critical binary must exist in the client folder before any further network work.
            if (!File.Exists(System.IO.Path.Combine(root, "RF_Online.bin"))) { Status("RF_Online.bin не найден в папке клиента."); return; }
            // The session timer is stopped so it cannot sign the user out during the launch.
            sessionTimer.Stop();
            var cts = new CancellationTokenSource();
            loginOperation = cts;
            SetBusy(true); slideTimer.Stop();
            GameStart start = null;
            try
            {
                Status("Подтвердите UAC для запуска игры, если Windows запросит разрешение…");
                // GameRunner.Start receives a factory. Inside it, rights are re-fetched, the
                // critical binary's hash is confirmed, a fresh session authenticates, the same
                // server is found again, and SelectWorld builds the start data.
                await GameRunner.Start(async () =>
                {
                    Status("Проверка Premium / GM…");
                    signedRightsEnvelope = await Task.Run(() => Entitlements.Fetch(account, password, cts.Token, signedConfig.Host));
                    signedRights = Entitlements.Verify(signedRightsEnvelope, account);
                    RefreshRightsLabel();
                    GameSessions.Check(account);
                    Status("Подготовка игрового мира…");
                    string criticalHash = await CriticalClientHash(root, cts.Token);
                    start = await Task.Run(() =>
                    {
                        RfSession session = new RfSession(cts.Token, null);
                        try
                        {
                            var worlds = session.Authenticate(account, password, signedConfig);
                            // The server must match on both index and name; if the list changed
                            // since sign-in, the launch is refused.
                            var current = worlds.FirstOrDefault(w => w.Index == world.Index && w.Name == world.Name);
                            if (current == null) throw new IOException("Список серверов изменился. Войдите заново.");
                            return session.SelectWorld(current, root, account, password, signedConfig);
                        }
                        finally { session.Dispose(); }
                    });
                    // Attaches the verified binary hash and the raw rights envelope to the start
                    // data before it is returned.
                    start.ExpectedClientHash = criticalHash; start.Rights = signedRightsEnvelope;
                    cts.Token.ThrowIfCancellationRequested();
                    Status("Запуск игры…");
                    return start;
                }, cts.Token);
                Status("Игра запущена.");
            }
            catch (OperationCanceledException) { Status("Вход отменён."); }
            catch (Win32Exception ex) { Status(ex.NativeErrorCode == 1223 ? "Запуск отменён в окне UAC." : "Ошибка Windows при запуске (код " + ex.NativeErrorCode + ")."); }
            catch (Exception ex) { Status(cts.IsCancellationRequested ? "Вход отменён." : "Вход не выполнен: " + ex.Message); }
            finally
            {
                if (start != null)
                {
                    // Clears the password and zeroes the DefaultSet array once the start data is
                    // no longer needed.
                    start.Password = null; if (start.DefaultSet != null) Array.Clear(start.DefaultSet, 0, start.DefaultSet.Length);
                }
                password = null; loginOperation = null; cts.Dispose(); SetBusy(false);
                // Honours a close requested during launch; otherwise it resumes the slide
                // carousel.
                if (closeAfterCancel) Window.Close(); else if (Window.IsLoaded) slideTimer.Start();
            }
        }
        /// <summary>
        /// UseShellExecute hands the URL to the shell so it opens in the default browser.
        /// </summary>
        private static void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        /// <summary>
        /// A close during sign-in or launch cancels it and defers the close until that method's
        /// finally. During an update the user is asked first. If the update finished while the
        /// dialog was open, the close simply proceeds; otherwise it is cancelled and UpdateClient's
        /// finally closes the window. Later attempts while the close is pending are ignored.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (loginOperation != null) { e.Cancel = true; closeAfterCancel = true; loginOperation.Cancel(); return; }
            if (operation == null) return;
            e.Cancel = true;
            if (closeAfterCancel) return;
            if (MessageBox.Show(Window, "Остановить загрузку и закрыть лаунчер? Загруженные части сохранятся.", "TelteMex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { if (operation == null) e.Cancel = false; else { closeAfterCancel = true; operation.Cancel(); } }
        }
        private void ShowSettings()
        {
            if (operation != null || loginOperation != null) return;
            string clientRoot = ClientFolder.ForSettings(App.Root, GameRoot());
            // ClientFolder.ForSettings returns an empty string when no client config is found next
            // to the launcher or in the client root.
            if (clientRoot == "") { Status("R3Engine.ini не найден рядом с лаунчером. Выберите клиент кнопкой «Папка игры»."); return; }
            if (UpdateEngine.GameRunning()) { Status("Закройте игру перед изменением её настроек"); return; }
            slideTimer.Stop();
            try
            {
                var settingsWindow = new GameOptionsWindow(Window, clientRoot);
                bool? changed = settingsWindow.Window.ShowDialog();
                // Saved game settings invalidate verification, so the next launch runs a file
                // check first.
                if (changed == true) { verifiedClient = false; RefreshLaunch(); Status("Настройки сохранены. При входе файлы будут проверены автоматически."); }
            }
            finally { if (Window.IsLoaded) slideTimer.Start(); }
        }
        /// <summary>
        /// Self-test. It swaps in empty settings and exercises profiles, password reveal, slides,
        /// folder selection, launch gating and launcher-update blocking, throwing on the first
        /// failure. The finally block restores and saves the user's original settings; files it
        /// creates in the state folder are left there.
        /// </summary>
        public void SmokeTest()
        {
            var originalSettings = settings;
            try
            {
                settings = new Settings(); RefreshProfiles();
                // Adds six profiles and expects the capacity to stop the list at five.
                for (int i = 0; i < 6; i++) { UI<ComboBox>("Profiles").Text = "test-user-" + i; UI<PasswordBox>("AccountPassword").Password = "Fixture9"; AddProfile(); }
                if (settings.Profiles.Count != 5) throw new Exception("Profile limit failed");
                UI<ComboBox>("Profiles").SelectedIndex = 4; if (UI<PasswordBox>("AccountPassword").Password != "Fixture9") throw new Exception("Saved password not loaded");
                UI<ComboBox>("Profiles").SelectedIndex = 2; RemoveProfile();
                if (settings.Profiles.Count != 4) throw new Exception("Profile removal failed");
                Settings saved = json.Deserialize<Settings>(File.ReadAllText(System.IO.Path.Combine(App.State, "settings.json")));
                if (saved.Profiles.Count != 4) throw new Exception("Profile persistence failed");
                // Fails if the plain test password appears anywhere in the saved file or the
                // stored secret count differs from the profile count.
                if (File.ReadAllText(System.IO.Path.Combine(App.State, "settings.json")).Contains("Fixture9") || saved.Secrets.Count != 4) throw new Exception("Password storage or removal failed");
                if (!BuildFlavor.RequiresClientVerification(false)) throw new Exception("Build-specific automatic updater policy failed");
                ComboBox profiles = UI<ComboBox>("Profiles"); profiles.ApplyTemplate();
                TextBox editor = profiles.Template.FindName("PART_EditableTextBox", profiles) as TextBox;
                if (editor == null || editor.IsReadOnly || !editor.IsEnabled) throw new Exception("Login editor unavailable");
                editor.Text = "Log_Тест12"; if (profiles.Text != "Log_Тест12") throw new Exception("Login text binding failed");
                UI<PasswordBox>("AccountPassword").Password = "Fixture9"; AddProfile();
                if (settings.SelectedProfile != "Log_Тест12") throw new Exception("Typed login not saved");
                passwordEye.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (!revealingPassword || revealedPassword.Text != "Fixture9" || UI<PasswordBox>("AccountPassword").Visibility != Visibility.Collapsed) throw new Exception("Password reveal failed");
                revealedPassword.Text = "Changed9"; if (UI<PasswordBox>("AccountPassword").Password != "Changed9") throw new Exception("Visible password synchronization failed");
                passwordEye.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (revealingPassword || revealedPassword.Text != "" || UI<PasswordBox>("AccountPassword").Password != "Changed9") throw new Exception("Password hide or clearing failed");
                SetPasswordVisible(true, false); LoadSecret();
                if (revealingPassword || revealedPassword.Text != "") throw new Exception("Profile switch did not hide password");
                foreach (string theme in slides)
                {
                    SetTheme(theme, false);
                    if (UI<Image>("HeroImage").Source == null) throw new Exception("Slide missing");
                    if (outlines.Any(t => t.Visibility != (theme == "site" ? Visibility.Hidden : Visibility.Visible))) throw new Exception("Outline visibility");
                }
                // Checks the wrap-around arithmetic directly: from slide 0 the next index must be
                // 1.
                SelectSlide(0, false); SelectSlide((slideIndex + 1) % slides.Length, false);
                if (slideIndex != 1) throw new Exception("Auto advance");
                slideDots[3].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (slideIndex != 3 || slideTimer.Interval != TimeSpan.FromSeconds(10)) throw new Exception("Manual slide selection");
                SelectSlide(0, false);
                // Pushes a nested dispatcher frame so the real ten-second timer can tick. A
                // 13-second timeout ends the wait if it never does, and the extra handler is
                // removed afterwards.
                DispatcherFrame frame = new DispatcherFrame();
                bool ticked = false;
                EventHandler tick = (s, e) => { ticked = slideIndex == 1; frame.Continue = false; };
                DispatcherTimer timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(13) };
                timeout.Tick += (s, e) => { frame.Continue = false; };
                slideTimer.Tick += tick; slideTimer.Start(); timeout.Start();
                try { Dispatcher.PushFrame(frame); }
                finally { slideTimer.Stop(); timeout.Stop(); slideTimer.Tick -= tick; }
                if (!ticked) throw new Exception("Actual ten-second automatic slide timer failed");
                string client = System.IO.Path.Combine(App.State, "settings-ui-fixture"); Directory.CreateDirectory(client);
                File.WriteAllText(System.IO.Path.Combine(client, "R3Engine.ini"), "[RenderState]\nScreenXSize=1280\nScreenYSize=720\nbFullScreen=FALSE\nTextureDetail=3\nShadowDetail=3\nDynamicLight=3\n");
                new GameOptionsWindow(Window, client).SmokeTest();
                // Picking App.Root itself must store ".", resolve back to App.Root and keep launch
                // disabled while signed out.
                SelectClientFolder(App.Root);
                if (settings.GamePath != "." || !System.IO.Path.GetFullPath(GameRoot()).TrimEnd('\\').Equals(App.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || UI<Button>("LaunchButton").IsEnabled) throw new Exception("Same-folder selection or authenticated update gate failed");
                // Uses a uniquely named sibling folder of App.Root as a second client location.
                string second = System.IO.Path.Combine(System.IO.Directory.GetParent(App.Root.TrimEnd('\\')).FullName, "qa-client-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(second);
                SelectClientFolder(second);
                if (UI<Button>("LaunchButton").IsEnabled || verifiedClient || UI<Button>("UpdateButton").Visibility != Visibility.Collapsed) throw new Exception("Combined update action failed");
                verifiedClient = true; RefreshLaunch();
                if (UI<Button>("LaunchButton").IsEnabled) throw new Exception("Verified client must still require authentication");
                SaveTestPreview("ui-login.png");
                SaveEntryPreview(System.IO.Path.Combine(App.State, "entry-window.png"));
                if (EntryWindow == Window || PublicAuthenticated || serviceLabels.Count != 1) throw new Exception("Entry window or zone-only status failed");
                bool verifiedBeforeUnauthenticatedUpdate = verifiedClient;
                // Safe to block on here because the unauthenticated call returns before its first
                // await.
                UpdateClient(true, false).GetAwaiter().GetResult();
                if (operation != null || verifiedClient != verifiedBeforeUnauthenticatedUpdate) throw new Exception("Unauthenticated update allowed");
                // Simulates a signed-in state with an encrypted fixture secret and one server,
                // without contacting any service.
                signedAccount = "fixture"; signedSecret = Credentials.Protect("fixture", "Fixture9");
                signedLifetime = new CancellationTokenSource(); signedSession = new RfSession(signedLifetime.Token, null);
                ShowServers(new List<RfWorld> { new RfWorld { Name = "TelteMex", Index = 0 } });
                if (UI<ListBox>("Servers").SelectedIndex != 0 || !UI<Button>("LaunchButton").IsEnabled || UI<StackPanel>("CredentialsPanel").Visibility != Visibility.Collapsed || UI<StackPanel>("ServersPanel").Visibility != Visibility.Visible) throw new Exception("Server selection state failed");
                // Red component 155 is the enabled launch colour set in RefreshLaunch.
                if (((SolidColorBrush)UI<Button>("LaunchButton").Background).Color.R != 155 || Window.FindName("NavSettings") != null) throw new Exception("Active launch color or navigation failed");
                SaveTestPreview("ui-servers.png");
                // Writing the bootstrap journal file makes Pending true, which must switch the
                // launch button to the update label.
                string journal = BootstrapInstaller.Journal(GameRoot(), App.State);
                File.WriteAllText(journal, "fixture"); RefreshLaunch();
                if (UI<Button>("LaunchButton").Content.ToString() != "ОБНОВИТЬ") throw new Exception("Partial archive installation must require resume in both variants");
                File.Delete(journal); RefreshLaunch();
                ClientManifest mandatory = new ClientManifest(); mandatory.Launchers.Add("TelteMex.exe", new UpdateFile { Path = "TelteMex.exe", Size = new FileInfo(LauncherUpdater.Executable).Length, Hash = new string('0', 64) });
                // The manifest lists a launcher entry expected to differ from the running
                // executable. With install = false the check must block readiness and return false
                // without downloading anything.
                if (CheckLauncherUpdate(mandatory, false, CancellationToken.None).GetAwaiter().GetResult() || !launcherRequired || verifiedClient || UI<Button>("LaunchButton").Content.ToString() != "ОБНОВИТЬ") throw new Exception("Mandatory launcher update must block game readiness without downloading");
                launcherRequired = false; verifiedClient = true; RefreshLaunch();
                ClearSignIn();
                if (UI<Button>("LaunchButton").IsEnabled || UI<StackPanel>("CredentialsPanel").Visibility != Visibility.Visible) throw new Exception("Sign-out failed");
                operation = new CancellationTokenSource(); SetBusy(true);
                if (UI<Button>("LaunchButton").IsEnabled) throw new Exception("Launch active during update");
                operation.Dispose(); operation = null; SetBusy(false);
                File.WriteAllText(System.IO.Path.Combine(App.State, "ui-test.txt"), "PASS: profiles; four slides; manual indicator click; actual ten-second DispatcherTimer; black outline except main slide; settings aspect-ratio filters and QHD/UHD/UltraWide options.");
            }
            finally { settings = originalSettings; Save(); }
        }
        /// <summary>
        /// Signed in means both the account name and its encrypted secret are set; the session
        /// object is not part of this test.
        /// </summary>
        private bool PublicAuthenticated { get { return signedAccount != null && signedSecret != null; } }
        public Window EntryWindow { get { return loginWindow; } }
        /// <summary>
        /// Renders the sign-in window at the same fixed size as SaveTestPreview, to a caller-chosen
        /// path.
        /// </summary>
        public void SaveEntryPreview(string path)
        {
            FrameworkElement root = (FrameworkElement)EntryWindow.Content;
            root.Measure(new Size(1178, 758)); root.Arrange(new Rect(0, 0, 1178, 758)); root.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(1178, 758, 96, 96, PixelFormats.Pbgra32); bitmap.Render(root);
            PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream output = File.Create(path)) encoder.Save(output);
        }
        /// <summary>
        /// Builds the borderless sign-in window with a fixed 1178 × 758 layout inside a Viewbox, so
        /// it scales as one picture. The credential and login-action panels move from the main
        /// window into its card, while the server panel stays in the main window.
        /// </summary>
        private void CreatePublicShell()
        {
            loginWindow = new Window
            {
                Title = "TelteMex · Вход", Width = 1180, Height = 760, MinWidth = 980, MinHeight = 630,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.CanMinimize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Window.Background, Foreground = Window.Foreground, Resources = Window.Resources, Icon = Window.Icon
            };
            // Hides a revealed password whenever the sign-in window loses focus.
            loginWindow.Deactivated += (s, e) => SetPasswordVisible(false, false);
            Grid background = new Grid { Width = 1178, Height = 758, Background = new ImageBrush(LoadImage("login-background.png")) { Stretch = Stretch.UniformToFill } };
            loginWindow.Content = new Viewbox { Child = background, Stretch = Stretch.Uniform };
            background.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });
            background.RowDefinitions.Add(new RowDefinition());
            background.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(690) });
            background.ColumnDefinitions.Add(new ColumnDefinition());
            Grid bar = new Grid { Background = new SolidColorBrush(Color.FromRgb(17, 18, 14)) };
            Grid.SetColumnSpan(bar, 2); background.Children.Add(bar);
            bar.Children.Add(new TextBlock { Text = "TELTEMEX  /  RF ONLINE", FontFamily = new FontFamily("Georgia"), FontSize = 23, Margin = new Thickness(28, 18, 0, 0) });
            Button close = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 14, 10), Width = 44 };
            close.Click += (s, e) => loginWindow.Close();
            bar.Children.Add(close);
            // Dragging starts only on the title text or the bar itself, so the close button keeps
            // its click.
            bar.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource is TextBlock || e.OriginalSource == bar) try { loginWindow.DragMove(); } catch (InvalidOperationException) { } };
            Image art = new Image { Source = LoadImage("login-art.png"), Stretch = Stretch.UniformToFill };
            Grid.SetRow(art, 1); background.Children.Add(art);
            StackPanel panel = new StackPanel { Margin = new Thickness(36, 45, 36, 20) };
            Border card = new Border { Background = new SolidColorBrush(Color.FromArgb(247, 17, 20, 15)), BorderBrush = new SolidColorBrush(Color.FromRgb(104, 81, 42)), BorderThickness = new Thickness(1), Child = panel };
            Grid.SetRow(card, 1); Grid.SetColumn(card, 1); background.Children.Add(card);
            foreach (string name in new[] { "CredentialsPanel", "LoginActions" })
            {
                StackPanel control = UI<StackPanel>(name);
                ((Panel)control.Parent).Children.Remove(control);
                control.Margin = new Thickness(0, 0, 0, name == "CredentialsPanel" ? 24 : 0);
                panel.Children.Add(control);
            }
            ((TextBlock)UI<StackPanel>("CredentialsPanel").Children[0]).Text = "Вход в аккаунт";
            Button register = new Button { Content = "РЕГИСТРАЦИЯ НА САЙТЕ", Margin = new Thickness(0, 20, 0, 0) };
            register.Click += (s, e) => Open("https://www.game-portal.example/rfo/register.php");
            panel.Children.Add(register);
            StackPanel serversPanel = UI<StackPanel>("ServersPanel");
            UI<ListBox>("Servers").Height = 88;
            Button userPanel = new Button { Content = "ЛИЧНЫЙ КАБИНЕТ  ↗", Margin = new Thickness(0, 18, 0, 0) };
            userPanel.Click += (s, e) => Open("https://www.game-portal.example/rfo/");
            serversPanel.Children.Add(userPanel);
            // Each label added here must line up by index with the keys and names arrays in
            // RefreshServiceStatus.
            foreach (string service in new[] { "Зона" })
            {
                TextBlock label = new TextBlock { Text = "● " + service + " · неизвестно", FontSize = 12, Margin = new Thickness(0, 12, 0, 0), Foreground = Brushes.Gray, ToolTip = "Доступность службы по веб-статусу; не проверка входа в игровой мир" };
                serviceLabels.Add(label); serversPanel.Children.Add(label);
            }
            releaseLabel = new TextBlock { Text = "Версия клиента · проверка после входа", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 16, 0, 0) };
            serversPanel.Children.Add(releaseLabel);
            // This runs after the constructor's ClearSignIn handler for the same button;
            // ReturnToLogin clears the sign-in state again and brings back the sign-in window.
            UI<Button>("SignOut").Click += (s, e) => ReturnToLogin();
            // Closing the sign-in window during a login cancels it and defers the close. Otherwise
            // it closes the main window and shuts the application down; publicClosing stops the
            // two Closing handlers from re-entering each other.
            loginWindow.Closing += (s, e) =>
            {
                if (publicClosing) return;
                if (loginOperation != null) { e.Cancel = true; closeAfterCancel = true; loginOperation.Cancel(); return; }
                publicClosing = true; Window.Close(); Application.Current.Shutdown();
            };
            // Closing the main window also stops release polling and closes the sign-in window.
            Window.Closed += (s, e) => { releaseTimer.Stop(); publicClosing = true; loginWindow.Close(); };
            // Every 30 seconds while signed in, the badges are refreshed and the release check
            // runs.
            releaseTimer.Tick += async (s, e) => { RefreshRightsLabel(); await RefreshPublicRelease(); };
            FrameworkElement root = (FrameworkElement)loginWindow.Content;
            root.Measure(new Size(1178, 758)); root.Arrange(new Rect(0, 0, 1178, 758)); root.UpdateLayout();
            RefreshLaunch();
        }
        private void EnterPublicMain()
        {
            // Bumping authEpoch makes any release refresh still in flight drop its result.
            // Clearing verification and the signature forces a fresh check for this session.
            authEpoch++; verifiedClient = false; releaseSignature = "";
            // The main window takes over the sign-in window's position and becomes
            // Application.MainWindow before the sign-in window is hidden.
            Application.Current.MainWindow = Window; Window.Left = loginWindow.Left; Window.Top = loginWindow.Top; Window.Show(); loginWindow.Hide(); releaseTimer.Start();
        }
        private void ReturnToLogin()
        {
            // Signs out and, unless the application is closing, swaps back to the sign-in window
            // at the main window's position.
            authEpoch++; releaseTimer.Stop(); releaseSignature = ""; verifiedClient = false; ClearSignIn();
            if (publicClosing) return;
            Application.Current.MainWindow = loginWindow; loginWindow.Left = Window.Left; loginWindow.Top = Window.Top; loginWindow.Show(); Window.Hide();
        }
        /// <summary>
        /// Polls service status and the release manifest; releaseBusy stops overlapping ticks.
        /// After each await the saved epoch is compared, so a sign-out or new sign-in during the
        /// request discards the result.
        /// </summary>
        private async Task RefreshPublicRelease()
        {
            if (!PublicAuthenticated || releaseBusy || operation != null || loginOperation != null || UpdateEngine.GameRunning()) return;
            releaseBusy = true; int epoch = authEpoch;
            try
            {
                await RefreshServiceStatus();
                if (epoch != authEpoch || !PublicAuthenticated) return;
                ClientManifest release = await new UpdateEngine(App.State, null, null).ReadManifest(new Uri(settings.ManifestUrl), CancellationToken.None);
                if (epoch != authEpoch || !PublicAuthenticated) return;
                // Any change in version, file size or hash, launcher hash, or archive entry
                // changes this string and triggers a new check. For example,
                // "12|data.pak:4096:ab…|TelteMex.exe:cd…|" becomes a different signature as soon
                // as data.pak's hash changes.
                string signature = release.Version + "|" + string.Join("|", release.Files.Select(f => f.Path + ":" + f.Size + ":" + f.Hash)) + "|" + string.Join("|", release.Launchers.Values.Select(f => f.Path + ":" + f.Hash)) + "|" + (release.Archive == null ? "" : release.Archive.File.Path + ":" + release.Archive.File.Hash + ":" + release.Archive.Unpacked);
                releaseLabel.Text = "Версия на сервере: " + release.Version;
                // An unchanged signature means nothing to do. The first call after sign-in always
                // proceeds because the signature was reset to an empty string.
                if (signature == releaseSignature) return;
                releaseSignature = signature; verifiedClient = false; RefreshLaunch();
                string root = GameRoot();
                // A changed release triggers a read-only check (install = false), so the user
                // still has to click to download anything.
                if (root != "" && Directory.Exists(root)) await UpdateClient(false, false);
                else Status("Выберите папку игры для загрузки клиента.");
            }
            catch (Exception ex) { verifiedClient = false; Status("Сервер обновлений недоступен: " + ex.Message); RefreshLaunch(); releaseSignature = ""; }
            finally { releaseBusy = false; }
        }
        /// <summary>
        /// Fetches a small JSON map of service name to availability with 3-second timeouts and no
        /// caching. Any failure, including a null result, leaves each label showing "unknown".
        /// </summary>
        private async Task RefreshServiceStatus()
        {
            Dictionary<string, bool> services = new Dictionary<string, bool>();
            string[] keys = new[] { "zone" };
            string[] names = new[] { "Зона" };
            try
            {
                string body = await Task.Run(() =>
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://203.0.113.7/rfbc-status.php");
                    request.Timeout = 3000; request.ReadWriteTimeout = 3000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (WebResponse response = request.GetResponse()) using (Stream reader = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[1024]; int count;
                        // Reads in 1 KB chunks and aborts once the body would exceed 8192 bytes;
                        // for example, 8000 bytes already read plus a 1024-byte chunk throws.
                        while ((count = reader.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + count > 8192) throw new IOException("Ответ статусов слишком большой"); buffer.Write(chunk, 0, count); }
                        return Encoding.UTF8.GetString(buffer.ToArray());
                    }
                });
                services = json.Deserialize<Dictionary<string, bool>>(body);
            }
            catch { }
            for (int i = 0; i < serviceLabels.Count; i++)
            {
                bool online;
                // known is true only when the key is present; online then takes the stored value,
                // so a missing key shows grey and false shows red.
                bool known = services != null && services.TryGetValue(keys[i], out online); online = known && services[keys[i]];
                serviceLabels[i].Text = "● " + names[i] + (known ? (online ? " · доступна" : " · недоступна") : " · неизвестно");
                serviceLabels[i].Foreground = known ? (online ? Brushes.LightGreen : Brushes.IndianRed) : Brushes.Gray;
            }
        }
        /// <summary>
        /// Re-reads the manifest, locates the critical binary entry and checks it on disk. Size is
        /// compared before hashing, so a wrong size fails without reading the file. A missing,
        /// resized or re-hashed file clears verification and throws; otherwise the manifest hash is
        /// returned.
        /// </summary>
        private async Task<string> CriticalClientHash(string root, CancellationToken token)
        {
            var release = await new UpdateEngine(App.State, null, null).ReadManifest(new Uri(settings.ManifestUrl), token);
            var client = release.Files.FirstOrDefault(f => f.Path.Equals("RF_Online.bin", StringComparison.OrdinalIgnoreCase));
            if (client == null) throw new IOException("В манифесте отсутствует обязательный RF_Online.bin.");
            string path = UpdateEngine.Target(root, client.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != client.Size || await Task.Run(() => UpdateEngine.Hash(path, token)) != client.Hash)
            {
                verifiedClient = false;
                throw new IOException("RF_Online.bin изменён. Нажмите «Обновить».");
            }
            return client.Hash;
        }

        /// <summary>
        /// Wraps the password box in a 33-high Grid together with a plain TextBox for revealed text
        /// and an eye button on the right. The 37 px right padding keeps typed text clear of the
        /// 33-wide button.
        /// </summary>
        private void SetupPasswordReveal()
        {
            PasswordBox password = UI<PasswordBox>("AccountPassword");
            var parent = (Panel)password.Parent;
            int index = parent.Children.IndexOf(password);
            parent.Children.RemoveAt(index);
            Grid field = new Grid { Height = 33 };
            parent.Children.Insert(index, field);
            password.Padding = new Thickness(9, 5, 37, 5);
            field.Children.Add(password);
            // The reveal box mirrors the password box's 12-character limit and styling. Undo and
            // spell check are off so the revealed text is not retained or underlined.
            revealedPassword = new TextBox
            {
                Height = 33, MaxLength = 12, Padding = password.Padding, Background = password.Background,
                Foreground = password.Foreground, BorderBrush = password.BorderBrush, VerticalContentAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed, IsUndoEnabled = false, SpellCheck = { IsEnabled = false }
            };
            field.Children.Add(revealedPassword);

            Grid eye = new Grid { Width = 21, Height = 17, IsHitTestVisible = false };
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(162, 153, 134));
            eye.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M1,8.5 C6,0 15,0 20,8.5 C15,17 6,17 1,8.5 Z"), Stroke = brush, StrokeThickness = 1.2 });
            eye.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Stroke = brush, StrokeThickness = 1.2 });
            // The slash over the eye is shown while the password is hidden and removed while it is
            // revealed.
            eyeSlash = new System.Windows.Shapes.Line { X1 = 2, Y1 = 1, X2 = 19, Y2 = 16, Stroke = brush, StrokeThickness = 1.5 };
            eye.Children.Add(eyeSlash);
            passwordEye = new Button
            {
                Content = eye, Width = 33, Height = 31, Padding = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "Показать пароль"
            };
            AutomationProperties.SetName(passwordEye, "Показать пароль");
            field.Children.Add(passwordEye);
            // The eye button does nothing while an operation runs, matching SetBusy disabling it.
            passwordEye.Click += (s, e) => { if (loginOperation == null && operation == null) SetPasswordVisible(!revealingPassword, true); };
            // Keeps the revealed text in step with edits made in the password box, but only while
            // revealing.
            password.PasswordChanged += (s, e) =>
            {
                if (syncingPassword) return;
                if (revealingPassword) { syncingPassword = true; try { revealedPassword.Text = password.Password; } finally { syncingPassword = false; } }
            };
            // Copies edits in the revealed box back into the password box. Changes while hidden,
            // including the Clear in SetPasswordVisible, are ignored.
            revealedPassword.TextChanged += (s, e) =>
            {
                if (syncingPassword || !revealingPassword) return;
                syncingPassword = true; try { password.Password = revealedPassword.Text; } finally { syncingPassword = false; }
            };
            // Enter in the revealed box hides it before signing in, so the plain text is cleared
            // before the request starts.
            revealedPassword.KeyDown += async (s, e) => { if (e.Key == Key.Return) { e.Handled = true; SetPasswordVisible(false, false); try { await SignIn(); } catch (Exception ex) { UI<TextBlock>("AccountStatus").Text = ex.Message; Status(ex.Message); } } };
            // The main window losing focus also hides a revealed password.
            Window.Deactivated += (s, e) => SetPasswordVisible(false, false);
        }
        /// <summary>
        /// Switches between masked and plain display with syncingPassword set, so the copy in
        /// either direction does not trigger the opposite handler. Hiding clears the plain TextBox
        /// so no readable copy stays in the visual tree.
        /// </summary>
        private void SetPasswordVisible(bool visible, bool focus = false)
        {
            if (revealedPassword == null) return;
            PasswordBox password = UI<PasswordBox>("AccountPassword");
            syncingPassword = true;
            try
            {
                revealingPassword = visible;
                if (visible) { revealedPassword.Text = password.Password; password.Visibility = Visibility.Collapsed; revealedPassword.Visibility = Visibility.Visible; }
                else { password.Visibility = Visibility.Visible; revealedPassword.Visibility = Visibility.Collapsed; revealedPassword.Clear(); }
                eyeSlash.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                passwordEye.ToolTip = visible ? "Скрыть пароль" : "Показать пароль";
                AutomationProperties.SetName(passwordEye, passwordEye.ToolTip.ToString());
            }
            finally { syncingPassword = false; }
            if (focus)
            {
                // Focus is moved only when the eye button was clicked; showing puts the caret at
                // the end of the text.
                if (visible) { revealedPassword.Focus(); revealedPassword.CaretIndex = revealedPassword.Text.Length; }
                else password.Focus();
            }
        }

        /// <summary>
        /// Returns true only when no launcher update is required. Otherwise it blocks launching;
        /// without install it just returns false. With install it asks the user, stages the new
        /// executable for the signed account and selected server, and starts the helper; it sets
        /// restartingLauncher so UpdateClient closes the window.
        /// </summary>
        private async Task<bool> CheckLauncherUpdate(ClientManifest manifest, bool install, CancellationToken token)
        {
            launcherRequired = LauncherUpdater.Needed(manifest);
            if (!launcherRequired) return true;
            verifiedClient = false; Status("Требуется обновление Launcher. Запуск игры заблокирован."); RefreshLaunch();
            if (!install) return false;
            if (MessageBox.Show(Window, "Нажмите Ок чтобы обновить Launcher", "Обновление Launcher", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) { Status("Обновление отменено. Обновите Launcher, чтобы запустить игру."); return false; }
            if (UpdateEngine.GameRunning()) throw new IOException("Закройте игру перед обновлением Launcher.");
            Status("Загрузка новой версии Launcher…");
            // Assumes the manifest keys its launcher entry by the executable name; this lookup
            // throws if the key is absent.
            UpdateFile file = manifest.Launchers["TelteMex.exe"];
            RfWorld selected = UI<ListBox>("Servers").SelectedItem as RfWorld;
            // A server must be selected because its index is passed to staging, and
            // ScheduleLauncherResume later uses it to pick the same server.
            if (selected == null) throw new IOException("Выберите сервер.");
            string path = await LauncherUpdater.Stage(new Uri(settings.ManifestUrl), file, signedAccount, signedSecret, selected.Index, token);
            Status("Новая версия проверена. Перезапуск Launcher…");
            await LauncherUpdater.StartHelper(path, token);
            restartingLauncher = true;
            return false;
        }
        /// <summary>
        /// Picks up a pending launcher-update job and runs it once, when the sign-in window first
        /// loads. It refills the login from the job, signs in, reselects the same server by index
        /// and resumes the install update.
        /// </summary>
        public void ScheduleLauncherResume(string path)
        {
            LauncherUpdateJob job = LauncherUpdater.ConsumeResume(path);
            RoutedEventHandler resume = null;
            resume = async (s, e) =>
            {
                // Unsubscribes first so the handler runs only once, even if Loaded fires again.
                loginWindow.Loaded -= resume;
                try
                {
                    UI<ComboBox>("Profiles").Text = job.Account;
                    UI<PasswordBox>("AccountPassword").Password = Credentials.Read(job.Account, job.Secret);
                    // Remember is cleared so the automatic sign-in does not add or overwrite a
                    // saved profile.
                    UI<CheckBox>("RememberAccount").IsChecked = false;
                    await SignIn();
                    // A failed sign-in already reported its reason, so the resume stops without a
                    // second message.
                    if (!PublicAuthenticated) return;
                    var list = UI<ListBox>("Servers").ItemsSource as List<RfWorld>;
                    RfWorld world = list == null ? null : list.FirstOrDefault(w => w.Index == job.World);
                    if (world == null) throw new IOException("Сервер для продолжения не найден.");
                    UI<ListBox>("Servers").SelectedItem = world;
                    await UpdateClient(true, false);
                }
                catch (Exception ex) { Status("Продолжение обновления: " + ex.Message); UI<TextBlock>("AccountStatus").Text = "Не удалось автоматически продолжить. Войдите в аккаунт заново."; }
                finally { job.Secret = null; SetPasswordVisible(false, false); }
            };
            loginWindow.Loaded += resume;
        }
    }
}
