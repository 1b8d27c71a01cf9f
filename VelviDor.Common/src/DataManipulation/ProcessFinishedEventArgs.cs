using System;

namespace VelviDor.Common.DataManipulation
{
    ///<summary>Specifies the event class for process finished event</summary>
    public sealed class ProcessFinishedEventArgs : EventArgs
    {
        /// <summary>Gets or sets the result of process execution</summary>        
        public ExecutionResult ExecResult { get; set; }
    }
}
