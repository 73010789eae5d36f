using System;
using System.Globalization;
using System.IO;
using Perimetro.Core;
using Xunit;

namespace Perimetro.Tests
{
    /// <summary>
    /// BigNumber: the number every coin, cost and hit point is kept in. Normalised form, arithmetic
    /// across exponents, ordering and the texts the HUD shows.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// The last case is the largest double below 1000. It must stay at exponent 2 with a
        /// mantissa just under 10, not round up to a mantissa of 10, which the range check below
        /// would reject.
        /// </summary>
        [Theory]
        [InlineData(12345d, 1.2345, 4)]
        [InlineData(0.00042, 4.2, -4)]
        [InlineData(-750d, -7.5, 2)]
        [InlineData(1000d, 1d, 3)]
        [InlineData(999.99999999999989, 9.9999999999999989, 2)]
        public void ANumberIsKeptAsAMantissaFromOneToTenAndAPowerOfTen(double value, double mantissa, int exponent)
        {
            var n = new BigNumber(value);
            Assert.Equal(exponent, n.Exponent);
            Assert.Equal(mantissa, n.Mantissa, 12);
            // The upper bound is the largest double under 10, so a mantissa of exactly 10 fails.
            Assert.InRange(Math.Abs(n.Mantissa), 1d, 9.999999999999999);
            // The tolerance is relative to the value: for 12345 it is about 1.2e-8, so a lost
            // power of ten or a wrong mantissa is caught at any scale.
            Assert.Equal(value, n.ToDouble(), Math.Abs(value) * 1e-12);
        }

        [Theory]
        [InlineData(double.NaN)]
        [InlineData(double.PositiveInfinity)]
        public void NotANumberAndInfinityBecomeZero(double value)
        {
            // NaN and positive infinity must compare equal to BigNumber.Zero, not just report a
            // zero mantissa.
            Assert.Equal(BigNumber.Zero, new BigNumber(value));
        }

        /// <summary>
        /// 1.5e5 + 2e3 shifts the smaller term to 0.02 × 10^5. 9 + 1 carries the mantissa to 10,
        /// which must renormalise to 1 × 10^1. 1e5 − 99999 cancels five powers and must renormalise
        /// upward. 2e-3 + 5e2 spans five powers.
        /// </summary>
        [Theory]
        [InlineData(1.5e5, 2e3, 1.52e5)]
        [InlineData(9d, 1d, 10d)]
        [InlineData(1e5, -99999d, 1d)]
        [InlineData(2e-3, 5e2, 500.002)]
        public void SumsAlignTheSmallerExponent(double a, double b, double sum)
        {
            var s = new BigNumber(a) + new BigNumber(b);
            // This tolerance is looser than at construction, since aligning and cancelling can
            // lose low digits.
            Assert.Equal(sum, s.ToDouble(), Math.Abs(sum) * 1e-9);
            Assert.InRange(Math.Abs(s.Mantissa), 1d, 9.999999999999999);
        }

        [Fact]
        public void AValueMinusItselfIsExactlyZero()
        {
            // The product is about 1.23e43. Subtracting it from itself must give the exact zero.
            var x = new BigNumber(1234.5678) * new BigNumber(1e40);
            // The difference must equal BigNumber.Zero under Equals and CompareTo, not only report
            // IsZero.
            var d = x - x;
            Assert.True(d.IsZero);
            Assert.Equal(BigNumber.Zero, d);
            Assert.Equal(0, d.CompareTo(BigNumber.Zero));
        }

        [Fact]
        public void ATermSixteenOrMorePowersSmallerIsLostWhicheverSideItIsOn()
        {
            // 1e20 and 1 differ by twenty powers, past the sixteen the sum keeps. The 1 must
            // vanish as the left or right operand of both + and −, and 1 − big must give exactly
            // the negated value.
            var big = new BigNumber(1e20);
            Assert.Equal(big, big + BigNumber.One);
            Assert.Equal(big, BigNumber.One + big);
            Assert.Equal(big, big - BigNumber.One);
            Assert.Equal(-big, BigNumber.One - big);
        }

