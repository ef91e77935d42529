/*
 * Detects dates of birth in text that mentions a birth keyword: the regex proposes candidate
 * dates, and each is accepted only if it parses exactly, under en-US culture, against one of many
 * formats. The constructor expands the space-separated formats into slash, dot and dash variants
 * and stores them with the compact eight-digit formats in _allDateFormats, which Validate uses.
 * FindMatches lower-cases the content before both the keyword test and the regex, since the month
 * names in the pattern are lower-case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class DateOfBirth : AlgorithmBase
    {
        /// <summary>
        /// Built once in the constructor: the four compact formats followed by every spaced format
        /// in its space, slash, dot and dash forms, 260 entries in all.
        /// </summary>
        private readonly string[] _allDateFormats;

        /// <summary>
        /// Compact formats for eight-digit runs; the constructor appends to this list, so it is
        /// complete only after construction.
        /// </summary>
        private List<string> _dateFormats = new List<string>{ "MMddyyyy","ddMMyyyy","yyyyMMdd","yyyyddMM"};

        /// <summary>
        /// Space-separated templates; the constructor swaps the spaces for slash, dot and dash, so
        /// one entry here covers all four separators.
        /// </summary>
        private readonly IEnumerable<string> _dateFormatsSpace = new List<string>
                                   {
                                       "MM dd yyyy",
                                       "dd MM yyyy",
                                       "yyyy MM dd",
                                       "yyyy dd MM",
                                       "d MM yyyy",
                                       "dd M yyyy",
                                       "MM d yyyy",
                                       "M dd yyyy",
                                       "yyyyd MM",
                                       "yyyy dd M",
                                       "yyyy MM d",
                                       "yyyy M dd",
                                       "M d yyyy",
                                       "d M yyyy",
                                       "yyyy M d",
                                       "yyyy d M",
                                       "MM dd yy",
                                       "dd MM yy",
                                       "M d yy",
                                       "d M yy",
                                       "d MM yy",
                                       "dd M yy",
                                       "MM d yy",
                                       "M dd yy",
                                       "yy MM dd",
                                       "yy dd MM",
                                       "yy M d",
                                       "yy d M",
                                       "yy d MM",
                                       "yy dd M",
                                       "yy MM d",
                                       "yy M dd ",
                                       "dd MMM yyyy",
                                       "MMM dd yyyy",
                                       "d MMM yyyy",
                                       "MMM d yyyy",
                                       "yyyy dd MMM",
                                       "yyyy MMM dd",
                                       "yyyy d MMM",
                                       "yyyy MMM d",
                                       "dd MMM yy",
                                       "MMM dd yy",
                                       "d MMM yy",
                                       "MMM d yy",
                                       "yy dd MMM",
                                       "yy MMM dd",
                                       "yy d MMM",
                                       "yy MMM d",
                                       "dd MMMM yyyy",
                                       "MMMM dd yyyy",
                                       "d MMMM yyyy",
                                       "MMMM d yyyy",
                                       "yyyy dd MMMM",
                                       "yyyy MMMM dd",
                                       "yyyy d MMMM",
                                       "yyyy MMMM d",
                                       "dd MMMM yy",
                                       "MMMM dd yy",
                                       "d MMMM yy",
                                       "MMMM d yy",
                                       "yy dd MMMM",
                                       "yy MMMM dd",
                                       "yy d MMMM",
                                       "yy MMMM d"
                                   };

        /// <summary>
        /// Matched as substrings, so a short entry such as dob also hits inside longer words.
        /// </summary>
        private readonly IReadOnlyList<string> _keyWords = new List<string>
        {
            "birthdate","birthday","date of birth","dob","d.o.b","bday","bdate","born","birth"
        };
        
       /// <summary>
       /// Matches three tokens split by a dash, slash, dot or space, each a number with an optional
       /// ordinal suffix or an English month name or abbreviation, optionally followed by a comma
       /// before whitespace; the other branch matches eight consecutive digits.
       /// </summary>
       private static readonly IEnumerable<string> _regexCollection = new[] { @"\b((\d{1,4}(nd|th|st|rd)?|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)|(?:j(anuary|u(ne|ly))|february|ma(rch|y)|a(pril|ugust)|(((sept|nov|dec)em)|octo)ber))([,](?=[\s]))?([-\/.]| )(\d{1,2}(nd|th|st|rd)?|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)|(?:j(anuary|u(ne|ly))|february|ma(rch|y)|a(pril|ugust)|(((sept|nov|dec)em)|octo)ber))([,](?=[\s]))?([-\/.]| )(\d{1,4}(nd|th|st|rd)?|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)|(?:j(anuary|u(ne|ly))|february|ma(rch|y)|a(pril|ugust)|(((sept|nov|dec)em)|octo)ber)))|(\d{8})\b" };
        
       public DateOfBirth()
            : base(_regexCollection, false)
        {
            var dateFormatsWithSlash = _dateFormatsSpace.Select(x => x.Replace(" ", "/"));
            var dateFormatsWithDot = _dateFormatsSpace.Select(x => x.Replace(" ", "."));
            var dateFormatsWithDash = _dateFormatsSpace.Select(x => x.Replace(" ", "-"));
            _dateFormats.AddRange(_dateFormatsSpace);
            _dateFormats.AddRange(dateFormatsWithSlash);
            _dateFormats.AddRange(dateFormatsWithDot);
            _dateFormats.AddRange(dateFormatsWithDash);
            _allDateFormats = _dateFormats.ToArray();
            
        }

        public override bool Validate(string content)
        {
            try
            {
                var replacedContent = content.Replace(",", string.Empty);
                // Strips ordinal suffixes from one- or two-digit numbers; e.g. march 3rd, 1990
                // becomes march 3 1990 after both steps and is then tried against formats such as
                // MMMM d yyyy.
                replacedContent = _regexService.ReplaceValueUsingRegex(replacedContent, @"(\b\d{1,2})(nd|th|st|rd)\b", "$1");

                DateTime temp;
                var culture = new CultureInfo("en-US");
                // The whole string must match one format exactly, so any leftover text around the
                // date makes it fail.
                if (DateTime.TryParseExact(replacedContent, _allDateFormats, culture, DateTimeStyles.None, out temp))
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating DateOfBirth : {content}",ex));
            }

            return false;
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            var lowerCaseContent = content.ToLowerInvariant();
            return IsContain(lowerCaseContent, _keyWords) ? base.FindMatches(lowerCaseContent) : Enumerable.Empty<string>();
        }
    }
}
