using System;
using System.CodeDom.Compiler;
using Evrivik.Classes;
using Evrivik.Classes.Conversion;
using Evrivik.Config5;
using Xunit;

namespace Evrivik.Tests
{
    /// <summary>
    /// Rules and error paths the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        [Theory]
        [InlineData("1:2:3:4:5")]
        [InlineData("1.2.3")]
        [InlineData("5 min")]
        public void MalformedTimeoutTextIsRefused(string text)
        {
            // Five colon-separated fields, dot separators and a trailing unit word are each
            // refused with a FormatException.
            Assert.Throws<FormatException>(() => Utils.StringToTimeout("s", text));
        }

        [Theory]
        [InlineData("x", 1500ul)]
        [InlineData("", 1500ul)]
        public void TimeoutUnitLetterDefaultsToMilliseconds(string unit, ulong expected)
        {
            // A unit letter that is unknown or empty leaves the value in milliseconds, so 1500 ms
            // stays 1500.
            Assert.Equal(expected, Utils.TimeSpanToTimeout(unit, TimeSpan.FromMilliseconds(1500)));
        }

        [Fact]
        public void IPv6TextMustBeIPv6()
        {
            Assert.Throws<FormatException>(() => Utils.StringToIPv6("10.0.0.1"));
            // An address of eight zero words prints in the compressed form "::".
            Assert.Equal("::", Utils.IPv6ToString(new ushort[8]));
            // A 3-byte array is not an IPv4 address and prints as empty.
            Assert.Equal(string.Empty, Utils.IPv4ToString(new byte[3]));
        }

        [Fact]
        public void UnknownCaptionsAndZeroValuesAreLeftOut()
        {
            // "Unknown" matches no caption and "None" adds nothing, so only Alarm's bit 1 is left.
            Assert.Equal(1u, Utils.StringToBits(JobTests.Flags(), "Alarm, Unknown, None"));
            // The value 8 matches no caption in these flags, so nothing is printed.
            Assert.Equal(string.Empty, Utils.BitsToString(JobTests.Flags(), 8));
        }

        [Fact]
        public void BinaryFieldsPastTheEndAreReadShortOrSkipped()
        {
            byte[] data = { 0x01, 0x02 };
            // %4d reads the 2 bytes left; %s starts past the end and gives nothing.
            Assert.Equal("513|", Formats.FormatBinary("%4d|%s", data, EndianBitConverter.Little));
            // "%%" gives "%" and "\\" gives "\". The unknown escape "\q" gives nothing, and %2X
            // prints both bytes big-endian as 0102.
            Assert.Equal("%\\|0102", Formats.FormatBinary("%%\\\\|\\q%2X", data, EndianBitConverter.Big));
        }

        [Fact]
        public void FormatSpecificationWithoutDisplayPartKeepsFirstKeyword()
        {
            // There is no display part before the first keyword, so DisplayFormat is empty.
            // Keywords match without regard to case, and the first "List" wins over "list".
            Formats.Format f = new Formats.Format(":List(a,b);:list(c)", false);
            Assert.Equal(string.Empty, f.DisplayFormat);
            Assert.Equal("b", f["List", 1]);
            Assert.Equal("c", f["list", 0]);
            // An index past the end of the list gives an empty string, not an exception.
            Assert.Equal(string.Empty, f["List", 5]);
        }

        [Fact]
        public void Config5RefusesInvalidDefinitionsAndReportsCompileErrors()
        {
            ConfDefinition definition;
            ConfItem item = JobTests.SmallDefinitionItem(out definition);
            item.OrderedParameters.Add(new ConfParameter(9, "Odd", ConfParameterType.Integer, 3));
            Assert.Throws<ArgumentException>(() => ConfClassGenerator.GenerateDefinitionSource(definition));

            item.OrderedParameters.RemoveAt(4);
            // A condition that names an unknown parameter still yields source, but the compile
            // fails and the first error names it.
            item.VisibilityConditions[3] = "Result = NoSuchParameter > 1;";
            CompilerResults results;
            Assert.False(ConfClassGenerator.CompileDefinition(definition, out results));
            Assert.Contains("NoSuchParameter", results.Errors[0].ErrorText);

            item.OrderedParameters.Add(new ConfParameter(1, "Again", ConfParameterType.Integer, 1));
            Assert.Throws<ArgumentException>(() => ConfClassGenerator.GenerateDefinitionSource(definition));
            Assert.Throws<ArgumentNullException>(() => ConfClassGenerator.GenerateDefinitionSource(null));
        }
    }
}
