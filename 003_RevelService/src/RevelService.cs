/*
 * Runs a Windows service that keeps a RevelPlayer process alive, pulls content packages and
 * commands from a web backend, uploads affidavit records and logs, and reboots the machine on a
 * schedule. The constructor sets up logging, a Quartz scheduler that stores this instance under
 * "Instance" in its context, and a named-pipe WCF host. OnStart reads the device key and device
 * config, then opens the host, connects the SignalR hub and schedules the jobs, so config values
 * must be loaded before the triggers are built. Commands are either pushed over the hub or polled
 * by CommandJob while the hub is down, and ProcessCommand turns each one into a job run or
 * forwards it over the interop service. PackageJob and WatchdogJob share a machine-wide semaphore:
 * a trigger listener takes it and a job listener releases it, so a download and extraction never
 * overlaps a player restart.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reactive.Concurrency;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Syndication;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.AspNet.SignalR.Client;

using System.Management;

using Rebex.IO.Compression;

using SupportLib;
using SupportLib.DataContracts;

using Quartz;
using Quartz.Impl;
using Quartz.Util;
using Quartz.Simpl;
using Quartz.Impl.Matchers;
using Quartz.Logging;
using System.Text;

namespace RevelService
{
    public partial class RevelService : ServiceBase
    {
        /// <summary>
        /// Name of the machine-wide semaphore. The Global\ prefix makes it visible across all
        /// sessions, so separate processes that use this name share one count.
        /// </summary>
        protected static string DownloadingSemaphoreId = @"Global\e8a3b63b-28f0-4dc9-9a4d-d49c35ab2b8f";

        /// <summary>
        /// Stays null if creation in the static constructor throws. Every use is wrapped in
        /// try/catch, so without it the guarded jobs run without the lock.
        /// </summary>
        protected static Semaphore DownloadSemaphore = null;

        /// <summary>
        /// Creates or opens the named semaphore with an initial count of 1 and a maximum of 1, so
        /// it acts as a cross-process lock. The rule gives the world SID full control so that
        /// processes under other accounts can open the same object.
        /// </summary>
        static RevelService()
        {
            SemaphoreAccessRule allowEveryoneRule = new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow);
            SemaphoreSecurity securitySettings = new SemaphoreSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            try
            {
                // let's try to create it this way
                bool semaphoreCreatedNew;
                // If the semaphore already exists, it is opened and the unused out flag is false.
                // Any failure, such as access denied, is swallowed and leaves DownloadSemaphore
                // null.
                DownloadSemaphore = new Semaphore(1, 1, DownloadingSemaphoreId, out semaphoreCreatedNew, securitySettings);
            }
            catch
            {
            }
        }

		/// <summary>
		/// Sets defaults that LoadDeviceConfig may override in OnStart: the watchdog every 10 s,
		/// packages every 30 min, and a reboot time of 00:00, which OnStart treats as no daily
		/// reboot.
		/// </summary>
		public RevelService()
		{
			_watchdogTime = TimeSpan.Parse("00:00:10");
			_rebootTime = TimeSpan.Parse("00:00"); // Default
			_updateTime = TimeSpan.Parse("00:30:00");
            // Next(23) gives 0..22 and Next(59) gives 0..58, so the default daily affidavit time
            // falls between 00:00 and 22:58. For example, draws of 14 and 7 give 14:07.
            _affidavitTime = new TimeSpan(new Random().Next(23), new Random().Next(59), 0);
            _watcher = new ManagementEventWatcher();
			_syndicationFeedList = new List<DownloadItem>();
			_downloader = new Downloader();

            // Setup logging
            Log.Logger = new LoggerConfiguration()
				.WriteTo.EventLog("Application")
				.WriteTo.Console()
				.CreateLogger();

            // Setup Quartz
            NameValueCollection properties = new NameValueCollection
            {
                ["quartz.serializer.type"] = "binary",

                ["quartz.scheduler.instanceName"] = "XmlConfiguredInstance",

                ["quartz.threadPool.type"] = "Quartz.Simpl.SimpleThreadPool, Quartz",
                ["quartz.threadPool.threadCount"] = "5"
            };
            StdSchedulerFactory factory = new StdSchedulerFactory(properties);
            // The scheduler is created synchronously here with a five-thread pool, but it does not
            // run until OnStart calls Start.
            _scheduler = factory.GetScheduler().GetAwaiter().GetResult();
            LogProvider.SetCurrentLogProvider(new QuartzLogProvider());
            // Quartz creates job objects without a reference to this service, so every job fetches
            // it back through this "Instance" key. Renaming the key breaks all jobs.
            _scheduler.Context.Put("Instance", this);
            // The job listener sees only PackageJob and WatchdogJob, the same jobs on which the
            // trigger listener takes the semaphore, so each acquisition is paired with one
            // release.
            _scheduler.ListenerManager.AddJobListener(new PackageJobListener(), OrMatcher<JobKey>.Or(KeyMatcher<JobKey>.KeyEquals(new JobKey("PackageJob")), KeyMatcher<JobKey>.KeyEquals(new JobKey("WatchdogJob")))); 
            // Every trigger of the two jobs, manual ones (getpackage) too, takes the veto, as the job
            // listener releases after every run of them.
            _scheduler.ListenerManager.AddTriggerListener(new PackageTriggerListener(), GroupMatcher<TriggerKey>.AnyGroup());

            // Setup RevelInteropService
            NetNamedPipeBinding binding = new NetNamedPipeBinding
            {
                ReceiveTimeout = System.TimeSpan.MaxValue,
                SendTimeout = System.TimeSpan.FromSeconds(30.0)
            };

            // The host is built here but opened only in OnStart. The binding's infinite
            // ReceiveTimeout keeps idle pipe sessions open, while sends give up after 30 s.
            _interopServiceHost = new ServiceHost(typeof(RevelnteropService));
            _interopServiceHost.AddServiceEndpoint(typeof(IRevelInteropService), binding, new Uri("net.pipe://localhost/RevelInteropService"));
            // A fault is only logged. The host is not reopened, so the pipe endpoint stays down
            // until the service restarts.
            _interopServiceHost.Faulted += _interopServiceHost_Faulted;

            InitializeComponent();
		}

#region Service Controll

        /// <summary>
        /// Console entry point. It runs the same start-up as the service control manager would,
        /// then blocks the calling thread forever and leaves the work to the scheduler, hub and WMI
        /// threads.
        /// </summary>
        public void Start()
        {
            OnStart(null);

            while (true)
            {
                Thread.Sleep(5000);
            }
        }

		protected override void OnStart(string[] args)
		{
            try
            {
                // Asks for 60 extra seconds of start time. Any failure of the request is ignored
                // so that start-up continues.
                RequestAdditionalTime(60 * 1000);
            }
            catch { }

            // Deploy + Logging
            try
            {
                // The key is the first line of device.key. It identifies the device in every
                // backend URL and in the hub query string.
                using (StreamReader file = System.IO.File.OpenText(@"C:\REVEL\device.key"))
                {
                    _deviceKey = file.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot read device key");
                // Without a key nothing else starts: no WMI watcher, no pipe host, no hub and no
                // scheduled jobs, although the process keeps running.
                return;
            }

            // Must run before the triggers below. They read _rebootTime, _updateTime,
            // _affidavitTime and _watchdogTime once, when built, so later config changes do not
            // alter the schedules.
            LoadDeviceConfig();

            // Setup the WMI query to detect Hybrid Update drives inserted  
            if (Properties.Settings.Default.EnableUSB)
            {
                // WMI checks for matching events every 2 seconds. DriveType 2 selects removable
                // disks in Win32_LogicalDisk.
                const uint WITHIN_INTERVAL = 2;

                // NOTES: HAVE TO QUERY ON TYPE FOR THIS TO WORK
                String queryString = @"SELECT * 
                    FROM __InstanceOperationEvent
                    WITHIN " + WITHIN_INTERVAL + @" 
                    WHERE 
                    TargetInstance ISA 'Win32_LogicalDisk' AND TargetInstance.DriveType=2";

                // Insertions, removals and modifications all raise events; OnInstanceOperation
                // keeps only creations.
                _watcher.Query = new EventQuery(queryString);
                _watcher.EventArrived += new EventArrivedEventHandler(OnInstanceOperation);
                _watcher.Start();
            }

            // Setup web proxy
            if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyServer)) {
                // Sets the process-wide default proxy, which HttpClient instances with default
                // handlers pick up. Only the settings value is used here, not _proxyServer.
                WebRequest.DefaultWebProxy = new WebProxy(Properties.Settings.Default.ProxyServer);
            }

            // Open RevelInteropService
            try
            {
                // Open waits up to 10 s. A failure is only logged, and start-up continues without
                // the pipe endpoint.
                _interopServiceHost.Open(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to open interop service");
            }

            // Connect to hub
            _hubConnection = new HubConnection(
                "https://hub.example/signalr", 
                new Dictionary<string, string> {
                    { "registrationKey", _deviceKey }
                }
            );

            var hubAuthToken = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("HUB_USER:HUB_PASSWORD"));

            // Every hub request carries this custom header, the Base64 of the ASCII credential
            // string built just above, alongside the device key in the query string.
            _hubConnection.Headers["X-JalnoZa-Auth"] = hubAuthToken;

            _hubProxy = _hubConnection.CreateHubProxy("CommandHub");
            // Pushed commands take the same path as polled ones. The async handler awaits
            // ProcessCommand, so triggering the job finishes before the lambda completes.
            _hubProxy.On<Command>("sendCommand", async (Command cmd) => 
            {
                await ProcessCommand(cmd.Name, cmd.Arg);
            });

			// Raises the limit on concurrent connections per host to 10 for the whole process,
			// which affects the hub and every job's HttpClient.
			ServicePointManager.DefaultConnectionLimit = 10;

			_hubConnection.Error += new Action<Exception>(_hubConnection_Error);
			_hubConnection.StateChanged += new Action<StateChange>(_hubConnection_StateChanged);

			// HandleConnectionStart only logs a failed start. New attempts are scheduled from
			// _hubConnection_StateChanged when the connection reports Disconnected.
			HandleConnectionStart(_hubConnection.Start());

            // Start scheduler
            try
            {
                // A failure to start is logged, but the jobs are still scheduled below; they
                // cannot fire until the scheduler runs.
                _scheduler.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to start Quartz scheduler");
            }

            // Setup job triggers
            var cmdJob = JobBuilder.Create<CommandJob>()
                .WithIdentity("CommandJob")
                .Build();

            // Polls for commands every 30 s, starting 10 s after start-up. CommandJob returns at
            // once while the hub is connected.
            var cmdTrigger = TriggerBuilder.Create()
                .WithIdentity("CommandTrigger")
                .StartAt(DateTimeOffset.Now.AddSeconds(10))
                .WithSimpleSchedule(x => x
                    .WithIntervalInSeconds(30)
                    .RepeatForever())
                .Build();

            _scheduler.ScheduleJob(cmdJob, cmdTrigger);

            var packageJob = JobBuilder.Create<PackageJob>()
                .WithIdentity("PackageJob")
                .Build();

            // The package check repeats every _updateTime (30 minutes by default), and each firing
            // must pass the semaphore veto.
            var packageTrigger = TriggerBuilder.Create()
                .WithIdentity("PackageTrigger")
                .StartAt(DateTimeOffset.Now.AddSeconds(10))
                .WithSimpleSchedule(x => x
                    .WithInterval(_updateTime)
                    .RepeatForever())
                .Build();

            _scheduler.ScheduleJob(packageJob, packageTrigger);

            var affidavitJob = JobBuilder.Create<AffidavitJob>()
                .WithIdentity("AffidavitJob")
                .Build();

            // EndingDailyAfterCount(1) gives a single firing per day at the hour and minute of
            // _affidavitTime; its seconds and days are dropped.
            var affidavitTrigger = TriggerBuilder.Create()
                .WithIdentity("AffidavitTrigger")
                .WithDailyTimeIntervalSchedule(x =>
                    x.StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(_affidavitTime.Hours, _affidavitTime.Minutes))
                    .OnEveryDay()
                    .EndingDailyAfterCount(1))
                .Build();

            _scheduler.ScheduleJob(affidavitJob, affidavitTrigger);

            var watchdogJob = JobBuilder.Create<WatchdogJob>()
                .WithIdentity("WatchdogJob")
                .Build();

            // The watchdog first fires 5 s after start-up, before the first package check at 10 s,
            // and then repeats every _watchdogTime.
            var watchdogTrigger = TriggerBuilder.Create()
                .WithIdentity("WatchdogTrigger")
                .StartAt(DateTimeOffset.Now.AddSeconds(5))
                .WithSimpleSchedule(x => x
                    .WithInterval(_watchdogTime)
                    .RepeatForever())
                .Build();            

            _scheduler.ScheduleJob(watchdogJob, watchdogTrigger);

            var sendLogJob = JobBuilder.Create<SendLogJob>()
                .WithIdentity("SendLogJob")
                .Build();

            // A start time of DateTimeOffset.MaxValue never arrives. The job is registered only so
            // the sendlog command can fire it through TriggerJob.
            var sendLogTrigger = TriggerBuilder.Create()
                .WithIdentity("SendLogTrigger")
                .StartAt(DateTimeOffset.MaxValue)
                .Build();

            _scheduler.ScheduleJob(sendLogJob, sendLogTrigger);

            var rebootJob = JobBuilder.Create<RebootJob>()
                .WithIdentity("RebootJob")
                .Build();

            // A non-empty cron expression in settings takes precedence over the reboot time from
            // device config.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.RebootCronJob)){

                ITrigger cronTrigger = TriggerBuilder.Create()
                    .WithIdentity("RebootTrigger")
                    .WithCronSchedule(Properties.Settings.Default.RebootCronJob)
                    .Build();

                _scheduler.ScheduleJob(rebootJob, cronTrigger);

            } else {

                // Uses the same once-a-day pattern as the affidavit trigger, at the hour and
                // minute of _rebootTime.
                ITrigger rebootTrigger = TriggerBuilder.Create()
                    .WithIdentity("RebootTrigger")
                    .WithDailyTimeIntervalSchedule(x =>
                        x.StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(_rebootTime.Hours, _rebootTime.Minutes))
                        .OnEveryDay()
                        .EndingDailyAfterCount(1))
                    .Build();

                // A reboot time of exactly zero, whether the default or a configured "00:00",
                // means no daily reboot. A midnight reboot is only possible through the cron
                // setting.
                if (_rebootTime != new TimeSpan(0,0,0))
                {
                    _scheduler.ScheduleJob(rebootJob, rebootTrigger);
                }
                else
                {
                    // The job is still registered, with a trigger that never fires, so the reboot
                    // command can run it through TriggerJob.
                    ITrigger disabledRebootTrigger = TriggerBuilder.Create()
                        .WithIdentity("RebootTrigger")
                        .StartAt(DateTimeOffset.MaxValue)
                        .Build();

                    _scheduler.ScheduleJob(rebootJob, disabledRebootTrigger);
                }
            }
        }

		/// <summary>
		/// Each shutdown step has its own try, so a failure in one does not skip the rest. The
		/// scheduler is shut down first, so no new job fires while the pipe host and hub are
		/// closed.
		/// </summary>
		protected override void OnStop()
		{
            try
            {
                _scheduler.Shutdown();
            }
            catch { }

            try
            {
                _interopServiceHost.Close();
            }
            catch { }

            try
            {
                _hubConnection.Stop();
            }
            catch { }

            try
            {
                _watcher.Stop();
            }
            catch { }
		}

#endregion

#region Connection Handlers
        
        /// <summary>
        /// Retries the hub start 5 s later on the Rx default scheduler. If Start throws
        /// synchronously, the action logs and reschedules itself, so attempts repeat every 5 s
        /// until Start returns a task. Failures of that task go through HandleConnectionStart.
        /// </summary>
        private void RetryConnectionStartRescheduler()
        {
            Scheduler.Schedule(
				scheduler: Scheduler.Default,
				dueTime: DateTime.Now.Add(TimeSpan.FromSeconds(5)),
				action: () =>
				{
					try
					{
						HandleConnectionStart(_hubConnection.Start());
					}
					catch (Exception ex)
					{
						Log.Error(ex, "RetryConnectionStartRescheduler");

						RetryConnectionStartRescheduler();
					}
				}
			);
        }

		/// <summary>
		/// Attaches a continuation that logs each inner exception of a faulted start, with nested
		/// AggregateExceptions flattened. The retry in the catch runs only if the logging itself
		/// throws.
		/// </summary>
		private void HandleConnectionStart(Task startTask)
		{
			startTask.ContinueWith(task => 
			{
				try
				{
					if (task.IsFaulted)
					{
						foreach (var ex in task.Exception.Flatten().InnerExceptions)
						{
							Log.Error(ex, "HandleConnectionStart is faulted");
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex, "RetryConnectionStartRescheduler");

					RetryConnectionStartRescheduler();
				}
			});
		}

        /// <summary>
        /// Every change to Disconnected, whether from a dropped link or a failed start, schedules a
        /// new start attempt 5 s later.
        /// </summary>
        private void _hubConnection_StateChanged(StateChange obj)
        {
	        Console.WriteLine($"SignalR State: {obj.NewState}");
            if (obj.NewState == ConnectionState.Disconnected)
            {
                RetryConnectionStartRescheduler();
            }
        }

        // This is where exceptions are caught.
        // This prevents "An error was thrown while executing asynchronous action delegate" from being thrown on the hub
        // Without this the asynchronous method that is waiting on the hub reply will stop responding.
        private void _hubConnection_Error(Exception ex)
        {
            Log.Error(ex, "Hub connection error");
        }

        private void _interopServiceHost_Faulted(object sender, EventArgs e)
        {
            Log.Error("InteropService Faulted");
        }

#endregion

#region Drive Insertion
        /// <summary>
        /// Only writes the drive name to the console; nothing is read from the drive.
        /// </summary>
        private void HybridUpdate(string drive) {
            Console.WriteLine($"Drive Inserted: {drive}");
        }

        /// <summary>
        /// Follows WMI associations from a physical disk to its partitions and then to their
        /// logical disks, and returns the first logical disk name found, such as "E:". Backslashes
        /// in the device ID are doubled because WQL string literals treat the backslash as an
        /// escape. Returns an empty string when no partition has a logical disk.
        /// </summary>
        private string GetDriveLetter(string name)
        {
            name = name.Replace(@"\", @"\\");

            ManagementObjectSearcher driveDisk = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID=\"" + name + "\"} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            foreach (ManagementBaseObject disk in driveDisk.Get())
            {
                var diskPart = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=\"{disk["DeviceID"]}\"}} WHERE AssocClass = Win32_LogicalDiskToPartition");
                foreach (ManagementBaseObject obj in diskPart.Get()) 
                {
                    return obj["Name"] as string;
                }
            }

            return string.Empty;
        }

        private void OnInstanceOperation(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance is a Win32_LogicalDisk because the query filters on that class, so
            // its Name is the drive letter with a colon.
            ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;

            // Check for insertion
            if (e.NewEvent.ClassPath.ClassName.Equals("__InstanceCreationEvent"))
            {
                HybridUpdate((string)instance["Name"]);
                Console.WriteLine("---------------------");
            }
        }
#endregion

#region Web API Calls

        /// <summary>
        /// Called by a timer - checks for pending commands
        /// </summary>
        protected async Task OnGetCommand()
        {
            // Polling is skipped while the hub is connected, because commands then arrive through
            // the sendCommand handler.
            if (_hubConnection.State == ConnectionState.Connected)
                return;

            try
            {
                // Any non-200 response, including an error status, is ignored without logging;
                // only exceptions reach the catch.
                var url = $"{Properties.Settings.Default.RevelServiceUrl}/v2/Device/Command/Get/{_deviceKey}";
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-JalnoZa-ServiceVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var data = await response.Content.ReadAsAsync<CommandData>();
                            // Commands run in response order, each awaited, so a slow trigger
                            // delays the ones after it.
                            foreach (var cmd in data.Commands)
                                await ProcessCommand(cmd.Name, cmd.Arg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnGetCommand");
            }        
		}

        /// <summary>
        /// Send a command
        /// </summary>
        /// <param name="cmd">Command to send</param>
        protected async Task ProcessCommand(string cmd, string arg)
        {
            Log.Information($"Command: {cmd}");
            // Only the five names below map to local actions, and they ignore arg. Any other name
            // goes, with its arg, to the interop service as a fire-and-forget command.
            switch (cmd)
            {
                case "reboot":
                    await _scheduler.TriggerJob(new JobKey("RebootJob"));
                    break;
                case "getpackage":
                    // PackageJob checks only that the "force" key is present, not its value, and
                    // then adds force=true to the request. This manual trigger still passes the
                    // semaphore veto, so it is dropped while a package or watchdog run holds the
                    // lock.
                    await _scheduler.TriggerJob(new JobKey("PackageJob"), new JobDataMap(new Dictionary<string, bool> { ["force"] = true }));
                    break;
                case "sendaffidavit":
                    await _scheduler.TriggerJob(new JobKey("AffidavitJob"));
                    break;
                case "startplayer":
                    StartProcess();
                    break;
                case "sendlog":
                    await _scheduler.TriggerJob(new JobKey("SendLogJob"));
                    break;
                default:
                    SendCommand(cmd, arg);
                    break;
            }
        }

        /// <summary>
        /// Extracts the contents of C:\REVEL\package.zip overwrites all files in C:\REVEL
        /// </summary>
        internal void ExtractPackage()
		{    
			// Only the first RevelPlayer process is waited on. After the shutdown command it gets
			// 10 s to exit; then it is killed and given another 10 s.
			var processes = Process.GetProcessesByName("RevelPlayer");
			if (processes.Length > 0)
			{
				SendCommand("shutdown");

				Process p = processes[0];

                if (!p.WaitForExit(10000))
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
			}

			try
			{
				using (var archive = new ZipArchive(@"C:\REVEL\package.zip", ArchiveOpenMode.OpenExisting))
				{
					// Extraction overwrites every existing file in C:\REVEL that has an entry in
					// the archive.
					archive.ExtractAll(@"C:\REVEL", Rebex.IO.TransferMethod.Copy, Rebex.IO.ActionOnExistingFiles.OverwriteAll);
				}
            }
			catch (Exception ex)
			{
				Log.Error(ex, "ExtractPackage");

				// Returning here skips the media cleanup and the player restart; WatchdogJob
				// starts the player again on a later run.
				return;
			}
			finally
			{
				try
				{
					// The archive is deleted whether or not extraction succeeded. The next
					// PackageJob therefore finds no file and requests the whole package without a
					// Range header.
					System.IO.File.Delete(@"C:\REVEL\package.zip");
				}
				catch {}
			}

			// Clear old media
			try
            {
				// A file in Media is kept only if its bare file name exactly equals one of the
				// collected values (string comparison is case-sensitive). For example, with
				// "a.mp4" listed, a Media folder holding a.mp4 and b.jpg loses b.jpg. Any failure
				// while reading the XML happens before the first delete, so nothing is removed; a
				// failed delete stops the remaining deletions.
				XDocument xml = XDocument.Load(@"C:\REVEL\jalnoza.xml");
				List<string> media = new List<string>();

				// Grab media items
                media.AddRange(
				    xml.XPathSelectElements("//template/module/option[@name='File']")
						.Select(o => o.Attribute("value").Value)
				);

				// Grab playlist items
                media.AddRange(
				    xml.XPathSelectElements("//playlist/source/value")
						.Select(o => o.Value)
				);

				// Clean up unused media
                Directory.GetFiles(@"C:\REVEL\Media")
				    .Select(o => new FileInfo(o))
					.Where(o => !media.Contains(o.Name))
					.ToList()
					.ForEach(o => { o.Delete(); });
			}
			catch(Exception ex)
			{
                Log.Error(ex, "ExtractPackage");
            }

			StartProcess();
		}

#endregion

#region RevelInteropService Fire+Forget Calls

		protected void SendCommand(string cmd)
		{
			SendCommand(cmd, String.Empty);
		}

		protected void SendCommand(string cmd, string arg)
		{
			// Returns nothing, and whether the command was delivered is not checked here.
			RevelnteropService.SendCommand(cmd, arg);
		}

#endregion

		/// <summary>
		/// Reads optional attributes of the deviceconfig element under the root element, and each
		/// attribute present overrides the matching field. TimeSpan.Parse accepts forms such as
		/// "02:30" (2 h 30 min) or "00:00:10". A parse failure jumps to the catch: attributes read
		/// before it stay applied and later ones keep their old values. A missing root element also
		/// throws and is logged.
		/// </summary>
		protected void LoadDeviceConfig()
		{
			try
			{
				XDocument xml = XDocument.Load(@"file://C:\REVEL\jalnoza.xml");
                XElement xnl = xml.Element("jalnoza").Element("deviceconfig");
               
				if (xnl != null)
				{
					XAttribute attrRebootTime = xnl.Attribute("reboottime");
					if (attrRebootTime != null)
					{
						_rebootTime = TimeSpan.Parse(attrRebootTime.Value);
					}

					XAttribute attrUpdateTime = xnl.Attribute("updatetime");
					if (attrUpdateTime != null)
					{
						_updateTime = TimeSpan.Parse(attrUpdateTime.Value);
					}

                    XAttribute attrAffidavitTime = xnl.Attribute("affidavittime");
                    if (attrAffidavitTime != null)
                    {
                        _affidavitTime = TimeSpan.Parse(attrAffidavitTime.Value);
                    }                    

					XAttribute attrWatchdogTime = xnl.Attribute("watchdogtime");
					if (attrWatchdogTime != null)
					{
						_watchdogTime = TimeSpan.Parse(attrWatchdogTime.Value);
					}

					XAttribute attrProxyServer = xnl.Attribute("proxyserver");
					if (attrProxyServer != null)
					{
						_proxyServer = attrProxyServer.Value;
					}
                }
            }
			catch (Exception ex)
			{
				Log.Error(ex, "LoadDeviceConfig");
			}
		}

		protected void StartProcess()
		{
            // The player is started through the interop service, using its ClickOnce application
            // reference file.
            RevelnteropService.StartProcess(@"C:\REVEL\RevelPlayer.appref-ms");
        }
		
        /// <summary>
        /// Returns the feed at uri as a SyndicationFeed, or null when the root is neither Atom 1.0
        /// nor RSS 2.0, or when anything throws. MoveToContent puts the reader on the root element
        /// so CanRead can test its name; if both formatters accepted it, the RSS check runs second
        /// and would win. CloseInput makes disposing the reader also close the underlying stream.
        /// </summary>
        public static SyndicationFeed GetSyndicationFeed(string uri)
		{
			XmlReaderSettings xrs = new XmlReaderSettings
			{
				IgnoreWhitespace = true,
				CheckCharacters = true,
				CloseInput = true,
				IgnoreComments = true,
				IgnoreProcessingInstructions = true
			};

			try
			{
				using (XmlReader reader = XmlReader.Create(uri, xrs))
				{
					SyndicationFeedFormatter sff = null;

					Atom10FeedFormatter atom = new Atom10FeedFormatter();
					Rss20FeedFormatter rss = new Rss20FeedFormatter();

					if (reader.ReadState == ReadState.Initial)
					{
						reader.MoveToContent();
					}

					if (atom.CanRead(reader))
					{
						sff = atom;
					}

					if (rss.CanRead(reader))
					{
						sff = rss;
					}

					if (sff == null)
					{
						return null;
					}
					
					sff.ReadFrom(reader);
					
					return sff.Feed;
				}
			}
			catch
			{
				return null;
			}
		}

        /// <summary>
        /// Create a job listener to veto any jobs while the Package job is running
        /// </summary>
        private class PackageTriggerListener : ITriggerListener
        {
            public string Name => "PackageTriggerListener";

            public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode,
                CancellationToken cancellationToken = default(CancellationToken))
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Only the veto callback does work; the others complete at once.
            /// </summary>
            public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Task.CompletedTask;
            }

            public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Jobs other than PackageJob and WatchdogJob are never vetoed. For those two, the
            /// semaphore is taken with a 10 ms wait; if another run holds it, the trigger is vetoed
            /// and PackageJobListener logs that. If WaitOne throws, for example because
            /// DownloadSemaphore is null, the job runs without the lock.
            /// </summary>
            public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
            {
                if (trigger.JobKey.Name != "PackageJob" && trigger.JobKey.Name != "WatchdogJob")
                    return Task.FromResult(false);

                try
                {
                    if (!DownloadSemaphore.WaitOne(10))
                    {
                        return Task.FromResult(true);
                    }
                }
                catch {}

                return Task.FromResult(false);
            }
        }

        private class PackageJobListener : IJobListener
        {
            public string Name => "PackageJobListener";

            /// <summary>
            /// A vetoed run never took the semaphore, so this only logs and releases nothing.
            /// </summary>
            public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
            {
                Log.Information($"Download in progress - trigger {context.Trigger.Key} vetoed");
                return Task.CompletedTask;
            }

            public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Called after every executed run of PackageJob or WatchdogJob, including runs that
            /// threw, so the semaphore taken in VetoJobExecution is given back. Errors from
            /// Release, such as going past the maximum count of 1, are ignored.
            /// </summary>
            public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default(CancellationToken))
            {
                try
                {
                    DownloadSemaphore.Release();
                }
                catch {}

                return Task.CompletedTask;
            }
        }

#region Quartz Jobs
        protected class WatchdogJob : IJob
        {
            /// <summary>
            /// The process check runs on a thread-pool task. Because this job shares the semaphore
            /// with PackageJob, a watchdog firing during a download or ExtractPackage is vetoed and
            /// cannot restart the player while its files are being replaced.
            /// </summary>
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;

                await Task.Run(() =>
                {
                    // START RevelPlayer if it's not running
                    if (Process.GetProcessesByName("RevelPlayer").Length == 0)
                    {
                        instance.StartProcess();
                    }
                });
            }
        }

        protected class RebootJob : IJob
        {
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;
                
                Log.Information("Rebooting");

                await Task.Run(() =>
                {
                    ManagementClass os = new ManagementClass("Win32_OperatingSystem");
                    os.Get();
                    // Enables the privileges held by the process token for WMI calls, which
                    // Win32Shutdown needs to reboot.
                    os.Scope.Options.EnablePrivileges = true;
                    // Flags 6 is REBOOT (2) plus FORCED (4) from the list below, so running
                    // applications are closed without waiting.
                    ManagementBaseObject paramsForReboot = os.GetMethodParameters("Win32Shutdown");

                    //Valid values of Flags:
                    //LOGOFF 0
                    //SHUTDOWN 1
                    //REBOOT 2
                    //FORCED 4
                    //POWEROFF 8
                    //FORCEIFHUNG 16

                    paramsForReboot["Flags"] = "6";
                    paramsForReboot["Reserved"] = "0";

                    // Invokes the method on every operating system instance returned, which on a
                    // local machine is normally one.
                    foreach (ManagementObject obj in os.GetInstances())
                    {
                        obj.InvokeMethod("Win32Shutdown", paramsForReboot, null);
                    }
                });
            }
        }

        protected class CommandJob : IJob
        {
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;

                // Same polling as OnGetCommand, but exceptions are not caught here and propagate
                // to Quartz.
                if (instance._hubConnection.State == ConnectionState.Connected)
                    return;

                var url = $"{Properties.Settings.Default.RevelServiceUrl}/v2/Device/Command/Get/{instance._deviceKey}";
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-JalnoZa-ServiceVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var data = await response.Content.ReadAsAsync<CommandData>();
                            foreach (var cmd in data.Commands)
                                await instance.ProcessCommand(cmd.Name, cmd.Arg);
                        }
                    }
                }
            }
        }

        protected class PackageJob : IJob
        {
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;

                // Current package timestamp is sent as the ETag
                string etag = "\"0\"";
                if (System.IO.File.Exists(@"C:\REVEL\timestamp"))
                {
                    using (StreamReader sr = System.IO.File.OpenText(@"C:\REVEL\timestamp"))
                    {
                        var line = await sr.ReadLineAsync();
                        etag = $"\"{line}\"";
                    }
                }

                var url = $"{Properties.Settings.Default.RevelServiceUrl}/v2/Package/Get/{instance._deviceKey}";

                // Both the handler's read/write timeout and HttpClient.Timeout are 15 minutes.
                using (var client = new HttpClient(new WebRequestHandler { ReadWriteTimeout = 15 * 60 * 1000 })
                {
                    Timeout = TimeSpan.FromMinutes(15)
                })
                {
                    // Get file list
                    var packageData = new PackageData { Files = new Files() };
                    try
                    {
                        // The POST body lists the bare names of the files now in Media. A missing
                        // folder sends an empty list.
                        string[] mediaFiles = Directory.GetFiles(@"C:\REVEL\Media");
                        packageData.Files.AddRange(
                            mediaFiles.Select(o => new SupportLib.DataContracts.File { ImageFile = Path.GetFileName(o) }));
                    }
                    catch (DirectoryNotFoundException) {}

                    var urlBuilder = new UriBuilder(url);
                    if (context.Trigger.JobDataMap.ContainsKey("force"))
                    {
                        urlBuilder.Query = "force=true";
                    }

                    var message = new HttpRequestMessage(HttpMethod.Post, urlBuilder.Uri);
                    message.Headers.Add("X-JalnoZa-ServiceVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    message.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag));

                    // Resume a partial download
                    var packageFile = new FileInfo(@"C:\REVEL\package.zip");
                    // An existing package.zip can only be left over from an unfinished download,
                    // because ExtractPackage deletes it after each extraction attempt. The Range
                    // header asks for the bytes from its length on; for example, 4096 bytes on
                    // disk gives "bytes=4096-".
                    if (packageFile.Exists)
                    {
                        message.Headers.Range = new RangeHeaderValue(packageFile.Length, null);
                    }

                    message.Content = new ObjectContent<PackageData>(packageData, new XmlMediaTypeFormatter(), new MediaTypeHeaderValue("text/xml"));

                    // ResponseHeadersRead lets the body stream to disk instead of being buffered
                    // in memory.
                    using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Exit now if we're up to date
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            // A 304 leaves all files as they are and skips extraction.
                            return;
                        }

                        // Early exit if we got a bad response
                        response.EnsureSuccessStatusCode();

                        // A 200 means the server sent the whole package, so the file is recreated.
                        // Any other success status, such as 206 for a range, appends to the bytes
                        // already on disk; for example, 4096 bytes plus the remainder.
                        FileMode fileMode = response.StatusCode == HttpStatusCode.OK ? FileMode.Create : FileMode.Append;

                        using (Stream rstream = await response.Content.ReadAsStreamAsync())
                        using (FileStream fstream = new FileStream(@"C:\REVEL\package.zip", fileMode, FileAccess.Write, FileShare.None, 8096, true))
                        {
                            // If the copy fails partway, the partial file stays and ExtractPackage
                            // is not reached, so the next run resumes it.
                            await rstream.CopyToAsync(fstream);
                        }
                    }
                }

                // Update files now
                instance.ExtractPackage();
            }
        }

        protected class AffidavitJob : IJob
        {
            /// <summary>
            /// Posts the affidavit elements newer than the stored timestamp, newest first, then
            /// stores the newest timestamp and sends truncaffidavit with it over the interop
            /// service. A missing affidavit.xml throws out of the job.
            /// </summary>
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;

                XDocument xml;
                using (StreamReader file = System.IO.File.OpenText(@"C:\REVEL\affidavit.xml"))
                {
                    xml = XDocument.Load(file);
                }
                
                DateTime ts = DateTime.MinValue;

                // If the timestamp file is missing or is not an "o" round-trip date, ts stays
                // DateTime.MinValue and every affidavit counts as new.
                try
                {
                    using (StreamReader sr = System.IO.File.OpenText(@"C:\REVEL\affidavittimestamp"))
                    {
                        var line = await sr.ReadToEndAsync();
                        ts = DateTimeOffset.ParseExact(line, "o", System.Globalization.CultureInfo.InvariantCulture).DateTime;
                    }
                }
                catch {}

                // Find affidavits that are newer than the last timestamp
                var affidavits = xml.Descendants("affidavit")
                    .Where(n => (DateTime)n.Attribute("timestamp") > ts);

                // Child instances are orphaned when added to newDoc
                // This results is missing affidavits under the elements
                var newDoc = new XElement("jalnoza", affidavits.OrderByDescending(n => (DateTime)n.Attribute("timestamp")).Select(n => new XElement(n)));

                // The lazy filter runs again here, and the newest match provides the timestamp to
                // store. Example: with 10:00 stored and affidavits at 09:00, 10:30 and 11:00, the
                // job sends 11:00 then 10:30 and stores 11:00. If none is newer, the job ends
                // before any request.
                var last = affidavits.OrderByDescending(n => (DateTime)n.Attribute("timestamp")).FirstOrDefault();
                if (last == null) // nothing to send
                    return;

                var url = $"{Properties.Settings.Default.RevelServiceUrl}/Device/Affidavit/Create/{instance._deviceKey}";

                using (var client = new HttpClient(new WebRequestHandler { ReadWriteTimeout = 15 * 60 * 1000 }))
                {
                    client.DefaultRequestHeaders.Add("X-JalnoZa-ServiceVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    client.Timeout = TimeSpan.FromMinutes(30);
                    HttpContent httpContent = new StringContent(newDoc.ToString(), Encoding.UTF8, "application/xml");

                    // The XML string is wrapped in GzipContent with "gzip". A non-success status
                    // throws before the timestamp moves on, so the same affidavits are sent again
                    // on the next run.
                    var response = await client.PostAsync(url, new GzipContent(httpContent, "gzip"));
                    response.EnsureSuccessStatusCode();

                    DateTime date = (DateTime)last.Attribute("timestamp");

                    // FileMode.Create truncates the old timestamp. UTF8Encoding(true) affects only
                    // the preamble, which GetBytes does not write, so the file holds just the "o"
                    // text that ParseExact reads back.
                    using (FileStream fs2 = System.IO.File.Open(@"C:\REVEL\affidavittimestamp", FileMode.Create))
                    {                        
                        byte[] info = new UTF8Encoding(true).GetBytes(date.ToString("o"));
                        await fs2.WriteAsync(info, 0, info.Length); 
                        fs2.Close();
                    }
                    
                    // The timestamp file is already updated when this is sent, so a lost command
                    // does not cause a resend.
                    instance.SendCommand("truncaffidavit", date.ToString("o"));
                }
            }
        }

        protected class SendLogJob : IJob
        {
            async Task IJob.Execute(IJobExecutionContext context)
            {
                RevelService instance = context.Scheduler.Context.Get("Instance") as RevelService;

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-JalnoZa-ServiceVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    client.Timeout = TimeSpan.FromMinutes(30);
                    // Reads the whole trace.log into memory and posts it as UTF-8 text. A missing
                    // file or a failed status throws out of the job.
                    var response = await client.PostAsync(
                        $"{Properties.Settings.Default.RevelServiceUrl}/Device/Log/{instance._deviceKey}", 
                        new StringContent(System.IO.File.ReadAllText(@"C:\REVEL\trace.log"), Encoding.UTF8)
                    );
                    response.EnsureSuccessStatusCode();
                }
            }
        }
#endregion

        /// <summary>
        /// Logging provider to send logs to Serilog
        /// </summary>
        private class QuartzLogProvider : ILogProvider
        {
            /// <summary>
            /// Returns a delegate that forwards Info and higher to Serilog: messages as Information
            /// with a time and level prefix, and exceptions as Warning, with an AggregateException
            /// split into its direct inner exceptions. It returns true for every level, including
            /// lower levels that it drops.
            /// </summary>
            public Logger GetLogger(string name)
            {
                return (level, func, exception, parameters) =>
                {
                    if (level >= LogLevel.Info)
                    {
                        if (level >= Quartz.Logging.LogLevel.Info && func != null)
                        {
                            Log.Information("[" + DateTime.Now.ToLongTimeString() + "] [" + level + "] " + func(), parameters);
                        }
                        if (exception != null) {
                            if (exception is AggregateException)
                            {
                                foreach (var ex in ((AggregateException)exception).InnerExceptions)
                                {
                                    Log.Warning(ex, "QuartzLogProvider");
                                }
                            }
                            else
                            {
                                Log.Warning(exception, "QuartzLogProvider");
                            }
                        }
                    }

                    return true;
                };
            }

            /// <summary>
            /// Contexts are not kept, so one shared instance with an empty Dispose serves every
            /// call.
            /// </summary>
            private static readonly IDisposable NoopDisposableInstance = new DisposableAction();

            public IDisposable OpenNestedContext(string message) => NoopDisposableInstance;
            
            public IDisposable OpenMappedContext(string key, string value) => NoopDisposableInstance;
        }

        private class DisposableAction : IDisposable
        {
            public void Dispose()
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name that the service control manager knows this service by.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        private IContainer components;

        /// <summary>
        /// First line of device.key; null until OnStart reads it, and part of every backend URL.
        /// </summary>
        protected string _deviceKey;
        /// <summary>
        /// Filled by LoadDeviceConfig from the proxyserver attribute.
        /// </summary>
        protected string _proxyServer;
        /// <summary>
        /// The four TimeSpans take their constructor defaults, may be overridden by
        /// LoadDeviceConfig, and are read once when OnStart builds the triggers.
        /// </summary>
        protected TimeSpan _watchdogTime;
        protected TimeSpan _rebootTime;
		protected TimeSpan _updateTime;
        protected TimeSpan _affidavitTime;

        protected ManagementEventWatcher _watcher;
        protected List<DownloadItem> _syndicationFeedList;
        protected Downloader _downloader;

        /// <summary>
        /// Created in OnStart. Its State decides whether CommandJob and OnGetCommand poll.
        /// </summary>
        protected HubConnection _hubConnection;
        protected IHubProxy _hubProxy;

        protected ServiceHost _interopServiceHost;

        /// <summary>
        /// Jobs reach this service through the scheduler context, not through this field.
        /// </summary>
        protected Quartz.IScheduler _scheduler;
    }
}
