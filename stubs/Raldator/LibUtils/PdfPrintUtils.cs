// Stand-in for the maker's Raldator.LibUtils print settings: the text extraction's space-width divisor.
using System.Configuration;
using System.Globalization;

namespace Raldator.LibUtils
{
    public static class PdfPrintUtils
    {
        /// <summary> A gap wider than a letter's width divided by this is read as a space. </summary>
        public static double SpaceWidthDivisor { get; private set; } = 4.0;

        public static void LoadCustomExtractionStrategySpaceWidthDivisor()
        {
            double d;
            if (double.TryParse(ConfigurationManager.AppSettings["CustomExtractionStrategySpaceWidthDivisor"], NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0)
                SpaceWidthDivisor = d;
        }
    }
}
