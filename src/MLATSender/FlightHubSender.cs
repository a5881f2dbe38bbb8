/*
 * Outbound connection used only for sending; received bytes are ignored.
 */
namespace SBSSender
{
    class FlightHubSender : AsyncConnection
    {
        protected override void OnData(int byteCount)
        {
            // this shouldn't happen
        }

    }
}
