/*
 * Turns the source's byte stream into lines and the lines into records. OnData appends each byte
 * to lineBuilder and, on CR or LF, hands the finished line to OnRecord. OnRecord parses the line
 * and raises SBSRecordReceived for valid records. lineBuilder persists across reads, so a line
 * split between two reads is joined.
 */
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace SBSSender
{
    internal delegate void SBSRecordReceivedHandler(CompactSBSRecord record);

    class SBSReceiver : AsyncConnection
    {
        protected readonly StringBuilder lineBuilder = new StringBuilder();

        public SBSRecordReceivedHandler SBSRecordReceived;

        public bool NoTimestamps
        {
            get;
            set;
        }

        protected override void OnData(int byteCount)
        {
            for (int i = 0; i < byteCount; i++)
            {
                // Each byte is widened directly to a char, which suits ASCII input.
                char b = (char)receiveBuffer[i];
                switch (b)
                {
                    case '\r':
                    case '\n':
                        // A CRLF pair ends one line, and the second terminator finds the builder
                        // empty and is skipped.
                        if (lineBuilder.Length > 0)
                        {
                            OnRecord();
                            lineBuilder.Clear();
                        }
                        break;

                    default:
                        lineBuilder.Append(b);
                        break;
                }
            }
        }

        protected void OnRecord()
        {
            string line = lineBuilder.ToString();
            var r = CompactSBSRecord.FromSBSRecord(line);
            if (r != null && SBSRecordReceived != null)
            {
                if (NoTimestamps)
                {
                    r.timestamp = 0;
                }
                SBSRecordReceived(r);
            }
        }
    }
}
