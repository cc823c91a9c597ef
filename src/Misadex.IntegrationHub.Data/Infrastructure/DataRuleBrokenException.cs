/*
 * An exception for broken data rules that mirrors Exception's constructors and adds one that
 * appends error lines to the message.
 */
using System;
using System.Collections.Generic;

namespace Misadex.IntegrationHub.Data.Infrastructure
{
    public class DataRuleBrokenException : Exception
    {
        public DataRuleBrokenException()
        {
        }

        public DataRuleBrokenException(string message)
            : base(message)
        {
        }

        public DataRuleBrokenException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Joins message and errors with newlines: "Bad" with ["A","B"] gives "Bad\nA\nB", and an
        /// empty list leaves "Bad\n".
        /// </summary>
        public DataRuleBrokenException(string message, IEnumerable<string> errors)
            : base(message + "\n" + string.Join("\n", errors))
        {
        }
    }
}
