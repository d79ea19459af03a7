/*
 * The custom URI scheme the browser hands the Discord pairing proof back on. Register points the
 * scheme at the running executable for the current Windows user, so a hydra-connect:// link starts
 * this agent with the link as its argument.
 */
using Microsoft.Win32;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class DevProtocolRegistration
{
    public const string Scheme = AgentBuild.DiscordCallbackScheme;

    public static void Register()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Executable path is unavailable.");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:" + AgentBuild.DisplayName);
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{executable}\" \"%1\"");
    }
}
