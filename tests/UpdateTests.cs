/*
 * Tests for the update check and the shareware start-up, both run against real processes and files
 * rather than stubs. The first test starts the local UpdateService.exe under mono on a free port
 * and reads every line it prints on a background thread. It then runs the detector twice against
 * that service and watches the forms the detector opens. The second test reads only the part of
 * the JcControl log written after the shareware object's Init. Both tests poll with WaitFor
 * because the work they check finishes on other threads or processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JcControl;
using Xunit;

namespace Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Checks the condition every 50 ms until the deadline, then once more after it, so a
        /// condition that turns true right at the end still counts; false means it never held.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            {
                if (condition()) return true;
            }
            return condition();
        }

        // Under Mono a MessageBox is a Form of its own on the thread that shows it.
        private static Form FindMessageBox()
        {
            // Locked because the message box is opened on the detector's thread while the test
            // thread walks the collection.
            lock (Application.OpenForms)
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName.EndsWith("MessageBoxForm"));
            }
        }

        private static void Check(int port, string version)
        {
            // Delay 0 makes the check run at once; the product, language and installed version in
            // Config are what the service compares and logs.
            JcUpdateDetector detector = new JcUpdateDetector();
            detector.Delay = 0;
            detector.Url = "http://127.0.0.1:" + port + "/JcCheckVersion.asmx";
            detector.Config = new JcConfig { BriefProduct = "IPodExport", Language = "en", Version = version };
            detector.Start();
        }

        [Fact]
        public void DetectorShowsTheUpdateMessageOnlyForAnOlderInstalledVersion()
        {
            string data = Path.GetTempFileName();
            File.WriteAllText(data, "IPodExport\t*\t2.10.0#New exports#http://127.0.0.1:1/download\n");
            // Listening on port 0 lets the system pick a free port, and stopping frees it for the
            // service process to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var requests = new List<string>();
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"",
                Path.Combine(Path.GetDirectoryName(typeof(JcUpdateDetector).Assembly.Location), "UpdateService.exe"), port, data));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process service = Process.Start(psi))
            {
                // Output arrives on another thread, so the list is only touched under its lock;
                // the null sent at end of stream is stored as an empty string.
                service.OutputDataReceived += (s, e) => { lock (requests) requests.Add(e.Data ?? ""); };
                service.BeginOutputReadLine();
                try
                {
                    Func<int> count = () => { lock (requests) return requests.Count(r => r.StartsWith("CheckVersion")); };
                    // The first printed line shows the service is up before the detector calls it.
                    Assert.True(WaitFor(() => { lock (requests) return requests.Count > 0; }, 20));

                    // 2.9 installed, 2.10.0 served: compared as numbers it is older, so the message comes.
                    Check(port, "2.9");
                    Assert.True(WaitFor(() => FindMessageBox() != null, 20));
                    Form box = FindMessageBox();
                    Assert.Equal("CheckVersion product=IPodExport language=en -> 2.10.0#New exports#http://127.0.0.1:1/download", requests.Last());
                    // Read through Invoke because the form belongs to the thread that showed it.
                    Assert.Equal(JcLang.GetString("FormUpdateDetectorCaption"), (string)box.Invoke(new Func<string>(() => box.Text)));
                    // The message text is only reachable through the private msgbox_text field, so
                    // it is read by reflection and compared with the format filled with the served
                    // version.
                    Assert.Equal(string.Format(JcLang.GetString("FormUpdateDetectorMessage"), "2.10.0"),
                        box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Cancel, so no link is opened.
                    box.Invoke(new Action(() => box.DialogResult = DialogResult.Cancel));
                    Assert.True(WaitFor(() => FindMessageBox() == null, 20));

                    // A newer version installed: asked, but no message.
                    Check(port, "2.10.1");
                    // A second logged CheckVersion line proves the newer install was still
                    // checked, so the two quiet seconds that follow mean no message, not no
                    // request.
                    Assert.True(WaitFor(() => count() == 2, 20));
                    Assert.False(WaitFor(() => FindMessageBox() != null, 2));
                }
                finally
                {
                    // Killed in finally so the service does not outlive a failed assert.
                    service.Kill();
                    File.Delete(data);
                }
            }
        }

        [Fact]
        public void SharewareInitLogsTheRefusedActivationAndFindsNoUpdateOrAds()
        {
            string log = Path.Combine(JcUtility.GetLogDir(), "JcControl.log");
            // The log's length before Init, so only lines added by this test are searched.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            TornedexShareware shareware = new TornedexShareware();
            shareware.ProductId = "4711";
            shareware.Config = new JcConfig { Product = "IPod Export", Version = "1.0" };
            shareware.UpdateUrl = "http://127.0.0.1:1/update";
            shareware.AdsCode = "main";

            shareware.Init();
            Func<string> added = () =>
            {
                // Shared read, write and delete access lets the log be read while the logger still
                // holds it open.
                using (FileStream fs = new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(fs))
                {
                    fs.Seek(start, SeekOrigin.Begin);
                    return reader.ReadToEnd();
                }
            };
            Assert.True(WaitFor(() => added().Contains("FreewareUserActivate: 0"), 20));
            Assert.Equal("", shareware.GetAdsUrl());
            // No assert follows; the test only requires that DetectUpdate returns without
            // throwing.
            shareware.DetectUpdate();
        }
    }
}
