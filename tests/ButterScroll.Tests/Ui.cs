/*
 * Gives the tests one long-lived STA thread that runs queued actions one after another, plus
 * helpers to pump its messages until a condition holds, click through modal dialogs, call private
 * members by reflection, find the repository's stubs directory and serve files over local HTTP.
 * Everything touching a form must run through Run, and PumpUntil, Pump and Answerer only do their
 * work on that thread.
 */
using System.Net;
using System.Reflection;

namespace ButterScroll.Tests
{
    /// <summary>
    /// Runs WinForms code on one long-lived STA thread (Mono's WinForms keeps one UI thread), pumps
    /// its messages, and answers modal dialogs the way a user would.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Actions queued here are run in order by the UI thread started in the static constructor.
        /// </summary>
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

        static Ui()
        {
            // The thread is a background thread, so the test process can exit while it still waits
            // for work.
            var t = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action action)
        {
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            // Calling Run from inside a Run action deadlocks, since the action would wait for work
            // queued behind itself.
            Work.Add(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    // Every form still open is disposed, even after a failure, so the next Run
                    // starts with no windows.
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    done.Set();
                }
            });
            done.Wait();
            // The inner exception's text goes into the message so its UI-thread stack trace shows
            // up in the test output.
            if (error != null) throw new Exception("UI thread: " + error, error);
        }

        public static bool PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is checked before any pumping, so an already true condition returns at
            // once; otherwise messages are pumped every 10 ms until it holds or the timeout
            // passes.
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// The condition is never true, so this pumps for the whole time and always returns false.
        /// </summary>
        public static void Pump(int ms) => PumpUntil(() => false, ms);

        /// <summary>
        /// While in use, every modal dialog other than the given main forms is answered with the
        /// button whose text is the next answer; the texts of the dialogs seen are kept.
        /// </summary>
        public sealed class Answerer : IDisposable
        {
            /// <summary>
            /// A WinForms timer fires on the UI thread only while its messages are pumped, by
            /// PumpUntil or by a dialog's own modal loop.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
            private readonly Queue<string> _answers;
            public readonly List<string> Seen = new();

            public Answerer(params string[] answers)
            {
                _answers = new Queue<string>(answers);
                _timer.Tick += (_, __) =>
                {
                    // The list is copied first, because clicking a button closes the dialog and
                    // changes OpenForms.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    {
                        // Mono's message box draws its text itself and keeps it in a private field.
                        var drawn = f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                            .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f));
                        var texts = All(f).Select(c => c.Text).Concat(drawn).Where(t => !string.IsNullOrEmpty(t));
                        // Each entry reads "title: text | text", e.g. "Update: Latest version:
                        // 1.5.0 | Yes | No".
                        Seen.Add(f.Text + ": " + string.Join(" | ", texts));
                        // Once the queued answers run out, every further dialog is answered with
                        // OK.
                        string answer = _answers.Count > 0 ? _answers.Dequeue() : "OK";
                        var input = All(f).OfType<TextBox>().FirstOrDefault();
                        // An answer like "=abc" types abc into the dialog's first text box and
                        // then clicks OK.
                        if (input != null && answer.StartsWith("=")) { input.Text = answer.Substring(1); answer = "OK"; }
                        var button = All(f).OfType<Button>().FirstOrDefault(b => b.Text == answer && b.Visible)
                            ?? throw new InvalidOperationException("no button " + answer + " in " + Seen.Last());
                        button.PerformClick();
                    }
                };
                _timer.Start();
            }

            public string Text => string.Join("\n", Seen);

            /// <summary>
            /// Disposing stops the timer, so dialogs shown afterwards are left unanswered.
            /// </summary>
            public void Dispose() => _timer.Dispose();

            /// <summary>
            /// Walks the tree depth first, each control listed before its children.
            /// </summary>
            private static IEnumerable<Control> All(Control c) =>
                c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        /// <summary>
        /// GetMethod by name alone throws if the method is overloaded, and the null-forgiving
        /// operator turns a missing name into a NullReferenceException.
        /// </summary>
        public static object? Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

        /// <summary>
        /// Only private or other non-public instance fields declared on the target's own type are
        /// found.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

        public static string RepoDir
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
                return dir.FullName;
            }
        }

        public static string Stub(string name) => Path.Combine(RepoDir, "stubs", "bin", name);

        /// <summary>A static file server on 127.0.0.1 for the test's own files.</summary>
        public sealed class FileServer : IDisposable
        {
            private readonly HttpListener _listener = new();
            public readonly Dictionary<string, byte[]> Files = new();
            public string Url { get; }

            public FileServer()
            {
                // A random port in 20000 to 40000; binding fails in Start if another process
                // already holds it.
                int port = new Random().Next(20000, 40000);
                Url = $"http://127.0.0.1:{port}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        // Closing the listener makes GetContextAsync throw, which ends this loop.
                        try { ctx = await _listener.GetContextAsync(); } catch { return; }
                        // Files is read from a pool thread, so tests fill it before any request is
                        // made.
                        if (Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                        {
                            ctx.Response.ContentLength64 = body.Length;
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }
    }
}
