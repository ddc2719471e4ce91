/*
 * Contract for a named translator that asynchronously turns text from one language code into
 * another, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RhinoTranslatePlugin.Services.TranslationProviders
{
    public interface ITranslationProvider
    {
        string Name { get; }

        Task<string> TranslateAsync(
            string text,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken);
    }
}
