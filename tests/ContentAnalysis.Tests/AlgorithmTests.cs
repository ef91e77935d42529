using System;
using System.Linq;
using System.Text.RegularExpressions;
using Brabefen.ContentAnalysis.Algorithms;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class AlgorithmTests
    {
        public AlgorithmTests() { Settings.Load(); }

        static string[] Find(string name, string text) => AlgorithmHelper.GetAlgorithmObject(name).FindMatches(text).Select(m => m.Trim()).ToArray();

        [Fact]
        public void DetectorsCreatedByNameFindAndValidateTheirOwnValues()
        {
            Assert.Contains("john.smith@example.com", Find("Email", "Write to john.smith@example.com or .bad@x.com today"));
            Assert.DoesNotContain(Find("Email", "Write to a..b@example.com"), m => m.Contains("a..b"));
            Assert.Contains("Mary Jones", Find("Name", "hello Mary Jones arrived"));
            Assert.NotEmpty(Find("TelephoneNumber", "my phone number is 020 7946 0018"));
            Assert.Empty(Find("TelephoneNumber", "the order 020 7946 0018"));
            Assert.NotEmpty(Find("DateOfBirth", "date of birth 12/05/1980"));
            Assert.Contains("12345678", Find("FinancialAccountNumber", "bank account number 12345678 at the branch"));
            Assert.Contains("4111 1111 1111 1111", Find("luhn10", "card 4111 1111 1111 1111 ok"));
            Assert.Empty(Find("Luhn10", "card 4111 1111 1111 1112 ok"));
            Assert.Contains("4111-1111-1111-1111", Find("Luhn10", "card 4111-1111-1111-1111 ok"));
            Assert.Contains("943 476 5919", Find("UKNhsNumber", "NHS 943 476 5919 and 943 476 5918"));
            Assert.DoesNotContain("943 476 5918", Find("UKNhsNumber", "NHS 943 476 5918"));
            Assert.Contains("AB 12 34 56 C", Find("UKNationalInsuranceNumber", "NI AB 12 34 56 C, not GB 12 34 56 C"));
            Assert.DoesNotContain("GB 12 34 56 C", Find("UKNationalInsuranceNumber", "NI GB 12 34 56 C"));
            Assert.Contains("131052-308t", Find("FinlandNationalId", "Hetu: 131052-308T"));
            Assert.Null(AlgorithmHelper.GetAlgorithmObject("NoSuchDetector"));
        }

        [Fact]
        public void ReplaceContentMasksOnlyValidMatches()
        {
            var luhn = AlgorithmHelper.GetAlgorithmObject("Luhn10");
            Assert.Equal("a XXX b 4111 1111 1111 1112", luhn.ReplaceContent("a 4111 1111 1111 1111 b 4111 1111 1111 1112", "XXX"));
        }

        [Fact]
        public void RegexServiceMatchesReplacesAndGivesUpOnTimeout()
        {
            var service = new RegexService();
            Assert.Equal(2, service.GetMatchCollection("a1 b22", @"\d+", 1).Count);
            Assert.Null(service.GetMatchCollection("abc", @"\d", 1));
            Assert.Equal("a# b#", service.ReplaceValueUsingRegex("a1 b22", @"\d+", "#"));
            var evil = new string('a', 40) + "!";
            var started = DateTime.UtcNow;
            Assert.Null(service.GetMatchCollection(evil, @"^(a+)+$", 7));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        }
    }
}
