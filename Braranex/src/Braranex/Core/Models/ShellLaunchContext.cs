/*
 * Immutable pair of a launch mode string and a target path, with a Deconstruct in the
 * constructor's order for tuple-style unpacking.
 */
namespace Braranex.Core.Models;

public sealed record ShellLaunchContext
{
    public string Mode { get; init; }
    public string TargetPath { get; init; }

    public ShellLaunchContext(string Mode, string TargetPath)
    {
        this.Mode = Mode;
        this.TargetPath = TargetPath;
    }

    public void Deconstruct(out string Mode, out string TargetPath)
    {
        Mode = this.Mode;
        TargetPath = this.TargetPath;
    }
}
