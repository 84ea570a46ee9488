/*
 * Loads the test module folder through ModulePlugin and drives it with requests. RecordingCallback
 * collects what the plugin sends back, and Answer unwraps each reply. One test uses the real
 * CertificateService, which refuses the module. The others accept every file, so loading,
 * persistence, device status, destroy and reload, and chunked requests can be checked.
 */
using System;
using System.IO;
using Core.Concrete;
using Core.Engine;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using MITEVEX.Utility;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A dll module run in its own AppDomain through ModulePlugin.
    /// </summary>
    public class ModulePluginTests
    {
        private static readonly string ModuleDir = Path.Combine(TestPaths.Tests, "modules", "TestModule");

        /// <summary>
        /// Stands behind the signer check, which no test module can pass.
        /// </summary>
        private class AcceptingCertificateService : ICertificateService
        {
            public bool VerifyAthenaCertificate(string filepath)
            {
                return true;
            }
        }

        private static ModulePlugin Load(ICertificateService certificates, RecordingCallback callback)
        {
            // The ChunkDataHandler joins chunked requests before the module sees them, which the
            // last test relies on.
            var plugin = new ModulePlugin(new ChunkDataHandler(), certificates, new DirectoryService());
            plugin.Load(ModuleDir, callback, null);
            return plugin;
        }

        /// <summary>
        /// The answer inside a response's envelope.
        /// </summary>
        private static string Answer(ModuleInfo response)
        {
            // A response's data is JSON, and the module's reply is under its "data" field.
            return (string)Newtonsoft.Json.Linq.JObject.Parse(response.GetData())["data"];
        }

        [Fact]
        public void AnUnsignedModuleIsRefusedAndNeverLoaded()
        {
            var callback = new RecordingCallback();
            var plugin = Load(new CertificateService(), callback);

            plugin.ExecData(TestPaths.Request("Where", "abc"));
            plugin.ExecData(TestPaths.Request("Where", "abc"));

            // Next(2) returning null means neither request produced any response.
            Assert.Null(callback.Next(2));
            Assert.False(plugin.IsPersist);
            Assert.False(plugin.GetDeviceStatus());
        }

        [Fact]
        public void ASignedModuleAnswersInItsOwnDomainAndLivesUntilDestroyed()
        {
            var callback = new RecordingCallback();
            var plugin = Load(new AcceptingCertificateService(), callback);

            plugin.ExecData(TestPaths.Request("Where", "abc"));
            // "TestModule:3" pairs the module's name with the length of "abc". "abcd" later gives
            // 4, and three chunks totalling nine characters give 9.
            Assert.Equal("TestModule:3", Answer(callback.Next()));
            // IsPersist reports that the module stays loaded after answering.
            Assert.True(plugin.IsPersist);

            // A message the module sends itself reaches the callback, then the action's answer.
            plugin.ExecData(TestPaths.Request("Notify", "hello"));
            // Two responses arrive in order: first the message the module sent itself, then the
            // action's reply.
            Assert.Equal("hello", Answer(callback.Next()));
            Assert.Equal("sent", Answer(callback.Next()));

            Assert.False(plugin.GetDeviceStatus());
            // UpdateModule switches the reported device status from false to true.
            plugin.UpdateModule();
            Assert.True(plugin.GetDeviceStatus());

            plugin.DestroyModule();
            // Destroying produces one last response from the module, after which IsPersist is
            // false.
            Assert.Equal("destroyed in TestModule", Answer(callback.Next()));
            Assert.False(plugin.IsPersist);

            // A request after DestroyModule loads the module again and is answered normally.
            plugin.ExecData(TestPaths.Request("Where", "abcd"));
            Assert.Equal("TestModule:4", Answer(callback.Next()));
            plugin.DestroyModule();
        }

        [Fact]
        public void ChunksOutOfOrderAreAnsweredOnceAsAWhole()
        {
            var callback = new RecordingCallback();
            var plugin = Load(new AcceptingCertificateService(), callback);
            var messageid = Guid.NewGuid();
            string[] chunks = { "abc", "defg", "hi" };

            foreach (int number in new[] { 2, 0, 1 })
            {
                var request = TestPaths.Request("Where", chunks[number]);
                // Each chunk's checksum is the MD5 of its own text. All three chunks share
                // messageid and a TotalChunks of 3.
                request.Attributes.Add("ChunkInfo", JsonConvert.SerializeObject(new ChunkInfo { MessageIdentifier = messageid, ChunkNumber = number, TotalChunks = 3, Checksum = chunks[number].GetMd5Hash() }));
                plugin.ExecData(request);
            }

            // The chunks arrived in the order 2, 0, 1, but the module sees "abcdefghi" joined by
            // chunk number, nine characters.
            Assert.Equal("TestModule:9", Answer(callback.Next()));
            // No second answer follows for the chunks already consumed.
            Assert.Null(callback.Next(1));
            plugin.DestroyModule();
        }
    }
}
