namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// Resultat från skrivtoken-validering.
/// </summary>
public sealed record WriteTokenResult(bool WriteAccessEnabled);
