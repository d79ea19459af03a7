namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// Endast skrivtoken att läggas till i en inkommande remote-länk.
/// </summary>
public sealed record WriteTokenUpdate(string WriteToken);
