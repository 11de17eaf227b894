namespace JsdEditor
{
    /// <summary>
    /// Кадр STI. Pixels holds one byte per pixel for indexed images and two for 16-bit RGB;
    /// Transparent marks the ETRLE transparent runs. Encoded keeps the ETRLE bytes as read, so an
    /// unchanged frame is written back as it was.
    /// </summary>
    public sealed class StiFrame
    {
        public short X, Y;
        public int Width, Height;
        public byte[] Encoded, Pixels, Transparent;
        /// <summary>The frame's 16-byte aux record, or null when the file has none.</summary>
        public byte[] Aux;
        public bool Changed;

        public StiFrame Clone()
        {
            StiFrame copy = (StiFrame)MemberwiseClone();
            copy.Encoded = Copy(Encoded); copy.Pixels = Copy(Pixels); copy.Transparent = Copy(Transparent); copy.Aux = Copy(Aux);
            return copy;
        }

        static byte[] Copy(byte[] b) { return b == null ? null : (byte[])b.Clone(); }
    }

    /// <summary>Группа кадров одного направления анимации.</summary>
    public sealed class AnimationGroup
    {
        public int Start, Count;
        /// <summary>True when the group comes from a header in the aux records, not the fallback split.</summary>
        public bool Explicit;
    }
}
