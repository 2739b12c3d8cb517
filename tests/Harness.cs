using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ProtectionService;
using ui.brain;
using ui.brain.Brains;
using ui.brain.Messages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Stands where the window would: keeps every message the brain sends and every call it makes.
    /// </summary>
    public sealed class RecordingPuppet : IBrainPuppet
    {
        private readonly List<JObject> _messages = new List<JObject>();

        public List<string> Calls { get; } = new List<string>();
        public string NextFolder { get; set; }
        public bool RequireCloseConfirmation { get; private set; } = true;
        public event Action Closing;

        public void InvokeFrontEndAction(LoggingContext loggingContext, BaseBrainUIMessage message)
        {
            message.SendPayload(json =>
            {
                lock (_messages)
                {
                    _messages.Add(JObject.Parse(json));
                    Monitor.PulseAll(_messages);
                }
            });
        }

        public void CopyToClipboard(LoggingContext loggingContext, string text) => Calls.Add("CopyToClipboard " + text);
        public void OpenSupport(LoggingContext loggingContext, string url) => Calls.Add("OpenSupport " + url);
        public void DontRequireCloseConfirmation(LoggingContext loggingContext) => RequireCloseConfirmation = false;
        public void RestartApplication(LoggingContext loggingContext) => Calls.Add("RestartApplication");
        public void UpdateClient(LoggingContext loggingContext) => Calls.Add("UpdateClient");
        public void VisitWebsiteLink(LoggingContext loggingContext) => Calls.Add("VisitWebsiteLink");

        public void CloseApp(LoggingContext loggingContext)
        {
            Calls.Add("CloseApp");
            Closing?.Invoke();
        }

        /// <summary>
        /// The dialog answers NextFolder; null is a cancelled dialog, which calls nothing back.
        /// </summary>
        public void OpenFolderBrowser(LoggingContext loggingContext, FolderSelectedDelegate callback, object callbackArguments)
        {
            if (NextFolder != null)
            {
                callback(loggingContext, NextFolder, callbackArguments);
            }
        }

        /// <summary>
        /// The payload of the first message of the type (since the last Clear) that matches.
        /// </summary>
        public JObject WaitFor(string type, Func<JObject, bool> match = null, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_messages)
            {
                while (true)
                {
                    JObject found = _messages.FirstOrDefault(m => (string)m["type"] == type && (match == null || match((JObject)m["payload"])));
                    if (found != null)
                    {
                        return (JObject)found["payload"];
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException($"No {type} came; got {string.Join(", ", _messages.Select(m => m["type"]))}");
                    }
                    Monitor.Wait(_messages, left);
                }
            }
        }

        public List<string> Types()
        {
            lock (_messages)
            {
                return _messages.Select(m => (string)m["type"]).ToList();
            }
        }

        public void Clear()
        {
            lock (_messages)
            {
                _messages.Clear();
            }
        }
    }

    /// <summary>
    /// The stand-in service on the configured port with a fresh state folder.
    /// </summary>
    public sealed class TestService : IDisposable
    {
        private readonly ProtectionServiceHost _host;

        public TestService()
        {
            _host = new ProtectionServiceHost(Folder);
            _host.Start();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));

        public static string ActivationCode => ServiceSettings.Load().ActivationCode;

        public void Dispose()
        {
            _host.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The program's start (InitializeBrain.Go) with a window that records: the brain it shows, whose
    /// page says it is ready as a loaded page does, until the session is disposed or the brain closes
    /// the app.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private readonly ManualResetEventSlim _shown = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        private readonly Thread _thread;

        public Session(params string[] args)
        {
            Puppet.Closing += () => _closed.Set();
            BrainApplicationContext context = new BrainApplicationContext
            {
                ShowForm = (loggingContext, brain, defaultSize, minSize) =>
                {
                    Brain = (BrainBase)brain;
                    brain.BrainPuppet = Puppet;
                    _shown.Set();
                    _closed.Wait();
                },
                Exit = (loggingContext, code) => _closed.Set()
            };
            _thread = new Thread(() => InitializeBrain.Go(args, context)) { IsBackground = true };
            _thread.Start();
            Assert.True(_shown.Wait(30000), "no window was shown");
            Brain.SetUiReady();
        }

        public RecordingPuppet Puppet { get; } = new RecordingPuppet();

        public BrainBase Brain { get; private set; }

        public bool Ended(int timeoutMs) => _thread.Join(timeoutMs);

        public void Dispose()
        {
            _closed.Set();
            _thread.Join();
        }

        /// <summary>
        /// Activates the device through the activation page, with a passphrase.
        /// </summary>
        public static void Activate(string passphrase = "secret")
        {
            using (Session session = new Session())
            {
                session.Brain.SendActivationInfo($"{{\"url\":\"https://mgmt.example\",\"code\":\"{TestService.ActivationCode}\"}}");
                session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT");
                session.Brain.InitiateActivation($"{{\"passphrase\":\"{passphrase}\"}}");
                Assert.Equal("Success", (string)session.Puppet.WaitFor("SET_ACTIVATE_RESULT")["ActivateResult"]);
            }
        }
    }

    /// <summary>
    /// Runs what the service client posts at once, on its reading thread, and keeps the exception
    /// that a handler lets out.
    /// </summary>
    public sealed class CatchingContext : SynchronizationContext
    {
        public Exception Error { get; private set; }

        public override void Post(SendOrPostCallback callback, object state)
        {
            try
            {
                callback(state);
            }
            catch (Exception e)
            {
                Error = e;
            }
        }
    }

    /// <summary>
    /// The program itself (src/mac) as a process: its standard input and output are the page and the screen.
    /// </summary>
    public sealed class MacProgram : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _screen = new BlockingCollection<string>();

        public MacProgram(string macosVersion = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "mac.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (macosVersion != null)
            {
                start.Environment["MACOS_VERSION"] = macosVersion;
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _screen.Add(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// The next screen line that starts with the text; the lines before it are passed over.
        /// </summary>
        public string WaitForLine(string start, int timeoutMs = 30000)
        {
            string line;
            while ((line = NextLine(timeoutMs)) != null)
            {
                if (line.StartsWith(start))
                {
                    return line;
                }
            }
            throw new TimeoutException("No screen line starting with " + start);
        }

        public string NextLine(int timeoutMs = 30000) => _screen.TryTake(out string line, timeoutMs) ? line : null;

        public bool Exited(int timeoutMs) => _process.WaitForExit(timeoutMs);

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
    }

    /// <summary>
    /// A folder to protect: a.txt, b.txt, sub/c.txt, skip/x.txt (to exclude) and broken.txt, a symbolic
    /// link to a missing file that the service can't read.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        public TestData()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "sub"));
            Directory.CreateDirectory(Path.Combine(Folder, "skip"));
            File.WriteAllText(Path.Combine(Folder, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(Folder, "b.txt"), "bravo bravo");
            File.WriteAllText(Path.Combine(Folder, "sub", "c.txt"), "charlie");
            File.WriteAllText(Path.Combine(Folder, "skip", "x.txt"), "excluded");
            File.CreateSymbolicLink(Broken, Missing);
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "program-data-" + Guid.NewGuid().ToString("N"));

        public string Broken => Path.Combine(Folder, "broken.txt");

        public string Missing => Folder + "-missing.txt";

        /// <summary>
        /// The "All Files" category: this folder, less skip/.
        /// </summary>
        public string Category => $"{{\"name\":\"All Files\",\"folders\":[{{\"path\":\"{Folder}\",\"type\":\"Inclusion\"}},{{\"path\":\"{Folder}/skip\",\"type\":\"Exclusion\"}}]}}";

        public void Dispose()
        {
            Directory.Delete(Folder, true);
            File.Delete(Missing);
        }
    }

    /// <summary>
    /// A provisioned device with a folder to protect, for the main page's jobs.
    /// </summary>
    public abstract class ProvisionedDevice : IDisposable
    {
        protected ProvisionedDevice()
        {
            Session.Activate();
        }

        protected TestService Service { get; } = new TestService();

        protected TestData Data { get; } = new TestData();

        public void Dispose()
        {
            Service.Dispose();
            Data.Dispose();
        }

        /// <summary>
        /// More files, so that a job over them runs long enough to be caught running.
        /// </summary>
        protected void AddFiles(int count)
        {
            for (int i = 0; i < count; i++)
            {
                File.WriteAllText($"{Data.Folder}/more{i}.txt", "more");
            }
        }

        /// <summary>
        /// A session on the main page with the test folder protected and backed up.
        /// </summary>
        protected Session BackedUp()
        {
            Session session = new Session();
            session.Brain.UpdateCategory(Data.Category);
            session.Puppet.WaitFor("SET_POLICY_SAVE_RESULT");
            session.Brain.StartScan();
            session.Puppet.WaitFor("UPDATE_RECENT_ACTIVITY", p => p["Activities"].Any());
            return session;
        }
    }
}
