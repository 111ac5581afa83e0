/*
 * Parses patch notes JSON, a "notes" array of objects, into a list of PatchNote entries with
 * title, body, author, link, UTC date and image URLs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanteTix
{
    class PatchNote
    {
        public string Title, Body, Author, Url;
        public DateTime Date;
        public List<string> Images = new List<string>();

        public static List<PatchNote> FromJson(string text)
        {
            var list = new List<PatchNote>();
            foreach (var o in Json.Arr(Json.Parse(text), "notes"))
            {
                var n = new PatchNote
                {
                    Title = Json.Str(o, "title"), Body = Json.Str(o, "body"),
                    Author = Json.Str(o, "author"), Url = Json.Str(o, "url"),
                };
                // Dates without a zone are taken as UTC. An unparsable or missing date leaves Date
                // at DateTime.MinValue.
                DateTime.TryParse(Json.Str(o, "date"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out n.Date);
                // Non-string entries are dropped, and the https prefix check is case-sensitive.
                if (o is Dictionary<string, object> d && d.TryGetValue("images", out var iv) &&
                    iv is System.Collections.IEnumerable ie && !(iv is string))
                    foreach (var x in ie)
                    {
                        // https only
                        if (x is string u && u.StartsWith("https://")) n.Images.Add(u);
                    }
                list.Add(n);
            }
            return list;
        }
    }
}
