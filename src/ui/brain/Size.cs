namespace ui.brain
{
    /// <summary>
    /// A window size in points.
    /// </summary>
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }
}
