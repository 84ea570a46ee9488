using System;
using System.Text;

namespace Core.Models
{
    public static class ResultExtensions
    {
        /// <summary>
        /// The messages of the result's exception and of each inner one, one a line.
        /// </summary>
        public static string FormatErrorString(this Result result)
        {
            var messages = new StringBuilder();
            for (Exception current = result.Exception; current != null; current = current.InnerException)
            {
                messages.AppendLine(current.Message);
            }

            return messages.ToString();
        }
    }
}
