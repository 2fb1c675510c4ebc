/*
 * Holds the state of one wallet tap session: identifiers, nonces, ephemeral EC keys, derived keys
 * and status flags that other code fills in during the exchange. The constructor creates a random
 * 8-byte session id and, unless the config forces values, a random 32-byte terminal nonce and
 * ephemeral private key. It then derives the matching terminal public key. GetMobileDeviceNonce
 * picks the device nonce from whichever source has been set.
 */
using VeldaNix.LibCs;


namespace VeldaNix.GoogleVas
{
    internal class GoogleVasSession
	{
		GoogleVasConfig config;

		public bool SmartTapIsImplicit;

		public byte[] SessionId = null;

		public byte SequenceNumber;

		public byte[] CryptographicMasterNonce = null;

		public byte[] SmartTap2FciNonce = null;

		public byte[] SmartTap2MobileDeviceNonce = null;

		public byte[] MobileDeviceEphemeralPublicKey = null;

		public byte[] TerminalNonce = null;
		internal Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters TerminalEphemeralKey = null;
		public byte[] TerminalEphemeralPrivateKey = null;
		public byte[] TerminalEphemeralPublicKey = null;

		public byte[] Signature = null;

		public bool AuthenticationOK = false;

		public bool SessionKeyOK = false;

		public byte[] SharedSecret = null;

		public byte[] AesKey = null;

		public byte[] HmacKey = null;

		public bool PhoneHasDiscretionaryTemplate = false;

        public ushort SmartTapMaxVersionSupported;
        public ushort SmartTapMinVersionSupported;
        public bool SmartTapSupported = true;

		public GoogleVasSession(GoogleVasConfig config)
		{
            this.config = config;

			SessionId = PRNG.Generate(8);

			// A null or zero-length forced nonce counts as not forced; a forced nonce of any other
			// length is used as given.
			if ((config.ForceTerminalNonce == null) || (config.ForceTerminalNonce.Length == 0))
			{
				TerminalNonce = PRNG.Generate(32);
				Logger.Debug("Generating a nonce: {0}", BinConvert.ToHex(TerminalNonce));
			}
			else
			{
				TerminalNonce = config.ForceTerminalNonce;
				Logger.Debug("Nonce is forced: {0}", BinConvert.ToHex(TerminalNonce));
			}

			if ((config.ForceTerminalEphemeralPrivateKey == null) || (config.ForceTerminalEphemeralPrivateKey.Length == 0))
			{
				TerminalEphemeralPrivateKey = PRNG.Generate(32);
				Logger.Debug("Generating an ephemeral private key");
			}
			else
			{
				TerminalEphemeralPrivateKey = config.ForceTerminalEphemeralPrivateKey;
				Logger.Debug("Ephemeral private key is forced");
			}

			Logger.Debug("Load ephemeral key");
			// The public key is always derived from the chosen private key, so a forced private
			// key gives the same public key in every session.
			TerminalEphemeralKey = GoogleVasCrypto.ECC.ImportPrivateKey(TerminalEphemeralPrivateKey);
			TerminalEphemeralPublicKey = GoogleVasCrypto.ECC.EncodePublic(GoogleVasCrypto.ECC.ExtractPublicKey(TerminalEphemeralKey), true);
		}

		/// <summary>
		/// Returns the first nonce that is not null, in the order: device nonce, FCI nonce, master
		/// nonce. For example, if only the FCI and master nonces are set, it returns the FCI nonce.
		/// It returns null when none is set.
		/// </summary>
		public byte[] GetMobileDeviceNonce()
		{
			if (SmartTap2MobileDeviceNonce != null)
			{
				return SmartTap2MobileDeviceNonce;
			}
			else if (SmartTap2FciNonce != null)
			{
				return SmartTap2FciNonce;
			}
			else if (CryptographicMasterNonce != null)
			{
				return CryptographicMasterNonce;
			}
			return null;
		}
	}
}
