/*
 * Validates a possibly null string, reporting failure text through the out parameter.
 */
namespace Cleanup
{
    public interface IOutputValidator
    {
        bool TryValidate(string? value, out string? error);
    }
}