        [Fact]
        public void ProductsQuotientsAndPowersGoPastTheRangeOfADouble()
        {
            var huge = BigNumber.Pow(new BigNumber(1e200), 2);
            Assert.Equal(400, huge.Exponent);
            Assert.Equal(1d, huge.Mantissa, 12);
            Assert.True(huge > new BigNumber(double.MaxValue));
            Assert.Equal(double.PositiveInfinity, huge.ToDouble());
            // 1 / 1e400 is 1e-400; times 1e50 it is 1e-350.
            Assert.Equal(-350, (BigNumber.One / huge * new BigNumber(1e50)).Exponent);
            var wave = BigNumber.Pow(new BigNumber(1.15), 5000);
            // The result is checked in log space, to six decimals, against 5000 × log10(1.15)
            // (about 303.5).
            Assert.Equal(5000 * Math.Log10(1.15), BigNumber.Log10(wave), 6);
            Assert.Equal(100d, (new BigNumber(2e3) * new BigNumber(5e-2)).ToDouble(), 9);
            Assert.Equal(4e6, BigNumber.Pow(new BigNumber(2e3), 2).ToDouble(), 3);
            // A power of −1 is the reciprocal: 1 / 2000 = 5e-4.
            Assert.Equal(5e-4, BigNumber.Pow(new BigNumber(2e3), -1).ToDouble(), 15);
            // Zero to the power 0 gives One.
            Assert.Equal(BigNumber.One, BigNumber.Pow(BigNumber.Zero, 0));
        }

        [Fact]
        public void DividingByZeroAndNegativeBasesAreRefused()
        {
            Assert.Throws<DivideByZeroException>(() => BigNumber.One / BigNumber.Zero);
            // A negative base is refused even with a whole power such as 2.
            Assert.Throws<ArgumentException>(() => BigNumber.Pow(new BigNumber(-2), 2));
            Assert.Throws<ArgumentException>(() => BigNumber.Log10(BigNumber.Zero));
        }

        /// <summary>
        /// −5e3 &lt; −5e2, because among negatives the larger power is smaller. Zero is below 1e-5
        /// despite the smaller power. 9e2 &lt; 2e3, because the power decides before the mantissa.
        /// With equal powers (1.2e3 and 1.5e3), the mantissa decides.
        /// </summary>
        [Theory]
        [InlineData(-5e3, -5e2, -1)]
        [InlineData(0d, 1e-5, -1)]
        [InlineData(9e2, 2e3, -1)]
        [InlineData(1.2e3, 1.5e3, -1)]
        [InlineData(7.5e12, 7.5e12, 0)]
        [InlineData(0d, 0d, 0)]
        public void OrderGoesBySignThenPowerThenMantissa(double a, double b, int sign)
        {
            // The values come in through an implicit conversion from double.
            BigNumber x = a, y = b;
            Assert.Equal(sign, Math.Sign(x.CompareTo(y)));
            Assert.Equal(-sign, Math.Sign(y.CompareTo(x)));
            Assert.Equal(sign < 0, x < y);
            Assert.Equal(sign >= 0, x >= y);
            Assert.Equal(sign == 0, x == y);
            // Min must return x when x is smaller and y otherwise; with equal values both are the
            // same number.
            Assert.Equal(sign < 0 ? x : y, BigNumber.Min(x, y));
        }

