namespace LorvoLix.Core.Abstractions;

/// <summary>
/// How a translation attempt can fail, decided once where the service is reached.
/// </summary>
public enum TranslateFailure
{
    // The service could not be reached or did not answer in time.
    Network,

    // The service answered with an error, or rejected the request.
    Service,

    // No translation came back because the service could not be reached: Network by its other name.
    NoTranslation = Network,
}

/// <summary>
/// Translates text to a target language (BCP-47 subtag, e.g. "en", "he").
/// Every call is a network request.
/// </summary>
public interface ITextTranslator
{
    /// <summary>
    /// Returns the translated text.
    /// </summary>
    Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken ct = default);
}
