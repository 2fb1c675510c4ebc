/*
 * Runs the checklist in this process against a computer described as JSON, and checks both its
 * final result and the lines it reports. Each Run lays out the computer and publishes or withholds
 * a versions answer. It then attaches a Teller that appends every reported line to told, and keeps
 * the result and the single advice string in fields. Tests that call Run more than once clear told
 * in between, because Find demands that a caption appear at most once. whenTold lets a test act in
 * the middle of a run, at the moment a given caption is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Newtonsoft.Json.Linq;
using PcscCheck;
using VeldaNix.LibCs;
using Xunit;

using GravityE = PcscCheck.PcscChecklist.GravityE;
using ResultE = PcscCheck.PcscChecklist.ResultE;

namespace Tests
{
    /// <summary>
    /// PcscChecklist.Run on stand-in computers, with a Teller that records what it is told.
    /// </summary>
    [Collection("Computer")]
    public class PcscChecklistTests
    {
        /// <summary>
        /// One reported line: its gravity, its caption and the detail lines passed with it.
        /// </summary>
        class Told
        {
            public GravityE Gravity;
            public string Caption;
            public string[] Advices;
        }

        /// <summary>
        /// Result and advice of the latest Run. advice is null when the checklist has nothing to
        /// suggest.
        /// </summary>
        ResultE result;
        string advice;
        /// <summary>
        /// Grows across runs, because Run never clears it; tests clear it themselves.
        /// </summary>
        List<Told> told = new List<Told>();
        /// <summary>
        /// Called with each caption right after it is recorded, while the checklist is still
        /// running. Null means no hook.
        /// </summary>
        Action<string> whenTold;

        /// <summary>
        /// Without a server, the versions server answers 404.
        /// </summary>
        void Run(JObject computer, Action<JObject> versions = null, bool elevated = true, bool server = true)
        {
            Computer.LayOut(computer);
            // server false publishes null, which means no server. Otherwise the given callback
            // edits the versions answer before it is served, or a do-nothing callback serves it
            // unchanged.
            Computer.Publish(server ? versions ?? (v => { }) : null);
            PcscChecklist checklist = new PcscChecklist();
            checklist.Teller = (gravity, caption, advices) =>
            {
                told.Add(new Told { Gravity = gravity, Caption = caption, Advices = advices });
                if (whenTold != null)
                    whenTold(caption);
            };
            // The flag is set directly, not detected, so both privilege paths can be tested in one
            // process.
            checklist.IsElevated = elevated;
            result = checklist.Run(out advice);
        }

        Told Find(string caption)
        {
            // SingleOrDefault throws when a caption was told twice, so a duplicate line fails the
            // test. Null means the caption was never told.
            return told.SingleOrDefault(t => t.Caption == caption);
        }

        void AssertTold(GravityE gravity, string caption)
        {
            Told line = Find(caption);
            Assert.True(line != null, "not told: " + caption);
            Assert.Equal(gravity, line.Gravity);
        }

        /// <summary>
        /// Starts from the default computer and applies one edit, so each test states only what
        /// differs from it.
        /// </summary>
        static JObject Change(Action<JObject> change)
        {
            JObject computer = Computer.Default();
            change(computer);
            return computer;
        }

        [Fact]
        public void DefaultComputer_Succeeds()
        {
            Run(Computer.Default());

            Assert.Equal(ResultE.Success, result);
            Assert.Null(advice);
            // On the default computer every check passes. Plain statements carry gravity None, and
            // the two live card tests report as Info.
            AssertTold(GravityE.None, "At least one VeldaNix PC/SC coupler has been found");
            AssertTold(GravityE.None, "Version of USB PC/SC driver is 2.1.4.0 (OK)");
            AssertTold(GravityE.None, "The Smart Card Service is configured to start automatically");
            AssertTold(GravityE.None, "Version of PC/SC Bridge service is 1.0.0.0 (OK)");
            AssertTold(GravityE.None, "Version of VeldaNix Companion service is 1.0.0.0 (OK)");
            AssertTold(GravityE.Info, "SCardTransmit is working correctly");
            AssertTold(GravityE.Info, "SCardControl is working correctly");
        }

        [Fact]
        public void ComputerFacts_AndElevation()
        {
            Run(Computer.Default());
            Told first = told[0];
            Assert.Equal(GravityE.Info, first.Gravity);
            Assert.Equal("Running the PcscCheck tests with admin priviledges (elevated mode)", first.Caption);
            // The first line's advices carry facts about this machine and user, read from the same
            // sources the test uses.
            Assert.Contains("Computer: " + Environment.MachineName, first.Advices);
            Assert.Contains(string.Format("Memory: {0}", SysInfo.PhysicalMemory), first.Advices);
            Assert.Contains(string.Format("User: {0}", Environment.UserName), first.Advices);

            told.Clear();
            // Only the elevation flag changes, and the first line drops to gravity None with a
            // different caption.
            Run(Computer.Default(), elevated: false);
            Assert.Equal(GravityE.None, told[0].Gravity);
            Assert.Equal("Running the PcscCheck tests without admin priviledges", told[0].Caption);
        }

        [Fact]
        public void Versions_OutdatedCurrentOrUnavailable()
        {
            // The published version becomes 99.0, above the running one. The checklist then tells
            // an outdated warning and gives update advice, yet the result stays Success.
            Run(Computer.Default(), v => v["pcsccheck"]["version"] = "99.0");
            Told outdated = Find("PcscCheck is outdated");
            Assert.Equal(GravityE.Warning, outdated.Gravity);
            Assert.Contains("Recommended version: 99.0", outdated.Advices);
            Assert.Equal("Please use the latest version of PcscCheck.", advice);
            Assert.Equal(ResultE.Success, result);

            told.Clear();
            // Publishing exactly the running version removes both the outdated line and the
            // advice.
            Run(Computer.Default(), v => v["pcsccheck"]["version"] = AppInfo.FullVersion);
            Assert.Null(Find("PcscCheck is outdated"));
            Assert.Null(advice);

            told.Clear();
            // With no server, versions are still reported, but without the (OK) suffix and without
            // any outdated verdict, since there is nothing to compare them with.
            Run(Computer.Default(), server: false);
            Assert.Equal(ResultE.Success, result);
            AssertTold(GravityE.None, "Version of USB PC/SC driver is 2.1.4.0");
            AssertTold(GravityE.None, "Version of PC/SC Bridge service is 1.0.0.0");
            Assert.DoesNotContain(told, t => t.Caption.EndsWith("(OK)") || t.Caption.Contains("outdated"));
        }

        [Fact]
        public void Usb_OnlyAVendorSmartCardReader()
        {
            // A non-reader device class on the only USB entry is enough to lose the coupler. It is
            // reported with gravity None rather than as a fault.
            Run(Change(c => c["usb"][0]["Class"] = "Ports"));
            AssertTold(GravityE.None, "No VeldaNix PC/SC coupler found");

            told.Clear();
            // A different vendor id on the same entry has the same effect.
            Run(Change(c => c["usb"][0]["VendorId"] = "072F"));
            AssertTold(GravityE.None, "No VeldaNix PC/SC coupler found");
        }

        [Fact]
        public void Drivers_MissingOrOutdated()
        {
            // With no driver packages at all, the USB driver warning lowers the result to Warning.
            Run(Change(c => c["drivers"] = new JObject()));
            AssertTold(GravityE.Warning, "You should install the PC/SC driver for VeldaNix USB couplers");
            Assert.Equal(ResultE.Warning, result);

            told.Clear();
            Run(Change(c =>
            {
                // An older package of the same driver does not hide the newer one.
                c["drivers"]["oem3.inf"] = new JObject { ["Provider"] = "VeldaNix", ["Service"] = "VeldaNixUsbPcsc", ["DriverVer"] = "01/01/2020,2.0.0.0" };
                c["drivers"]["oem13.inf"] = new JObject { ["Provider"] = "VeldaNix", ["Service"] = "VeldaNixPcsc", ["DriverVer"] = "02/02/2024,1.3.0.0" };
                c["drivers"]["oem14.inf"] = new JObject { ["Provider"] = "Other", ["Service"] = "VeldaNixPcsc", ["DriverVer"] = "02/02/2024,9.0.0.0" };
            }), v => v["pcsc-driver"]["usb64version"] = "2.2");
            Told usb = Find("The PC/SC driver for VeldaNix USB couplers is outdated");
            Assert.Equal(GravityE.Warning, usb.Gravity);
            Assert.Contains("Version found on this computer: 2.1.4.0", usb.Advices);
            AssertTold(GravityE.None, "Version of PC/SC Bridge driver is 1.3.0.0 (OK)");

            told.Clear();
            Run(Change(c => c["drivers"]["oem13.inf"] = new JObject { ["Provider"] = "VeldaNix", ["Service"] = "VeldaNixPcsc", ["DriverVer"] = "02/02/2024,1.3.0.0" }),
                v => v["pcsc-driver"]["bridge64version"] = "1.3.1");
            AssertTold(GravityE.Warning, "The PC/SC Bridge driver is outdated");
        }

        [Fact]
        public void SmartCardService_StartTypeAndState()
        {
            // Start 3 (manual) is only a warning, and it lowers the result to Warning.
            Run(Change(c => c["services"]["SCardSvr"]["Start"] = 3));
            AssertTold(GravityE.Warning, "The Smart Card Service is not configured to start automatically");
            Assert.Equal(ResultE.Warning, result);

            told.Clear();
            // A disabled, stopped service is told once as disabled. The not-running line is left
            // out, and the remaining PC/SC tests are skipped.
            Run(Change(c => { c["services"]["SCardSvr"]["Start"] = 4; c["services"]["SCardSvr"]["Status"] = "Stopped"; }));
            AssertTold(GravityE.Error, "The Smart Card Service is disabled or its configuration is invalid");
            Assert.Null(Find("The Smart Card Service is not running"));
            AssertTold(GravityE.Info, "Skipping further PC/SC tests since the Smart Card service is not running");
            Assert.Equal(ResultE.Error, result);

            told.Clear();
            // Automatic start but stopped gives the not-running error.
            Run(Change(c => c["services"]["SCardSvr"]["Status"] = "Stopped"));
            AssertTold(GravityE.Error, "The Smart Card Service is not running");
            Assert.Equal(ResultE.Error, result);

            told.Clear();
            // Removing the service key altogether is told as not installed and also skips the
            // PC/SC tests.
            Run(Change(c => ((JObject)c["services"]).Remove("SCardSvr")));
            AssertTold(GravityE.Error, "The Smart Card Service is not installed");
            AssertTold(GravityE.Info, "Skipping further PC/SC tests since the Smart Card service is not running");
            Assert.Equal(ResultE.Error, result);
        }

        [Fact]
        public void OtherServices_InterferingBridgeCompanion()
        {
            // Newer published versions make both the bridge and companion services outdated. Those
            // warnings and the two enabled-service warnings still leave the result at Success.
            Run(Computer.Default(), v => { v["pcsc-bridge"]["serviceversion"] = "1.0.1"; v["companion-service"]["serviceversion"] = "2.0"; });
            AssertTold(GravityE.Warning, "The Certificate Propagation Service is enabled");
            AssertTold(GravityE.Warning, "The Smart Card Device Enumeration Service is enabled");
            AssertTold(GravityE.None, "VeldaNix PC/SC Bridge service is installed");
            AssertTold(GravityE.Warning, "The VeldaNix PC/SC Bridge service is outdated");
            AssertTold(GravityE.Warning, "The VeldaNix Companion service is outdated");
            Assert.Equal(ResultE.Success, result);

            told.Clear();
            Run(Change(c =>
            {
                // Start 4 disables both services, which silences their enabled warnings.
                c["services"]["CertPropSvc"]["Start"] = 4;
                c["services"]["ScDeviceEnum"]["Start"] = 4;
                ((JObject)c["services"]).Remove("VeldaNixPcscBridge");
                ((JObject)c["services"]).Remove("VeldaNixCompanionSvc");
            }));
            Assert.DoesNotContain(told, t => t.Caption.EndsWith("Service is enabled"));
            AssertTold(GravityE.None, "VeldaNix PC/SC Bridge service is not installed");
            AssertTold(GravityE.None, "VeldaNix Companion service is not installed");
        }

        [Fact]
        public void Scopes_Refused()
        {
            // refuse names scopes that cannot be opened. A refused SYSTEM scope is a Warning, and
            // the card tests still run.
            Run(Change(c => c["refuse"] = new JArray("SYSTEM")));
            AssertTold(GravityE.Warning, "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope");
            AssertTold(GravityE.Info, "SCardTransmit is working correctly");
            Assert.Equal(ResultE.Warning, result);

            told.Clear();
            // A refused TERMINAL scope is only told with gravity None and leaves the result at
            // Success.
            Run(Change(c => c["refuse"] = new JArray("TERMINAL")));
            AssertTold(GravityE.None, "Impossible to instantiate WINSCARD.DLL with the TERMINAL scope");
            Assert.Equal(ResultE.Success, result);

            told.Clear();
            // A refused USER scope is an Error that stops the remaining PC/SC tests.
            Run(Change(c => c["refuse"] = new JArray("USER")));
            AssertTold(GravityE.Error, "Impossible to instantiate WINSCARD.DLL with the USER scope");
            AssertTold(GravityE.Info, "Skipping further PC/SC tests since WINSCARD.DLL is not usable with the USER scope");
            Assert.Null(Find("SCardTransmit is working correctly"));
            Assert.Equal(ResultE.Error, result);

            // PC/SC stops answering after the scope tests, before the readers are counted.
            told.Clear();
            // Sets WINSCARD_REFUSE right after the SYSTEM-scope line is told, so that all three
            // scopes are refused for the rest of the run and the readers cannot be enumerated.
            whenTold = caption =>
            {
                if (caption == "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope")
                    Environment.SetEnvironmentVariable("WINSCARD_REFUSE", "USER,TERMINAL,SYSTEM");
            };
            Run(Change(c => c["refuse"] = new JArray("SYSTEM")));
            AssertTold(GravityE.Error, "Failed to enumerate the PC/SC readers");
            Assert.Null(Find("SCardTransmit is working correctly"));
            Assert.Equal(ResultE.Error, result);
        }

        [Fact]
        public void Readers_NoneCustomersOrIncoherent()
        {
            // No readers at all, or only a reader from another vendor, both without any USB
            // coupler, end as Unconclusive with advice to connect a reader.
            foreach (JObject readers in new[] { new JObject(), new JObject { ["Socket Mobile S550 0"] = "3B00" } })
            {
                told.Clear();
                Run(Change(c => { c["usb"] = new JArray(); c["readers"] = readers; }));
                AssertTold(GravityE.Info, "Skipping further PC/SC tests since there's no VeldaNix reader available");
                Assert.Equal("Connect a VeldaNix PC/SC reader to the computer, and run the test again.", advice);
                Assert.Equal(ResultE.Unconclusive, result);
            }

            told.Clear();
            // Clearing the readers while the default USB coupler stays gives an incoherent list,
            // which is an Error.
            Run(Change(c => c["readers"] = new JObject()));
            AssertTold(GravityE.Error, "The list of PC/SC readers is incoherent");
            Assert.Equal(ResultE.Error, result);
        }

        [Fact]
        public void Transmit_NoCardOrFailure()
        {
            // With the reader's value empty, the transmit test cannot run while control still
            // works. The result is Unconclusive, with advice to insert a card.
            Run(Change(c => c["readers"] = new JObject { ["VeldaNix SpringCore Contact 0"] = "" }));
            AssertTold(GravityE.Info, "Unable to run SCardTransmit test");
            AssertTold(GravityE.Info, "SCardControl is working correctly");
            Assert.Equal("Insert a smart card in any of the VeldaNix PC/SC readers, and run the test again.", advice);
            Assert.Equal(ResultE.Unconclusive, result);

            told.Clear();
            // fail names PC/SC calls that are made to fail. A failing transmit is an Error.
            Run(Change(c => c["fail"] = new JArray("Transmit")));
            AssertTold(GravityE.Error, "SCardTransmit is not working");
            Assert.Equal(ResultE.Error, result);
        }

        [Fact]
        public void Control_FailsWithOrWithoutTheDriver()
        {
            // A failing control with neither driver nor coupler is only "not supported", a
            // Warning.
            Run(Change(c => { c["drivers"] = new JObject(); c["usb"] = new JArray(); c["fail"] = new JArray("Control"); }));
            AssertTold(GravityE.Warning, "SCardControl is not supported");
            Assert.Equal(ResultE.Warning, result);

            told.Clear();
            // The same failure with the default driver present is an Error.
            Run(Change(c => c["fail"] = new JArray("Control")));
            AssertTold(GravityE.Error, "SCardControl is not working");
            Assert.Equal(ResultE.Error, result);
        }

        [Fact]
        public void Console_PrintsTheResultAndTheAdvice()
        {
            // The console runs in a child process that inherits this process's environment, and
            // Start gets no registry of its own. The layout is therefore made again before each
            // start.
            Computer.Publish(v => { });
            // Each computer maps to the exact trimmed output of the quiet console mode: the result
            // line, plus the advice on a second line when there is one. The SUCCCESS spelling is
            // what the program prints.
            Dictionary<JObject, string> printed = new Dictionary<JObject, string> {
                { Computer.Default(), "SUCCCESS All tests have been run successfully" },
                { Change(c => c["readers"] = new JObject { ["VeldaNix SpringCore Contact 0"] = "" }), "WARNING  Some tests have not been run" +
                    Environment.NewLine + "Insert a smart card in any of the VeldaNix PC/SC readers, and run the test again." }
            };
            foreach (KeyValuePair<JObject, string> computer in printed)
            {
                Computer.LayOut(computer.Key);
                using (Process process = ProgramTests.Start("PcscCheck64.exe", "-cq", null))
                {
                    Assert.Equal(computer.Value, process.StandardOutput.ReadToEnd().Trim());
                    process.WaitForExit();
                }
            }
        }
    }
}
