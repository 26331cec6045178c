/*
 * Drives the non-public members of Bridelio.ShellForm and Bridelio.Program by reflection, reading
 * and writing fields and calling methods by name through Get, Set and Call. Most tests build the
 * form inside this test process, either created but hidden or shown so that its load path runs.
 * The two tests whose runs end in a modal fatal dialog launch a separate Bridelio.exe under mono,
 * each with its own install root and data folder. Results are checked mostly through host.log
 * text, polled with WaitFor while the message loop keeps running. Parallel runs are disabled
 * because tests set the process-wide XDG_DATA_HOME, hold a named mutex and rewrite the shared
 * bundle file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridelio.Tests
{
    // One test a job of shared/JOBS.md, through ShellForm and Program as the
    // program joins them. The test output folder is an install root: the build
    // lays the engine stand-in (stubs/engine) beside the copied Bridelio.exe.
    public class ShellFormTests
    {
        /// <summary>
        /// Lets a single lookup find a member whatever its visibility and whether it is static.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Passing true makes a missing assembly or renamed type throw here, which fails every test
        /// in the class during type initialization.
        /// </summary>
        static readonly Type Shell = Type.GetType("Bridelio.ShellForm, Bridelio", true);
        static readonly string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field surfaces as a
        /// NullReferenceException.
        /// </summary>
        static object Get(object target, string name) { return Shell.GetField(name, Any).GetValue(target); }
        static void Set(object target, string name, object value) { Shell.GetField(name, Any).SetValue(target, value); }

        /// <summary>
        /// Pass null as target for static methods such as JsonLiteral.
        /// </summary>
        static object Call(object target, string name, params object[] args)
        {
            // Rethrowing the inner exception lets Assert and Record see the method's own exception
            // type rather than the reflection wrapper, at the cost of its original stack trace.
            try { return Shell.GetMethod(name, Any).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static string TempDir()
        {
            // The GUID "N" format gives 32 hex digits without hyphens, so every call yields a new
            // empty folder; these tests never delete them.
            string dir = Path.Combine(Path.GetTempPath(), "bridelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // host.log goes to LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        static string LogIn(string dataHome) { return Path.Combine(dataHome, "Bridelio", "host", "host.log"); }

        static string ReadLog(string path)
        {
            // An absent log reads as empty, so polled Contains checks simply stay false until the
            // host creates it.
            if (!File.Exists(path)) return "";
            // ReadWrite sharing lets this open succeed while the host still holds the log open for
            // writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        static bool WaitFor(Func<bool> done, int ms = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The limit is checked after each failed test of the condition, so a wait can
                // overrun ms by about one iteration.
                if (clock.ElapsedMilliseconds > ms) return false;
                // Pumps pending window messages and timer ticks on this thread; callbacks the form
                // runs on its UI thread would otherwise never fire while a test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // A ShellForm with its handle (and bounds) but not shown, so OnLoad does
        // not run and WindowState reads back as set, as on Windows (Mono reads a
        // shown window's state from the X window manager).
        static Form CreatedShell()
        {
            // The true argument allows a non-public constructor; reading Handle then forces the
            // window handle to be created.
            var form = (Form)Activator.CreateInstance(Shell, true);
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            return form;
        }

        // A shown ShellForm: OnLoad opens host.log in a fresh folder and starts
        // the engine stand-in. The engine's URL is kept from the WebView2
        // surface, which cannot start here (its fatal dialog is modal).
        static Form ShownShell(out string logPath)
        {
            string dataHome = TempDir();
            // Set before construction so the host's log path resolves inside this fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            logPath = LogIn(dataHome);
            var form = (Form)Activator.CreateInstance(Shell, true);
            form.Show();
            ((Timer)Get(form, "urlTimer")).Stop();
            return form;
        }

        [Fact]
        public void Start_ShowsBorderlessDarkSplashWindowCentredInTheWorkingArea()
        {
            string log;
            Form form = ShownShell(out log);
            try
            {
                Assert.Equal("Bridelio", form.Text);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(Color.FromArgb(17, 19, 24), form.BackColor);
                // The label joins the name and the loading text with a newline.
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Bridelio\n正在启动…");
                Rectangle work = Screen.FromControl(form).WorkingArea;
                // Example, for a 1920×1080 working area at the origin: minimum 1024×640, size
                // min(1440,1880)×min(900,1040) = 1440×900, location ((1920−1440)/2, (1080−900)/2)
                // = (240, 90).
                Assert.Equal(new Size(Math.Min(1024, work.Width), Math.Min(640, work.Height)), form.MinimumSize);
                Assert.Equal(new Size(Math.Min(1440, work.Width - 40), Math.Min(900, work.Height - 40)), form.Size);
                Assert.Equal(new Point(work.X + (work.Width - form.Width) / 2, work.Y + (work.Height - form.Height) / 2), form.Location);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void SecondLaunch_SignalsTheFirstWindowWhichShowsItself()
        {
            string log;
            Form form = ShownShell(out log);
            try
            {
                form.Hide();
                // Holding the named mutex makes the next Program.Main take the second-instance
                // path, which must signal and return rather than open its own window.
                using (new Mutex(true, "Local\\BridelioKmpHost"))
                {
                    MethodInfo main = Type.GetType("Bridelio.Program, Bridelio", true).GetMethod("Main", Any);
                    var second = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
                    second.Start();
                    Assert.True(second.Join(10000), "a second launch must return while the mutex is held");
                }
                Assert.True(WaitFor(() => form.Visible), "the activate watcher must show the window");
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void Engine_IsStartedFromTheInstallRootAndEndedThroughItsStdinOnClose()
        {
            string log;
            Form form = ShownShell(out log);
            // Kept before Close so the engine process can still be checked once the form is
            // disposed.
            var engine = (Process)Get(form, "engine");
            Assert.True(WaitFor(() => Get(form, "pendingUrl") != null), "the engine's URL must be taken from its stdout");
            string url = (string)Get(form, "pendingUrl");
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/__loading$", url);
            Assert.Contains("starting engine " + Path.Combine(InstallRoot, "jre", "bin", "java.exe"), ReadLog(log));
            Assert.Contains("jvm: " + url, ReadLog(log));

            form.Close();
            // Checked immediately after Close with no wait, so Close itself must wait until the
            // engine has exited.
            Assert.True(engine.HasExited, "closing the window must end the engine through its stdin");
            Assert.EndsWith("host exit", ReadLog(log).TrimEnd());
        }

        // Fatal shows a modal dialog, so these runs are Bridelio.exe processes of their own.
        static Process RunHost(string installRoot, string dataHome)
        {
            // Copying only these assemblies and Bridelio.exe makes the temporary folder the host's
            // install root, holding nothing else the test has not placed.
            foreach (string file in Directory.GetFiles(InstallRoot, "Microsoft.Web.WebView2*.dll"))
                File.Copy(file, Path.Combine(installRoot, Path.GetFileName(file)));
            File.Copy(Path.Combine(InstallRoot, "Bridelio.exe"), Path.Combine(installRoot, "Bridelio.exe"));
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(installRoot, "Bridelio.exe") + "\"") { UseShellExecute = false };
            // Set only in the child's environment, so its host.log lands in this test's own data
            // folder.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(psi);
        }

        /// <summary>
        /// HasExited and Kill throw InvalidOperationException when the process is already gone,
        /// which is ignored here.
        /// </summary>
        static void End(Process p) { try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { } }

        [Fact]
        public void Engine_MissingFilesAreFatal()
        {
            string root = TempDir(), dataHome = TempDir();
            Process host = RunHost(root, dataHome);
            try
            {
                // The root holds no jre, jar or bundle; the assertion message is the whole log, so
                // a failure shows what the host did write.
                Assert.True(WaitFor(() => ReadLog(LogIn(dataHome)).Contains("fatal: 安装不完整")), ReadLog(LogIn(dataHome)));
            }
            finally { End(host); }
        }

        [Fact]
        public void Engine_UrlReachesTheSurfaceAndTheEngineExitingByItselfIsFatal()
        {
            string root = TempDir(), dataHome = TempDir();
            Directory.CreateDirectory(Path.Combine(root, "jre", "bin"));
            // These three files are the build's own copies, taken from the test output folder.
            foreach (string file in new[] { "jre/bin/java.exe", "bridelio-boot.jar", "bridelio-client.bin" })
                File.Copy(Path.Combine(InstallRoot, file), Path.Combine(root, file));
            Process host = RunHost(root, dataHome);
            string log = LogIn(dataHome);
            try
            {
                // Without the WebView2 runtime the surface ends in its fatal dialog.
                Assert.True(WaitFor(() => ReadLog(log).Contains("fatal: 窗口初始化失败")), ReadLog(log));
                Assert.Matches(@"engine url: http://127\.0\.0\.1:\d+/__loading", ReadLog(log));
                Assert.Contains("webview init failed", ReadLog(log));

                string engineLine = Path.Combine(root, "jre", "bin", "java.exe");
                // Finds the engine's pid by scanning numeric /proc entries for a command line
                // containing the copied java.exe path; the root is a unique GUID folder, so only
                // this host's engine matches, and IOException covers processes that end mid-scan.
                int engine = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d))
                    .Where(n => n.All(char.IsDigit)).Select(int.Parse)
                    .First(pid => { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(engineLine); } catch (IOException) { return false; } });
                // Killing the engine from outside must lead the host to log the engine-exited
                // fatal line.
                Process.GetProcessById(engine).Kill();
                Assert.True(WaitFor(() => ReadLog(log).Contains("fatal: 引擎已退出")), ReadLog(log));
            }
            finally { End(host); }
        }

        [Fact]
        public void Surface_TokensCssBecomesAJsStringLiteralOfTheSameText()
        {
            // The text mixes a bare newline, a CRLF, double quotes and a backslash escape.
            string css = ":root{--md-sys-color-surface:#111318;font-family:\"Segoe UI\"}\n.a::before{content:'\\e921'}\r\n";
            string literal = (string)Call(null, "JsonLiteral", css);
            Assert.DoesNotContain("\n", literal);
            var json = new DataContractJsonSerializer(typeof(string));
            string back = (string)json.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(literal)));
            // The round trip drops carriage returns: the closing "\r\n" comes back as "\n" and all
            // else is unchanged.
            Assert.Equal(css.Replace("\r", ""), back);
        }

        [Fact]
        public void WindowCommands_FromTheWebLayerChangeTheWindow()
        {
            Form form = CreatedShell();
            // Wraps each action name as {"action":"..."}, the message shape HandleWebMessage
            // parses.
            Action<string> post = action => Call(form, "HandleWebMessage", "{\"action\":\"" + action + "\"}");

            post("maximize");
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            post("maximize");
            Assert.Equal(FormWindowState.Normal, form.WindowState);

            // The first drag hands the window to Windows' move loop (no user32 here);
            // a second one within 400 ms toggles maximize.
            Record.Exception(() => post("drag"));
            post("drag");
            Assert.Equal(FormWindowState.Maximized, form.WindowState);

            // An unknown action leaves the window state unchanged.
            post("fly");
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            post("minimize");
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            post("close");
            // Closing disposes the form, so this test needs no finally.
            Assert.True(form.IsDisposed);
        }

        static int HitTest(Form form, Point screen)
        {
            // Builds WM_NCHITTEST with the screen Y in the high 16 bits and X in the low 16; for
            // (300, 200) the LParam is (200 << 16) | 300 = 13107500.
            var args = new object[] { Message.Create(form.Handle, 0x0084, IntPtr.Zero, (IntPtr)((screen.Y << 16) | (screen.X & 0xFFFF))) };
            Call(form, "WndProc", args);
            // Message is a struct passed by ref, so reflection writes the updated copy back into
            // args[0], where its Result is read.
            return ((Message)args[0]).Result.ToInt32();
        }

        [Fact]
        public void Frame_HitTestAnswersResizeCodesAtTheEdgesOfANormalWindow()
        {
            Form form = CreatedShell();
            try
            {
                Point origin = form.PointToScreen(Point.Empty);
                Size client = form.ClientSize;
                Assert.Equal(17, HitTest(form, origin + client - new Size(2, 2)));  // HTBOTTOMRIGHT
                Assert.Equal(10, HitTest(form, origin + new Size(3, client.Height / 2))); // HTLEFT
                Assert.NotInRange(HitTest(form, origin + new Size(client.Width / 2, client.Height / 2)), 10, 17);
                form.WindowState = FormWindowState.Maximized;
                // The point still uses the geometry measured before maximizing, yet a maximized
                // window must answer no resize code, even there.
                Assert.NotInRange(HitTest(form, origin + client - new Size(2, 2)), 10, 17);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ExternalLinks_OtherSchemesAreSkipped()
        {
            string log;
            Form form = ShownShell(out log);
            try
            {
                Call(form, "OpenExternal", "ftp://example.org/file");
                // Only the skipped line may appear; the absence of an "external: " line means
                // nothing was opened.
                Assert.Contains("external skipped: ftp://example.org/file", ReadLog(log));
                Assert.DoesNotContain("external: ", ReadLog(log));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void HotUpdate_AChangedBundleIsLoggedOnTheNextPoll()
        {
            // The engine hashes this file on each info request and reports the first 8 bytes of
            // its SHA-1 as 16 hex characters.
            string bundle = Path.Combine(InstallRoot, "bridelio-client.bin");
            byte[] original = File.ReadAllBytes(bundle);
            string log;
            Form form = ShownShell(out log);
            try
            {
                Assert.True(WaitFor(() => Get(form, "pendingUrl") != null));
                // The surface never loads a page here, so currentUrl is filled in by hand from the
                // engine URL taken from stdout.
                Set(form, "currentUrl", Get(form, "pendingUrl"));
                Action poll = () =>
                {
                    // Call returns the method's Task and Task.Run unwraps it, so task completes
                    // only once the poll itself has finished.
                    Task task = Task.Run(() => (Task)Call(form, "PollBundleVersionAsync"));
                    Assert.True(WaitFor(() => task.IsCompleted));
                };

                poll();
                string first = (string)Get(form, "lastBundleVersion");
                Assert.False(string.IsNullOrEmpty(first));
                poll();
                // An unchanged bundle keeps the same version, so the second poll must log nothing.
                Assert.DoesNotContain("bundle hot-updated", ReadLog(log));

                // New content changes the hash and therefore the reported version.
                File.WriteAllText(bundle, "a new bundle");
                poll();
                string next = (string)Get(form, "lastBundleVersion");
                Assert.NotEqual(first, next);
                Assert.Contains("bundle hot-updated " + first + " -> " + next + " — reloading", ReadLog(log));
            }
            finally
            {
                form.Close();
                // Restoring the original bytes in finally keeps the shared bundle intact for the
                // other tests.
                File.WriteAllBytes(bundle, original);
            }
        }
    }
}
