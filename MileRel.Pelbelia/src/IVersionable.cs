/*
 * Exposes a file version and whether it is the latest and supported.
 */
using MileRel.Versioning;

namespace MileRel.Pelbelia
{
    public interface IVersionable
    {
        FileVersion FileVersion { get; }
        bool IsLatestVersion { get; }
        bool IsSupportedVersion { get; }

    }
}
