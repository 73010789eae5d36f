using System;
using System.Globalization;

namespace Perimetro.Core
{
    /// <summary>
    /// Numérico de precisión extendida (mantisa × 10^exponent) para sobrevivir a la
    /// masa del Núcleo en prestigios tardíos sin llegar a Infinity.
    /// La mantisa en double da ~15–16 cifras significativas; el exponente, rango Int32.
    /// </summary>
    [Serializable]
    public struct BigNumber : IComparable<BigNumber>, IEquatable<BigNumber>
    {
        /// <summary>
        /// default leaves mantissa and exponent at 0, which is already the normalized form of zero,
        /// so Zero needs no constructor call.
        /// </summary>
        public static readonly BigNumber Zero = default;
        public static readonly BigNumber One = new(1);

        [UnityEngine.SerializeField] private double mantissa;
        [UnityEngine.SerializeField] private int exponent;

        // Diferencia de exponente a partir de la cual la suma es un no-op práctico.
        private const int AddCutoff = 16;

        /// <summary>
        /// Any double becomes a normalized value. NaN and both infinities become Zero.
        /// </summary>
        public BigNumber(double value)
        {
            mantissa = value;
            exponent = 0;
            Normalize();
        }

        private BigNumber(double m, int e)
        {
            mantissa = m;
            exponent = e;
            Normalize();
        }

        public bool IsZero => mantissa == 0d;
        public double Mantissa => mantissa;
        public int Exponent => exponent;

        /// <summary>
        /// Keeps 1 &lt;= |mantissa| &lt; 10, or mantissa and exponent both 0. Equality, CompareTo
        /// and the exponent shortcuts in + all rely on this form. Example: 12345 gives shift 4, so
        /// 1.2345 × 10^4.
        /// </summary>
        private void Normalize()
        {
            // NaN and infinities raise no error here. They collapse silently to zero.
            if (mantissa == 0d || double.IsNaN(mantissa) || double.IsInfinity(mantissa))
            {
                mantissa = 0d;
                exponent = 0;
                return;
            }
            int shift = (int)Math.Floor(Math.Log10(Math.Abs(mantissa)));
            if (shift != 0)
            {
                mantissa /= Math.Pow(10d, shift);
                exponent += shift;
            }
            // Log10 can land one off near a power of ten. A mantissa just under 1000 may give
            // shift 3 and leave 0.999…, so one more ×10 or ÷10 step corrects it.
            double abs = Math.Abs(mantissa);
            if (abs >= 10d) { mantissa /= 10d; exponent += 1; }
            else if (abs < 1d) { mantissa *= 10d; exponent -= 1; }
        }

        public static BigNumber operator -(BigNumber a)
            => new(-a.mantissa, a.exponent);

        /// <summary>
        /// Aligns b to a's exponent. Example: 1.5e5 + 2e3 has diff 2, so 1.5 + 2 × 10^-2 = 1.52,
        /// giving 1.52e5.
        /// </summary>
        public static BigNumber operator +(BigNumber a, BigNumber b)
        {
            if (a.mantissa == 0d) return b;
            if (b.mantissa == 0d) return a;
            int diff = a.exponent - b.exponent;
            // At a 16-digit gap the smaller term falls below what the double mantissa can hold, so
            // the larger operand is returned unchanged.
            if (diff >= AddCutoff) return a;
            if (diff <= -AddCutoff) return b;
            return new(a.mantissa + b.mantissa * Math.Pow(10d, -diff), a.exponent);
        }

        public static BigNumber operator -(BigNumber a, BigNumber b) => a + (-b);

        public static BigNumber operator *(BigNumber a, BigNumber b)
            => new(a.mantissa * b.mantissa, a.exponent + b.exponent);

        public static BigNumber operator /(BigNumber a, BigNumber b)
        {
            if (b.mantissa == 0d) throw new DivideByZeroException();
            return new(a.mantissa / b.mantissa, a.exponent - b.exponent);
        }

        public static BigNumber Pow(BigNumber value, double p)
        {
            if (value.mantissa < 0d)
                throw new ArgumentException("Pow no admite base negativa.");
            // Identidad exacta antes del caso trivial: cualquier nº ^0 es 1,
            // incluido el cero (0^0 = 1 por convención).
            if (p == 0d) return One;
            if (value.mantissa == 0d) return Zero;
            // log10(value^p) = p·(log10(m)+e); separar parte entera y decimal.
            double lg = (Math.Log10(value.mantissa) + value.exponent) * p;
            // Floor, not truncation, keeps the fraction in [0,1) when lg is negative. Example: 2e3
            // ^ 2 gives lg 6.60206, e 6 and m 4, so 4e6. 2e3 ^ -1 gives lg -3.30103, e -4 and m 5,
            // so 5e-4.
            double e = Math.Floor(lg);
            double m = Math.Pow(10d, lg - e);
            return new(m, (int)e);
        }

        public static double Log10(BigNumber value)
        {
            if (value.mantissa <= 0d)
                throw new ArgumentException("Log10 requiere un valor positivo.");
            return Math.Log10(value.mantissa) + value.exponent;
        }

        public static BigNumber Max(BigNumber a, BigNumber b) => a >= b ? a : b;
        public static BigNumber Min(BigNumber a, BigNumber b) => a <= b ? a : b;

        public static implicit operator BigNumber(double value) => new(value);
        public static implicit operator BigNumber(int value) => new(value);

        /// <summary>
        /// Past 10^308 a double cannot hold the value, so it saturates to an infinity of the
        /// mantissa's sign. Below 10^-323 it becomes 0.
        /// </summary>
        public double ToDouble()
        {
            if (exponent > 308) return mantissa > 0 ? double.PositiveInfinity : double.NegativeInfinity;
            if (exponent < -323) return 0d;
            return mantissa * Math.Pow(10d, exponent);
        }

