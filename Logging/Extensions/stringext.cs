namespace Logging.Extensions
{
    /// <summary>
    /// Extension for logging values that may be null.
    /// </summary>
    public static class stringext
    {
        //When the object is null, this gets empty string instead.
        public static string LogAsString<T>(this T obj)
        {
            return obj == null ? string.Empty : obj.ToString();
        }
    }
}
