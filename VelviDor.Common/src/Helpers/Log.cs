using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VelviDor.Common.Models;
using VelviDor.Common.Windows;

namespace VelviDor.Common.Helpers
{
    /// <summary>
    /// Writes errors to Errors.db (DB.Errors lists them) and, when debug output is on, to the
    /// debug console.
    /// </summary>
    public static class Log
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(Exception exception)
        {
            Write(FromException(exception, string.Empty));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(string message)
        {
            Write(FromMessage(message, string.Empty));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(Exception exception, string comment)
        {
            Write(FromException(exception, comment));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(string message, string comment)
        {
            Write(FromMessage(message, comment));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ErrorDescription FromException(Exception exception, string comment)
        {
            return new ErrorDescription
            {
                ErrorMessage = exception.Message,
                CallStack = exception.StackTrace,
                ErrorComment = comment,
                FunctionName = exception.TargetSite != null
                    ? exception.TargetSite.DeclaringType + "." + exception.TargetSite.Name
                    : CallerName(),
                InnerExceptionMessage = exception.InnerException != null ? exception.InnerException.Message : string.Empty,
                Occurred = DateTime.Now
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ErrorDescription FromMessage(string message, string comment)
        {
            return new ErrorDescription
            {
                ErrorMessage = message,
                CallStack = new StackTrace(2, false).ToString(),
                ErrorComment = comment,
                FunctionName = CallerName(),
                InnerExceptionMessage = string.Empty,
                Occurred = DateTime.Now
            };
        }

        /// <summary>The method that called LogError: three frames above this one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CallerName()
        {
            var method = new StackFrame(3, false).GetMethod();
            return method == null ? string.Empty : method.DeclaringType + "." + method.Name;
        }

        private static void Write(ErrorDescription error)
        {
            var text = error.Occurred.ToString("G") + " " + error.FunctionName + ": " + error.ErrorMessage
                       + (string.IsNullOrEmpty(error.ErrorComment) ? string.Empty : " (" + error.ErrorComment + ")");
            try
            {
                DB.WriteErrorToDB(error);
            }
            catch (Exception e)
            {
                // A log that cannot be written must not end the program: the error goes to the trace.
                Trace.WriteLine(text + " [not logged: " + e.Message + "]");
            }

            try
            {
                WriteToDebugConsole(text);
            }
            catch (TypeLoadException)
            {
                // The debug console is a WPF window; where WPF is missing (the library under
                // Mono) there is no console to write to.
            }
        }

        /// <summary>Kept apart so that the WPF types load only when this is called.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteToDebugConsole(string text)
        {
            if (DebugInfoConsole.IsDebugEnabled)
            {
                DebugInfoConsole.Instance.WriteLine(text);
            }
        }
    }
}