        /// <summary>
        /// Below 1000 the text keeps three significant digits and drops trailing zeros (12.345
        /// gives 12.3, 0.25 stays 0.25). 999996 gives 999.996K, which rounds to 1000K and rolls
        /// over to 1M. Past the last suffix (Dc) the text switches to a power of ten. 9.999e40
        /// rounds its mantissa up to 10, carrying into the power as 1e41.
        /// </summary>
        [Theory]
        [InlineData(0d, "0")]
        [InlineData(0.25, "0.25")]
        [InlineData(3.14159, "3.14")]
        [InlineData(12.345, "12.3")]
        [InlineData(209d, "209")]
        [InlineData(-1500d, "-1.5K")]
        [InlineData(999996d, "1M")]
        [InlineData(4.56e33, "4.56Dc")]
        [InlineData(1e36, "1e36")]
        [InlineData(9.999e40, "1e41")]
        public void TheHudShowsShortTextsWithSuffixesThenPowersOfTen(double value, string text)
        {
            // A comma-decimal language must not change the text.
            var culture = CultureInfo.CurrentCulture;
            // es-ES writes decimals with a comma, so any culture-dependent formatting would turn
            // 0.25 into 0,25.
            CultureInfo.CurrentCulture = new CultureInfo("es-ES");
            // The finally block restores the culture even when the assertion throws, so later
            // tests keep the original one.
            try { Assert.Equal(text, new BigNumber(value).ToString()); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>
        /// 180938.5 rounds up to 180939, not to the even 180938. Costs round 2.1 up to 3, but
        /// 3.0000000001 stays 3. 1.5e7 keeps its suffix form. A negative value shows as 0 in both
        /// texts.
        /// </summary>
        [Theory]
        [InlineData(180938.5, "180939", "180939")]
        [InlineData(2.1, "2", "3")]
        [InlineData(3.0000000001, "3", "3")]
        [InlineData(1.5e7, "15M", "15M")]
        [InlineData(-40d, "0", "0")]
        public void CountersRoundAndCostsRoundUp(double value, string rounded, string whole)
        {
            var n = new BigNumber(value);
            Assert.Equal(rounded, n.ToRoundedString());
            Assert.Equal(whole, n.ToWholeString());
        }

        /// <summary>
        /// A value within a tiny distance of a whole number is taken as that number first, so
        /// 2.9999999999 floors to 3 and 3.0000000001 ceils to 3, while 2.1 still splits into 2 and
        /// 3.
        /// </summary>
        [Theory]
        [InlineData(2.1, 3d, 2d)]
        [InlineData(3.0000000001, 3d, 3d)]
        [InlineData(2.9999999999, 3d, 3d)]
        public void CeilAndFloorForgiveFloatingPointDust(double value, double ceil, double floor)
        {
            var n = new BigNumber(value);
            Assert.Equal(new BigNumber(ceil), n.Ceil());
            Assert.Equal(new BigNumber(floor), n.Floor());
        }

        [Fact]
        public void CeilAndFloorLeaveNumbersPastDoublePrecisionAlone()
        {
            // About 1.23e20 lies far past 2^53, where a double holds no fractional digits, so Ceil
            // and Floor must return it unchanged.
            var n = new BigNumber(1.23456789) * new BigNumber(1e20);
            Assert.Equal(n, n.Ceil());
            Assert.Equal(n, n.Floor());
        }
    }

    /// <summary>
    /// SaveStore: every save file goes through it. A file carries a header with its checksum; a
    /// damaged file is refused and the newest sound copy is read instead; writes go through a
    /// verified temp file so a failed write never loses the previous save.
    /// </summary>
    public class SaveStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty data folder.
        /// </summary>
        readonly string root = GamePlayer.NewData();

        /// <summary>
        /// RootOverride is static, so it redirects every SaveStore call until Dispose clears it.
        /// </summary>
        public SaveStoreTests() { SaveStore.RootOverride = root; }

        public void Dispose() { SaveStore.RootOverride = null; }

        string FileOf(string name, string ext) => Path.Combine(root, name + ext);

        /// <summary>
        /// The payloads cover non-ASCII text, newlines including trailing blank lines, and the
        /// empty string, and each must read back byte for byte.
        /// </summary>
        [Theory]
        [InlineData("Campaña · núcleos · Ελληνικά")]
        [InlineData("line\nline\n\n")]
        [InlineData("")]
        public void AWrittenPayloadReadsBackExactlyUnderAChecksummedHeader(string payload)
        {
            Assert.True(SaveStore.Write("run", payload));
            Assert.Equal(payload, SaveStore.Read("run"));
            string text = File.ReadAllText(FileOf("run", ".sav"));
            // The header is the magic word, version 1 and eight lowercase hex digits, then a
            // newline before the payload.
            Assert.Matches("^PERIMETRO-SAVE 1 [0-9a-f]{8}\n", text);
            // A successful write leaves no temp file behind.
            Assert.False(File.Exists(FileOf("run", ".tmp")));
        }

        /// <summary>
        /// Each case breaks the primary in one way: a changed payload, an emptied file, a missing
        /// header, another magic word or version 2. Two writes are made first, so the backup holds
        /// wave 40.
        /// </summary>
        [Theory]
        [InlineData("payload", "{\"wave\":41}", "{\"wave\":99}")]
        [InlineData("emptied", "{\"wave\":41}", "")]
        [InlineData("no header", "{\"wave\":41}", "{\"wave\":41}\n")]
        [InlineData("other magic", "PERIMETRO-SAVE", "OTHER-SAVE")]
        [InlineData("later version", "PERIMETRO-SAVE 1 ", "PERIMETRO-SAVE 2 ")]
        public void ADamagedFileIsRefusedAndTheBackupIsRead(string damage, string find, string replace)
        {
            Assert.True(SaveStore.Write("run", "{\"wave\":40}"));
            Assert.True(SaveStore.Write("run", "{\"wave\":41}"));
            string path = FileOf("run", ".sav");
            string text = File.ReadAllText(path);
            // The "no header" case replaces the whole file with the bare payload and a newline.
            string damaged = damage == "emptied" ? "" : damage == "no header" ? replace : text.Replace(find, replace);
            // This guards against a case whose replacement matched nothing and left the file
            // intact.
            Assert.NotEqual(text, damaged);
            File.WriteAllText(path, damaged);

            Assert.Equal("{\"wave\":40}", SaveStore.Read("run"));
        }

        [Theory]
        [InlineData("PERIMETRO-SAVE 1 {1}\npayload")]    // hash in capitals
        [InlineData("PERIMETRO-SAVE 1 {0}")]              // no payload line
        public void SaveHeaderMustMatchExactly(string text)
        {
            SaveStore.Write("chunk", "payload");
            // Reads the third space-separated field of the header line, which is the hash.
            string hash = File.ReadAllText(FileOf("chunk", ".sav")).Split('\n')[0].Split(' ')[2];
            // {0} is the real hash and {1} the same hash in capitals. Only one write was made, so
            // no backup exists and Read must give null.
            File.WriteAllText(FileOf("chunk", ".sav"), string.Format(text, hash, hash.ToUpperInvariant()));
            Assert.Null(SaveStore.Read("chunk"));
        }

        [Fact]
        public void AWriteCutBeforeTheSwapIsReadFromItsTempFileBeforeTheOlderBackup()
        {
            Assert.True(SaveStore.Write("run", "{\"wave\":40}"));
            Assert.True(SaveStore.Write("run", "{\"wave\":41}"));
            // The old primary is deleted and the new one is not yet moved in.
            File.Move(FileOf("run", ".sav"), FileOf("run", ".tmp"));

            // The temp file holds the newer wave 41 and must win over the backup's wave 40.
            Assert.Equal("{\"wave\":41}", SaveStore.Read("run"));
        }

        [Fact]
        public void ADamagedPrimaryNeverReplacesAGoodBackup()
        {
            Assert.True(SaveStore.Write("run", "{\"wave\":40}"));
            Assert.True(SaveStore.Write("run", "{\"wave\":41}"));
            // The primary now has a wrong checksum and a cut payload.
            File.WriteAllText(FileOf("run", ".sav"), "PERIMETRO-SAVE 1 00000000\n{\"wave\":41");
            // This write must not rotate the damaged primary into the backup, so the backup keeps
            // wave 40.
            Assert.True(SaveStore.Write("run", "{\"wave\":42}"));
            File.WriteAllText(FileOf("run", ".sav"), "");

            Assert.Equal("{\"wave\":40}", SaveStore.Read("run"));
        }

        [Fact]
        public void AFailedWriteKeepsThePreviousSave()
        {
            Assert.True(SaveStore.Write("run", "{\"wave\":40}"));
            // The temp file cannot be created: a folder stands in its place.
            Directory.CreateDirectory(FileOf("run", ".tmp"));

            // With a folder in the way, Write returns false instead of throwing.
            Assert.False(SaveStore.Write("run", "{\"wave\":41}"));
            Assert.Equal("{\"wave\":40}", SaveStore.Read("run"));
        }

        [Fact]
        public void DeleteRemovesTheBackupAndTempSoNothingComesBack()
        {
            Assert.True(SaveStore.Write("run", "{\"wave\":40}"));
            Assert.True(SaveStore.Write("run", "{\"wave\":41}"));
            // A stray temp copy is planted so Delete must remove it too; otherwise Read would fall
            // back to it.
            File.Copy(FileOf("run", ".sav"), FileOf("run", ".tmp"));
            SaveStore.Write("endless", "{\"wave\":120}");

            SaveStore.Delete("run");

            // With the primary, backup and temp all gone, Read gives null, while the endless save
            // under another name is untouched.
            Assert.Null(SaveStore.Read("run"));
            Assert.Equal("{\"wave\":120}", SaveStore.Read("endless"));
        }
    }
}
