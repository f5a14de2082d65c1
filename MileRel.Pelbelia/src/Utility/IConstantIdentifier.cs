/*
 * Exposes a read-only constant identifier string.
 */
namespace MileRel.Pelbelia.Utility
{
    public interface IConstantIdentifier
    {
        string ConstantIdentifier { get; }
    }
}
