using System;
using System.Globalization;

namespace VelviDor.Common.DataManipulation
{


    /// <summary>
    /// A well's state as carried by CellEventArgs.
    /// </summary>
    public enum CellState
    {
        NoData,
        IdentificationStarted,
        EmptyPosition,
        Editable,
        AnalysisError,
        CalibratorOk,
        DeviceProcessed,
        R,
        ZerolineSpectrum,
        WhiteSpectrum,
        CompleteRed,
        CompleteYellow,
        CompleteGreen,
        Calibrated,
        Identification,
        Resistance
    }


    /// <summary>Specifies the event class for all events including information about cell position.</summary>
    public sealed class CellEventArgs : EventArgs
    {
        /// <summary>
        /// PlateCellState stays at its default, NoData, when this constructor is used.
        /// </summary>
        public CellEventArgs(int row, int column)
        {
            PlateRow = row;
            PlateColumn = column;
        }

        public CellEventArgs(int row, int column, CellState state) : this(row, column)
        {
            PlateCellState = state;
        }

        /// <summary>
        /// Chains through the (row, column, state) constructor, so position and state are set
        /// before the calibrator flag and sample name.
        /// </summary>
        public CellEventArgs(int row, int column, CellState state, bool isCalibrator, string sample) 
            : this(row, column, state)
        {
            IsCalibrator = isCalibrator;
            Sample = sample;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets flag that shows we are in calibration well
        /// </summary>
        public bool IsCalibrator { get; private set; }

        public string Sample { get; private set; }

        public CellState PlateCellState { get; set; }

        /// <summary>Returns the row position of cell on the plate where event occured</summary>
        public int PlateRow { get; private set; }

        /// <summary>Returns the column position of cell on the plate where event occured</summary>
        public int PlateColumn { get; private set; }

        /// <summary>
        /// Returns well name on the plate where event occured
        /// </summary>
        public string WellName
        {
            get
            {
                // Columns 1 to 9 are zero-padded to two digits and 10 and up are printed as is, so
                // column 7 gives "07" and column 12 gives "12". Column 0 gives "0".
                string colString = PlateColumn == 0 ? "0" : PlateColumn > 9 ? PlateColumn.ToString(CultureInfo.InvariantCulture) : "0" + PlateColumn;
                // Row 1 maps to 'A' and row 2 to 'B', and row 0 gives '0'. For example, row 2 and
                // column 7 give "B07". Rows above 26 run past 'Z' into other characters.
                var rowChar = (char)(PlateRow == 0 ? '0' : 'A' + PlateRow - 1);
                return rowChar + colString;
            }
        }

        #endregion
    }
}
