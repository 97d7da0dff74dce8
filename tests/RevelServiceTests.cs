using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the Revel web service stand-in (stubs/revel_service.py) on the port of the tests'
    /// RevelServiceUrl (App.config), serving a package folder, and keeps the lines it prints.
    /// </summary>
    public class RevelStandIn : IDisposable
    {
        /// <summary>
        /// Must match the --port passed at 65 and the tests' RevelServiceUrl, or the service under
        /// test talks to nothing.
        /// </summary>
        public const string Url = "http://127.0.0.1:8765";
        public readonly string Package = NewFolder();
        public readonly string Store = NewFolder();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly Process _server;

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries, so tests must run from a folder beneath the one
                // holding Revel.slnx; past the file-system root dir becomes null and the loop
                // throws.
                while (!File.Exists(Path.Combine(dir.FullName, "Revel.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Starts a python3 stand-in from stubs/, its output redirected.</summary>
        public static Process StartStub(string script, string arguments)
        {
            // Only the script path is quoted here; callers quote any paths inside arguments
            // themselves, as at 65.
            return Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", script)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so every fixture and device gets
            // a folder of its own.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "revel-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public RevelStandIn()
        {
            Directory.CreateDirectory(Path.Combine(Package, "Media"));
            File.WriteAllText(Path.Combine(Package, "timestamp"), "20240301120000\n");
            File.WriteAllText(Path.Combine(Package, "Media", "new.jpg"), "new");
            File.WriteAllText(Path.Combine(Package, "Media", "clip.mp4"), "clip");
            // The names this manifest references decide what survives media clean-up: clip.mp4 and
            // new.jpg ship in the package, kept.jpg only exists on the device, and old.jpg is
            // referenced nowhere.
            File.WriteAllText(Path.Combine(Package, "jalnoza.xml"),
                "<jalnoza><template><module><option name='File' value='new.jpg'/></module></template>" +
                "<playlist><source><value>clip.mp4</value></source><source><value>kept.jpg</value></source></playlist></jalnoza>");

            _server = StartStub("revel_service.py", $"--port 8765 --package \"{Package}\" --store \"{Store}\"");
            // Data is null once the stream closes; skipping it keeps Requests free of nulls.
            _server.OutputDataReceived += (s, e) => { if (e.Data != null) Requests.Enqueue(e.Data); };
            // Starts reading only after the handler is attached, so the first line is not lost.
            _server.BeginOutputReadLine();
            Wait.For(() => Requests.Any());
        }

        public void Queue(string key, string name)
        {
            // name is not URL-encoded, so command names must be URL-safe words.
            using (var client = new WebClient())
                client.UploadString($"{Url}/stub/command/{key}?name={name}", "");
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls every 100 ms. The condition is checked before the deadline, so one already true
        /// returns even with seconds = 0; otherwise a TimeoutException follows.
        /// </summary>
        public static void For(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("condition not met");
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// The real RevelService, started through OnStart in a device folder laid out by
    /// stubs/layout-device.sh, with a job listener that counts the jobs run.
    /// </summary>
    public class Device : global::RevelService.RevelService, IJobListener
    {
        public readonly string Folder = RevelStandIn.NewFolder();
        public readonly ConcurrentDictionary<string, int> Runs = new ConcurrentDictionary<string, int>();
        public readonly ConcurrentQueue<JobExecutionException> Failures = new ConcurrentQueue<JobExecutionException>();
        /// <summary>
        /// Start changes the process-wide current directory; this value is restored in Dispose.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;

        public Device(string key = "DEV-1", string deviceConfig = "")
        {
            // The layout must exist before the files below are written into it, hence WaitForExit.
            Process.Start("bash", $"\"{Path.Combine(RevelStandIn.Root, "stubs", "layout-device.sh")}\" \"{Folder}\"").WaitForExit();
            // With key null no device.key is written, the case Start_WithoutDeviceKeyGoesNoFurther
            // relies on.
            if (key != null)
                File.WriteAllText(Revel("device.key"), key + "\n");
            // deviceConfig is raw attribute text spliced into the element, e.g.
            // "watchdogtime='00:00:01'".
            File.WriteAllText(Revel("jalnoza.xml"), $"<jalnoza><deviceconfig {deviceConfig}/></jalnoza>");
            // AnyGroup so every job, vetoed or run, reaches the counts.
            _scheduler.ListenerManager.AddJobListener(this, GroupMatcher<JobKey>.AnyGroup());
        }

        public string Revel(string name)
        {
            return Path.Combine(Folder, "C:\\REVEL", name);
        }

        public void Start()
        {
            // Must come before OnStart. Because this is process-wide, test parallelization is
            // turned off for the assembly.
            Environment.CurrentDirectory = Folder;
            OnStart(null);
        }

        public IScheduler Scheduler => _scheduler;
        public string DeviceKey => _deviceKey;

        public void RunAndWait(string job)
        {
            // GetOrAdd puts 0 in place so Runs[job] below cannot throw KeyNotFoundException before
            // the first run.
            var before = Runs.GetOrAdd(job, 0);
            // The task completes once the job is triggered, not once it has run; completion is
            // seen through the listener count.
            _scheduler.TriggerJob(new JobKey(job)).Wait();
            Wait.For(() => Runs[job] > before);
        }

        protected override void Dispose(bool disposing)
        {
            OnStop();
            // The next device's factory would hand back this scheduler while it is still shutting down.
            Wait.For(() => _scheduler.IsShutdown);
            // Restored only after the scheduler is down, so no job still running sees the
            // directory change under it.
            Environment.CurrentDirectory = _previousDirectory;
            base.Dispose(disposing);
        }

        string IJobListener.Name => "TestJobListener";

        Task IJobListener.JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken) => Task.CompletedTask;

        Task IJobListener.JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken)
        {
            // Vetoes are counted under "<name> vetoed", apart from real runs, so a test can tell
            // the two apart.
            Runs.AddOrUpdate(context.JobDetail.Key.Name + " vetoed", 1, (k, n) => n + 1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The semaphore is static and shared by every device; a test that takes it must Release
        /// it.
        /// </summary>
        public static Semaphore Downloading => DownloadSemaphore;

        Task IJobListener.JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken)
        {
            // Job exceptions surface on a scheduler thread, so they are collected here and checked
            // with Assert.Empty.
            if (jobException != null)
                Failures.Enqueue(jobException);
            // Counted after the failure is queued, so a test that waits on the count and then
            // reads Failures sees it.
            Runs.AddOrUpdate(context.JobDetail.Key.Name, 1, (k, n) => n + 1);
            return Task.CompletedTask;
        }
    }

    public class RevelServiceTests : IClassFixture<RevelStandIn>
    {
        private readonly RevelStandIn _standIn;

        public RevelServiceTests(RevelStandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void GetPackage_ExtractsThePackageCleansMediaAndThenGets304()
        {
            using (var device = new Device("PKG-1"))
            {
                // old.jpg is not referenced by the package manifest and must go; kept.jpg is
                // referenced by its playlist and must stay.
                File.WriteAllText(device.Revel("Media/old.jpg"), "old");
                File.WriteAllText(device.Revel("Media/kept.jpg"), "kept");
                device.Start();
                _standIn.Queue("PKG-1", "getpackage");
                device.RunAndWait("CommandJob");
                Wait.For(() => device.Runs.ContainsKey("PackageJob"));

                // The getpackage command asks with force=true, so the first fetch gets 200
                // whatever the device already holds.
                Wait.For(() => _standIn.Requests.Contains("POST /v2/Package/Get/PKG-1?force=true 200"));
                Assert.Equal("20240301120000", File.ReadAllText(device.Revel("timestamp")).Trim());
                Assert.Equal(new[] { "clip.mp4", "kept.jpg", "new.jpg" },
                    Directory.GetFiles(device.Revel("Media")).Select(Path.GetFileName).OrderBy(n => n));
                Assert.False(File.Exists(Path.Combine(device.Folder, "C:\\REVEL\\package.zip")));

                // Marks the local file so the test can tell whether the 304 answer below rewrote
                // it.
                File.AppendAllText(device.Revel("jalnoza.xml"), "<!-- local -->");
                device.RunAndWait("PackageJob");
                Wait.For(() => _standIn.Requests.Contains("POST /v2/Package/Get/PKG-1 304"));
                Assert.EndsWith("<!-- local -->", File.ReadAllText(device.Revel("jalnoza.xml")));
                Assert.Empty(device.Failures);
            }
        }

        [Fact]
        public void SendAffidavit_UploadsOnlyTheNewerOnes()
        {
            using (var device = new Device("AFF-1"))
            {
                // Affidavits out of timestamp order. With the cutoff at 08:00, 'a', which is
                // exactly at the cutoff, is not sent; 'c' and 'b' go in file order.
                File.WriteAllText(device.Revel("affidavit.xml"),
                    "<affidavits><affidavit timestamp='2024-03-01T08:00:00' file='a'/>" +
                    "<affidavit timestamp='2024-03-01T10:00:00' file='c'/><affidavit timestamp='2024-03-01T09:00:00' file='b'/></affidavits>");
                // The "o" round-trip format, matching what the job writes back, checked at 220.
                File.WriteAllText(device.Revel("affidavittimestamp"), new DateTime(2024, 3, 1, 8, 0, 0).ToString("o"));
                device.Start();
                _standIn.Queue("AFF-1", "sendaffidavit");
                device.RunAndWait("CommandJob");
                Wait.For(() => device.Runs.ContainsKey("AffidavitJob"));

                var sent = XDocument.Load(Directory.GetFiles(_standIn.Store, "affidavit-AFF-1-*").Single());
                Assert.Equal("jalnoza", sent.Root.Name.LocalName);
                Assert.Equal(new[] { "c", "b" }, sent.Root.Elements("affidavit").Select(a => (string)a.Attribute("file")));
                // The stored cutoff moves to the newest sent, 10:00.
                Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0).ToString("o"), File.ReadAllText(device.Revel("affidavittimestamp")));

                device.RunAndWait("AffidavitJob");
                // Nothing is newer than 10:00 now, so the second run uploads no second file.
                Assert.Single(Directory.GetFiles(_standIn.Store, "affidavit-AFF-1-*"));
                Assert.Empty(device.Failures);
            }
        }

        [Fact]
        public void SendLog_PostsTraceLog()
        {
            using (var device = new Device("LOG-1"))
            {
                File.WriteAllText(device.Revel("trace.log"), "player started\nplayer stopped\n");
                device.Start();
                _standIn.Queue("LOG-1", "sendlog");
                device.RunAndWait("CommandJob");
                Wait.For(() => device.Runs.ContainsKey("SendLogJob"));

                Assert.Equal("player started\nplayer stopped\n", File.ReadAllText(Directory.GetFiles(_standIn.Store, "log-LOG-1-*").Single()));
            }
        }

        [Fact]
        public void Commands_StartPlayerAndOthersGoToTheInteropWithoutError()
        {
            using (var device = new Device("CMD-1"))
            {
                device.Start();
                _standIn.Queue("CMD-1", "startplayer");
                _standIn.Queue("CMD-1", "volume");
                device.RunAndWait("CommandJob");

                Wait.For(() => _standIn.Requests.Contains("GET /v2/Device/Command/Get/CMD-1 200"));
                Assert.Empty(device.Failures);
                // Neither startplayer nor volume may start a package download.
                Assert.False(device.Runs.ContainsKey("PackageJob"));
            }
        }

        [Fact]
        public void Watchdog_RunsEveryWatchdogTimeAndIsVetoedDuringADownload()
        {
            using (var device = new Device("DOG-1", "watchdogtime='00:00:01'"))
            {
                device.Start();
                Wait.For(() => device.Runs.GetOrAdd("WatchdogJob", 0) >= 2);

                // Holding the semaphore stands for a download in progress; WatchdogJob must be
                // vetoed while it is held.
                Assert.True(Device.Downloading.WaitOne(5000));
                Wait.For(() => device.Runs.GetOrAdd("WatchdogJob vetoed", 0) >= 1);
                var runs = device.Runs["WatchdogJob"];
                Wait.For(() => device.Runs["WatchdogJob vetoed"] >= 3);
                // Three vetoes at a one-second watchdog time and no real run in between.
                Assert.Equal(runs, device.Runs["WatchdogJob"]);
                Device.Downloading.Release();

                Wait.For(() => device.Runs["WatchdogJob"] > runs);

                // A getpackage command while a download holds the semaphore is vetoed too and leaves it held.
                Wait.For(() => device.Runs.ContainsKey("PackageJob") || device.Runs.ContainsKey("PackageJob vetoed"));
                Assert.True(Device.Downloading.WaitOne(5000));
                var vetoed = device.Runs.GetOrAdd("PackageJob vetoed", 0);
                _standIn.Queue("DOG-1", "getpackage");
                device.RunAndWait("CommandJob");
                Wait.For(() => device.Runs["PackageJob vetoed"] > vetoed);
                Assert.False(Device.Downloading.WaitOne(0));
                // Releases the test's own hold, which the static semaphore would otherwise keep
                // for every later device.
                Device.Downloading.Release();
                Assert.Empty(device.Failures);
            }
        }

        [Fact]
        public void Start_WithoutDeviceKeyGoesNoFurther()
        {
            using (var device = new Device(key: null))
            {
                device.Start();
                Assert.Null(device.DeviceKey);
                // With no key, Start stops before the scheduler is started.
                Assert.False(device.Scheduler.IsStarted);
            }
        }

        [Fact]
        public void Start_TakesTheDeviceConfigTimesAndStopShutsTheSchedulerDown()
        {
            // 00:05:00 becomes a 5-minute package interval, 00:00:03 a 3-second watchdog interval,
            // 03:30 a daily reboot starting at 3:30.
            using (var device = new Device("CFG-1", "updatetime='00:05:00' watchdogtime='00:00:03' reboottime='03:30'"))
            {
                device.Start();
                var package = (ISimpleTrigger)device.Scheduler.GetTrigger(new TriggerKey("PackageTrigger")).Result;
                var watchdog = (ISimpleTrigger)device.Scheduler.GetTrigger(new TriggerKey("WatchdogTrigger")).Result;
                var reboot = (IDailyTimeIntervalTrigger)device.Scheduler.GetTrigger(new TriggerKey("RebootTrigger")).Result;
                Assert.Equal(TimeSpan.FromMinutes(5), package.RepeatInterval);
                Assert.Equal(TimeSpan.FromSeconds(3), watchdog.RepeatInterval);
                Assert.Equal(3, reboot.StartTimeOfDay.Hour);
                Assert.Equal(30, reboot.StartTimeOfDay.Minute);
                device.Dispose();
                // Dispose waits for IsShutdown, so this holds right after it returns.
                Assert.True(device.Scheduler.IsShutdown);
            }
        }

        [Fact]
        public void GetSyndicationFeed_ReadsRssAndAtomElseNull()
        {
            var folder = RevelStandIn.NewFolder();
            var rss = Path.Combine(folder, "rss.xml");
            var atom = Path.Combine(folder, "atom.xml");
            var other = Path.Combine(folder, "other.xml");
            File.WriteAllText(rss, "<rss version='2.0'><channel><title>News</title><link>http://news.example/</link><description>d</description>" +
                "<item><title>First</title></item></channel></rss>");
            File.WriteAllText(atom, "<feed xmlns='http://www.w3.org/2005/Atom'><title>Updates</title><id>urn:feed</id><updated>2024-03-01T00:00:00Z</updated>" +
                "<entry><title>One</title><id>urn:1</id><updated>2024-03-01T00:00:00Z</updated></entry></feed>");
            File.WriteAllText(other, "<jalnoza/>");

            var rssFeed = global::RevelService.RevelService.GetSyndicationFeed(rss);
            Assert.Equal("News", rssFeed.Title.Text);
            Assert.Equal("First", rssFeed.Items.Single().Title.Text);
            Assert.Equal("Updates", global::RevelService.RevelService.GetSyndicationFeed(atom).Title.Text);
            // A document that is neither RSS nor Atom gives null rather than an exception.
            Assert.Null(global::RevelService.RevelService.GetSyndicationFeed(other));
        }
    }
}
