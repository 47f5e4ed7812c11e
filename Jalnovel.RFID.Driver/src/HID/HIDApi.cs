/*
 * Declares the winscard.dll entry points the RFID driver calls: establishing and releasing a
 * context, listing readers, connecting to and disconnecting from a card, reading its status,
 * waiting on reader changes and exchanging commands with the card or reader. The context handle
 * comes first and feeds listing, status changes and connect; the card handle from connect then
 * feeds status, transmit, control and disconnect. Two public wrappers change parameter shapes
 * before calling private externs.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalnovel.RFID.Driver.HID
{
    /// <summary>
    /// PC/SC calls into winscard.dll. Return codes are the PC/SC status codes, 0 meaning success.
    /// </summary>
    public static class HIDApi
    {
        [DllImport("winscard.dll")]
        public static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        public static extern uint SCardIsValidContext(IntPtr hContext);

        /// <summary>
        /// Per PC/SC, pcchReaders carries the buffer length in and the needed length out, and the
        /// names come back as one ANSI multi-string, each name NUL-ended and the list closed by an
        /// extra NUL.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern uint SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern uint SCardConnect(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, ref IntPtr phCard, ref IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern uint SCardDisconnect(IntPtr hCard, int dwDisposition);

        /// <summary>
        /// The ATR buffer goes to winscard as the array itself, which the reference would not give.
        /// </summary>
        public static uint SCardStatus(IntPtr hCard, string szReaderName, ref int pcchReaderLen, ref int pdwState, ref int pdwProtocol, ref byte[] pbAtr, ref int pcbAtrLen)
        {
            return SCardStatusA(hCard, szReaderName, ref pcchReaderLen, ref pdwState, ref pdwProtocol, pbAtr, ref pcbAtrLen);
        }

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern uint SCardStatusA(IntPtr hCard, string szReaderName, ref int pcchReaderLen, ref int pdwState, ref int pdwProtocol, byte[] pbAtr, ref int pcbAtrLen);

        /// <summary>
        /// Passing one struct by ref hands winscard a single entry, so a cReaders of 1 is the count
        /// that matches it; dwTimeout is in milliseconds.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern uint SCardGetStatusChange(IntPtr hContext, int dwTimeout, ref HIDConstants.SCARD_READERSTATE rgReaderStates, int cReaders);

        [DllImport("winscard.dll")]
        public static extern uint SCardTransmit(IntPtr hCard, ref HIDConstants.SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, ref HIDConstants.SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        /// <summary>
        /// The out-buffer size goes to winscard by value, which the reference would not give.
        /// </summary>
        public static uint SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, ref int nOutBufferSize, ref IntPtr lpBytesReturned)
        {
            // With nOutBufferSize passed without ref, this call resolves to the private extern
            // below rather than back to this method.
            return SCardControl(hCard, dwControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
        }

        [DllImport("winscard.dll")]
        private static extern uint SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, ref IntPtr lpBytesReturned);
    }
}
