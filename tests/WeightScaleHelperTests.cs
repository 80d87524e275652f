/*
 * Tests scale-driver discovery and the switching of the active scale. GetAllControlers runs from a
 * temporary working directory. Its WeightScaleLib folder holds copied driver assemblies, a file
 * that is not an assembly, and this test assembly, whose AbstractScale cannot be created; the test
 * expects exactly four driver ids back. WeightScaleManagerTests registers the Mettler driver
 * twice, once under a second id, against two FakeTerminal listeners, and checks that handlers
 * added through the manager move with ChangeWeightScale. The helper tests join the
 * CurrentDirectory collection because they change the process-wide working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cylalia.WeightScale;
using CylaLia.ProcessForce.WeightScaleBase;
using MetterToledo;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>Tests that change Environment.CurrentDirectory run alone.</summary>
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection { }

    [Collection("CurrentDirectory")]
    public class WeightScaleHelperTests
    {
        [Fact]
        public void GetAllControlersCreatesEveryDriverInWeightScaleLibAndSkipsJunk()
        {
            // A fresh folder for each run; it becomes the working directory below, so
            // WeightScaleLib is found relative to it.
            string root = Path.Combine(Path.GetTempPath(), "cylalia-" + Guid.NewGuid().ToString("N"));
            string lib = Path.Combine(root, "WeightScaleLib");
            Directory.CreateDirectory(lib);
            string output = AppDomain.CurrentDomain.BaseDirectory; // assemblies are shadow-copied
            foreach (var dll in new[] { "AveryWeighTronix.dll", "RalveRex.dll", "MetterToledo.dll", "Precisa.dll" })
                File.Copy(Path.Combine(output, dll), Path.Combine(lib, dll));
            // Discovery has to pass over this file without failing the whole call.
            File.WriteAllText(Path.Combine(lib, "Junk.dll"), "not an assembly");
            // A plug-in with a scale class that cannot be created (AbstractScale).
            File.Copy(Path.Combine(output, "CylaLia.Tests.dll"), Path.Combine(lib, "CylaLia.Tests.dll"));
            // Saved so the finally block can restore the process-wide working directory for later
            // tests.
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = root;
                // Sorted so the comparison does not depend on the order in which files are found.
                var ids = WeightScaleHelper.GetAllControlers().Select(s => s.WeightScaleInfoAttribute.ComponentUniqueIUD).OrderBy(s => s);
                Assert.Equal(new[] { "Avery Weigh-Tronix ZM510", "Mettler Toledo ICS429", "RalveRex DFWATEX2GDIO", "Universal Precsia Driver" }, ids);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                // Deletion failures are ignored, so cleanup never replaces the test result with
                // another exception.
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }
    }

    /// <summary>A scale class without the info attribute, which discovery cannot create.</summary>
    public abstract class AbstractScale : WeightScale { }

    /// <summary>The real Mettler driver under a second id, so two runnable scales can be chosen.</summary>
    [WeightScaleInfo("Second Mettler")]
    public class SecondMettler : MettlerToledoICS429 { }

    /// <summary>
    /// Checks that handlers registered through AddEvent follow SelectedWeightScale, whether they
    /// were added before or after a scale was chosen.
    /// </summary>
    public class WeightScaleManagerTests
    {
        /// <summary>
        /// Collects the sender of each reading under a lock, because readings can arrive on threads
        /// other than the test thread.
        /// </summary>
        sealed class Recorder
        {
            readonly List<object> senders = new List<object>();
            public void Handler(object sender, WeightEvArgs arg) { lock (senders) senders.Add(sender); }
            public bool Got(object sender) { lock (senders) return senders.Contains(sender); }
            public void Clear() { lock (senders) senders.Clear(); }
            public void WaitFrom(object sender)
            {
                Assert.True(SpinWait.SpinUntil(() => Got(sender), TimeSpan.FromSeconds(10)), "no reading reached the handler");
            }
        }

        /// <summary>
        /// Brings a scale to continuous reading with its stored settings, in the order the rules
        /// tests require: Initialize, then Connect, then StartContiniousRead.
        /// </summary>
        static void Start(WeightScale scale)
        {
            scale.Initialize(scale.Settings);
            scale.Connect();
            scale.StartContiniousRead();
        }

        [Fact]
        public void HandlersFollowTheChosenScale()
        {
            using (var terminalA = new FakeTerminal())
            using (var terminalB = new FakeTerminal())
            {
                var a = WeightScaleHelper.Initialize(typeof(MettlerToledoICS429));
                var b = WeightScaleHelper.Initialize(typeof(SecondMettler));
                var manager = new WeightScaleManager { WeightScales = new List<WeightScale> { a, b } };
                var before = new Recorder();
                var after = new Recorder();
                try
                {
                    // An unknown id throws and leaves no scale selected.
                    Assert.ThrowsAny<Exception>(() => manager.ChangeWeightScale("Unknown", terminalA.Settings()));
                    Assert.Null(manager.SelectedWeightScale);

                    manager.AddEvent(before.Handler);
                    // A lower-case id still selects a, so the lookup ignores case; the handler
                    // added before any selection must still reach a.
                    manager.ChangeWeightScale("mettler toledo ics429", terminalA.Settings());
                    Assert.Same(a, manager.SelectedWeightScale);
                    manager.AddEvent(after.Handler);
                    // Chosen again: only the settings change.
                    var settingsA = terminalA.Settings();
                    // Reversing the order makes these settings unequal to the first, so the
                    // repeated selection must store the new object.
                    settingsA.Parameters.Reverse();
                    manager.ChangeWeightScale("Mettler Toledo ICS429", settingsA);
                    Assert.Same(settingsA, a.Settings);

                    Start(a);
                    before.WaitFrom(a);
                    after.WaitFrom(a);

                    var settingsB = terminalB.Settings();
                    manager.ChangeWeightScale("Second Mettler", settingsB);
                    Assert.Same(b, manager.SelectedWeightScale);
                    Assert.Same(settingsB, b.Settings);
                    // Switching away from a disconnects it.
                    Assert.False(a.IsConnected());
                    Start(b);
                    before.WaitFrom(b);
                    after.WaitFrom(b);

                    // A failed switch keeps b selected.
                    Assert.ThrowsAny<Exception>(() => manager.ChangeWeightScale("Unknown", settingsA));
                    Assert.Same(b, manager.SelectedWeightScale);

                    // The old scale keeps none of the handlers.
                    before.Clear();
                    after.Clear();
                    // a is started again after losing selection. Waiting for one of its own
                    // readings proves it produces data, so empty recorders show the handlers were
                    // taken off it.
                    Start(a);
                    Scales.WaitReading(a);
                    Assert.False(before.Got(a) || after.Got(a));
                }
                finally
                {
                    // Disposes both scales even after a failed assertion, while the terminals are
                    // still open.
                    Scales.Release(a);
                    Scales.Release(b);
                }
            }
        }
    }
}
