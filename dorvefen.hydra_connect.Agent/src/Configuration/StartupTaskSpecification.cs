/*
 * The logon task StartupManager registers and compares: the executable with its arguments and
 * working directory, and the Windows user it runs for.
 */
namespace dorvefen.hydra_connect.Agent.Configuration;

internal sealed record StartupTaskSpecification(
    string Executable,
    string Arguments,
    string WorkingDirectory,
    string UserId);
