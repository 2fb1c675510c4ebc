/*
 * Declares bindings to the Windows smart-card service, plus a managed wrapper that turns the
 * native reader multi-string into an array. A context from EstablishContext is passed to
 * ListReaders, GetStatusChange and Connect. The card handle returned by Connect then goes to
 * Transmit, Control and Disconnect, and ReleaseContext ends the context. Every binding returns the
 * PC/SC status code, and the wrapper treats any nonzero code as failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VeldaNix.PCSC
{
    /// <summary>
    /// The PC/SC API of winscard.dll, with Windows' types: DWORD and LONG are 32-bit, contexts and
    /// card handles are pointer-sized. The ANSI ("A") entry points are used where strings pass.
    /// </summary>
    public static class SCARD
    {
        const string WinSCard = "winscard.dll";

        /// <summary>
        /// The fields follow the native reader-state layout in order. rgbAtr is marshalled inline
        /// as exactly 36 bytes, and cbAtr says how many of them hold the ATR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct READERSTATE
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport(WinSCard, EntryPoint = "SCardEstablishContext")]
        public static extern uint EstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(WinSCard, EntryPoint = "SCardReleaseContext")]
        public static extern uint ReleaseContext(IntPtr hContext);

        [DllImport(WinSCard, EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        static extern uint ListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        /// <summary>
        /// Lists the readers of the groups given as a multi-string (names ended by NUL, the list by
        /// a second NUL).
        /// </summary>
        public static uint ListReaders(IntPtr hContext, string Groups, out string[] Readers)
        {
            Readers = null;
            byte[] groups = (Groups != null) ? Encoding.ASCII.GetBytes(Groups) : null;
            uint length = 0;
            // A null buffer asks only for the needed size, so the second call gets a buffer of
            // exactly that many bytes.
            uint code = ListReaders(hContext, groups, null, ref length);
            if (code != 0)
                return code;

            byte[] buffer = new byte[length];
            code = ListReaders(hContext, groups, buffer, ref length);
            if (code != 0)
                return code;

            List<string> names = new List<string>();
            // The ANSI result uses one byte per character. For example, "A\0B\0\0" with a length
            // of 5 splits into "A", "B", "" and "", and the empty pieces from the terminators are
            // dropped.
            foreach (string name in Encoding.ASCII.GetString(buffer, 0, (int)length).Split('\0'))
                if (name.Length > 0)
                    names.Add(name);
            Readers = names.ToArray();
            return code;
        }

        /// <summary>
        /// [In, Out] copies the states back, so each entry's dwEventState and ATR are updated in
        /// the caller's array.
        /// </summary>
        [DllImport(WinSCard, EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern uint GetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport(WinSCard, EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern uint Connect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport(WinSCard, EntryPoint = "SCardDisconnect")]
        public static extern uint Disconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// pcbRecvLength carries the receive buffer's size in and the number of bytes received out.
        /// </summary>
        [DllImport(WinSCard, EntryPoint = "SCardTransmit")]
        public static extern uint Transmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, uint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength);

        [DllImport(WinSCard, EntryPoint = "SCardControl")]
        public static extern uint Control(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, uint cbInBufferSize, byte[] lpOutBuffer, uint cbOutBufferSize, out uint lpBytesReturned);
    }
}
