/*
 * Exercises four engine parts without a host. The EventAggregator tests cover case-insensitive
 * event names, binding published arguments to callback parameters by name, JObject conversion,
 * unsubscribing, and subscribing from inside a callback. The RuleEngine tests load rule XML from a
 * temp file and check And/Or groups, the six conditions and field projection. The ChunkDataHandler
 * tests split a payload with GetResponseChunks and feed the chunks back out of order, tampered
 * with, or mixed with another action. The DirectoryService tests cover replacing copies, deleting
 * by pattern, and copying over locked files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.Engine;
using Core.Exceptions;
using Core.Models;
using Core.Services;
using MITEVEX.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class EventAggregatorTests
    {
        /// <summary>
        /// This is the target type for the JObject conversion: the published object's Name and Port
        /// fill its properties.
        /// </summary>
        public class Device
        {
            public string Name { get; set; }

            public int Port { get; set; }
        }

        private class Subscriber
        {
            /// <summary>
            /// Calls records each callback in the order it ran, so the assertions check both which
            /// callbacks fired and their order.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public void OnNamed(string name, int port)
            {
                Calls.Add(name + ":" + port);
            }

            public void OnDevice(Device device)
            {
                Calls.Add(device.Name + "@" + device.Port);
            }
        }

        [Fact]
        public void PublishMatchesArgumentsByParameterNameUntilUnsubscribed()
        {
            var aggregator = new EventAggregator();
            var subscriber = new Subscriber();
            // The lambda's parameter is called name, so it receives the published "name" value.
            // Arguments are found by the callback's parameter names, not by position.
            aggregator.Subscribe<string>("DeviceFound", name => subscriber.OnNamed(name, 0));
            // This subscribes under a different casing. Later publishes reach both subscriptions
            // under any casing, so they share one event.
            aggregator.Subscribe<Device>("devicefound", subscriber.OnDevice);

            // "name" fills the first callback; "device" is missing, so the second is skipped.
            Assert.True(aggregator.Publish("DEVICEFOUND", new Dictionary<string, object> { { "name", "scanner" } }));
            // Only "scanner:0" is recorded. The Device callback needs a "device" argument that
            // this dictionary lacks, so it is skipped without an error.
            Assert.Equal(new[] { "scanner:0" }, subscriber.Calls);

            // A JObject argument becomes the parameter's own type.
            aggregator.Publish("devicefound", new Dictionary<string, object> { { "name", "pad" }, { "device", JObject.FromObject(new { Name = "pad", Port = 7 }) } });
            // The name callback still runs because "name" is present. The expected order follows
            // the order of subscription.
            Assert.Equal(new[] { "scanner:0", "pad:0", "pad@7" }, subscriber.Calls);

            aggregator.UnSubscribe<Device>("devicefound", subscriber.OnDevice);
            aggregator.Publish("devicefound", new Dictionary<string, object> { { "device", JObject.FromObject(new { Name = "gone" }) } });
            // The third publish has no "name" argument, and OnDevice was removed, so nothing runs
            // and Calls stays at 3.
            Assert.Equal(3, subscriber.Calls.Count);

            // An event with no subscribers makes Publish return false.
            Assert.False(aggregator.Publish("nobody", new Dictionary<string, object>()));
        }

        [Fact]
        public void ACallbackMaySubscribeDuringPublishAndANullArgumentPassesAsNull()
        {
            var aggregator = new EventAggregator();
            var received = new List<Device>();
            // record is held in a variable so the outer callback can subscribe this same delegate
            // while Publish is running.
            Action<Device> record = device => received.Add(device);
            aggregator.Subscribe<Device>("devicefound", device =>
            {
                record(device);
                // A subscription added during Publish does not run in that same publish. First
                // publish: one entry. Second publish: the outer callback adds one, and the record
                // subscribed during the first publish adds one, giving 3.
                aggregator.Subscribe("devicefound", record);
            });

            // A null value for "device" counts as a supplied argument and is passed as null, not
            // treated as missing.
            Assert.True(aggregator.Publish("devicefound", new Dictionary<string, object> { { "device", null } }));
            Assert.Equal(new Device[] { null }, received);

            aggregator.Publish("devicefound", new Dictionary<string, object> { { "device", null } });
            Assert.Equal(3, received.Count);
        }
    }

    public class RuleEngineTests
    {
        /// <summary>
        /// The outer Or passes if either the And group or the lone Vendor rule holds. The And group
        /// needs all six rules: equal, not equal, like (the value contains the text), not like, in
        /// (one of the comma-separated whole values), and not in.
        /// </summary>
        private const string Conditions = @"
            <RuleGroup type=""Or"">
              <RuleGroup type=""And"">
                <Rule attribute=""Vendor"" condition=""equal"">Acme</Rule>
                <Rule attribute=""Model"" condition=""not equal"">X1</Rule>
                <Rule attribute=""Name"" condition=""like"">Scan</Rule>
                <Rule attribute=""Name"" condition=""not like"">Old</Rule>
                <Rule attribute=""Port"" condition=""in"">USB,COM,LPT,LPT2</Rule>
                <Rule attribute=""Port"" condition=""not in"">LPT</Rule>
              </RuleGroup>
              <Rule attribute=""Vendor"" condition=""equal"">Other</Rule>
            </RuleGroup>";

        private static Dictionary<string, string> Device(string vendor, string model, string name, string port)
        {
            return new Dictionary<string, string> { { "Vendor", vendor }, { "Model", model }, { "Name", name }, { "Port", port } };
        }

        private static RuleEngine<string> Engine(string rules)
        {
            // SetRules takes a file path, so each engine's XML is first written to its own temp
            // folder.
            string path = Path.Combine(TestPaths.NewTempDir(), "rules.xml");
            File.WriteAllText(path, rules);
            var engine = new RuleEngine<string>();
            engine.SetRules(path);
            return engine;
        }

        [Fact]
        public void AndGroupNeedsEveryConditionAndOrGroupAnyBranch()
        {
            // "in" and "not in" take whole values: LPT2 is not LPT, and USB1 is not USB.
            var matching = Device("Acme", "X2", "Scanner", "LPT2");
            // Each device after the first breaks exactly one And rule. X1 fails "not equal".
            // Printer fails "like Scan". "Old Scanner" fails "not like Old". USB1 fails "in". LPT
            // fails "not in". The last device fails the And group but passes through the
            // Vendor=Other branch.
            var devices = new[]
            {
                matching,
                Device("Acme", "X1", "Scanner", "LPT2"),
                Device("Acme", "X2", "Printer", "LPT2"),
                Device("Acme", "X2", "Old Scanner", "LPT2"),
                Device("Acme", "X2", "Scanner", "USB1"),
                Device("Acme", "X2", "Scanner", "LPT"),
                Device("Other", "X1", "Old", "LPT")
            };

            var engine = Engine(Conditions);

            // Select keeps the input order and leaves out every device that matches neither
            // branch.
            Assert.Equal(new[] { matching, devices[6] }, engine.Select(devices).ToArray());
            // A null entry ahead of a matching one does not stop Any from returning true.
            Assert.True(engine.Any(new[] { null, devices[6] }));
            // Skip(1).Take(5) are the five devices that each break one rule, so none matches.
            Assert.False(engine.Any(devices.Skip(1).Take(5)));
        }

        [Fact]
        public void SelectProjectsTheNamedFields()
        {
            // Wrapping the rules in a Select element with fields makes Select return dictionaries
            // holding only those keys.
            var engine = Engine(@"<Select fields=""Vendor,Name"">" + Conditions + "</Select>");

            // This device matches only through the Vendor=Other branch, so exactly one projected
            // item comes out.
            var selected = engine.Select(new[] { Device("Other", "X1", "Pad", "COM") }).Single();

            Assert.Equal(new Dictionary<string, string> { { "Vendor", "Other" }, { "Name", "Pad" } }, selected);
        }
    }

    public class ChunkDataHandlerTests
    {
        /// <summary>
        /// Builds requests the way a sender would. All chunks share one message id, are numbered
        /// from 0, carry the total count, and carry the checksum GetResponseChunks gave for that
        /// chunk's data.
        /// </summary>
        private static List<ModuleInfo> Chunks(string data, string actionname)
        {
            var messageid = Guid.NewGuid();
            var chunks = MessageUtils.GetResponseChunks(data).ToList();
            return chunks.Select((chunk, number) =>
            {
                var info = TestPaths.Request(actionname, chunk["data"]);
                info.Attributes.Add("ModuleName", "Scanner");
                info.Attributes.Add("ChunkInfo", JsonConvert.SerializeObject(new ChunkInfo { MessageIdentifier = messageid, ChunkNumber = number, TotalChunks = chunks.Count, Checksum = chunk["checksum"] }));
                return info;
            }).ToList();
        }

        [Fact]
        public void ChunksOutOfOrderComeBackAsOneMessage()
        {
            // The payload is 200004 characters. The loop reads chunks 1, 2 and 0, so the split
            // must produce at least three.
            string data = new string('a', 100000) + new string('b', 100000) + "tail";
            var chunks = Chunks(data, "Scan");
            var whole = new List<ModuleInfo>();
            var handler = new ChunkDataHandler();

            foreach (int number in new[] { 1, 2, 0 })
            {
                // The error callback rethrows, so any reported error fails the test. whole.Add
                // receives the complete message once the last missing chunk arrives.
                handler.AggregateChunk(chunks[number], whole.Add, ex => { throw ex; });
            }

            // The joined data equals the original even though chunk 0 came last, and the action
            // name carries over.
            Assert.Equal(data, whole.Single().GetData());
            Assert.Equal("Scan", whole.Single().Attributes.Get("ActionName"));
        }

        [Fact]
        public void AMessageWithoutChunkInfoGoesStraightOn()
        {
            var whole = new List<ModuleInfo>();
            var request = TestPaths.Request("Scan", "{}");

            // Without a ChunkInfo attribute, the same request instance is passed on immediately.
            new ChunkDataHandler().AggregateChunk(request, whole.Add, ex => { throw ex; });

            Assert.Same(request, whole.Single());
        }

        [Fact]
        public void ABadChecksumOrAnotherActionIsAnError()
        {
            string data = new string('a', 150000);
            var errors = new List<Exception>();
            var handler = new ChunkDataHandler();

            var tampered = Chunks(data, "Scan");
            // Chunk 0's data is changed after its checksum was computed, so it is reported as a
            // checksum mismatch.
            tampered[0].SetData("tampered");
            handler.AggregateChunk(tampered[0], info => { }, errors.Add);

            var mixed = Chunks(data, "Scan");
            // In a second message, chunk 1 is given the action Erase. Chunk 0 is accepted, and
            // chunk 1 is then refused as a property mismatch.
            mixed[1].Attributes.Add("ActionName", "Erase");
            handler.AggregateChunk(mixed[0], info => { }, errors.Add);
            handler.AggregateChunk(mixed[1], info => { }, errors.Add);

            Assert.IsType<ChecksumMismatchException<ChunkInfo>>(errors[0]);
            Assert.IsType<ChunkPropertyMismatchException>(errors[1]);
            // Exactly two errors: neither message completes, and no other call reports anything.
            Assert.Equal(2, errors.Count);
        }
    }

    public class DirectoryServiceTests
    {
        [Fact]
        public void CopyReplacesTheTargetTreeAndDeleteFilesTakesThePattern()
        {
            string source = TestPaths.NewTempDir();
            string target = TestPaths.NewTempDir();
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            // The file name holds the "_Delete" text that DeleteFiles later matches, even though
            // it is not at the end of the name.
            File.WriteAllText(Path.Combine(source, "sub", "b.dll_Delete(1)"), "old");
            File.WriteAllText(Path.Combine(target, "stale.txt"), "stale");
            var service = new DirectoryService();

            // After the copy with true, the target matches the source: stale.txt, which the source
            // lacks, is gone.
            service.Copy(source, target, true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.True(File.Exists(Path.Combine(target, "sub", "b.dll_Delete(1)")));
            Assert.False(File.Exists(Path.Combine(target, "stale.txt")));

            // Every file whose name holds "_Delete" is removed, subfolders included, so only a.txt
            // remains. GetFiles lists only files, so the empty "sub" folder does not count.
            service.DeleteFiles(target, "_Delete");

            Assert.Equal(new[] { Path.Combine(target, "a.txt") }, Directory.GetFiles(target, "*", SearchOption.AllDirectories));

            // A copy that fails reaches the caller.
            Assert.Throws<DirectoryNotFoundException>(() => service.Copy(Path.Combine(source, "missing"), target));
            // DirectoryUtils.Copy is expected to throw the same way for a missing source.
            Assert.Throws<DirectoryNotFoundException>(() => DirectoryUtils.Copy(Path.Combine(source, "missing"), target));
        }

        [Fact]
        public void ALockedFileIsRenamedOverAMarkerLeftFromAnEarlierRun()
        {
            string source = TestPaths.NewTempDir();
            File.WriteAllText(Path.Combine(source, "a.dll"), "new");
            // Runs the same scenario through both copy helpers, each against a fresh target.
            foreach (Action<string, string> copy in new Action<string, string>[] { (from, to) => new DirectoryService().Copy(from, to, true), (from, to) => DirectoryUtils.Copy(from, to, true) })
            {
                string target = TestPaths.NewTempDir();
                File.WriteAllText(Path.Combine(target, "a.dll"), "in use");
                // A marker file from an earlier run already holds the name the locked a.dll will
                // be moved to.
                File.WriteAllText(Path.Combine(target, "a.dll_Delete(1)"), "left over");

                // The open handle shares reads and deletes but not writes. a.dll cannot be
                // overwritten in place, but it can still be renamed.
                using (new FileStream(Path.Combine(target, "a.dll"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    copy(source, target);
                }

                Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.dll")));
                // Expected outcome: the in-use file now sits under the marker name, replacing the
                // old marker, and a.dll holds the new content.
                Assert.Equal("in use", File.ReadAllText(Path.Combine(target, "a.dll_Delete(1)")));
            }
        }
    }
}
