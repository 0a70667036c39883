/*
 * Abstracts a yes/no trust decision for the binary at a path.
 */
namespace Cleanup
{
    public interface IBinaryTrustChecker
    {
        bool IsTrustedBinary(string path);
    }
}
