namespace AlmeLio
{
    internal static class RequestHeaderData
    {
        /// <summary>TLS record content types (RFC 5246, 6.2.1).</summary>
        internal enum SSL_ContentType : byte
        {
            change_cipher_spec = 20,
            alert = 21,
            handshake = 22,
            application_data = 23,
        }
    }
}
