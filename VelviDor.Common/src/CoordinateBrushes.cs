/*
 * Brushes for coordinate labels. Active backgrounds fade from light lilac to a solid dark band
 * held between 35% and 65% and back to lilac. PassiveBackground matches the gradient's end colour.
 */
using System.Windows;
using System.Windows.Media;

namespace VelviDor.Common {

    public static class CoordinateBrushes {

        public static readonly Brush ActiveFont = Brushes.WhiteSmoke;
        public static readonly Brush PassiveFont = Brushes.Black;
        public static readonly Brush PassiveBackground = new SolidColorBrush(Color.FromRgb(191, 178, 255));

        /// <summary>
        /// Shared by both active brushes and declared before them, because a later static
        /// initializer would still be null when they are built.
        /// </summary>
        private static readonly GradientStopCollection CoordinatesGradientBasis = new GradientStopCollection {
            new GradientStop(Color.FromRgb(191, 178, 255), 0),
            new GradientStop(Color.FromRgb(115, 89, 255), 0.35),
            new GradientStop(Color.FromRgb(115, 89, 255), 0.65),
            new GradientStop(Color.FromRgb(191, 178, 255), 1)
        };

        public static readonly Brush ActiveHorizontalBackground = new LinearGradientBrush(CoordinatesGradientBasis) {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };

        /// <summary>
        /// Same stops as the horizontal brush but running top to bottom.
        /// </summary>
        public static readonly Brush ActiveVerticalBackground = new LinearGradientBrush(CoordinatesGradientBasis) {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1)
        };
    }
}
