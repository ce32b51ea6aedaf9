namespace lorrira.Mosaic.SmartCrop;

/// <summary>
/// A single bounding box detected in a picture reduced to what the salient
/// content rules need.
/// </summary>
/// <param name="X">Relative position of the bounding box's left side (0..1)</param>
/// <param name="Y">Relative position of the bounding box's top (0..1)</param>
/// <param name="Width">Relative width of the bounding box (0..1)</param>
/// <param name="Height">Relative height of the bounding box (0..1)</param>
/// <param name="Score">Detection confidence (0..1)</param>
/// <param name="Category">Detected object category, empty for faces</param>
public readonly record struct DetectedBox(float X, float Y, float Width, float Height, float Score, string Category = "");
