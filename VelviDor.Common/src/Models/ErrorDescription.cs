/*
 * Holds the fields of one logged error, which Log fills either from an exception or from a plain
 * message.
 */
using System;

namespace VelviDor.Common.Models
{
    /// <summary>One logged error, as kept in Errors.db.</summary>
    public class ErrorDescription
    {
        /// <summary>
        /// For a plain message, the stack starts at the method that called LogError.
        /// </summary>
        public string CallStack { get; set; }
        public string ErrorComment { get; set; }
        public string ErrorMessage { get; set; }
        public string FunctionName { get; set; }
        public string InnerExceptionMessage { get; set; }
        public DateTime Occurred { get; set; }
    }
}
