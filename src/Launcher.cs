/*
 * Runs a borderless WPF launcher whose one main button starts, installs or updates the game, with
 * a crossfading slideshow behind it. A manifest fetched on a background thread drives the rest:
 * CheckForUpdates stores it, TrySelfUpdate may replace the launcher's own exe from it, Plan
 * compares it with the disk and a saved state file, and RunInstall downloads gzip blobs through
 * Download and FetchBlob, checks each file's SHA-256 and moves it into place. Background threads
 * reach controls only through Stage, SetStatus, Fail, InstallFailed, RefreshState or an explicit
 * Dispatcher.BeginInvoke. The busy and installing flags keep a launch, an install and a repair
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>
/// Clinkerworks Launcher - a launcher window with a cinematic slideshow and a
/// one-click PLAY button that starts the game's Clinkerworks.exe.
///
/// It also works as the game's installer: if Clinkerworks isn't installed yet,
/// the button says INSTALL, and if the server has a newer game version it says
/// UPDATE. Both download from the launcher server and only fetch what changed.
/// The launcher itself keeps itself up to date (a new launcher .exe is downloaded,
/// swapped in, and relaunched).
/// </summary>
class Launcher : Window
{
    /// <summary>
    /// The executable PLAY starts; IsGameDir treats a folder as an installed game only when a file
    /// with exactly this name sits directly inside it.
    /// </summary>
    const string GameExe = "Clinkerworks.exe";
    /// <summary>
    /// Process name without extension, used by GetProcessesByName, as the folder name under local
    /// app data, and by PickInstallFolder when it decides whether to add a subfolder.
    /// </summary>
    const string GameProcess = "Clinkerworks";
    const string SiteUrl = "https://launcher-site.example";
    const string SupportUrl = "https://launcher-site.example/support";

    /// <summary>The launcher's own build number. A manifest announcing a newer
    /// launcher build makes the installed launcher update itself.</summary>
    public const int LauncherBuild = 1;

    /// <summary>
    /// Accent color shared by the play button's glow and the active slideshow dot.
    /// </summary>
    static readonly Color EmberC = Color.FromRgb(242, 122, 46);
    /// <summary>
    /// Frozen so the static brushes are read-only and shareable; SetStatus switches between Dim for
    /// normal messages and ErrorBrush for errors.
    /// </summary>
    static readonly Brush Dim = Frozen(new SolidColorBrush(Color.FromRgb(210, 198, 186)));
    static readonly Brush ErrorBrush = Frozen(new SolidColorBrush(Color.FromRgb(255, 138, 106)));

    // The five key-art stills and their captions.
    static readonly string[][] Slides = new string[][]
    {
        new[] { "bg1.jpg", "The Stoker is awake" },
        new[] { "bg2.jpg", "No. 2 Furnace - keep fed" },
        new[] { "bg3.jpg", "Climb the catwalks" },
        new[] { "bg4.jpg", "Stay out of its light" },
        new[] { "bg5.jpg", "Clock in with your crew" },
    };

    /// <summary>
    /// Number of worker threads Download runs at once; each takes blob ids from one shared queue
    /// until it is empty or a worker has failed.
    /// </summary>
    const int Parallel = 4;

    /// <summary>
    /// Root element parsed from the embedded XAML; every named control below is looked up from it
    /// through Find.
    /// </summary>
    readonly FrameworkElement root;
    readonly Grid frame;
    /// <summary>
    /// The two stacked images take turns as front and back so ShowSlide can crossfade between them;
    /// frontIsA says which one is in front.
    /// </summary>
    readonly Image slideA, slideB;
    readonly StackPanel dots;
    readonly TextBlock caption, statusText, playText;
    readonly Button playBtn, folderBtn;
    readonly Grid progressTrack;
    readonly Border progressFill;
    readonly DropShadowEffect glow;
    /// <summary>
    /// Decoded slides indexed like Slides; an entry is null when its image failed to load, which
    /// keeps slide i paired with dot i.
    /// </summary>
    readonly List<BitmapImage> slideImages = new List<BitmapImage>();

    /// <summary>Where the game is (or will be installed). PLAY launches Clinkerworks.exe in here.</summary>
    string gameDir;
    /// <summary>
    /// Set by Play for the whole launch watch and cleared only by Fail, so after a launch that
    /// succeeds it stays set until the window closes.
    /// </summary>
    volatile bool busy;
    /// <summary>
    /// Index of the slide currently in front; starts at 0 to match the first image set in
    /// SetupSlides.
    /// </summary>
    int slide;
    bool frontIsA = true;
    /// <summary>
    /// progress is the confirmed percentage, progressCap the ceiling the bar may creep toward, and
    /// shown the animated value actually drawn; all run from 0 to 100 and change only on the UI
    /// thread.
    /// </summary>
    double progress, progressCap, shown;
    DispatcherTimer progressTimer, slideTimer;

    /// <summary>
    /// WPF windows and the WinForms folder dialog both need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    static void Main() { new Application().Run(new Launcher()); }

    public Launcher()
    {
        Title = "Clinkerworks Launcher";
        // With no system frame and a transparent background, the XAML draws its own rounded frame
        // and title bar; the title bar drag handler and the minimize and close buttons below stand
        // in for the system chrome.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanMinimize;
        Width = 1176;
        Height = 716;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        // A missing or unreadable icon resource is ignored, leaving the default window icon.
        try { Icon = BitmapFrame.Create(Resource("clinkerworks.ico")); } catch { }

        // Resource throws FileNotFoundException when the XAML is not embedded, so the window
        // cannot be built without it.
        using (var stream = Resource("MainWindow.xaml"))
            root = (FrameworkElement)XamlReader.Load(stream);
        Content = root;

        // Each lookup is cast directly, so an element that is absent or of another type throws
        // here, during construction.
        frame = (Grid)Find("Frame");
        slideA = (Image)Find("SlideA"); slideB = (Image)Find("SlideB");
        dots = (StackPanel)Find("Dots");
        caption = (TextBlock)Find("SlideCaption");
        statusText = (TextBlock)Find("StatusText");
        playText = (TextBlock)Find("PlayText");
        playBtn = (Button)Find("PlayBtn");
        folderBtn = (Button)Find("FolderBtn");
        progressTrack = (Grid)Find("ProgressTrack");
        progressFill = (Border)Find("ProgressFill");
        // Logo and title art are optional, and a failure leaves those elements empty. The logo is
        // decoded at 96 pixels wide and the title at its own size.
        try { ((ImageBrush)Find("SmallLogo")).ImageSource = LoadImage("logo.png", 96); } catch { }
        try { ((Image)Find("TitleImage")).Source = LoadImage("title.png", 0); } catch { }

        // Rebuilds a clip with 16-pixel rounded corners whenever the frame resizes, so slide
        // images cannot spill past the frame's corners.
        frame.SizeChanged += delegate { frame.Clip = new RectangleGeometry(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight), 16, 16); };
        ((FrameworkElement)Find("TitleBar")).MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
        ((Button)Find("WebsiteBtn")).Click += delegate { Open(SiteUrl); };
        ((Button)Find("SupportBtn")).Click += delegate { Open(SupportUrl); };
        ((Button)Find("MinBtn")).Click += delegate { WindowState = WindowState.Minimized; };
        ((Button)Find("CloseBtn")).Click += delegate { FadeOutAndClose(); };
        folderBtn.Click += delegate { ShowSettingsMenu(); };

        // The glow's opacity pulses between 0.35 and 0.75, taking 1.6 s each way, for as long as
        // the window lives.
        glow = new DropShadowEffect { Color = EmberC, BlurRadius = 34, ShadowDepth = 0, Opacity = 0.5 };
        playBtn.Effect = glow;
        glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0.35, 0.75, TimeSpan.FromSeconds(1.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

        // The cast expects the XAML to give the button a ScaleTransform as its RenderTransform;
        // hover, press and release all animate that single transform.
        var scale = (ScaleTransform)playBtn.RenderTransform;
        playBtn.MouseEnter += delegate { if (playBtn.IsEnabled) Zoom(scale, 1.035, 160); AnimateBlur(52); };
        playBtn.MouseLeave += delegate { Zoom(scale, 1.0, 200); AnimateBlur(34); };
        // A press shrinks the button to 0.97. On release it returns to 1.035 if the pointer is
        // still over it, otherwise to 1.0.
        playBtn.PreviewMouseLeftButtonDown += delegate { if (playBtn.IsEnabled) Zoom(scale, 0.97, 80); };
        playBtn.PreviewMouseLeftButtonUp += delegate { Zoom(scale, playBtn.IsMouseOver ? 1.035 : 1.0, 120); };
        playBtn.Click += delegate { MainAction(); };
        // Enter runs the same main action as a click, but only while the button is enabled.
        KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
        { if (e.Key == System.Windows.Input.Key.Return && playBtn.IsEnabled) MainAction(); };

        SetupSlides();
        // InitInstall sets gameDir and the first button state; the manifest fetch waits for
        // Loaded.
        InitInstall();

        // The content starts invisible and 14 pixels low. On Loaded it fades in over 380 ms and
        // rises into place over 420 ms.
        root.Opacity = 0;
        var rise = new TranslateTransform(0, 14);
        root.RenderTransform = rise;
        Loaded += delegate
        {
            root.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(380)));
            rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(420))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // The first manifest fetch starts once the window has loaded. Until it answers, a game
            // that is not installed shows a disabled INSTALL button.
            CheckForUpdates(false);
        };
    }

    /// <summary>
    /// FindName returns null for unknown names, and callers cast the result directly.
    /// </summary>
    object Find(string name) { return root.FindName(name); }

    /// <summary>
    /// Freezes in place and returns the same object, so frozen brushes can be built inline in
    /// static field initializers.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static Stream Resource(string name)
    {
        // Resources are looked up by their bare manifest name in this assembly; a missing one
        // becomes FileNotFoundException rather than a null stream.
        var s = typeof(Launcher).Assembly.GetManifestResourceStream(name);
        if (s == null) throw new FileNotFoundException(name);
        return s;
    }

    /// <summary>Decode straight from the embedded resource.</summary>
    static BitmapImage LoadImage(string resource, int decodeWidth)
    {
        var bmp = new BitmapImage();
        using (var stream = Resource(resource))
        {
            bmp.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets the stream be disposed as
            // soon as the using block ends.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // A width of 0 keeps the image's own size. A positive width makes WPF decode a smaller
            // bitmap, with the height scaled to keep the proportions.
            if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
            bmp.StreamSource = stream;
            bmp.EndInit();
        }
        // A frozen bitmap is read-only and can be shared by both slide images.
        bmp.Freeze();
        return bmp;
    }

    static void Open(string url)
    {
        // Shell execute hands the address to the system's default handler. Any failure, such as no
        // registered handler, is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    static void Zoom(ScaleTransform t, double to, int ms)
    {
        // One animation object drives both axes, so the zoom stays uniform.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = new QuadraticEase() };
        t.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        t.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    /// <summary>
    /// Hover raises the glow's blur to 52 and leaving lowers it to 34, while the opacity pulse
    /// keeps running.
    /// </summary>
    void AnimateBlur(double to)
    { glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(220))); }

    void FadeOutAndClose()
    {
        // If the Closing handler cancels, the window would stay at opacity 0, so that handler
        // animates it back to 1.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fade.Completed += delegate { Close(); };
        root.BeginAnimation(OpacityProperty, fade);
    }

    // ---------- Slideshow ----------

    void SetupSlides()
    {
        // For each slide, decodes the image at 1600 pixels wide and adds a clickable 8 by 8 dot. A
        // failed image adds null, so indexes stay aligned.
        for (int i = 0; i < Slides.Length; i++)
        {
            try { slideImages.Add(LoadImage(Slides[i][0], 1600)); }
            catch { slideImages.Add(null); }

            // Copies the loop variable so each dot's handler keeps its own index.
            int index = i;
            var dot = new Border
            {
                Height = 8, Width = 8, CornerRadius = new CornerRadius(4),
                Margin = new Thickness(3, 0, 3, 0),
                Background = new SolidColorBrush(Color.FromArgb(0x66, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Clicking a dot jumps to that slide and restarts the timer, so the chosen slide gets
            // a full seven seconds before the next change.
            dot.MouseLeftButtonUp += delegate { ShowSlide(index); slideTimer.Stop(); slideTimer.Start(); };
            dots.Children.Add(dot);
        }

        // The first slide is shown directly, without a crossfade.
        slideA.Source = slideImages[0];
        KenBurns(slideA);
        MarkDot(0);

        slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // Advances in a loop; with five slides, index 4 wraps to (4 + 1) % 5 = 0.
        slideTimer.Tick += delegate { ShowSlide((slide + 1) % Slides.Length); };
        slideTimer.Start();
    }

    void ShowSlide(int next)
    {
        // Ignores a request for the slide already in front and for a slide whose image failed to
        // load; slide, the dots and the caption then stay as they were.
        if (next == slide || slideImages[next] == null) return;
        var front = frontIsA ? slideA : slideB;
        var back = frontIsA ? slideB : slideA;
        back.Source = slideImages[next];
        // The incoming image is raised above the outgoing one before it fades from 0 to 1 over 1.1
        // s.
        Panel.SetZIndex(back, 1);
        Panel.SetZIndex(front, 0);
        back.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(1100)) { EasingFunction = new SineEase() });
        KenBurns(back);
        // The outgoing image begins fading 300 ms later, so the old picture is still underneath
        // while the new one becomes opaque.
        front.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(1100)) { BeginTime = TimeSpan.FromMilliseconds(300) });
        // Flipping the flag makes the image that just faded in the front one for the next call.
        frontIsA = !frontIsA;
        slide = next;
        MarkDot(next);
    }

    /// <summary>Slow zoom across a whole slide - the cinematic Ken Burns drift.</summary>
    static void KenBurns(Image img)
    {
        // A new ScaleTransform each time restarts the drift at 1.0. The 9 s zoom to 1.09 outlasts
        // the 7 s slide interval, so a slide is still moving when the next one replaces it.
        var scale = new ScaleTransform(1, 1);
        img.RenderTransform = scale;
        var grow = new DoubleAnimation(1.0, 1.09, TimeSpan.FromSeconds(9)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    void MarkDot(int index)
    {
        // The active dot widens to 26 pixels and takes the accent color; every other dot returns
        // to 8 pixels in translucent white.
        for (int i = 0; i < dots.Children.Count; i++)
        {
            var dot = (Border)dots.Children[i];
            bool on = i == index;
            dot.BeginAnimation(WidthProperty,
                new DoubleAnimation(on ? 26 : 8, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuadraticEase() });
            dot.Background = new SolidColorBrush(on ? EmberC : Color.FromArgb(0x66, 255, 255, 255));
        }
        // The caption comes from the second element of the slide's pair and fades in again on
        // every change.
        caption.Text = Slides[index][1];
        caption.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
    }

    static string Get(string url, out int code)
    {
        // Returns the body as text with the HTTP status in code. An HTTP error reply gives null
        // with that status; a failure with no reply at all, such as a timeout, gives null with
        // code 0.
        code = 0;
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Timeout limits the wait for the response (15 s), and ReadWriteTimeout limits each
            // read of the body (30 s).
            request.Timeout = 15000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "ClinkerworksLauncher/" + LauncherBuild;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                code = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            // Error statuses arrive as WebException. The attached response is read only for its
            // status code and then closed.
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                code = (int)response.StatusCode;
                response.Close();
            }
            return null;
        }
        catch { return null; }
    }

    // ---------- Install / PLAY ----------

    static bool IsGameDir(string dir)
    {
        // Only the executable's presence counts, not any other file. A null or empty folder is
        // never a game folder.
        return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
    }

    static bool GameRunning()
    {
        // Any process with this name counts, wherever it was started from.
        return Process.GetProcessesByName(GameProcess).Length > 0;
    }

    void SetStatus(string text, bool error)
    {
        // Can be called from worker threads. Off the UI thread it re-posts itself to the
        // dispatcher and returns at once, so the text appears a moment later.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => SetStatus(text, error))); return; }
        statusText.Text = text;
        statusText.Foreground = error ? ErrorBrush : Dim;
    }

    void SetControlsEnabled(bool on)
    {
        // Only the main button and the settings button are toggled; the title bar buttons stay
        // usable throughout.
        playBtn.IsEnabled = on;
        folderBtn.IsEnabled = on;
    }

    /// <summary>Show a work stage: the bar goes to "at" at once, then crawls up toward
    /// "cap"; earlier, confirmed progress is never given back.</summary>
    void Stage(double at, double cap, string text)
    {
        // Re-posts itself when called off the UI thread, because it touches the timer and
        // controls.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => Stage(at, cap, text))); return; }
        // The timer is created once and reused. ResetProgress only stops it.
        if (progressTimer == null)
        {
            progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            progressTimer.Tick += delegate
            {
                // Worked example for Stage(10, 60) from zero: each 30 ms tick moves shown 18% of
                // the way to 60 while shown is below the confirmed 10 (first tick 0 + 60 × 0.18 =
                // 10.8). After that it moves 1.2% of the remaining gap (10.8 + 49.2 × 0.012 ≈
                // 11.4). The bar therefore jumps to confirmed work, then creeps toward the cap.
                double d = Math.Max(progress, progressCap);
                shown += (d - shown) * (shown < progress ? 0.18 : 0.012);
                // shown is clamped to 0–100 percent before it becomes a pixel width of the track.
                progressFill.Width = Math.Max(0, Math.Min(1, shown / 100)) * progressTrack.ActualWidth;
            };
        }
        // Because both use Math.Max, a later call with a lower at or cap never pulls the bar
        // backward; only ResetProgress lowers these values.
        progress = Math.Max(progress, at);
        progressCap = Math.Max(cap, progress);
        progressTrack.Visibility = Visibility.Visible;
        progressTimer.Start();
        // A null text leaves the current status message unchanged.
        if (text != null) SetStatus(text, false);
    }

    void ResetProgress()
    {
        // Zeroing shown as well as the targets keeps the next run's bar from sliding down from an
        // old value.
        progress = progressCap = shown = 0;
        if (progressTimer != null) progressTimer.Stop();
        progressFill.Width = 0;
        progressTrack.Visibility = Visibility.Collapsed;
    }

    /// <summary>Start the game, watch it for a few seconds, then step out of the way.</summary>
    void Play()
    {
        if (busy) return;
        // Without the game executable nothing launches; RefreshState recomputes the label and
        // status instead.
        if (!IsGameDir(gameDir)) { RefreshState(); return; }
        // A running copy stops a second launch; the message is shown as information, not as an
        // error.
        if (GameRunning()) { SetStatus("Clinkerworks is already running. Put on your headset.", false); return; }
        busy = true;
        SetControlsEnabled(false);
        playText.Text = "STARTING";
        ResetProgress();
        // The bar jumps to 10% and creeps toward 60% while the process starts.
        Stage(10, 60, "Opening Clinkerworks... put on your headset.");

        Process game;
        try
        {
            // With UseShellExecute off, the exe is started directly, with the game folder as its
            // working directory.
            game = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(gameDir, GameExe),
                WorkingDirectory = gameDir,
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            Fail("Couldn't start the game: " + ex.Message);
            return;
        }

        // Watches the new process from a background thread with 16 checks 500 ms apart, about 8
        // seconds in all. An exit in that window is reported through Fail, and so is any error
        // reading HasExited, because exited stays true. Each check that passes raises confirmed
        // progress by 5 points, from 10 at i = 0 to 85 at i = 15, under a cap of 90.
        new Thread(delegate()
        {
            for (int i = 0; i < 16; i++)
            {
                Thread.Sleep(500);
                bool exited = true;
                try { exited = game.HasExited; } catch { }
                if (exited)
                {
                    Fail("Clinkerworks closed right away. Clinkerworks is VR only: connect your headset, start SteamVR (or Quest Link / Air Link), then press PLAY again.");
                    return;
                }
                Stage(10 + 5 * i, 90, null);
            }
            // After the watch, the bar fills, the label becomes PLAYING and the window fades out
            // 2.8 s later. busy stays set, so the button stays disabled until the window closes.
            Stage(100, 100, "Clinkerworks is running. Have fun - and stay out of the Stoker's light!");
            Dispatcher.BeginInvoke((Action)(() => { playText.Text = "PLAYING"; }));
            Thread.Sleep(2800);
            Dispatcher.BeginInvoke((Action)FadeOutAndClose);
        }) { IsBackground = true }.Start();
    }

    void Fail(string message)
    {
        // Runs on the UI thread. busy is cleared before RefreshButton because RefreshButton does
        // nothing while busy is set.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => Fail(message))); return; }
        busy = false;
        ResetProgress();
        SetStatus(message, true);
        SetControlsEnabled(true);
        RefreshButton();
    }

    // ---------- Updater / repair ----------

    static string ManifestUrl
    { get { return Environment.GetEnvironmentVariable("CLINKER_MANIFEST_URL") ?? "https://launcher-site.example/data/clinkerworks-pc/manifest.json"; } }

    /// <summary>
    /// Per-user local app data folder named after the game process. The default install goes to its
    /// Game subfolder, and InstallShortcuts puts the launcher copy directly inside it.
    /// </summary>
    static string InstallRoot
    { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameProcess); } }

    /// <summary>
    /// Roaming app data folder for the launcher's own small files: the chosen install folder and
    /// the self-update marker.
    /// </summary>
    static string DataDir
    { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClinkerworksLauncher"); } }

    static string InstallDirFile
    { get { return Path.Combine(DataDir, "installdir.txt"); } }

    bool localMode;                 // running from inside the game folder: just PLAY
    Manifest manifest;              // the server's latest build, if we could reach it
    /// <summary>
    /// True after the last manifest fetch failed. It turns a not-installed button into RETRY and
    /// the status into an error.
    /// </summary>
    bool manifestFailed;
    /// <summary>
    /// Set by the background plan after a manifest check, and by InstallFailed when a game is
    /// present, so an update that failed is offered again.
    /// </summary>
    bool needsUpdate;
    /// <summary>
    /// Compressed bytes the pending update would download, shown in the status text.
    /// </summary>
    long updateBytes;
    /// <summary>
    /// True from StartInstall until RunInstall finishes or InstallFailed runs. It is volatile
    /// because the download threads are running while the UI thread tests it.
    /// </summary>
    volatile bool installing;

    void InitInstall()
    {
        // A previous launcher.exe update leaves its old self here, and Windows can't
        // recycle a running exe's file - so the cleanup happens at the next launch.
        CleanupOldExe();

        // A launcher that sits in a folder already holding the game turns on local mode. That
        // folder is used as it is, and no install, update or repair is offered.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        if (IsGameDir(baseDir))
        {
            localMode = true;
            gameDir = baseDir;
        }
        else
        {
            gameDir = ChosenInstallDir();
        }

        Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
        {
            // Background threads are created with IsBackground, so a close that goes ahead
            // mid-download ends them along with the process. The part files already written stay
            // on disk.
            if (installing
                && MessageBox.Show(this, "Clinkerworks is still downloading. Stop and close?\n\nNext time it picks up where it left off.",
                    "Clinkerworks Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // The close button has faded the window out; bring it back.
                e.Cancel = true;
                root.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            }
        };
        RefreshState();

        // Every 10 minutes the manifest is fetched again, but only while no launch watch or
        // install is running.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        timer.Tick += delegate { if (!busy && !installing) CheckForUpdates(false); };
        timer.Start();
    }

    /// <summary>Where a fresh install goes: the env override, else the last folder the
    /// player picked in Settings, else %LOCALAPPDATA%\Clinkerworks\Game.</summary>
    static string ChosenInstallDir()
    {
        // The environment variable wins, then the trimmed, non-empty text of installdir.txt; any
        // read error falls through to the default folder.
        string env = Environment.GetEnvironmentVariable("CLINKER_INSTALL_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        try
        {
            if (File.Exists(InstallDirFile))
            {
                string saved = File.ReadAllText(InstallDirFile).Trim();
                if (saved.Length > 0) return saved;
            }
        }
        catch { }
        return Path.Combine(InstallRoot, "Game");
    }

    /// <summary>
    /// Recomputed from disk on every use, so it follows changes to gameDir and files deleted behind
    /// the launcher's back.
    /// </summary>
    bool Installed { get { return IsGameDir(gameDir); } }

    void RefreshState()
    {
        // Runs on the UI thread and updates the button first. The status is left alone while busy
        // or installing, because those flows write their own progress messages.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)RefreshState); return; }
        RefreshButton();
        if (busy || installing) return;
        if (localMode)
        {
            SetStatus("Ready to play.", false);
        }
        else if (!Installed)
        {
            // When the game is not installed, the message depends on the manifest: sizes once it
            // has arrived, an error after a failed fetch, and a waiting text before the first
            // answer.
            if (manifest != null)
                SetStatus("Clinkerworks isn't installed yet. Download: "
                    + Size(manifest.DownloadSize) + "  ·  needs " + Size(manifest.TotalSize) + " of space.", false);
            else if (manifestFailed)
                SetStatus("Can't reach the Clinkerworks download server. Check your internet, then press RETRY.", true);
            else
                SetStatus("Getting Clinkerworks ready...", false);
        }
        else if (needsUpdate)
            SetStatus("A Clinkerworks update is ready (" + Size(updateBytes) + "). Press UPDATE.", false);
        else
            SetStatus("Ready to play.", false);
    }

    void RefreshButton()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)RefreshButton); return; }
        // While a launch or install runs, the label set by that flow, such as STARTING or
        // INSTALLING, stays.
        if (installing || busy) return;
        bool enabled = true;
        try { SetButtonIcon(); } catch { }
        if (localMode) playText.Text = "PLAY";
        else if (!Installed) { playText.Text = manifest != null ? "INSTALL" : (manifestFailed ? "RETRY" : "INSTALL"); if (manifest == null && !manifestFailed) enabled = false; }
        else playText.Text = needsUpdate ? "UPDATE" : "PLAY";
        if (!busy) playBtn.IsEnabled = enabled;
        try { SetButtonIcon(); } catch { }
    }

    void SetButtonIcon()
    {
        var icon = (System.Windows.Shapes.Path)Find("PlayIcon");
        // The icon depends only on the label text. The three labels that start a download get one
        // shape and all others get the other, so it has to run after the label is set.
        bool downloading = playText.Text == "INSTALL" || playText.Text == "UPDATE" || playText.Text == "RETRY";
        icon.Data = Geometry.Parse(downloading
            ? "M7,0 L13,0 L13,9 L18,9 L10,17 L2,9 L7,9 Z M1,20 L19,20 L19,23 L1,23 Z"
            : "M0,0 L18,11 L0,22 Z");
    }

    void MainAction()
    {
        // Ignored while a launch or install is already under way; in local mode the button only
        // ever plays.
        if (busy || installing) return;
        if (localMode) { Play(); return; }
        // When the game is not installed and there is no manifest, pressing RETRY clears the
        // failure flag, shows the waiting state and fetches again instead of installing.
        if (!Installed) { if (manifest == null) { manifestFailed = false; RefreshState(); CheckForUpdates(false); } else StartInstall(false); return; }
        // An update needs a manifest; without one, an installed game simply plays.
        if (needsUpdate && manifest != null) StartInstall(false);
        else Play();
    }

    /// <summary>Ask the server what the latest build is.
    /// When thenRepair, start a full verify right after.</summary>
    void CheckForUpdates(bool thenRepair)
    {
        new Thread(() =>
        {
            Manifest m = null;
            try
            {
                int code;
                // The tick count is appended as a query parameter, so every request uses a new
                // address and a cache cannot return an old manifest.
                string json = Get(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks, out code);
                // Only a 200 reply with a body is parsed. A parse error falls to the catch and
                // counts as a failed fetch.
                if (code == 200 && json != null) m = Manifest.Parse(json);
            }
            catch { m = null; }
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Back on the UI thread: a failed fetch keeps any earlier manifest but marks the
                // failure for the status and button.
                if (m == null) { manifestFailed = true; RefreshState(); return; }
                manifest = m;
                manifestFailed = false;
                // A self-update that has started ends this check. If the swap fails, TrySelfUpdate
                // runs the game check itself.
                if (TrySelfUpdate(m)) return;
                if (localMode) { RefreshState(); return; }
                // Repair goes straight to StartInstall, whose plan in full mode hashes every file.
                if (thenRepair) { StartInstall(true); return; }
                if (!Installed) { RefreshState(); return; }
                // The quick plan reads files, so it runs on its own thread. Any exception leaves
                // need false and bytes 0, which shows the game as up to date.
                new Thread(delegate()
                {
                    InstallPlan plan = null;
                    long bytes = 0;
                    bool need = false;
                    try
                    {
                        plan = Plan(m, false, null);
                        // Example: every file matches but installed.json names another version.
                        // need is still true with 0 bytes, and the UPDATE run downloads nothing
                        // and only rewrites the state file.
                        need = plan.Files.Count > 0 || plan.Deletes.Count > 0 || InstalledVersion() != m.Version;
                        bytes = plan.Blobs.Sum(delegate(string b) { return m.Blobs[b].Size; });
                    }
                    catch { }
                    Dispatcher.BeginInvoke((Action)(() => { needsUpdate = need; updateBytes = bytes; RefreshState(); }));
                }) { IsBackground = true }.Start();
            }));
        }) { IsBackground = true }.Start();
    }

    /// <summary>The ⚙ settings popup: where Clinkerworks is, open its folder, check/repair, where to install.</summary>
    void ShowSettingsMenu()
    {
        // The menu is rebuilt on every click, so the enabled states reflect the current flags and
        // folder.
        var menu = new ContextMenu { PlacementTarget = folderBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Enabled only when the folder exists. The quotes keep a path with spaces as one explorer
        // argument.
        var open = new MenuItem { Header = "Open game folder", IsEnabled = Directory.Exists(gameDir) };
        open.Click += delegate { try { Process.Start("explorer.exe", "\"" + gameDir + "\""); } catch { } };
        menu.Items.Add(open);
        if (!localMode)
        {
            // Repair is offered only for an installed, idle game, and it fetches a fresh manifest
            // before checking.
            var check = new MenuItem { Header = "Check and repair game files", IsEnabled = !busy && !installing && Installed };
            check.Click += delegate { CheckForUpdates(true); SetStatus("Checking for the newest version...", false); };
            menu.Items.Add(check);
            var move = new MenuItem { Header = "Change install folder...", IsEnabled = !busy && !installing };
            move.Click += delegate { PickInstallFolder(); };
            menu.Items.Add(move);
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Game folder: " + gameDir, IsEnabled = false });
        }
        // The game version appears only once a manifest has been fetched.
        menu.Items.Add(new MenuItem { Header = "Launcher build " + LauncherBuild + (manifest != null ? "  ·  game version " + manifest.Version : ""), IsEnabled = false });
        menu.IsOpen = true;
    }

    /// <summary>Let the player pick where to install and remember it.</summary>
    void PickInstallFolder()
    {
        using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
        {
            dlg.Description = "Pick where to install Clinkerworks. A \"Clinkerworks\" folder is made inside the one you pick.";
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string picked = dlg.SelectedPath;
            // Examples: picking a folder that already holds the game, or one named Clinkerworks,
            // uses it as it is; picking D:\Games gives D:\Games\Clinkerworks.
            string target = IsGameDir(picked) ? picked
                : string.Equals(Path.GetFileName(picked), GameProcess, StringComparison.OrdinalIgnoreCase) ? picked
                : Path.Combine(picked, GameProcess);
            string oldDir = gameDir;
            // gameDir changes at once, and the choice is written to installdir.txt so
            // ChosenInstallDir returns it next launch. A failed write is ignored, and the choice
            // then lasts only for this run.
            gameDir = target;
            try
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(InstallDirFile, target);
            }
            catch { }
            // Drops the previous folder's update flag. If the new folder already holds the game, a
            // fresh check recomputes it.
            needsUpdate = false;
            RefreshState();
            if (Installed) CheckForUpdates(false);
            // The old copy is neither moved nor deleted. The player is told where it is only when
            // it differs from the new folder, comparing case-insensitively and ignoring trailing
            // backslashes.
            if (IsGameDir(oldDir) && !string.Equals(oldDir.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                SetStatus("Clinkerworks will install to " + target + ". Your old copy is still in " + oldDir
                    + " - you can delete that folder.", false);
        }
    }

    /// <summary>
    /// Result of Plan: the files to rewrite whole, the blob ids they need (each id once, even when
    /// pieces are shared), and stale files to delete.
    /// </summary>
    sealed class InstallPlan
    {
        public long RawBytes;                 // total bytes of the files to install
        public List<GameFile> Files = new List<GameFile>();
        public HashSet<string> Blobs = new HashSet<string>();   // pieces to download
        public List<string> Deletes = new List<string>();       // stale files to remove
    }

    /// <summary>What's already proven to be on disk, remembered between runs so an
    /// up-to-date check doesn't have to re-read every file.</summary>
    class StateEntry { public long Size; public long Mtime; public string Sha256; }
    /// <summary>
    /// Per-file records keyed by path relative to the game folder, compared case-insensitively.
    /// </summary>
    class InstallState { public string Version; public Dictionary<string, StateEntry> Files = new Dictionary<string, StateEntry>(StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Kept inside the game folder, so a newly chosen install folder starts with no saved state.
    /// </summary>
    string StateFile { get { return Path.Combine(gameDir, ".clinker", "installed.json"); } }

    /// <summary>The full path of a game file given by its path relative to the game folder;
    /// it must stay inside that folder.</summary>
    string GameFilePath(string relative)
    {
        // The trailing separator makes a sibling folder that shares the prefix, such as Game2 next
        // to Game, fail the StartsWith test. A relative path like ../x.dll resolves outside and
        // throws IOException.
        string root = Path.GetFullPath(gameDir).TrimEnd('\\', '/') + "\\";
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', '\\')));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("a game file path points outside the game folder");
        return full;
    }

    /// <summary>
    /// Null when the state file is missing or unreadable, which then differs from any non-null
    /// manifest version.
    /// </summary>
    string InstalledVersion() { return LoadState().Version; }

    InstallState LoadState()
    {
        var s = new InstallState();
        try
        {
            if (!File.Exists(StateFile)) return s;
            // Expected layout: a version string plus a files map from relative path to an array of
            // size, write-time ticks and SHA-256.
            var root = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(StateFile));
            s.Version = root["version"] as string;
            foreach (var kv in (Dictionary<string, object>)root["files"])
            {
                var f = (object[])kv.Value;
                s.Files[kv.Key] = new StateEntry { Size = Convert.ToInt64(f[0]), Mtime = Convert.ToInt64(f[1]), Sha256 = (string)f[2] };
            }
        }
        catch { s = new InstallState(); }
        return s;
    }

    void SaveState(Manifest m)
    {
        var sf = new Dictionary<string, object>();
        // Records only manifest files that exist now, with their current size and write time but
        // the manifest's hash; Plan later trusts that hash while size and time still match.
        foreach (GameFile f in m.Files)
        {
            var info = new FileInfo(GameFilePath(f.Path));
            if (info.Exists) sf[f.Path] = new object[] { info.Length, info.LastWriteTimeUtc.Ticks, f.Sha256 };
        }
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(
            new Dictionary<string, object> { { "version", m.Version }, { "files", sf } });
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        // Written to a .tmp file and then moved over the old one, so a write that stops partway
        // never leaves a truncated installed.json. At worst the state file is absent and the next
        // quick check hashes files.
        File.WriteAllText(StateFile + ".tmp", json);
        if (File.Exists(StateFile)) File.Delete(StateFile);
        File.Move(StateFile + ".tmp", StateFile);
    }

    /// <summary>Work out what's missing/wrong/stale. Fast mode trusts the saved state;
    /// full mode reads every byte of every file (repair).</summary>
    InstallPlan Plan(Manifest m, bool full, Action<long> onHash)
    {
        // Builds the plan by checking every manifest file against the disk, then collects stale
        // paths from the saved state. GameFilePath throws for a path that leaves the game folder,
        // and that stops the whole plan.
        var plan = new InstallPlan();
        InstallState state = LoadState();
        foreach (GameFile f in m.Files)
        {
            string p = GameFilePath(f.Path);
            var info = new FileInfo(p);
            bool ok = false;
            // A missing file or one of the wrong size is neither trusted nor hashed; it goes
            // straight into the plan.
            if (info.Exists && info.Length == f.Size)
            {
                StateEntry e;
                // In quick mode, a saved entry whose hash, size and write time all match is
                // trusted without reading. A file with no saved entry is hashed. A file whose
                // entry no longer matches, for example because its write time changed, is
                // re-fetched without hashing. Full mode hashes every file of the right size.
                if (!full && state.Files.TryGetValue(f.Path, out e)
                    && e.Sha256 == f.Sha256 && e.Size == info.Length && e.Mtime == info.LastWriteTimeUtc.Ticks)
                    ok = true;
                else if (full || !state.Files.ContainsKey(f.Path))
                    ok = Sha256File(p, onHash) == f.Sha256;
            }
            if (!ok)
            {
                // Files are re-fetched whole: every piece of a bad file goes into the blob set,
                // even pieces shared with good files.
                plan.Files.Add(f);
                plan.RawBytes += f.Size;
                foreach (Piece pc in f.Pieces) plan.Blobs.Add(pc.Blob);
            }
        }
        // Only paths recorded in the saved state can be deleted; files the launcher never
        // installed are left alone.
        var wanted = new HashSet<string>(m.Files.Select(delegate(GameFile f) { return f.Path; }), StringComparer.OrdinalIgnoreCase);
        foreach (string path in state.Files.Keys)
            if (!wanted.Contains(path) && File.Exists(GameFilePath(path)))
                plan.Deletes.Add(path);
        return plan;
    }

    /// <summary>Install (or repair) Clinkerworks from the launcher server: download
    /// what changed, then PLAY.</summary>
    void StartInstall(bool repair)
    {
        // A second press, a launch in progress or a missing manifest makes this a no-op.
        if (busy || installing || manifest == null) return;
        // A running game blocks any write over its files.
        if (GameRunning() && Installed) { SetStatus("Close Clinkerworks first, then press " + (Installed ? "UPDATE" : "INSTALL") + " again.", true); return; }
        // Decided before anything is written; it picks the labels and messages and whether
        // shortcuts are made at the end.
        bool firstInstall = !Installed;
        installing = true;
        SetControlsEnabled(false);
        playText.Text = firstInstall ? "INSTALLING" : (repair ? "REPAIRING" : "UPDATING");
        ResetProgress();
        Stage(1, 2, repair ? "Checking your game files..." : "Getting ready...");

        // The thread works on this captured manifest even if a later check replaces the field.
        Manifest m = manifest;
        new Thread(delegate() { RunInstall(m, repair, firstInstall); }) { IsBackground = true }.Start();
    }

    void RunInstall(Manifest m, bool repair, bool firstInstall)
    {
        try
        {
            // Creates the game folder first, so the free-space check and the part files have a
            // real path.
            Directory.CreateDirectory(gameDir);
            // Progress layout of a run: 1–10% for hashing (repair only), 10–90% for downloading,
            // 90–99% for checking downloaded files, and 100 on success. hashTotal is 0 for a plain
            // update, so no hashing progress appears.
            long hashTotal = repair ? m.TotalSize : 0, hashed = 0;
            int lastUi = 0;
            Action<long> hashProgress = delegate(long n)
            {
                hashed += n;
                // Updates are throttled to one every 150 ms of Environment.TickCount.
                if (Environment.TickCount - lastUi < 150) return;
                lastUi = Environment.TickCount;
                if (hashTotal > 0)
                    Stage(1 + 9.0 * hashed / hashTotal, 1 + 9.0 * hashed / hashTotal,
                        "Checking your game files... " + (int)(100.0 * hashed / hashTotal) + "%");
            };
            InstallPlan plan = Plan(m, repair, hashProgress);

            // Needs the planned raw bytes plus 300 MiB of headroom; for example, 2 GiB to write
            // needs 2.3 GiB free. If the drive cannot be queried, the check is skipped and the
            // install continues.
            long need = plan.RawBytes + 300L * 1024 * 1024;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameDir)));
                if (drive.AvailableFreeSpace < need)
                {
                    InstallFailed("Not enough space on drive " + drive.Name + ". Clinkerworks needs "
                        + Size(need) + " free (there's " + Size(drive.AvailableFreeSpace) + "). Free up space or change the install folder in Settings (the gear).");
                    return;
                }
            }
            catch { }

            // Download writes every planned file into a .clinker-part file next to its target; no
            // live file is replaced yet.
            if (plan.Files.Count > 0) Download(m, plan);

            // Verify everything we added, writing each file into its final place.
            long checkTotal = Math.Max(1, plan.RawBytes), checkedBytes = 0;
            // Each part file is hashed, and progress runs 90 + 9 × checked / total. checkTotal is
            // at least 1, so a plan of empty files cannot divide by zero.
            foreach (GameFile f in plan.Files)
            {
                string p = GameFilePath(f.Path);
                string part = p + ".clinker-part";
                // A zero-byte file has no pieces, so an empty part is written to give the hash and
                // move something to work on.
                if (f.Size == 0) { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(part, new byte[0]); }
                int lastCheckUi = 0;
                string got = Sha256File(part, delegate(long n)
                {
                    checkedBytes += n;
                    if (Environment.TickCount - lastCheckUi < 150) return;
                    lastCheckUi = Environment.TickCount;
                    double at = 90 + 9.0 * checkedBytes / checkTotal;
                    Stage(at, at, "Checking the download... " + (int)(100.0 * checkedBytes / checkTotal) + "%");
                });
                // On a mismatch, the bad part is deleted and the whole run stops. Files moved into
                // place before it stay there.
                if (got != f.Sha256)
                {
                    try { File.Delete(part); } catch { }
                    InstallFailed("Part of the download was damaged (" + f.Path + "). Press " + (firstInstall ? "INSTALL" : "UPDATE") + " to try again.");
                    return;
                }
                // File.Move refuses an existing destination, so the old file is deleted first.
                if (File.Exists(p)) File.Delete(p);
                File.Move(part, p);
            }

            // Drop files that no longer belong to this build.
            foreach (string path in plan.Deletes)
                try { File.Delete(GameFilePath(path)); } catch { }

            // The state is saved only after every file is in place, so the next quick check trusts
            // them without rehashing.
            SaveState(m);
            // Shortcuts and the launcher copy are made on a first install only.
            if (firstInstall) InstallShortcuts();

            // Back on the UI thread, the flags are cleared before RefreshButton, which keeps the
            // INSTALLING label while installing is set.
            Dispatcher.BeginInvoke((Action)delegate
            {
                installing = false;
                needsUpdate = false;
                Stage(100, 100, null);
                SetControlsEnabled(true);
                RefreshButton();
                SetStatus(firstInstall ? "Clinkerworks is installed! Press PLAY. (There's a Clinkerworks icon on your desktop and in the Start menu now.)"
                    : (repair ? "All game files checked and fixed. Press PLAY." : "Clinkerworks is up to date. Press PLAY."), false);
                // The full bar stays for 2.5 s and then hides, unless another launch or install
                // has started meanwhile.
                var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                hide.Tick += delegate
                {
                    hide.Stop();
                    if (!busy && !installing) ResetProgress();
                };
                hide.Start();
            });
        }
        catch (IOException ex)
        {
            // IOException and UnauthorizedAccessException are caught before the general case;
            // anything else, such as a WebException, gets the download message.
            InstallFailed("Couldn't write the game files: " + ex.Message + " If Clinkerworks is open, close it and try again.");
        }
        catch (UnauthorizedAccessException ex)
        {
            InstallFailed("Windows won't let the launcher write to " + gameDir + " (" + ex.Message
                + "). Pick another install folder in Settings (the gear).");
        }
        catch (Exception ex)
        {
            InstallFailed("Download stopped: " + ex.Message + " Check your internet and try again - it picks up where it left off.");
        }
    }

    void InstallFailed(string message)
    {
        // Posted to the UI thread. When a game is present, needsUpdate is set so the button reads
        // UPDATE; on a first install it reads INSTALL again.
        Dispatcher.BeginInvoke((Action)delegate
        {
            installing = false;
            ResetProgress();
            SetControlsEnabled(true);
            if (Installed) needsUpdate = true;
            RefreshButton();
            SetStatus(message, true);
        });
    }

    /// <summary>Fetch the missing pieces (content-addressed), verifying each as it
    /// arrives, and write every file straight into place.</summary>
    void Download(Manifest m, InstallPlan plan)
    {
        // Where each file's bytes land: file -> (blob, offset in blob, length, offset in file).
        var targets = new Dictionary<string, List<Tuple<string, long, long, long>>>();
        // For each planned file, creates its part file and records which slice of which blob lands
        // where in it.
        foreach (GameFile f in plan.Files)
        {
            string p = GameFilePath(f.Path) + ".clinker-part";
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // Sized to the final length up front, so pieces can be written at their offsets in any
            // order. The ReadWrite share lets several workers hold the same part file open.
            using (var fs = new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                fs.SetLength(f.Size);
            // Pieces are laid end to end in manifest order: with lengths 100 and 50, the first
            // goes at file offset 0 and the second at 100.
            long at = 0;
            foreach (Piece pc in f.Pieces)
            {
                List<Tuple<string, long, long, long>> list;
                // One blob can feed several files, or several spots in one file, and each of those
                // gets its own target entry.
                if (!targets.TryGetValue(pc.Blob, out list)) targets[pc.Blob] = list = new List<Tuple<string, long, long, long>>();
                list.Add(Tuple.Create(p, pc.Offset, pc.Length, at));
                at += pc.Length;
            }
        }

        // Sorting fixes only the order in which blobs are started; with four workers, they finish
        // in any order.
        var queue = new Queue<string>(plan.Blobs.OrderBy(delegate(string b) { return b; }));
        // Progress counts compressed bytes as they arrive, against the sum of the planned blobs'
        // compressed sizes.
        long total = plan.Blobs.Sum(delegate(string b) { return m.Blobs[b].Size; });
        long got = 0;
        var started = DateTime.UtcNow;
        Exception failure = null;
        var gate = new object();
        int lastUi = 0;

        Action<long> progress = delegate(long n)
        {
            // Interlocked because several workers report at once, and FetchBlob reports a negative
            // amount to undo a failed try. The 150 ms throttle is skipped once done reaches total,
            // so the last figure is always shown.
            long done = Interlocked.Add(ref got, n);
            if (Environment.TickCount - lastUi < 150 && done < total) return;
            lastUi = Environment.TickCount;
            double seconds = Math.Max(0.5, (DateTime.UtcNow - started).TotalSeconds);
            double bps = done / seconds;
            string eta = bps > 0 && done > 0 ? "  ·  " + Eta((total - done) / bps) : "";
            // Example: 300 MB done of 1200 MB gives 10 + 80 × 0.25 = 30%. Elapsed time is floored
            // at 0.5 s, so the first speed readings are not inflated.
            double at = 10 + 80.0 * done / Math.Max(1, total);
            Stage(at, at, "Downloading Clinkerworks  " + Size(done) + " of " + Size(total) + "  ·  "
                + Size((long)bps) + "/s" + eta);
        };

        var workers = new List<Thread>();
        for (int i = 0; i < Parallel; i++)
        {
            var t = new Thread(delegate()
            {
                while (true)
                {
                    string id;
                    // One lock guards both the queue and failure. Once a failure is recorded, each
                    // worker stops when it next comes for work; blobs already being fetched still
                    // finish.
                    lock (gate)
                    {
                        if (failure != null || queue.Count == 0) return;
                        id = queue.Dequeue();
                    }
                    try
                    {
                        byte[] raw = FetchBlob(m, id, progress);
                        // Item4 is the offset in the file, and Item2 and Item3 are the offset and
                        // length within the decompressed blob; the int casts limit those to int
                        // range. Writes from different workers land on separate regions.
                        foreach (Tuple<string, long, long, long> tg in targets[id])
                        {
                            using (var fs = new FileStream(tg.Item1, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                            {
                                fs.Seek(tg.Item4, SeekOrigin.Begin);
                                fs.Write(raw, (int)tg.Item2, (int)tg.Item3);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept; later ones are dropped.
                        lock (gate) { if (failure == null) failure = ex; }
                        return;
                    }
                }
            }) { IsBackground = true };
            workers.Add(t);
            t.Start();
        }
        // Waits for every worker before rethrowing, so no thread is still writing when RunInstall
        // reacts.
        foreach (Thread t in workers) t.Join();
        if (failure != null) throw failure;
    }

    /// <summary>One piece: get it, check its SHA-256, unzip it. Retries with backoff.</summary>
    static byte[] FetchBlob(Manifest m, string id, Action<long> progress)
    {
        // The id is both the key into Blobs and the expected SHA-256 of the compressed bytes; the
        // URL is the manifest base plus the blob's key.
        BlobInfo b = m.Blobs[id];
        Exception last = null;
        // Up to three attempts, waiting 1.5, 3 and 4.5 s after each failed one; the last exception
        // is rethrown.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            long added = 0;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(m.Base + b.Key);
                request.Timeout = 30000;
                request.ReadWriteTimeout = 60000;
                request.UserAgent = "ClinkerworksLauncher/" + LauncherBuild;
                // The buffer starts at the compressed size, so that size must fit in an int.
                var z = new MemoryStream((int)b.Size);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream net = response.GetResponseStream())
                {
                    var buf = new byte[256 * 1024];
                    int r;
                    while ((r = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        z.Write(buf, 0, r);
                        added += r;
                        progress(r);
                    }
                }
                // Both length and hash of the compressed bytes are checked before decompressing.
                // GetBuffer can be longer than the data, hence the explicit length. Hex gives
                // lowercase, so the id must be lowercase to match.
                if (z.Length != b.Size || Hex(SHA256.Create().ComputeHash(z.GetBuffer(), 0, (int)z.Length)) != id)
                    throw new IOException("a downloaded piece didn't match");

                z.Position = 0;
                // Decompresses into exactly b.Raw bytes. Reading stops at that length, and fewer
                // bytes throw as a short piece.
                var raw = new byte[b.Raw];
                using (var gz = new GZipStream(z, CompressionMode.Decompress))
                {
                    int got = 0, r;
                    while (got < raw.Length && (r = gz.Read(raw, got, raw.Length - got)) > 0) got += r;
                    if (got != raw.Length) throw new IOException("a downloaded piece was short");
                }
                return raw;
            }
            catch (Exception ex)
            {
                last = ex;
                progress(-added);            // give back the bytes we counted for this try
                // The wait grows with each attempt and happens before the next try or the final
                // rethrow.
                Thread.Sleep(1500 * (attempt + 1));
            }
        }
        throw last;
    }

    /// <summary>Keep a copy of the launcher in a stable folder and make desktop and
    /// Start-menu shortcuts. If the launcher was already started from the install
    /// folder, the copy is left alone.</summary>
    void InstallShortcuts()
    {
        // Setting this variable to exactly "1" skips the copy and both shortcuts.
        if (Environment.GetEnvironmentVariable("CLINKER_NO_SHORTCUTS") == "1") return;
        try
        {
            // Nothing is copied when the launcher already runs from the install root; otherwise an
            // older copy there is overwritten.
            string self = MyExe;
            string exe = Path.Combine(InstallRoot, "Clinkerworks Launcher.exe");
            Directory.CreateDirectory(InstallRoot);
            if (!string.Equals(self, exe, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, exe, true);

            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Clinkerworks.lnk");
            string start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Clinkerworks.lnk");
            // Both shortcuts point at the copy in the install root, not at the exe that ran the
            // install.
            MakeShortcut(desktop, exe);
            MakeShortcut(start, exe);
        }
        catch { }
    }

    static void MakeShortcut(string lnk, string target)
    {
        // An existing shortcut is left untouched, whatever it points at.
        if (File.Exists(lnk)) return;
        try
        {
            // Late-bound Windows Script Host shell object; the dynamic calls resolve at run time,
            // and any failure just means no shortcut.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(t);
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            // Index 0 uses the first icon inside the launcher exe.
            sc.IconLocation = target + ",0";
            sc.Description = "Play Clinkerworks (PC VR)";
            sc.Save();
        }
        catch { }
    }

    /// <summary>
    /// Full path of the running exe, taken from the process's main module.
    /// </summary>
    static string MyExe { get { return Process.GetCurrentProcess().MainModule.FileName; } }

    static void CleanupOldExe()
    {
        // Removes the .old file a previous self-update left beside the running exe; a failure
        // leaves it for the next launch.
        try { string old = MyExe + ".old"; if (File.Exists(old)) File.Delete(old); }
        catch { }
    }

    /// <summary>If the server has a newer launcher than this one, download it, swap it
    /// in and relaunch, so launcher fixes reach everyone without an installer. Returns
    /// true when a swap is underway. A manifest without a launcher key just keeps the
    /// launcher the player has.</summary>
    bool TrySelfUpdate(Manifest m)
    {
        // Acts only when the manifest announces a newer build with a launcher key, and never
        // during a launch or install.
        if (m.LauncherBuild <= LauncherBuild || busy || installing || string.IsNullOrEmpty(m.LauncherKey)) return false;

        // Remember what this machine has already swapped to, so the relaunch can't loop.
        string marker = Path.Combine(DataDir, "selfupdate.txt");
        try
        {
            // The marker pairs the new file's hash with the build doing the swap. A relaunched
            // launcher that still reports that same build finds a match and stops here instead of
            // swapping again.
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == m.LauncherSha256 + "@" + LauncherBuild) return false;
        }
        catch { }
        // Returns true right away while the download and swap run on a thread; this status shows
        // meanwhile.
        SetStatus("Updating the launcher...", false);

        new Thread(delegate()
        {
            try
            {
                string self = MyExe;
                string fresh = self + ".new", old = self + ".old";
                int code;
                // The download must return 200 with the announced size and SHA-256 before anything
                // on disk changes.
                byte[] bytes = GetBytes(m.Base + m.LauncherKey, out code);
                if (code != 200 || bytes == null || bytes.Length != m.LauncherSize
                    || Hex(SHA256.Create().ComputeHash(bytes)) != m.LauncherSha256)
                    throw new IOException("download didn't match");

                // The new exe is first written beside the live one as .new.
                File.WriteAllBytes(fresh, bytes);
                Directory.CreateDirectory(DataDir);
                // The marker is written before the swap, so the relaunched exe already sees it.
                File.WriteAllText(marker, m.LauncherSha256 + "@" + LauncherBuild);
                // Shuffle: live launcher aside, the verified new one in, start it, quit.
                if (File.Exists(old)) File.Delete(old);
                // A running exe can be renamed but not deleted. The live file is moved to .old,
                // which CleanupOldExe removes on the next launch. If the new one can't be moved in,
                // the live file is put back so the launcher is never left missing.
                File.Move(self, old);
                try { File.Move(fresh, self); }
                catch { File.Move(old, self); throw; }
                // The new exe starts as a separate process, and this one then shuts down.
                Process.Start(new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self) });
                Dispatcher.BeginInvoke((Action)delegate { Application.Current.Shutdown(); });
            }
            catch
            {
                // Couldn't swap - keep going with the launcher we have; try again next launch.
                Dispatcher.BeginInvoke((Action)delegate
                {
                    // After a failed swap the launcher carries on with its current exe and
                    // restores the normal status.
                    RefreshState();
                    // We're already idle, so carry on with the game check right away.
                    if (Installed && !localMode) CheckForUpdatesAfterSelfUpdateFailed(m);
                });
            }
        }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>
    /// Runs the same quick plan as CheckForUpdates, on a background thread, and posts need and size
    /// to the UI thread.
    /// </summary>
    void CheckForUpdatesAfterSelfUpdateFailed(Manifest m)
    {
        new Thread(delegate()
        {
            InstallPlan plan = null;
            long bytes = 0;
            bool need = false;
            try
            {
                plan = Plan(m, false, null);
                need = plan.Files.Count > 0 || plan.Deletes.Count > 0 || InstalledVersion() != m.Version;
                bytes = plan.Blobs.Sum(delegate(string b) { return m.Blobs[b].Size; });
            }
            catch { }
            Dispatcher.BeginInvoke((Action)(() => { needsUpdate = need; updateBytes = bytes; RefreshState(); }));
        }) { IsBackground = true }.Start();
    }

    static byte[] GetBytes(string url, out int code)
    {
        // Any failure, HTTP error replies included, returns null with code 0, because the status
        // is read only after GetResponse succeeds.
        code = 0;
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            request.UserAgent = "ClinkerworksLauncher/" + LauncherBuild;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream s = response.GetResponseStream())
            using (var mem = new MemoryStream())
            {
                code = (int)response.StatusCode;
                // The whole body is buffered in memory before it is returned.
                s.CopyTo(mem);
                return mem.ToArray();
            }
        }
        catch { return null; }
    }

    static string Sha256File(string path, Action<long> onBytes)
    {
        // The 1 MiB buffer and ReadWrite share let files be hashed while other streams still have
        // them open. onBytes gets each chunk's length for progress.
        using (var sha = SHA256.Create())
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
        {
            var buf = new byte[1 << 20];
            int r;
            while ((r = fs.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, r, null, 0);
                if (onBytes != null) onBytes(r);
            }
            // An empty final block completes the hash after all chunks have gone through
            // TransformBlock.
            sha.TransformFinalBlock(buf, 0, 0);
            return Hex(sha.Hash);
        }
    }

    static string Hex(byte[] b)
    {
        // Two lowercase hex digits per byte, high nibble first; byte 0x3F becomes "3f". Every hash
        // comparison in this class is case-sensitive against this form.
        char[] c = new char[b.Length * 2];
        for (int i = 0; i < b.Length; i++) { c[i * 2] = "0123456789abcdef"[b[i] >> 4]; c[i * 2 + 1] = "0123456789abcdef"[b[i] & 15]; }
        return new string(c);
    }

    static string Size(long bytes)
    {
        // Examples: 3,221,225,472 bytes gives "3.0 GB", 10,000,000 gives "10 MB", 1,500 gives "1
        // KB", and negative values give "0 KB".
        if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
        if (bytes >= 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0") + " MB";
        return Math.Max(0, bytes / 1024) + " KB";
    }

    static string Eta(double seconds)
    {
        // Examples: 45 s gives "less than a minute left", 150 s rounds up to "about 3 min left",
        // and 5,400 s gives "about 1.5 hours left".
        if (seconds < 60) return "less than a minute left";
        if (seconds < 3600) return "about " + Math.Ceiling(seconds / 60) + " min left";
        return "about " + (seconds / 3600.0).ToString("0.0") + " hours left";
    }
}
