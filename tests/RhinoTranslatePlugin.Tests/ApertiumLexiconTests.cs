/*
 * Exercises the Apertium lexicon service end to end against real files and a local HTTP server.
 * The first test imports a .dix dictionary from disk, then checks lookup, the list of installed
 * pairs and removal. The second test serves the dictionary from only one of two branch paths. It
 * checks that a download aimed at the other path still ends with the pair imported, either through
 * the service call or through the manager dialog's known-URL button. Each test starts from
 * TestEnvironment.Reset.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.UI;
using Xunit;

namespace RhinoTranslatePlugin.Tests
{
    public class ApertiumLexiconTests
    {
        /// <summary>
        /// The dictionary has two entries: Door maps to Tür, and wall maps to Wand, where both
        /// sides of the wall entry carry an s tag element after the word. The later lookup of Wall
        /// expects plain Wand, so the tag must not end up in the key or the result.
        /// </summary>
        private const string Dix = "<dictionary><section><e><p><l>Door</l><r>Tür</r></p></e><e><p><l>wall<s n=\"n\"/></l><r>Wand<s n=\"n\"/></r></p></e></section></dictionary>";

        [Fact]
        public void DixFileIsImportedLookedUpListedAndRemoved()
        {
            TestEnvironment.Reset();
            var path = Path.Combine(PluginStore.RootDirectory, "pair.dix");
            File.WriteAllText(path, Dix);

            ApertiumLexiconService.ImportFromFile("en", "de", path);

            // The lookup text has surrounding spaces and a different case from the stored Door.
            // Passing therefore requires that keys are trimmed and compared without regard to
            // case.
            Assert.True(ApertiumLexiconService.TryTranslate("en", "de", " door ", out var door));
            Assert.True(ApertiumLexiconService.TryTranslate("en", "de", "Wall", out var wall));
            Assert.Equal("Tür", door);
            Assert.Equal("Wand", wall);
            // Installed pairs are listed as the source and target codes joined by a hyphen.
            Assert.Contains("en-de", ApertiumLexiconService.GetInstalledPairKeys());
            ApertiumLexiconService.RemovePair("en", "de");
            Assert.False(ApertiumLexiconService.HasInstalledPair("en", "de"));
            Assert.False(ApertiumLexiconService.TryTranslate("en", "de", "door", out _));
        }

        [Theory]
        [InlineData("master", "main", false)]
        [InlineData("main", "master", true)]
        public void DownloadFallsBackBetweenMasterAndMainOnNotFound(string requested, string served, bool knownUrlInDialog)
        {
            TestEnvironment.Reset();
            // HttpListener needs a fixed port in its prefix. A free one is found by letting a
            // TcpListener bind port 0, reading back the port the system chose, and then releasing
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            var serving = Task.Run(() =>
            {
                // The server answers exactly two requests, and only the served branch path gets
                // 200. With requested master and served main, /master/pair.dix gets 404 and then
                // /main/pair.dix gets the dictionary.
                for (var i = 0; i < 2; i++)
                {
                    var context = server.GetContext();
                    var found = context.Request.Url.AbsolutePath == $"/{served}/pair.dix";
                    context.Response.StatusCode = found ? 200 : 404;
                    var body = Encoding.UTF8.GetBytes(found ? Dix : "missing");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            var url = $"http://127.0.0.1:{port}/{requested}/pair.dix";
            if (knownUrlInDialog)
            {
                // The dialog's known URL for en-de, pointed at this machine.
                var known = (List<KnownApertiumUrl>)ApertiumLexiconService.KnownUrls;
                // Swaps the first known URL for one that points at the local server, and puts the
                // original back afterwards. KnownUrls is static state on the service that other
                // tests also read.
                var original = known[0];
                known[0] = new KnownApertiumUrl(original.Label, "en", "de", url);
                var form = TestEnvironment.Show(new ApertiumManagerDialog());
                TestEnvironment.Click(form, "Download Known URL");
                // The import runs asynchronously, so messages are pumped until the dialog shows
                // the success status.
                TestEnvironment.Pump(() => TestEnvironment.Descendants(form).Any(x => x.Text == "Imported Apertium pair en-de"));
                form.Close();
                known[0] = original;
            }
            else
            {
                ApertiumLexiconService.ImportFromUrlAsync("en", "de", url, CancellationToken.None).GetAwaiter().GetResult();
            }

            // Both requests must arrive within five seconds. This proves the fallback request was
            // actually made, not only the first one.
            Assert.True(serving.Wait(5000));
            Assert.True(ApertiumLexiconService.TryTranslate("en", "de", "Door", out var door));
            Assert.Equal("Tür", door);
        }
    }
}
