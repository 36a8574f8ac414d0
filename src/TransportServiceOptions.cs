/*
 * Holds the auto-connect choice read by MessagingTransportService's options-based constructor.
 */
namespace WelneNex.InfrastructureServices
{
    public class TransportServiceOptions
    {
        public bool AutoConnection { get; set; }
    }
}
