/*
 * Lists the features every licence grants without payment: CloudTts and Translation.
 */
namespace LorvoLix.Core.Licensing;

public static class LicenseBaseline
{
    private static readonly HashSet<PremiumFeature> Free = [PremiumFeature.CloudTts, PremiumFeature.Translation];

    public static bool Grants(PremiumFeature feature) => Free.Contains(feature);
}
