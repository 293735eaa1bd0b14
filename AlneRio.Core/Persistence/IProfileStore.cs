using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>Where the profiles are kept between runs of the app.</summary>
public interface IProfileStore
{
    /// <summary>Every saved profile; throws when they can't be read.</summary>
    IEnumerable<SyncProfile> LoadAll();

    /// <summary>Saves the whole list in place of what was saved before.</summary>
    void Save(IReadOnlyList<SyncProfile> profiles);
}
