namespace PullingView.Clean;

/// <summary>
/// The uniform (classic) wind-load model: Text is its tab's caption, ManualSelected tells which of
/// its two input sources the project uses.
/// </summary>
internal record UniformData(
    string Text,
    UniformManualOrPhotoData Manual,
    UniformManualOrPhotoData Photo,
    bool ManualSelected
);
