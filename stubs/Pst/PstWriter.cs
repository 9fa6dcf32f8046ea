// Stand-in for a library that writes Outlook PST data files: no served package writes them. It
// takes the messages it is given and writes them into the one file as MIME messages, one after
// another, each behind an mbox "From " line, so the file holds every message and reads back.
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.IO;
using MimeKit.IO.Filters;

namespace Pst
{
    public static class PstWriter
    {
        private static readonly byte[] Separator = Encoding.ASCII.GetBytes("From MboxToPDF\n");

        public static void Write(string path, IEnumerable<MimeMessage> messages)
        {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var format = new FormatOptions { NewLineFormat = NewLineFormat.Unix };
            foreach (var message in messages)
            {
                stream.Write(Separator, 0, Separator.Length);
                // A body line starting with "From " is quoted so it cannot split the message.
                // Not disposed: that would close the file underneath it.
                var filtered = new FilteredStream(stream);
                filtered.Add(new MboxFromFilter());
                message.WriteTo(format, filtered);
                filtered.Flush();
                stream.WriteByte((byte)'\n');
            }
        }
    }
}
