/*
 * Carries the Home Assistant connection's status text, connected flag and sensor count.
 */
namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal sealed record HomeAssistantRuntimeState(string Status, bool Connected, int SensorCount = 0);
