namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Range tests on integers.
    /// </summary>
    public static class IntExtension
    {
        /// <summary>
        /// True when value lies strictly between low and high (both ends excluded).
        /// </summary>
        public static bool Between(this int value, int low, int high)
        {
            return low < value && value < high;
        }
    }
}
