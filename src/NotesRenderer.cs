using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace LanteTix
{
    /// <summary>Turns patch notes into the FlowDocument shown in the notes pane.</summary>
    static class NotesRenderer
    {
        /// <summary>
        /// One section per note, in the order given: title, date and author, body, images, and a
        /// link that goes through openUrl when the note has a Url.
        /// </summary>
        public static FlowDocument Build(List<PatchNote> notes, Action<string> openUrl)
        {
            var doc = new FlowDocument();
            foreach (var n in notes)
            {
                doc.Blocks.Add(new Paragraph(new Bold(new Run(n.Title))) { FontSize = 18, Margin = new Thickness(0, 12, 0, 0) });

                // Date is UTC, and MinValue means the note gave none.
                var meta = new List<string>();
                if (n.Date != DateTime.MinValue) meta.Add(n.Date.ToLocalTime().ToString("d MMM yyyy"));
                if (!string.IsNullOrEmpty(n.Author)) meta.Add(n.Author);
                if (meta.Count > 0) doc.Blocks.Add(new Paragraph(new Italic(new Run(string.Join(" · ", meta)))));

                if (!string.IsNullOrEmpty(n.Body)) doc.Blocks.Add(new Paragraph(new Run(n.Body)));

                // A malformed image URL is skipped, so it can't hide the rest of the notes.
                foreach (var img in n.Images)
                    if (Uri.TryCreate(img, UriKind.Absolute, out var uri))
                        doc.Blocks.Add(new BlockUIContainer(new Image { Source = new BitmapImage(uri), MaxHeight = 300 }));

                if (!string.IsNullOrEmpty(n.Url))
                {
                    var link = new Hyperlink(new Run("Read more"));
                    var url = n.Url;
                    link.Click += (s, e) => openUrl(url);
                    doc.Blocks.Add(new Paragraph(link));
                }
            }
            return doc;
        }

        public static FlowDocument Message(string text) => new FlowDocument(new Paragraph(new Run(text)));
    }
}
