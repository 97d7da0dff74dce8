using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RevelTaskman;
using Xunit;

namespace Tests
{
    public class RevelTaskmanTests
    {
        [Fact]
        public void Form1_RunsHiddenAndStartsTheFileItIsGiven()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var script = Path.Combine(folder, "player.sh");
            var marker = Path.Combine(folder, "started");
            // Creating the marker is the proof that the started file really ran; the path is
            // single-quoted for the shell.
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
            // Made executable and waited on, so the file can be started directly.
            Process.Start("chmod", "+x " + script).WaitForExit();

            Exception failure = null;
            // Windows Forms needs an STA thread running a message loop; assertions on this thread
            // would not fail the test, so any exception is kept in failure and checked at 389.
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new Form1())
                    {
                        var timer = new System.Windows.Forms.Timer { Interval = 500 };
                        timer.Tick += (s, e) =>
                        {
                            // Stopped first so the tick body runs once.
                            timer.Stop();
                            Assert.False(form.Visible);
                            Assert.False(form.ShowInTaskbar);
                            form.StartProcess(script);
                            form.Close();
                        };
                        timer.Start();
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
            Assert.Null(failure);

            // The started process is not waited on, so the marker is polled for up to 10 s.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!File.Exists(marker) && DateTime.Now < deadline)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }
    }
}
