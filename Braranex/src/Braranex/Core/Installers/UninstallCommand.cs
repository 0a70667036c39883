/*
 * Holds the executable, argument string and silent flag for one uninstall run.
 */
namespace Braranex.Core.Installers;

public sealed record UninstallCommand(string FileName, string Arguments, bool IsSilent);
