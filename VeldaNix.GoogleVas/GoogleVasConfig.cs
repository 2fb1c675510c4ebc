/*
 * Holds the settings for a Google Smart Tap value-added-services terminal and moves them between
 * three formats: a snake_case JSON file read by LoadFromJson, a key/value store read and written
 * by reflection in Load and Save, and a register-numbered export written by
 * SaveToSpringCoreConfigFile. The reflection path reaches fields of the two nested flag classes by
 * prefixing their names with Capabilities or Request. GetFieldType, GetFieldValue and
 * SetFieldValue strip that prefix to reach the right object. Both LoadFromJson and Load end by
 * calling Validate, which imports the long-term private key unless UseSecureElement is set and
 * records the result that IsValid reports. Static helpers turn the flag classes into a five-byte
 * capability bitmap and a list of service types, and two factory methods build preset
 * configurations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using VeldaNix.LibCs;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using VeldaNix.PCSC;

namespace VeldaNix.GoogleVas
{
    /// <summary>
    /// Configuration for Google Smart Tap VAS data to process
    /// </summary>
    public class GoogleVasConfig
    {
        /// <summary>
        /// Configuration valid flag
        /// </summary>
        private bool valid;

        /// <summary>
        /// Define if the OSE must be used to load the client's keypair
        /// </summary>
        public bool UseOSE;

        /// <summary>
        /// If set, the legacy MIFARE DESFire wrapping is used instead of ISO7816-4
        /// wrapping to respond to Smart Tap 2 applet selection
        /// </summary>
        public bool AllowSkippingSmartTap2Select;

        /// <summary>
        /// Smart Tap version, must be '1' for Smart Tap 1.0, '2' for Smart Tap 2.0
        /// </summary>
        public ushort SmartTapVersion;

        /// <summary>
        /// Define if the card is considered as a payment card and preloaded payment
        /// should be sent to Google or not
        /// </summary>
        public bool DoPayment;

        /// <summary>
        /// LoadFromJson does not read this and SaveToSpringCoreConfigFile does not write it. As a
        /// public field it is carried only by the reflection-based Load and Save.
        /// </summary>
        public bool SplitValuablesConnectionFromPayment;

        /// <summary>
        /// Like SplitValuablesConnectionFromPayment, this is handled only by the reflection-based
        /// Load and Save in this class.
        /// </summary>
        public bool StopPaymentIfSmartTapFails;

        /// <summary>
        /// Collector ID assigned to terminal integration by Google
        /// Arbitrary value, uniq to each (METHOD DUE TO PAYMENT GATEWAY)setup 
        /// </summary>
        public byte[] CollectorId;

        /// <summary>
        /// Location ID assigned to terminal integration by the service provider (or the 
        /// gateway assigned to this terminal)
        /// Arbitrary value uniq to each setup
        /// </summary>
        public byte[] LocationId;

        /// <summary>
        /// Terminal ID (not expected by Google, left empty but if the gateway uses it) 
        /// Arbitrary value up to 8 bytes uniq to each setup
        /// </summary>
        public byte[] TerminalId;

        /// <summary>
        /// LoadFromJson sets this only when merchant_name is non-empty. The register export writes
        /// it as ASCII converted by BinConvert.AsciiToHex, or as an empty value when it is null or
        /// empty.
        /// </summary>
        public string MerchantName;

        /// <summary>
        /// Merchant category code
        /// </summary>
        public ushort MerchantCategoryCode;

        /// <summary>
        /// Define if the use on a symetric key for encryption is set or not
        /// </summary>
        public bool UseEncryption;

        /// <summary>
        /// Our long-term key pair: private and public 
        /// </summary>
        internal ECPrivateKeyParameters TerminalLongTermKey;

        /// <summary>
        /// Read from presigned_auth and exported as a 01/00 flag register. Nothing else in this
        /// class acts on it.
        /// </summary>
        public bool PresignedAuth;

        /// <summary>
        /// Define if we should probe the device Secure Element to get the client's long-term key or not
        /// </summary>
        public bool UseSecureElement;

        /// <summary>
        /// Client's long-term key private Key byte array
        /// Can be null if UseSecureElement is set to true
        /// </summary>
        public byte[] LongTermPrivateKey;

        /// <summary>
        /// Choose the client's long-term key index in the Secure Element
        /// Can be 0 or 1, but only used if UseSecureElement is set to true
        /// </summary>
        public byte LongTermPrivateKeyIndex;

        /// <summary>
        /// Keep track of the version of the key, to handle rotation on Google's side
        /// </summary>
        public uint LongTermKeyVersion;

        /// <summary>
        /// Read as hex from terminal_nonce and exported unchanged to its own register. Nothing in
        /// this class generates or checks it.
        /// </summary>
        public byte[] ForceTerminalNonce;

        /// <summary>
        /// Read as hex from terminal_ephemeral_private_key and exported to the register after the
        /// nonce. Validate neither imports nor checks it.
        /// </summary>
        public byte[] ForceTerminalEphemeralPrivateKey;

        /// <summary>
        /// Read from send_service_request. GetServiceListToRequest builds its list from Request
        /// whatever this flag holds, so callers decide whether that list is used.
        /// </summary>
        public bool DoRequest;

        /// <summary>
        /// Selects which wallet item categories to ask for. GetServiceListToRequest turns these
        /// flags into service types, and the reflection path stores each one under its name
        /// prefixed with Request, e.g. RequestFlights.
        /// </summary>
        public class RequestDetails
        {
            /// <summary>
            /// Takes precedence over every other flag here: when it is set, GetServiceListToRequest
            /// returns only the ALL service type. AllValuablesExceptPpse is checked second.
            /// </summary>
            public bool AllValuables;
            public bool AllValuablesExceptPpse;
            public bool WalletCustomer;
            public bool EventTickets;
            public bool Flights;
            public bool Transit;
            public bool GiftCards;
            public bool LoyaltyPrograms;
            public bool Offers;
            public bool PrivateLabelCards;
        }

        /// <summary>
        /// Created by the constructor. The Request-prefixed paths of GetFieldValue and
        /// SetFieldValue read and write this instance, so it has to stay non-null.
        /// </summary>
        public RequestDetails Request;

        /// <summary>
        /// Like the payment split and stop flags, this is carried only by the reflection-based Load
        /// and Save.
        /// </summary>
        public bool DoPush;

        /// <summary>
        /// Holds the terminal capability flags. GetCapabilitiesByteArray packs each flag into one
        /// bit of a five-byte array, and the reflection path stores each one under its name
        /// prefixed with Capabilities, e.g. CapabilitiesZLib.
        /// </summary>
        public class CapabilitiesDetails
        {
            public bool Standalone;
            public bool SemiIntegrated;
            public bool Unattended;
            public bool Online;
            public bool Offline;
            public bool MMP;
            public bool ZLib;
            public bool Printer;
            public bool PrinterGraphics;
            public bool Display;
            public bool Images;
            public bool Audio;
            public bool Animation;
            public bool Video;
            public bool Payment;
            public bool DigitalReceipt;
            public bool ServiceIssuance;
            public bool OTAPOSData;
            public bool OnlinePIN;
            public bool CDPIN;
            public bool Signature;
            public bool NoCVM;
            public bool DeviceGeneratedCode;
            public bool SPGeneratedCode;
            public bool IDCapture;
            public bool Biometric;
            public bool PassOnly;
            public bool PaymentOnly;
            public bool PassAndPayment;
            public bool PassOverPayment;
        }

        /// <summary>
        /// Created by the constructor. The Capabilities-prefixed reflection paths and
        /// GetCapabilitiesByteArray dereference it without a null check.
        /// </summary>
        public CapabilitiesDetails Capabilities;

        /// <summary>
        /// Allocates both nested flag objects, so a new configuration starts with every flag false
        /// and the reflection helpers and array builders can use Request and Capabilities directly.
        /// </summary>
        public GoogleVasConfig()
        {
            Request = new RequestDetails();
            Capabilities = new CapabilitiesDetails();
        }

        /// <summary>
        /// Check if the configuration is valid
        /// </summary>
        /// <returns>
        /// Configuration valid state 
        /// </returns>
        public bool IsValid()
        {
            // False until Validate has run and succeeded. Nothing else sets the flag, so changing
            // the key fields afterwards leaves the old result in place until Validate is called
            // again.
            return valid;
        }

        /// <summary>
        /// Validate the configuration (the private key must be valid in particular)
        /// </summary>
        public void Validate()
        {
            // Any exception thrown while importing the key, or while deriving and encoding its
            // public half, lands in the catch below and marks the configuration invalid. The
            // exception itself is not logged.
            try
            {
                Logger.Debug("Load long term key");
                // With the secure element option the key is not loaded here at all.
                // TerminalLongTermKey keeps whatever it held, and the configuration counts as
                // valid without any key check.
                if (UseSecureElement)
                {
                    Logger.Debug("Using key inside the secure element of the device");
                }
                else
                {
                    Logger.Debug("Using key passed to the library");
                    // Parses the raw private key bytes into BouncyCastle EC parameters. If this
                    // throws, the catch below marks the configuration invalid.
                    TerminalLongTermKey = GoogleVasCrypto.ECC.ImportPrivateKey(LongTermPrivateKey);

                    Logger.Debug("Private key:");
                    // Only a placeholder reaches the log; the private key bytes are never written
                    // out.
                    Logger.Debug("\t{0}", "(hidden)");
                    // The public key is derived from the imported private key and logged only at
                    // trace level, once as hex and once as PEM text.
                    ECPublicKeyParameters pubKey = GoogleVasCrypto.ECC.ExtractPublicKey(TerminalLongTermKey);
                    Logger.Trace("Public key:");
                    Logger.Trace("\t{0}", BinConvert.ToHex(GoogleVasCrypto.ECC.EncodePublic(pubKey, false)));
                    Logger.Trace("\t{0}", GoogleVasCrypto.ECC.EncodePublicPem(pubKey));

                }
                valid = true;
            }
            catch
            {
                Logger.Error("The private key is invalid");
                valid = false;
            }
        }

        /// <summary>
        /// Returns the collector ID as exactly four bytes for the register export. A longer ID
        /// keeps its last four bytes, and a shorter one is padded by BinUtils.EnsureSize with left
        /// null bytes. A null ID becomes four zero bytes. Example: the eight bytes 01 02 03 04 05
        /// 06 07 08 yield 05 06 07 08.
        /// </summary>
        public byte[] CollectorId_4
        {
            get
            {
                byte[] result;
                if (CollectorId != null)
                {
                    if (CollectorId.Length > 4)
                    {
                        result = BinUtils.Copy(CollectorId, CollectorId.Length - 4, 4);
                    }
                    else if (CollectorId.Length < 4)
                    {
                        result = BinUtils.EnsureSize(CollectorId, 4, 4, BinUtils.PaddMethod.NULL_BYTES_LEFT);
                    }
                    else
                    {
                        // A four-byte ID is returned as the same array, so writing into the result
                        // also changes CollectorId.
                        result = CollectorId;
                    }
                }
                else
                {
                    result = new byte[4];
                }
                return result;
            }
        }

        /// <summary>
        /// Resolves a flat configuration name to the type of the field it names. It strips the
        /// Capabilities prefix (12 characters) or the Request prefix (7 characters) to reach the
        /// nested class; e.g. CapabilitiesZLib looks up ZLib on CapabilitiesDetails. Matching is by
        /// exact, case-sensitive public field name.
        /// </summary>
        private Type GetFieldType(string Name)
        {
            // The prefixes are tested before the top-level lookup. A top-level field whose name
            // began with Capabilities or Request would therefore be routed to a nested class.
            if (Name.StartsWith("Capabilities"))
            {
                // Example: CapabilitiesOnline becomes Online, while the bare name Capabilities
                // becomes an empty string.
                Name = Name.Substring(12);

                // The bare names Capabilities and Request are the top-level fields that hold the
                // nested objects. Returning null lets Save and Load skip them instead of treating
                // them as values.
                if (String.IsNullOrEmpty(Name)) 
                    return null;

                return typeof(CapabilitiesDetails).GetField(Name).FieldType;
            }
            else if (Name.StartsWith("Request"))
            {
                Name = Name.Substring(7);

                if (String.IsNullOrEmpty(Name))
                    return null;

                return typeof(RequestDetails).GetField(Name).FieldType;
            }
            else
            {
                return typeof(GoogleVasConfig).GetField(Name).FieldType;
            }
        }

        /// <summary>
        /// Resolves names the same way as GetFieldType but reads the value from the Capabilities or
        /// Request instance, or from this object. It returns null for the bare prefix names.
        /// </summary>
        public object GetFieldValue(string Name)
        {
            if (Name.StartsWith("Capabilities"))
            {
                Name = Name.Substring(12);

                if (String.IsNullOrEmpty(Name))
                    return null;

                return typeof(CapabilitiesDetails).GetField(Name).GetValue(Capabilities);
            }
            else if (Name.StartsWith("Request"))
            {
                Name = Name.Substring(7);

                if (String.IsNullOrEmpty(Name))
                    return null;

                return typeof(RequestDetails).GetField(Name).GetValue(Request);
            }
            else
            {
                return typeof(GoogleVasConfig).GetField(Name).GetValue(this);
            }
        }

        /// <summary>
        /// Writes a value after resolving the name the same way; the bare prefix names are ignored.
        /// Load casts the reader's unsigned results down to byte or UInt16 before calling here, so
        /// the value matches the field's declared type.
        /// </summary>
        public void SetFieldValue(string Name, object Value)
        {

            if (Name.StartsWith("Capabilities"))
            {
                Name = Name.Substring(12);

                if (String.IsNullOrEmpty(Name))
                    return;

                typeof(CapabilitiesDetails).GetField(Name).SetValue(Capabilities, Value);
            }
            else if (Name.StartsWith("Request"))
            {
                Name = Name.Substring(7);

                if (String.IsNullOrEmpty(Name))
                    return;

                typeof(RequestDetails).GetField(Name).SetValue(Request, Value);
            }
            else
            {
                typeof(GoogleVasConfig).GetField(Name).SetValue(this, Value);
            }

        }

        /// <summary>
        /// Fills the configuration from snake_case keys, with false, zero or an empty string as the
        /// default for any absent key, then calls Validate. These keys differ from the field names
        /// that Load and Save use, so the two readers expect separate formats. UseSecureElement,
        /// LongTermPrivateKeyIndex, DoPush and the two payment split/stop flags are not read here
        /// and keep their current values.
        /// </summary>
        public void LoadFromJson(IConfigReader configReader)
        {
            this.SmartTapVersion = BinConvert.HexToWord(configReader.ReadString("smarttap_version", ""));
            this.UseOSE = configReader.ReadBoolean("use_ose", false);
            this.UseEncryption = configReader.ReadBoolean("encryption_supported", false);
            this.AllowSkippingSmartTap2Select = configReader.ReadBoolean("allow_skipping_smart_tap_2_select", false);
            this.DoPayment = configReader.ReadBoolean("request_payment", false);
            this.DoRequest = configReader.ReadBoolean("send_service_request", false);

            // The JSON names do not always match the fields: request_customer_info sets
            // WalletCustomer, and request_private_label_cards sets PrivateLabelCards.
            this.Request.PrivateLabelCards = configReader.ReadBoolean("request_private_label_cards", false);
            this.Request.AllValuablesExceptPpse = configReader.ReadBoolean("request_all_valuables_except_ppse", false);
            this.Request.AllValuables = configReader.ReadBoolean("request_all_valuables", false);
            this.Request.Offers = configReader.ReadBoolean("request_offers", false);
            this.Request.WalletCustomer = configReader.ReadBoolean("request_customer_info", false);
            this.Request.LoyaltyPrograms = configReader.ReadBoolean("request_loyalty_programs", false);
            this.Request.GiftCards = configReader.ReadBoolean("request_gift_cards", false);
            this.Request.EventTickets = configReader.ReadBoolean("request_event_tickets", false);
            this.Request.Flights = configReader.ReadBoolean("request_flights", false);
            this.Request.Transit = configReader.ReadBoolean("request_transit", false);

            this.Capabilities.Standalone = configReader.ReadBoolean("capabilities_standalone", false);
            this.Capabilities.SemiIntegrated = configReader.ReadBoolean("capabilities_semi_integrated", false);
            this.Capabilities.Unattended = configReader.ReadBoolean("capabilities_unattended", false);
            this.Capabilities.Online = configReader.ReadBoolean("capabilities_online", false);
            this.Capabilities.Offline = configReader.ReadBoolean("capabilities_offline", false);
            this.Capabilities.MMP = configReader.ReadBoolean("capabilities_mmp", false);
            this.Capabilities.ZLib = configReader.ReadBoolean("capabilities_zlib", false);
            this.Capabilities.Printer = configReader.ReadBoolean("capabilities_printer", false);
            this.Capabilities.PrinterGraphics = configReader.ReadBoolean("capabilities_printer_graphics", false);
            this.Capabilities.Display = configReader.ReadBoolean("capabilities_display", false);
            this.Capabilities.Images = configReader.ReadBoolean("capabilities_images", false);
            this.Capabilities.Audio = configReader.ReadBoolean("capabilities_audio", false);
            this.Capabilities.Animation = configReader.ReadBoolean("capabilities_animation", false);
            this.Capabilities.Video = configReader.ReadBoolean("capabilities_video", false);
            this.Capabilities.Payment = configReader.ReadBoolean("capabilities_payment", false);
            this.Capabilities.DigitalReceipt = configReader.ReadBoolean("capabilities_digital_receipt", false);
            this.Capabilities.ServiceIssuance = configReader.ReadBoolean("capabilities_service_issuance", false);
            this.Capabilities.OTAPOSData = configReader.ReadBoolean("capabilities_ota_pos_data", false);
            this.Capabilities.OnlinePIN = configReader.ReadBoolean("capabilities_online_pin", false);
            this.Capabilities.CDPIN = configReader.ReadBoolean("capabilities_cd_pin", false);
            this.Capabilities.Signature = configReader.ReadBoolean("capabilities_signature", false);
            // capabilities_none sets NoCVM, and the capabilities_vas_* keys below set the Pass*
            // flags.
            this.Capabilities.NoCVM = configReader.ReadBoolean("capabilities_none", false);
            this.Capabilities.DeviceGeneratedCode = configReader.ReadBoolean("capabilities_device_gen_code", false);
            this.Capabilities.SPGeneratedCode = configReader.ReadBoolean("capabilities_sp_gen_code", false);
            this.Capabilities.IDCapture = configReader.ReadBoolean("capabilities_id_capture", false);
            this.Capabilities.Biometric = configReader.ReadBoolean("capabilities_biometric", false);
            this.Capabilities.PassOnly = configReader.ReadBoolean("capabilities_vas_only", false);
            this.Capabilities.PaymentOnly = configReader.ReadBoolean("capabilities_payment_only", false);
            this.Capabilities.PassAndPayment = configReader.ReadBoolean("capabilities_vas_and_payment", false);
            this.Capabilities.PassOverPayment = configReader.ReadBoolean("capabilities_vas_over_payment", false);

            this.PresignedAuth = configReader.ReadBoolean("presigned_auth", false);
            this.LongTermKeyVersion = configReader.ReadUnsigned("long_term_key_version", 0);
            // This field is always overwritten, even when its key is absent. The ID fields below
            // are set only when their key holds a non-empty string and otherwise keep their
            // previous value.
            this.LongTermPrivateKey = BinConvert.HexToBytes(configReader.ReadString("terminal_long_term_private_key", ""));

            this.ForceTerminalNonce = BinConvert.HexToBytes(configReader.ReadString("terminal_nonce", ""));
            this.ForceTerminalEphemeralPrivateKey = BinConvert.HexToBytes(configReader.ReadString("terminal_ephemeral_private_key", ""));

            string value = configReader.ReadString("collector_id", "");
            // BinConvert.ParseDW turns the collector ID into a 32-bit value, stored as the four
            // bytes from BinUtils.FromDword. The location and terminal IDs are instead taken as
            // hex byte strings.
            if (!String.IsNullOrEmpty(value))
                this.CollectorId = BinUtils.FromDword(BinConvert.ParseDW(value));

            value = configReader.ReadString("location_id", "");
            if (!String.IsNullOrEmpty(value))
                this.LocationId = BinConvert.HexToBytes(value);

            value = configReader.ReadString("terminal_id", "");
            if (!String.IsNullOrEmpty(value))
                this.TerminalId = BinConvert.HexToBytes(value);

            value = configReader.ReadString("merchant_name", "");
            if (!String.IsNullOrEmpty(value))
                this.MerchantName = value;

            // Only the low 16 bits survive the mask and cast: a stored 0x12345 becomes 0x2345.
            this.MerchantCategoryCode = (ushort)(configReader.ReadUnsigned("merchant_category", 0) & 0x00FFFF);

            // Validate runs last, so the key is imported only after every field, including
            // UseSecureElement, has its final value.
            Validate();
        }

        /// <summary>
        /// Function to convert the Capabilities class into the WRE 254 input byte array
        /// </summary>
        /// <param name="config">The GoogleVasConfig object </param>
        /// <returns>The byte array to send to the WRE 254 input stream</returns>
        public static byte[] GetCapabilitiesByteArray(GoogleVasConfig config)
        {
            // Each flag becomes one bit, counting from the least significant bit within its byte.
            // Example: Standalone and Online give byte 0 = 0x01 | 0x08 = 0x09, and PassOnly alone
            // gives byte 4 = 0x01. Unset bits stay zero, including bit 7 of bytes 0, 1 and 2 and
            // the upper four bits of bytes 2 and 4.
            byte[] capabilities = new byte[5];

            if (config.Capabilities.Standalone) capabilities[0] |= 1 << 0;
            if (config.Capabilities.SemiIntegrated) capabilities[0] |= 1 << 1;
            if (config.Capabilities.Unattended) capabilities[0] |= 1 << 2;
            if (config.Capabilities.Online) capabilities[0] |= 1 << 3;
            if (config.Capabilities.Offline) capabilities[0] |= 1 << 4;
            if (config.Capabilities.MMP) capabilities[0] |= 1 << 5;
            if (config.Capabilities.ZLib) capabilities[0] |= 1 << 6;

            if (config.Capabilities.Printer) capabilities[1] |= 1 << 0;
            if (config.Capabilities.PrinterGraphics) capabilities[1] |= 1 << 1;
            if (config.Capabilities.Display) capabilities[1] |= 1 << 2;
            if (config.Capabilities.Images) capabilities[1] |= 1 << 3;
            if (config.Capabilities.Audio) capabilities[1] |= 1 << 4;
            if (config.Capabilities.Animation) capabilities[1] |= 1 << 5;
            if (config.Capabilities.Video) capabilities[1] |= 1 << 6;

            if (config.Capabilities.Payment) capabilities[2] |= 1 << 0;
            if (config.Capabilities.DigitalReceipt) capabilities[2] |= 1 << 1;
            if (config.Capabilities.ServiceIssuance) capabilities[2] |= 1 << 2;
            if (config.Capabilities.OTAPOSData) capabilities[2] |= 1 << 3;

            if (config.Capabilities.OnlinePIN) capabilities[3] |= 1 << 0;
            if (config.Capabilities.CDPIN) capabilities[3] |= 1 << 1;
            if (config.Capabilities.Signature) capabilities[3] |= 1 << 2;
            if (config.Capabilities.NoCVM) capabilities[3] |= 1 << 3;
            if (config.Capabilities.DeviceGeneratedCode) capabilities[3] |= 1 << 4;
            if (config.Capabilities.SPGeneratedCode) capabilities[3] |= 1 << 5;
            if (config.Capabilities.IDCapture) capabilities[3] |= 1 << 6;
            if (config.Capabilities.Biometric) capabilities[3] |= 1 << 7;

            if (config.Capabilities.PassOnly) capabilities[4] |= 1 << 0;
            if (config.Capabilities.PaymentOnly) capabilities[4] |= 1 << 1;
            if (config.Capabilities.PassAndPayment) capabilities[4] |= 1 << 2;
            if (config.Capabilities.PassOverPayment) capabilities[4] |= 1 << 3;

            return capabilities;
        }

        /// <summary>
        /// Function to convert the Request class into the list of service types to request
        /// </summary>
        /// <param name="config">The GoogleVasConfig object </param>
        /// <returns>The list of service types to request</returns>
        public static List<GoogleVasServiceType> GetServiceListToRequest(GoogleVasConfig config)
        {
            // The two all-valuables flags short-circuit the rest. AllValuables wins over
            // AllValuablesExceptPpse, and either one yields a single-entry list. Otherwise each
            // set flag adds one type in the fixed order below, and the list is empty when nothing
            // is requested.
            List<GoogleVasServiceType> value = new List<GoogleVasServiceType>();

            if (config.Request.AllValuables) 
                value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_ALL);
            else if (config.Request.AllValuablesExceptPpse) 
                value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_ALL_BUT_PPSE);
            else
            {
                if (config.Request.LoyaltyPrograms)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_LOYALTY);
                if (config.Request.Offers)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_OFFERS);
                if (config.Request.GiftCards)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_GIFT);
                if (config.Request.PrivateLabelCards)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_ACCESS);
                if (config.Request.EventTickets)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_EVENT);
                if (config.Request.Flights)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_FLIGHT);
                if (config.Request.Transit)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_TRANSIT);
                if (config.Request.WalletCustomer)
                    value.Add(GoogleVasServiceType.GSS_SERVICE_TYPE_WALLET_CUST);
            }
            return value;
        }

        /// <summary>
        /// Saves a config key from the configuration file
        /// </summary>
        /// <param name="configWriter">
        /// Linked configuration writer
        /// </param>
        /// <param name="Name">
        /// Config key name
        /// </param>
        void Save(IConfigWriter configWriter, string Name)
        {
            // Both lookups run before the null check. For the bare names Request and Capabilities
            // both return null, so those fields are skipped.
            Type fieldType = GetFieldType(Name);
            object fieldValue = GetFieldValue(Name);

            // The listed names are skipped quietly; any other name without a resolvable type logs
            // a warning.
            if (fieldType == null)
            {
                if (Name != "Request" && Name != "Push" && Name != "Capabilities")//Anonymous sub-class names
                    Logger.Warning("Unknown config field {0}", Name);
                return;
            }

            // The writer key is the flat field name itself, e.g. LongTermKeyVersion or
            // CapabilitiesZLib. Byte arrays are written as hex text, and numbers go through the
            // unsigned or signed writer according to their declared type. Any other field type is
            // skipped with a warning.
            if (fieldType == typeof(byte[]))
            {
                string hex = BinConvert.ToHex((byte[])fieldValue);
                configWriter.WriteString(Name, hex);
            }
            else if (fieldType == typeof(bool))
            {
                configWriter.WriteBoolean(Name, (bool)fieldValue);
            }
            else if (fieldType == typeof(byte))
            {
                configWriter.WriteUnsigned(Name, (byte)fieldValue);
            }
            else if (fieldType == typeof(UInt16))
            {
                configWriter.WriteUnsigned(Name, (UInt16)fieldValue);
            }
            else if (fieldType == typeof(UInt32))
            {
                configWriter.WriteUnsigned(Name, (UInt32)fieldValue);
            }
            else if (fieldType == typeof(Int32))
            {
                configWriter.WriteInteger(Name, (Int32)fieldValue);
            }
            else if (fieldType == typeof(String))
            {
                configWriter.WriteString(Name, (string)fieldValue);
            }
            else
            {
                Logger.Warning(
                    "Unsupported type {1} for config field {0}", 
                    Name, fieldType);
            }
        }

        /// <summary>
        /// Saves this configuration to the configuration file
        /// </summary>
        /// <param name="configWriter">
        /// Linked configuration writer
        /// </param>
        public void Save(IConfigWriter configWriter)
        {
            // Type.GetFields with no arguments returns only public fields, so the private valid
            // flag and the internal TerminalLongTermKey are never persisted. The nested objects
            // appear here as the bare names Request and Capabilities, which the single-name
            // overload skips.
            FieldInfo[] fields = typeof(GoogleVasConfig).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Save(configWriter, fieldInfo.Name);
            }

            // Nested flags are written under prefixed names so they cannot collide with top-level
            // fields and GetFieldType can route them back.
            fields = typeof(CapabilitiesDetails).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Save(configWriter, "Capabilities" + fieldInfo.Name);
            }

            fields = typeof(RequestDetails).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Save(configWriter, "Request" + fieldInfo.Name);
            }
        }

        /// <summary>
        /// Loads a config key from the configuration file
        /// </summary>
        /// <param name="configReader">
        /// Linked configuration reader
        /// </param>
        /// <param name="Name">
        /// Config key name
        /// </param>
        void Load(IConfigReader configReader, string Name)
        {
            // Mirrors the single-name Save: the same names are skipped or warned about. Each value
            // is read with a default of empty, false or zero when its key is missing.
            Type fieldType = GetFieldType(Name);

            if (fieldType == null)
            {
                if (Name != "Request" && Name != "Push" && Name != "Capabilities")//Anonymous sub-class names
                    Logger.Warning("Unknown config field {0}", Name);
                return;
            }

            if (fieldType == typeof(byte[]))
            {
                string hex = configReader.ReadString(Name, "");
                SetFieldValue(Name, BinConvert.HexToBytes(hex));
            }
            else if (fieldType == typeof(bool))
            {
                SetFieldValue(Name, configReader.ReadBoolean(Name, false));
            }
            else if (fieldType == typeof(byte))
            {
                // The narrowing casts keep only the low bits and raise no error: a stored 300
                // becomes 44 as a byte, and 70000 becomes 4464 as a UInt16.
                uint value = configReader.ReadUnsigned(Name, 0);
                SetFieldValue(Name, (byte) value);
            }
            else if (fieldType == typeof(UInt16))
            {
                uint value = configReader.ReadUnsigned(Name, 0);
                SetFieldValue(Name, (UInt16)value);
            }
            else if (fieldType == typeof(UInt32))
            {
                uint value = configReader.ReadUnsigned(Name, 0);
                SetFieldValue(Name, value);
            }
            else if (fieldType == typeof(Int32))
            {
                Int32 value = configReader.ReadInteger(Name, 0);
                SetFieldValue(Name, value);
            }
            else if (fieldType == typeof(String))
            {
                string value = configReader.ReadString(Name, "");
                SetFieldValue(Name, value);
            }
            else
            {
                Logger.Warning(
                    "Unsupported type {1} for config field {0}",
                    Name, fieldType);
            }
        }

        /// <summary>
        /// Loads this configuration from the configuration file
        /// </summary>
        /// <param name="configReader">
        /// Linked configuration reader
        /// </param>
        public void Load(IConfigReader configReader)
        {
            // Reads every public field in the same order as Save, then calls Validate.
            // TerminalLongTermKey is not persisted, so re-importing the private key here is the
            // only way it comes back.
            FieldInfo[] fields = typeof(GoogleVasConfig).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Load(configReader, fieldInfo.Name);
            }

            fields = typeof(CapabilitiesDetails).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Load(configReader, "Capabilities" + fieldInfo.Name);
            }

            fields = typeof(RequestDetails).GetFields();

            foreach (FieldInfo fieldInfo in fields)
            {
                Load(configReader, "Request" + fieldInfo.Name);
            }

            Validate();
        }
        #region Static File Helpers        
        /// <summary>
        /// Imports the configuration from JSON file
        /// </summary>
        /// <param name="FileName">
        /// Name of the configuration file
        /// </param>
        public static GoogleVasConfig LoadFromJsonFile(string FileName)
        {
            // Returns null for a missing file or a reader that cannot be opened. Otherwise the
            // returned configuration may still be invalid, so callers check IsValid to learn
            // whether the key loaded.
            if(!File.Exists(FileName))
            {
                Logger.Error("File not found: " + FileName);
                return null;
            }
            
            IConfigReader configReader = JsonCfgFile.OpenReadOnly(FileName, "preference_");

            if (configReader == null)
            {
                Logger.Error("Invalid Config file!");
                return null;
            }

            GoogleVasConfig config = new GoogleVasConfig();
            config.LoadFromJson(configReader);
            return config;
        }

        /// <summary>
        /// A flag becomes the one-byte hex value 01 for true or 00 for false, passed on to the
        /// string overload.
        /// </summary>
        private static void WriteRegister(CfgFile cfgFile, ushort registerIndex, bool value)
        {
            byte byteValue = 0;
            if (value)
                byteValue = 0x01;
            else
                byteValue = 0x00;

            WriteRegister(cfgFile, registerIndex, BinConvert.ToHex(byteValue));
        }

        private static void WriteRegister(CfgFile cfgFile, ushort registerIndex, byte value)
        {
            WriteRegister(cfgFile, registerIndex, BinConvert.ToHex(value));
        }

        private static void WriteRegister(CfgFile cfgFile, ushort registerIndex, byte[] value)
        {
            WriteRegister(cfgFile, registerIndex, BinConvert.ToHex(value));
        }

        /// <summary>
        /// Every overload ends here. The register index, converted to hex text by BinConvert.ToHex,
        /// is the key. A null or empty value is written as an empty string, so the register is
        /// still present.
        /// </summary>
        private static void WriteRegister(CfgFile cfgFile, ushort registerIndex, string value)
        {
            if (value != null && value.Length > 0)
                cfgFile.WriteString(BinConvert.ToHex(registerIndex), value);
            else
                cfgFile.WriteString(BinConvert.ToHex(registerIndex), "");
        }

        /// <summary>
        /// Save current config to spring core compatible file
        /// </summary>
        /// <param name="config">Configuration to save</param>
        /// <param name="fileName">Filename of the config file</param>
        /// <returns></returns>
        public static Boolean SaveToSpringCoreConfigFile(GoogleVasConfig config, string fileName)
        {
            // Registers from 0x0501 upward are numbered by the order of the writes below.
            // Inserting, removing or reordering a write shifts every later register: capabilities
            // land at 0x0501, service types at 0x0502 and the terminal ID at 0x050E.
            ushort currentRegister = 0x0501;

            // Any existing file is deleted before the new one is built. If the final save fails,
            // the earlier file is already gone.
            if (File.Exists(fileName))
                File.Delete(fileName);

            CfgFile cfgFile = new CfgFile(fileName, false, false);

            byte[] buffer = new byte[0];

            List<byte> serviceTypes = new List<byte>();

            cfgFile.WriteName("[general]");
            cfgFile.WriteString("product", "score-full");
            cfgFile.WriteName("[raw]");
            // Registers 0x0310 to 0x0315 are written at fixed indexes before the numbered run
            // starts. The collector ID goes out in the four-byte form from CollectorId_4.
            WriteRegister(cfgFile, 0x0310, 0xD2);
            WriteRegister(cfgFile, 0x0313, config.CollectorId_4);

            /* The test report harness needs OwnerPublicKeyKeyId (sent by the Google terminal event),
             * so the key version is written to its own register. */
            buffer = BitConverter.GetBytes(config.LongTermKeyVersion);
            // The key version is written big-endian whatever the host byte order, so version 1
            // becomes 00 00 00 01.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buffer);
            WriteRegister(cfgFile, 0x0314, buffer);
            
            WriteRegister(cfgFile, 0x0315, config.LongTermPrivateKey);

            buffer = GetCapabilitiesByteArray(config);
            WriteRegister(cfgFile, currentRegister++, buffer);

            // Each service type is written as its enum value cast to a byte, in the order
            // GetServiceListToRequest produced. An empty request list writes an empty register.
            List<GoogleVasServiceType> serviceList = GetServiceListToRequest(config);
            serviceTypes.Clear();
            foreach (GoogleVasServiceType item in serviceList)
                serviceTypes.Add((byte)item);

            WriteRegister(cfgFile, currentRegister++, serviceTypes.ToArray());

            // Flag registers 0x0503 to 0x0508 hold, in order, UseOSE, UseEncryption,
            // AllowSkippingSmartTap2Select, DoPayment, DoRequest and PresignedAuth, each as 01 or
            // 00.
            WriteRegister(cfgFile, currentRegister++, config.UseOSE);
            WriteRegister(cfgFile, currentRegister++, config.UseEncryption);

            WriteRegister(cfgFile, currentRegister++, config.AllowSkippingSmartTap2Select);
            WriteRegister(cfgFile, currentRegister++, config.DoPayment);
            WriteRegister(cfgFile, currentRegister++, config.DoRequest);
            WriteRegister(cfgFile, currentRegister++, config.PresignedAuth);

            // The forced nonce goes to 0x0509, the forced ephemeral key to 0x050A and the location
            // ID to 0x050B.
            WriteRegister(cfgFile, currentRegister++, config.ForceTerminalNonce);
            WriteRegister(cfgFile, currentRegister++, config.ForceTerminalEphemeralPrivateKey);

            WriteRegister(cfgFile, currentRegister++, config.LocationId);

            // Both branches advance the register counter, so the merchant category code stays at
            // 0x050D whether or not a name is set.
            if (config.MerchantName != null && config.MerchantName.Length > 0)
            {
                byte[] nameArray = BinConvert.AsciiToHex(config.MerchantName);
                WriteRegister(cfgFile, currentRegister++, nameArray);
            }
            else
                WriteRegister(cfgFile, currentRegister++, "");

            // The code is 16-bit, so ToHex writes it as a 16-bit hex string.
            WriteRegister(cfgFile, currentRegister++, BinConvert.ToHex(config.MerchantCategoryCode));

            WriteRegister(cfgFile, currentRegister++, config.TerminalId);

            // A failed save logs a warning and returns false to the caller.
            if (!cfgFile.Save())
            {
                Logger.Warning("Saving failed");
                return false;
            }

            return true;
        }
        #endregion

        #region Some base configurations
        /// <summary>
        /// Demonstration preset: Smart Tap 1, OSE and encryption on, all valuables requested and
        /// the pass-only capability set. The collector ID 12345678 is converted by
        /// BinUtils.FromQword, and CollectorId_4 trims it to four bytes when it is longer. The
        /// preset ends with Validate, so IsValid reflects the key import.
        /// </summary>
        public static GoogleVasConfig GoogleDemo()
        {
            GoogleVasConfig config = new GoogleVasConfig();
            config.SmartTapVersion = 1;
            config.UseOSE = true;
            config.AllowSkippingSmartTap2Select = true;
            
            UInt64 value;
            // The parse result is ignored. The literal always parses, so value holds 12345678.
            UInt64.TryParse("12345678", out value);
            
            config.CollectorId = BinUtils.FromQword(value);
            Logger.Debug("{0}", BinConvert.ToHex(config.CollectorId));
            config.DoRequest = true;
            config.Request.AllValuables = true;
            config.Capabilities.PassOnly = true;
            config.UseEncryption = true;
            config.LongTermKeyVersion = 1;
            config.LongTermPrivateKey = 
                BinConvert.HexToBytes("0000000000000000000000000000000000000000000000000000000000000000");
            config.Validate();
            return config;
        }
        /// <summary>
        /// Same settings as GoogleDemo except that AllowSkippingSmartTap2Select is false.
        /// </summary>
        public static GoogleVasConfig VeldaNixDemo()
        {
            GoogleVasConfig config = new GoogleVasConfig();
            config.SmartTapVersion = 1;
            config.UseOSE = true;
            config.AllowSkippingSmartTap2Select = false;

            UInt64 value;
            UInt64.TryParse("12345678", out value);

            config.CollectorId = BinUtils.FromQword(value);
            Logger.Debug("{0}", BinConvert.ToHex(config.CollectorId));
            config.DoRequest = true;
            config.Request.AllValuables = true;
            config.Capabilities.PassOnly = true;
            config.UseEncryption = true;
            config.LongTermKeyVersion = 1;
            config.LongTermPrivateKey =
                BinConvert.HexToBytes("0000000000000000000000000000000000000000000000000000000000000000");
            config.Validate();
            return config;
        }
        #endregion
    }
}
