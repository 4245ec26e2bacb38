// Plain stand-in of the absent car-rental server platform: mXparser's Expression, the tariff formulas' evaluator.
// The arithmetic is handed on to NCalc (NCalcSync package).
using System.Globalization;

namespace org.mariuszgromada.math.mxparser
{
    public class Expression
    {
        private readonly string _text;
        public Expression(string text) { _text = text ?? ""; }

        // The value of the expression; NaN when it cannot be read, as mXparser gives.
        public double calculate()
        {
            // Syntax is NCalc's, not mXparser's.
            try { return Convert.ToDouble(new NCalc.Expression(_text).Evaluate(), CultureInfo.InvariantCulture); }
            catch (Exception) { return double.NaN; }
        }
    }
}
