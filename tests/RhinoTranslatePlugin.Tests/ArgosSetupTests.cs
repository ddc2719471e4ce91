/*
 * Tests Argos package setup and the Argos translation provider against the packages that
 * TestEnvironment manages. The first test expects a German-to-French install, which has no direct
 * package, to install the two packages that go through English. It expects Japanese-to-Korean,
 * which has neither route, to throw InvalidOperationException. The second test expects a
 * translation through an installed en_de package and an error text for a pair that is not
 * installed.
 */
using System;
using System.Linq;
using System.Threading;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.Services.TranslationProviders;
using Xunit;

namespace RhinoTranslatePlugin.Tests
{
    public class ArgosSetupTests
    {
        [Fact]
        public void InstallPairGoesThroughEnglishWhereNoDirectPackageExistsAndFailsWhereNeitherDoes()
        {
            var settings = TestEnvironment.Reset();

            ArgosLocalSetupService.InstallPairAsync(settings, "de", "fr", CancellationToken.None, null).GetAwaiter().GetResult();
            var packages = ArgosLocalSetupService.GetPackagesAsync(settings, "de", "fr", CancellationToken.None).GetAwaiter().GetResult();
            var error = Record.Exception(() => ArgosLocalSetupService.InstallPairAsync(settings, "ja", "ko", CancellationToken.None, null).GetAwaiter().GetResult());

            // Only the two pivot packages may be installed afterwards. The codes are sorted, so
            // the order of installation does not matter.
            Assert.Equal(new[] { "de_en", "en_fr" }, packages.Where(x => x.Installed).Select(x => x.Code).OrderBy(x => x));
            Assert.IsType<InvalidOperationException>(error);
        }

        [Fact]
        public void ProviderTranslatesOneTextAndReportsAPairThatIsNotInstalled()
        {
            var settings = TestEnvironment.Reset(x => x.PythonExecutable = "no-such-python");
            TestEnvironment.InstallArgos(settings, "en_de");
            var provider = new ArgosLocalTranslationProvider(settings);

            // A translation is expected here even though PythonExecutable names no real program.
            var translated = provider.TranslateAsync("Door and window", "en", "de", CancellationToken.None).GetAwaiter().GetResult();
            var missing = provider.TranslateWithDetailsAsync("Door", "en", "fr", CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal("Tür und Fenster", translated);
            Assert.Contains("not installed", missing.Error);
            // The stored settings must not take on the unusable interpreter name given through
            // Reset.
            Assert.NotEqual("no-such-python", PluginStore.LoadSettings().PythonExecutable);
        }
    }
}
