/*
 * Handshake kinds for a tokenized connection: TLS or DTLS.
 */
namespace Shared.Client.Tokens
{
    public enum ConnectionHandshake
    {
        Tls,
        Dtls
    }
}
