using System;
using System.IO;
using System.Linq;
using Amazon.DAX.Internal;
using Xunit;

namespace Amazon.DAX.Tests
{
    public class RuleTests
    {
        private static byte[] Lex(string number, bool ascending = true)
        {
            var stream = new MemoryStream();
            LexDecimal.EncodeStringNumber(number, stream, ascending);
            return stream.ToArray();
        }

        private static int CompareBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Length.CompareTo(b.Length);
        }

        [Fact]
        public void LexDecimalKeepsNumericOrderAndRoundTrips()
        {
            var numbers = new[] { "-1000.5", "-3", "-0.25", "0", "0.001", "7", "12", "120", "1e20" };
            var encoded = numbers.Select(n => Lex(n)).ToList();
            for (int i = 1; i < encoded.Count; i++)
            {
                Assert.True(CompareBytes(encoded[i - 1], encoded[i]) < 0, numbers[i - 1] + " < " + numbers[i]);
                Assert.True(CompareBytes(Lex(numbers[i - 1], false), Lex(numbers[i], false)) > 0);
            }
            Assert.Equal(decimal.Parse("-1000.5"), decimal.Parse(LexDecimal.DecodeToString(encoded[0])));
            Assert.Equal(120m, decimal.Parse(LexDecimal.DecodeToString(encoded[7])));
        }

        [Fact]
        public void HostPortParsesSchemesAndDefaultPorts()
        {
            var plain = HostPort.parseHostPort("127.0.0.1:8222");
            Assert.Equal(("dax", "127.0.0.1", 8222), (plain.Scheme, plain.HostName, plain.Port));
            Assert.Equal(9111, HostPort.parseHostPort("daxs://cluster.example").Port);
            Assert.Throws<ArgumentException>(() => HostPort.parseHostPort("http://host:80"));
            Assert.Throws<ArgumentException>(() => HostPort.parseHostPort("hostonly"));
        }

        [Fact]
        public void EqualJitterBackoffStaysWithinItsBounds()
        {
            for (int i = 0; i < 50; i++)
            {
                int delay = DaxRetryUtils.GetEqualJitterBackoffDelay(2);
                Assert.InRange(delay, 140, 280);
                Assert.InRange(DaxRetryUtils.GetEqualJitterBackoffDelay(40), 10000, 20000);
            }
        }
    }
}
