// Stand-in for Xamarin.Mac (CoreGraphics): plain geometry values.
namespace CoreGraphics
{
    public struct CGRect
    {
        public CGRect( double x, double y, double width, double height )
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Internal here; CoreGraphics makes X and Y public.
        /// </summary>
        internal double X { get; }
        internal double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct CGSize
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
