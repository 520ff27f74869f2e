namespace Zenmevo.Webfeel.IO
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Shorthand for string.Format with this string as the format.
        /// </summary>
        public static string With(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
