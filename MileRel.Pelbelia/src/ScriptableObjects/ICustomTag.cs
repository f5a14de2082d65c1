/*
 * A tag with a settable actual name and a method that produces the full tag string.
 */
namespace MileRel.Pelbelia.ScriptableObjects
{
    public interface ICustomTag
    {
        string ActualName { get; set; }
        string GetFullTag();
    }
}
