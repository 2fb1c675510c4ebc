namespace VeldaNix.GoogleVas
{
    /// <summary>
    /// Smart Tap service types, as the protocol numbers them. Each is written as one byte of the
    /// service list register.
    /// </summary>
    public enum GoogleVasServiceType : byte
    {
        GSS_SERVICE_TYPE_ALL = 0x00,
        GSS_SERVICE_TYPE_ALL_BUT_PPSE = 0x01,
        GSS_SERVICE_TYPE_LOYALTY = 0x03,
        GSS_SERVICE_TYPE_OFFERS = 0x04,
        GSS_SERVICE_TYPE_GIFT = 0x05,
        GSS_SERVICE_TYPE_ACCESS = 0x06,
        GSS_SERVICE_TYPE_EVENT = 0x07,
        GSS_SERVICE_TYPE_FLIGHT = 0x08,
        GSS_SERVICE_TYPE_TRANSIT = 0x09,
        GSS_SERVICE_TYPE_WALLET_CUST = 0x40
    }
}
