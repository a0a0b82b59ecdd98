using System.Drawing;
using System.Text.RegularExpressions;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// Rectangles from text.
    /// </summary>
    public static class RectangleHelper
    {
        /// <summary>
        /// The rectangle written as its four integers X, Y, Width, Height in that order, with any
        /// separators: "10,20,640,480" or Rectangle.ToString()'s "{X=10,Y=20,Width=640,Height=480}".
        /// Rectangle.Empty when the text does not hold exactly four integers.
        /// </summary>
        public static Rectangle RectangleFromString(string text)
        {
            MatchCollection numbers = Regex.Matches(text ?? "", @"-?\d+");
            int[] v = new int[4];
            if (numbers.Count != 4)
            {
                return Rectangle.Empty;
            }
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(numbers[i].Value, out v[i]))
                {
                    return Rectangle.Empty;
                }
            }
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }
    }
}
