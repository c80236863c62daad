namespace Core.Deployables
{
    /// <summary>
    /// Describes the dimensions of a sign texture.
    /// </summary>
    public class SignSize
    {
        public int Width;
        public int Height;
        public int ImageWidth;
        public int ImageHeight;

        /// <summary>
        /// The image size starts equal to the sign size. The separate fields let it be changed
        /// independently later.
        /// </summary>
        public SignSize(int width, int height)
        {
            Width = width;
            Height = height;
            ImageWidth = width;
            ImageHeight = height;
        }
    }
}
