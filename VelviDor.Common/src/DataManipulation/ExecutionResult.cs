using System;
using VelviDor.Common.Properties;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>Contains the result of process execution</summary>
    public struct ExecutionResult : IEquatable<ExecutionResult>
    {
        #region Public Properties

        /// <summary>Gets or sets the output of execution</summary>
        public string Output { get; set; }

        /// <summary>Gets or sets the execution exit code</summary>
        public int ExitCode { get; set; }

        /// <summary>Gets or sets the kill status of process</summary>
        public bool IsProcessKilled { get; set; }

        /// <summary>Gets or sets the process Id</summary>
        /// <remarks>Used if IsProcessKilled</remarks>
        public int ProcessId { get; set; }

        #endregion

        #region ExecutionResult Members

        /// <summary>Determines whether the specified System.ValueType objects are equal.</summary>
        /// <param name="other">Another value type to compare with</param>        
        public bool Equals(ExecutionResult other)
        {
            // Every field takes part, so two results with the same exit code but different output
            // or process id are not equal.
            return string.Equals(Output, other.Output) && ExitCode == other.ExitCode &&
                   IsProcessKilled.Equals(other.IsProcessKilled) && ProcessId == other.ProcessId;
        }

        #endregion

        #region Method Overriding

        /// <summary>Determines whether the specified System.Object is equal to the current System.Object.</summary>
        /// <param name="obj">The System.Object to compare with the current System.Object.</param>
        public override bool Equals(object obj)
        {
            // A null object or a boxed value of another type is never equal.
            if (ReferenceEquals(null, obj)) return false;
            return obj is ExecutionResult && Equals((ExecutionResult) obj);
        }

        /// <summary>Serves as a hash function for a particular type. 
        ///     System.Object.GetHashCode()</summary>        
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap around on overflow instead of throwing.
            unchecked
            {
                // A null Output hashes as 0, which matches Equals treating two null outputs as
                // equal.
                int hashCode = (Output != null ? Output.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ ExitCode;
                hashCode = (hashCode*397) ^ IsProcessKilled.GetHashCode();
                hashCode = (hashCode*397) ^ ProcessId;
                return hashCode;
            }
        }

        #endregion

        #region Operator Overloads

        /// <summary>Determines whether the specified System.Object are equal.</summary>
        /// <param name="left">The left value type to compare with</param>
        /// <param name="right">The right value type to compare with</param>        
        public static bool operator ==(ExecutionResult left, ExecutionResult right)
        {
            // Value semantics: == compares fields, not identity.
            return left.Equals(right);
        }

        /// <summary>Determines whether the specified System.Object are not equal.</summary>
        /// <param name="left">The left value type to compare with</param>
        /// <param name="right">The right value type to compare with</param>        
        public static bool operator !=(ExecutionResult left, ExecutionResult right)
        {
            return !left.Equals(right);
        }

        #endregion
    }
}
