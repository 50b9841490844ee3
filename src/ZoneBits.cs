namespace FarLands
{
    /// <summary>
    /// Which zone shapes draw at which layer: <see cref="All"/> draws everywhere,
    /// <see cref="None"/> nowhere, any other bits only at the distant layer.
    /// </summary>
    public static class ZoneBits
    {
        public const byte None = 0;
        public const byte Distant = 128; // Bit 7
        /// <summary>
        /// All is not the union of the other bits: 128 alone draws only when distant, while 255
        /// draws at both layers.
        /// </summary>
        public const byte All = 255;

        /// <summary>Whether a zone shape with these bits draws at the given layer.</summary>
        public static bool Stands(byte zone, bool distant) =>
            zone == All || (distant && zone != None);
    }
}
