namespace LorvoLix.Core.Updates;

/// <summary>Fetches the update feed.</summary>
public interface IUpdateFeedSource
{
    /// <summary>A transport failure, a timeout and an absent build
    /// configuration are all "no", and so is a refused signature.</summary>
    Task<UpdateFeedDocument?> FetchAsync(CancellationToken cancellationToken);
}