        public static explicit operator double(BigNumber value) => value.ToDouble();

        /// <summary>
        /// The sign decides first. With equal signs the exponent decides, flipped for negatives
        /// because -5e3 is smaller than -5e2. The mantissa breaks ties only at equal exponents.
        /// </summary>
        public int CompareTo(BigNumber o)
        {
            int signA = Math.Sign(mantissa), signB = Math.Sign(o.mantissa);
            if (signA != signB) return signA.CompareTo(signB);
            if (signA == 0) return 0;
            if (exponent != o.exponent) return exponent.CompareTo(o.exponent) * signA;
            return mantissa.CompareTo(o.mantissa);
        }

        /// <summary>
        /// Exact comparison of the normalized pair, with no tolerance. CompareTo returns 0 in the
        /// same cases.
        /// </summary>
        public bool Equals(BigNumber o) => mantissa == o.mantissa && exponent == o.exponent;
        public override bool Equals(object obj) => obj is BigNumber b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(mantissa, exponent);

        // Operadores de comparación completos.
        public static bool operator ==(BigNumber a, BigNumber b) => a.Equals(b);
        public static bool operator !=(BigNumber a, BigNumber b) => !a.Equals(b);
        public static bool operator <(BigNumber a, BigNumber b) => a.CompareTo(b) < 0;
        public static bool operator >(BigNumber a, BigNumber b) => a.CompareTo(b) > 0;
        public static bool operator <=(BigNumber a, BigNumber b) => a.CompareTo(b) <= 0;
        public static bool operator >=(BigNumber a, BigNumber b) => a.CompareTo(b) >= 0;

        /// <summary>
        /// The index is exponent / 3, so suffixes reach exponent 35 ("Dc"). From 10^36 on, ToString
        /// switches to scientific notation.
        /// </summary>
        private static readonly string[] Suffixes = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc" };
        // Invariante SIEMPRE: el formato genera "e5" y separador decimal fijo, y en
        // configuraciones regionales la cultura actual lo rompería.
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public override string ToString() => ToString(2);

        /// <summary>
        /// Techo, con una tolerancia de 1e-9 para que un entero apenas rebasado por
        /// error de coma flotante no suba una unidad. Fuera del rango de precisión se
        /// deja intacto (es redondeo, no contabilidad).
        /// </summary>
        public BigNumber Ceil()
            => exponent < 15 && mantissa != 0d ? new BigNumber(Math.Ceiling(ToDouble() - 1e-9)) : this;

        /// <summary>Suelo, con la misma tolerancia en sentido inverso.</summary>
        public BigNumber Floor()
            => exponent < 15 && mantissa != 0d ? new BigNumber(Math.Floor(ToDouble() + 1e-9)) : this;

        /// <summary>
        /// Lo que muestran los marcadores y paneles: un redondeo habitual, de modo que
        /// "2.999,9999999999" se lee como "3.000".
        /// </summary>
        public string ToRoundedString()
        {
            // Negative values also display as "0".
            if (mantissa <= 0d) return "0";
            // Below 10^7 the full integer is shown. From ten million up, the compact form with no
            // decimals is used.
            if (exponent < 7)
                return Math.Round(ToDouble(), MidpointRounding.AwayFromZero).ToString("0", Inv);
            return ToString(0);
        }

        /// <summary>
        /// Lo que cuelga dentro de una región (los residuos): siempre hacia arriba,
        /// de modo que un residuo de 180.938,5 se lee como "180.939".
        /// </summary>
        public string ToWholeString()
        {
            if (mantissa <= 0d) return "0";
            if (exponent < 7)
                return Math.Ceiling(ToDouble() - 1e-9).ToString("0", Inv);
            return ToString(0);
        }

        /// <summary>Formato compacto: hasta 999, sufijos K/M/B/...; a partir de ahí notación científica.</summary>
        public string ToString(int decimals)
        {
            if (mantissa == 0d) return "0";
            string sign = mantissa < 0 ? "-" : "";
            double m = Math.Abs(mantissa);

            // Below 1000 the value is printed directly. Allowed decimals shrink as the magnitude
            // grows (0.##, 0.#, then none), and the decimals argument does not apply here.
            if (exponent < 3)
            {
                double v = m * Math.Pow(10, exponent);
                string fmt = exponent <= 0 ? "0.##" : exponent == 1 ? "0.#" : "0";
                return sign + v.ToString(fmt, Inv);
            }

            // Example: 1.2345e7 gives group 2 and scaled 12.345, which rounds to 12.35, so
            // "12.35M".
            int group = exponent / 3;
            double scaled = m * Math.Pow(10, exponent % 3);
            scaled = Math.Round(scaled, decimals);
            // Rounding can carry into the next group. 9.99996e5 scales to 999.996, rounds to 1000
            // and prints "1M" rather than "1000K".
            if (scaled >= 1000) { scaled /= 1000; group++; }

            if (group < Suffixes.Length)
                return sign + scaled.ToString("0." + new string('#', decimals), Inv) + Suffixes[group];

            // The same carry applies to the scientific form. A mantissa of 9.999 with two decimals
            // rounds to 10, so it prints 1 with the exponent raised by one.
            double mant = Math.Round(m, decimals);
            int e = exponent;
            if (mant >= 10) { mant /= 10; e++; }
            return sign + mant.ToString("0." + new string('#', decimals), Inv) + "e" + e.ToString(Inv);
        }
    }
}
