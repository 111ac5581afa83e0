/*
 * Checks that PatchNote.FromJson turns note dates into UTC and keeps only https image links.
 */
using System;
using Xunit;

namespace LanteTix.Tests
{
    public class PatchNoteTests
    {
        [Fact]
        public void DatesAreUtcAndOnlyHttpsImagesKept()
        {
            var notes = PatchNote.FromJson(@"{ ""notes"": [
                { ""title"": ""A"", ""date"": ""2026-03-01 10:30"", ""images"": [ ""https://img.test/a.png"", ""http://img.test/b.png"", 5 ] },
                { ""title"": ""B"", ""date"": ""2026-03-01T10:30:00+02:00"" },
                { ""title"": ""C"", ""date"": ""not a date"", ""images"": ""https://img.test/c.png"" } ] }");

            Assert.Equal(3, notes.Count);
            // A date with no offset is taken as UTC as written, not shifted.
            Assert.Equal(new DateTime(2026, 3, 1, 10, 30, 0, DateTimeKind.Utc), notes[0].Date);
            Assert.Equal(DateTimeKind.Utc, notes[0].Date.Kind);
            // The +02:00 offset moves 10:30 back to 08:30 UTC.
            Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc), notes[1].Date);
            // An unparseable date becomes DateTime.MinValue and the note is still kept.
            Assert.Equal(DateTime.MinValue, notes[2].Date);
            // The http link and the number 5 are dropped; a single string in place of an array
            // yields no images.
            Assert.Equal(new[] { "https://img.test/a.png" }, notes[0].Images);
            Assert.Empty(notes[2].Images);
        }
    }
}
