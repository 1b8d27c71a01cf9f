using System;
using System.IO;
using System.Threading;

namespace VelviDor.Common.DataManipulation
{
    public enum AlgorithmResult
    {
        Ok = 0,
        Failed = 1
    }

    public class AlgoFinishedEventArgs : EventArgs
    {
        public AlgorithmResult AlgorithmResult { get; set; }
    }

    /// <summary>
    /// Reports that a calibration or identification run finished. The local calculation has
    /// written the output files by then; the event is raised on a worker thread.
    /// </summary>
    public class AlgoSpectrum
    {
        public event EventHandler<AlgoFinishedEventArgs> AlgoFinishedEvent;

        public void RunAlgoCalibrate(string inputFile)
        {
            Finish(File.Exists(Path.Combine(RInitParams.TempBSDir, RInitParams.BisCalibratorOutput)));
        }

        public void RunAlgoSpectrum(string outputDir, string inputFile)
        {
            Finish(File.Exists(Path.Combine(outputDir, RInitParams.BisOutScore)));
        }

        private void Finish(bool outputWritten)
        {
            var args = new AlgoFinishedEventArgs
            {
                AlgorithmResult = outputWritten ? AlgorithmResult.Ok : AlgorithmResult.Failed
            };
            ThreadPool.QueueUserWorkItem(state =>
            {
                var handler = AlgoFinishedEvent;
                if (handler != null)
                {
                    handler(this, args);
                }
            });
        }
    }
}
