/*
 * The display settings decoded from a WireView configuration block.
 */
namespace dorvefen.hydra_connect.Agent.WireView;


/// <summary>
/// Nullable members may stay unset; scales, rotation and timing always need a value.
/// </summary>
public sealed record WireViewUiConfig(
    int? DefaultScreen,
    int CurrentScale,
    int PowerScale,
    int? LegacyTheme,
    int DisplayRotation,
    int TimeoutMode,
    int CycleScreensMask,
    int CycleTimeSeconds,
    int TimeoutSeconds,
    uint? PrimaryColor,
    uint? SecondaryColor,
    uint? HighlightColor,
    uint? BackgroundColor,
    int? BackgroundBitmapId,
    int? FanBitmapId,
    int? DisplayInversion);
