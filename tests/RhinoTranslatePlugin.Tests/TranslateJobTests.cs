using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.UI;
using Xunit;
using Swf = System.Windows.Forms;

namespace RhinoTranslatePlugin.Tests
{
    public class TranslateJobTests
    {
        private static void Translate(PluginSettings settings, List<TranslationItem> items)
        {
            // The dictionary is reloaded here, so entries saved earlier in a test are used.
            new TranslationService(settings, PluginStore.LoadDictionary()).TranslateAsync(items, CancellationToken.None).GetAwaiter().GetResult();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DrawingIsCollectedTranslatedAndWrittenBack(bool duplicateOnNewLayer)
        {
            // The theory runs once writing translations in place and once duplicating them onto
            // language layers.
            var settings = TestEnvironment.Reset(x =>
            {
                x.DuplicateOnNewLayer = duplicateOnNewLayer;
                x.TranslationMode = PluginSettings.TranslationModeHybrid;
            });
            TestEnvironment.InstallArgos(settings, "en_de");
            TestEnvironment.InstallLexicon("en", "de", "Section A", "Schnitt A (Lexikon)");
            var dictionary = PluginStore.LoadDictionary();
            // The lower-case entry is expected to match "Floor plan", so dictionary lookup ignores
            // case.
            dictionary.Entries.Add(new DictionaryEntry { Source = "floor plan", Target = "Grundrissplan" });
            // A locked term keeps its dictionary target while the rest of the text is translated,
            // as "Tragende Wand" shows.
            dictionary.Entries.Add(new DictionaryEntry { Source = "Load-bearing", Target = "Tragende", LockTerm = true });
            PluginStore.SaveDictionary(dictionary);
            var doc = RhinoDoc.Open(TestEnvironment.SamplePath);

            var items = AnnotationCollector.Collect(doc, selectedOnly: false, includeStructureNames: true);
            Translate(settings, items);

            Assert.DoesNotContain(items, x => x.SourceText == "2500");
            Assert.Equal("Own dictionary", items.Single(x => x.SourceText == "Floor plan").DictionaryHit);
            Assert.Equal("Apertium lexicon", items.Single(x => x.SourceText == "Section A").DictionaryHit);
            Assert.Equal("Tragende Wand", items.Single(x => x.SourceText == "Load-bearing wall").FinalText);
            Assert.Equal("Argos translated", items.Single(x => x.SourceText == "Window").DictionaryHit);

            AnnotationWriter.Apply(doc, items, settings);

            var texts = doc.Objects.Select(x => x.Geometry).OfType<TextEntity>().ToList();
            Assert.Contains(texts, x => x.PlainText == "Grundrissplan");
            // Numbers are skipped when collecting but stay in the drawing unchanged.
            Assert.Contains(texts, x => x.PlainText == "2500");
            // includeStructureNames also carries named views, document strings and block user
            // strings through translation.
            Assert.Equal("Erdgeschoss", doc.NamedViews[0].Name);
            Assert.Equal("Erdgeschoss plan", doc.Strings.GetValue(0));
            Assert.Contains(doc.Objects.OfType<InstanceObject>(), x => x.Attributes.GetUserStrings()["Label"] == "Front Tür");
            if (duplicateOnNewLayer)
            {
                // The second argument is the value returned when no layer has that path.
                var english = doc.Layers.FindByFullPath("Text_Annotations::en - English", -1);
                var german = doc.Layers.FindByFullPath("Text_Annotations::de - German", -1);
                Assert.Contains(doc.Objects, x => x.Geometry is TextEntity t && t.PlainText == "Window" && x.Attributes.LayerIndex == english);
                Assert.Contains(doc.Objects, x => x.Geometry is TextEntity t && t.PlainText == "Fenster" && x.Attributes.LayerIndex == german);
            }
            else
            {
                Assert.DoesNotContain(texts, x => x.PlainText == "Window");
            }
        }

        [Theory]
        [InlineData(PluginSettings.TranslationModeOpenDictOnly, "Apertium lexicon", "Needs input")]
        [InlineData(PluginSettings.TranslationModeHybrid, "Apertium lexicon", "Argos translated")]
        [InlineData(PluginSettings.TranslationModeArgosOnly, "Argos translated", "Argos translated")]
        public void TranslationModeDecidesBetweenLexiconAndArgos(string mode, string windowHit, string doorHit)
        {
            var settings = TestEnvironment.Reset(x => x.TranslationMode = mode);
            TestEnvironment.InstallArgos(settings, "en_de");
            TestEnvironment.InstallLexicon("en", "de", "Window", "Fenster (Lexikon)");
            var items = new List<TranslationItem>
            {
                new() { SourceText = "Window" },
                new() { SourceText = "Door" }
            };

            Translate(settings, items);

            Assert.Equal(windowHit, items[0].DictionaryHit);
            Assert.Equal(doorHit, items[1].DictionaryHit);
            Assert.Equal(doorHit == "Needs input" ? "Door" : "Tür", items[1].FinalText);
        }

        [Fact]
        public void EnglishPivotTranslatesThroughEnglishAndAMissingPairFails()
        {
            var settings = TestEnvironment.Reset(x =>
            {
                x.SourceLanguage = "de";
                x.TargetLanguage = "fr";
            });
            TestEnvironment.InstallArgos(settings, "de_en", "en_fr");
            var items = new List<TranslationItem> { new() { SourceText = "Tür" } };

            // Pivot is still off here, so de -> fr with only the two English legs has to fail.
            var error = Record.Exception(() => Translate(settings, items));
            settings.UseEnglishPivotTranslation = true;
            PluginStore.SaveSettings(settings);
            var doc = new RhinoDoc();
            doc.Objects.Add(new TextEntity { PlainText = "Küche und Bad" }, new ObjectAttributes());
            var form = TestEnvironment.Show(new TranslationDialog(doc));
            var targets = TestEnvironment.Descendants(form).OfType<Swf.ComboBox>().ElementAt(1);
            TestEnvironment.Pump(() => targets.Items.Contains("French"));
            TestEnvironment.Click(form, "Collect + Translate");
            TestEnvironment.Pump(() => TestEnvironment.Descendants(form).Any(x => x.Text.StartsWith("Translated ", System.StringComparison.Ordinal)));
            TestEnvironment.Click(form, "Apply To Drawing");
            form.Close();

            Assert.Contains("not installed", error?.Message);
            // With the pivot on, both English and French count as reachable targets from German.
            Assert.Equal(new[] { "English", "French" }, targets.Items.Cast<string>());
            Assert.Contains(doc.Objects, x => x.Geometry is TextEntity t && t.PlainText == "Cuisine et salle de bains");
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void ManualOverridesAreSavedToTheDictionaryOnlyWhenTheSettingIsOn(bool save, int expected)
        {
            TestEnvironment.Reset(x => x.SaveOverridesToDictionary = save);
            var dictionary = PluginStore.LoadDictionary();
            dictionary.Entries.Add(new DictionaryEntry { Source = "door", Target = "Tuer" });
            PluginStore.SaveDictionary(dictionary);
            var items = new List<TranslationItem>
            {
                new() { SourceText = "Door ", MachineTranslation = "Tür", FinalText = " Haustür " },
                new() { SourceText = "Window", MachineTranslation = "Fenster", FinalText = "Fenster" },
                new() { SourceText = "Section A", FinalText = "Section A" }
            };

            var saved = DictionaryOverrideService.SaveOverrides(items, "en", "de");

            Assert.Equal(expected, saved);
            var entries = PluginStore.LoadDictionary().Entries;
            // In both cases only one entry exists: the override replaces the target without adding
            // a new entry.
            Assert.Single(entries);
            Assert.Equal(save ? "Haustür" : "Tuer", entries[0].Target);
        }
    }
}
