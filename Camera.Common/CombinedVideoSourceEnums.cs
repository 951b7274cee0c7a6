namespace Camera.Common
{
    public enum CombinedVideoSourceType
    {
        /// <summary>
        /// Four sources in a 2x2 grid.
        /// </summary>
        Wall2X2 = 0,
        /// <summary>
        /// Two sources on top, one below spanning the full width.
        /// </summary>
        Wall2X1,
        /// <summary>
        /// Two sources, one above the other.
        /// </summary>
        Wall1X1,
        /// <summary>
        /// Two sources side by side.
        /// </summary>
        Wall1X1V,
        /// <summary>
        /// A small picture over a full-size one.
        /// </summary>
        PicInPic,
    }

    public enum CombinedVideoSourceDivider
    {
        /// <summary>
        /// Transparent is 0, the default: tiles keep a gap between them.
        /// </summary>
        Transparent = 0,
        /// <summary>
        /// Tiles sit edge to edge.
        /// </summary>
        VerticalDivider,
    }

    public enum CombinedVideoSourcePicPosition
    {
        TopLeft = 0,
        TopRight,
        BottomLeft,
        BottomRight,
    }
}
