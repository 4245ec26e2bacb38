/*
 * Expands a compact tariff formula string into an ordered list of tariff steps, each with a begin
 * value, a price and up to three limit values. The constructor first splits the string into
 * labelled segments and expands range labels into one entry per integer. It then walks those
 * entries in order, substitutes placeholders with numbers and evaluates them with mXparser.
 * Placeholder values come from the constructor arguments and from the step built just before.
 * Results are appended to Vals, so each step can build on its predecessor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using XL.Base.Money;
using XL.Base.Utils;

namespace MELVANOR.Common.Tarifs
{
    public class TarifFormula
    {
        /// <summary>
        /// Создает вычисляемую формулу
        /// При тарификации выполняется последовательное выполнение операция согласно формуле.
        /// Формула для расчета расстояния 0 км:1950,2310:BP+(CD-BD[HP1])*1,3*BP/100,11-20:BP+(CD-BD[HP2])*1,05*BP/100
        /// 0 - индекс => рассточронние
        /// 1950 - BP - базовая сумма(0 км) => 0
        /// 2310 - BL - базовая сумма (цены достяуного ключа => Расстояние по ключу (HP - индекс ключа)
        /// BP+(CD-BD[HP1])*1,3*BP/100 - расчет расстояния до 10 км
        /// </summary>
        /// <param name="formula">Формула для вычисления (0 км:1950,2310:BP+(CD-BD[HP1])*1,3*BP/100,11-20:BP+(CD-BD[HP2])*1,05*BP/100)</param>
        public TarifFormula(string formula, double basePriceValue, double baseLimitValue, double upperLimitValue, double upperLimitValue2, RoundTypes roundType)
        {
            Vals = new List<TarifValue> ();

            // Seed step at begin value 1; its numbers feed the BP and BL placeholders and the
            // starting CP and CL values, and it is itself stored only when the first parsed step
            // begins above 1.
            TarifValue baseValues = new TarifValue() { BeginValue = 1, Summ = basePriceValue, OverValue = baseLimitValue, UpperOverValue = upperLimitValue, UpperOverValue2 = upperLimitValue2 };

            List<string> newArr = new List<string>();
            // Splits only at commas followed by a segment label such as "11-20:" or "0 км:", so
            // decimal commas inside expressions stay intact: in "1,3*BP/100,11-20:..." the comma
            // in "1,3" is kept because "3*BP/100" is not followed by a colon before the next digit
            // run; segments of length zero are discarded.
            string[] formulas = Regex.Split(formula, @",(?=\s*\d+(?:\s*-\s*\d+)?[^,:\d\-]*:)").Where(s => s.Length > 0).ToArray();
            foreach (var item in formulas)
            {
                string[] variable = item.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);
                // A segment without at least a label and one expression is dropped.
                if (variable.Length > 1)
                {
                    // A range label "a-b" becomes b-a+1 entries "a:rest" ... "b:rest"; e.g.
                    // "11-13:X" yields "11:X", "12:X", "13:X".
                    if (variable[0].Contains("-"))
                    {
                        string[] indexs = variable[0].Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (indexs.Length == 2)
                        {
                            var startIndex = CommonTools.GetInt(indexs[0], 0);
                            var endIndex = CommonTools.GetInt(indexs[1], 0);
                            // Ranges with an unparsable or non-positive bound, or with more than
                            // two parts, produce no entries at all.
                            if (startIndex > 0 && endIndex > 0)
                            {
                                for (int i = startIndex; i <= endIndex; i++)
                                {
                                    string replacedVariable = i.ToString();
                                    for (int j = 1; j < variable.Length; j++)
                                    {
                                        replacedVariable += ":" + variable[j];
                                    }
                                    newArr.Add(replacedVariable);
                                }
                            }
                        }
                    }
                    else
                    {
                        newArr.Add(item);
                    }
                }
            }
            string[] newFormulas = newArr.ToArray();

            // BP and BL are read from prevSumm and prevOverLimitValue, which are never reassigned,
            // so they always resolve to the base price and base limit; CP and CL follow the most
            // recently added step.
            double prevSumm = baseValues.Summ;
            double curSumm = baseValues.Summ;
            double prevOverLimitValue = baseValues.OverValue;
            double curOverLimitValue = baseValues.OverValue;
            double curUpperOverLimitValue = baseValues.UpperOverValue;
            double prevUpperOverLimitValue = baseValues.UpperOverValue;
            double curUpperOverLimitValue2 = baseValues.UpperOverValue2;
            double prevUpperOverLimitValue2 = baseValues.UpperOverValue2;
            double prevBeginValue = 0;
            foreach (var item in newFormulas)
            {
                string[] variable = item.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (variable.Length > 1)
                {
                    TarifValue value = new TarifValue();
                    // CD is bound to this value for the current step and PD to the previous step's
                    // begin value, or 0 for the first.
                    value.BeginValue = CommonTools.GetInt(variable[0], false);

                    // The base step is inserted only before the first parsed step, and only when
                    // that step does not itself start at 1.
                    if (Vals.Count == 0 && value.BeginValue > 1)
                    {
                        Vals.Add(baseValues);
                    }

                    // Placeholders are replaced textually, then every comma becomes a dot for
                    // mXparser; this also converts culture-formatted decimals produced by
                    // ToString. Example: base 100, previous step 110, "CP+10" evaluates to 120.
                    var expr = new org.mariuszgromada.math.mxparser.Expression(variable[1].Replace("BP", prevSumm.ToString()).Replace("CP", curSumm.ToString()).Replace("CD", value.BeginValue.ToString()).Replace("PD", prevBeginValue.ToString()).Replace(",", "."));
                    value.Summ = expr.calculate();

                    // Rounding truncates to a whole number first, then applies CustomRound, e.g.
                    // 2534.7 is cut to 2534 before rounding.
                    if (roundType > 0)
                    {
                        var k = (long)value.Summ;
                        k = CommonTools.CustomRound(roundType, k);
                        value.Summ = k;
                    }


                    // The optional third part is one limit expression evaluated up to three times,
                    // each with BL and CL bound to a different limit chain; without it the limits
                    // keep whatever a new TarifValue holds.
                    if (variable.Length > 2)
                    {
                        expr = new org.mariuszgromada.math.mxparser.Expression(variable[2].Replace("BL", prevOverLimitValue.ToString()).Replace("CL", curOverLimitValue.ToString()).Replace("CD", value.BeginValue.ToString()).Replace("PD", prevBeginValue.ToString()).Replace(",", "."));
                        value.OverValue = expr.calculate();
                        // The upper limit chains are computed only when the constructor's
                        // corresponding upper limit is positive; otherwise they are set to 0 for
                        // every step.
                        if (prevUpperOverLimitValue > 0)
                        {
                            expr = new org.mariuszgromada.math.mxparser.Expression(variable[2].Replace("BL", prevUpperOverLimitValue.ToString()).Replace("CL", curUpperOverLimitValue.ToString()).Replace("CD", value.BeginValue.ToString()).Replace("PD", prevBeginValue.ToString()).Replace(",", "."));
                            value.UpperOverValue = expr.calculate();
                        }
                        else
                        {
                            value.UpperOverValue = 0;
                        }
                        if (prevUpperOverLimitValue2 > 0)
                        {
                            expr = new org.mariuszgromada.math.mxparser.Expression(variable[2].Replace("BL", prevUpperOverLimitValue2.ToString()).Replace("CL", curUpperOverLimitValue2.ToString()).Replace("CD", value.BeginValue.ToString()).Replace("PD", prevBeginValue.ToString()).Replace(",", "."));
                            value.UpperOverValue2 = expr.calculate();
                        }
                        else
                        {
                            value.UpperOverValue2 = 0;
                        }
                    }


                    Vals.Add(value);

                    // These become CP, CL and PD for the next entry, so steps are order-dependent;
                    // e.g. "1-3:CP+10" with base 100 gives 110, 120, 130.
                    curSumm = value.Summ;
                    curOverLimitValue = value.OverValue;
                    curUpperOverLimitValue = value.UpperOverValue;
                    curUpperOverLimitValue2 = value.UpperOverValue2;
                    prevBeginValue = value.BeginValue;
                }
            }            
        }

        /// <summary>
        /// Коллекция тарифов
        /// </summary>
        public List<TarifValue> Vals { get; private set; }
    }
}
