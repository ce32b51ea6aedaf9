namespace lorrira.Mosaic.SmartCrop;

/// <summary>
/// Where the combined salient content of the picture is located.
/// This is a single bounding box, not individual faces or objects.
/// </summary>
/// <param name="X0">Left edge, relative position in image (0..1)</param>
/// <param name="Y0">Top edge, relative position in image (0..1)</param>
/// <param name="X1">Right edge, relative position in image (0..1)</param>
/// <param name="Y1">Bottom edge, relative position in image (0..1)</param>
/// <param name="Source">Where this region has been detected</param>
/// <param name="OverflowTop">
/// The combined focus box is taller than the crop frame (e.g. face plus
/// attributes at a close crop ratio).  A single center position cannot
/// cover it, so the crop aligns to the very top of the box.
/// </param>
public sealed record FocusRegion(float X0, float Y0, float X1, float Y1, FocusSource Source, bool OverflowTop = false)
{
    /// <summary>
    ///     Binary size in bytes: 4 floats + source byte + flag byte
    /// </summary>
    public const int BinarySize = sizeof(float) * 4 + sizeof(byte) + sizeof(byte);

    /// <summary>
    ///     Deserializes a focus region appended by <see cref="Write" />
    /// </summary>
    /// <param name="reader">Reader positioned right after a regular cache entry</param>
    /// <returns>The deserialized focus region</returns>
    public static FocusRegion Read(BinaryReader reader)
    {
        float x0 = reader.ReadSingle(), y0 = reader.ReadSingle(), x1 = reader.ReadSingle(), y1 = reader.ReadSingle();
        FocusSource source = (FocusSource)reader.ReadByte();
        // Any nonzero byte reads back as true.
        bool overflowTop = reader.ReadByte() != 0;
        return new FocusRegion(x0, y0, x1, y1, source, overflowTop);
    }

    /// <summary>
    ///     Appends this instance to the given binary writer
    /// </summary>
    /// <param name="writer">Binary writer to write to</param>
    public void Write(BinaryWriter writer)
    {
        // Field order here must match Read exactly and sum to BinarySize: four floats then two
        // bytes, 4*4+1+1 = 18 bytes.
        writer.Write(X0);
        writer.Write(Y0);
        writer.Write(X1);
        writer.Write(Y1);
        // The source is stored as one byte, so FocusSource values must stay within 0..255 to
        // round-trip.
        writer.Write((byte)Source);
        writer.Write((byte)(OverflowTop ? 1 : 0));
    }

    /// <summary>
    ///     Creates a copy of the region x-mirrored within a unit-wide frame
    /// </summary>
    /// <returns>Mirrored region</returns>
    public FocusRegion MirrorHorizontal()
    {
        // Edges swap so X0 stays left of X1, e.g. 0.1..0.3 becomes 0.7..0.9; Y and OverflowTop are
        // kept.
        return this with
        {
            X0 = 1f - X1,
            X1 = 1f - X0
        };
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Invariant formatting keeps a dot decimal separator whatever the current culture.
        return FormattableString.Invariant($"{Source} {X0:0.###},{Y0:0.###}-{X1:0.###},{Y1:0.###}{(OverflowTop ? " top" : string.Empty)}");
    }
}
