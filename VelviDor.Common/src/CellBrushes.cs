/*
 * Shared WPF brushes for colouring plate cells, first by processing status and then by graph type.
 * Each two-colour graph brush is a horizontal linear gradient with both stops at offset 0.5. That
 * gives a hard vertical edge, the first colour filling the left half and the second the right
 * half.
 */
using System.Windows.Media;

namespace VelviDor.Common {

    public static class CellBrushes {

        #region Statuses

        /// <summary>
        /// This must stay above the brushes that use it. Static initializers run in textual order,
        /// and moving it below would give them a default transparent colour.
        /// </summary>
        private static readonly Color BaseGreen = Color.FromRgb(144, 238, 144);

        public static readonly Brush Active = new SolidColorBrush(Color.FromRgb(89, 153, 255));
        public static readonly Brush NotFilled = new SolidColorBrush(Color.FromRgb(230, 230, 230));
        public static readonly Brush Filled = new SolidColorBrush(Color.FromRgb(178, 217, 255));
        public static readonly Brush Calibrator = new SolidColorBrush(Color.FromRgb(255, 178, 51));
        public static readonly Brush NeverProcessed = Brushes.White;
        public static readonly Brush SelectedCell = Brushes.Blue;
        public static readonly Brush DeviceProcessing = Brushes.PowderBlue;
        public static readonly Brush DeviceProcessed = Brushes.DarkSeaGreen;

        #endregion

        #region Graph types

        /// <summary>
        /// Green left half and white right half.
        /// </summary>
        public static readonly Brush R = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop(BaseGreen, 0.5),
            new GradientStop(Colors.White, 0.5)
        }, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));

        /// <summary>
        /// Solid form of the green used on the left half of the split brushes, so the halves match.
        /// </summary>
        public static readonly Brush CompleteGreen = new SolidColorBrush(BaseGreen);

        public static readonly Brush CompleteYellow = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop(BaseGreen, 0.5),
            new GradientStop(Colors.Yellow, 0.5)
        }, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));

        public static readonly Brush CompleteRed = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop(BaseGreen, 0.5),
            new GradientStop(Colors.Red, 0.5)
        }, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));

        /// <summary>
        /// Orange on the left and red on the right, with no green half unlike the other split
        /// brushes.
        /// </summary>
        public static readonly Brush ZerolineSpectrum = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop(Color.FromRgb(255, 165, 0), 0.5),
            new GradientStop(Colors.Red, 0.5)
        }, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));

        public static readonly Brush Failed = Brushes.Red;

        #endregion
    }
}
