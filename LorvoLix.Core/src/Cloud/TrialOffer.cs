/*
 * The free trial the control plane offers an install that has not had one: whether it is on, how
 * many days it runs and how many premium-voice words it includes. Default stands until the service
 * has answered, and fills any field its answer leaves out.
 */
namespace LorvoLix.Core.Cloud;

public sealed record TrialOffer(bool Enabled, int Days, int PremiumWords)
{
    /// <summary>
    /// Off until the service says otherwise, so no trial is offered that the service has not
    /// offered; the days and words are the usual offer's.
    /// </summary>
    public static readonly TrialOffer Default = new(false, 3, 5000);
}
