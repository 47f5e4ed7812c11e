using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Jalnovel.RFID.Driver.HID;
using Jalnovel.RFID.Driver.Models;

namespace Jalnovel.RFID.Driver
{
    public abstract class ReaderContext : IReaderContext
    {
        public bool CardDetected { get; set; }
        public bool ContextEstablished { get; private set; }
        public string CardUID { get; set; } = string.Empty;
        public bool NotifyCardChanges { get; set; } = true;
        public bool ReaderDetected { get; private set; }
        public string ReaderName { get; private set; }
        public List<string> ReaderNames { get; private set; }
        /// <summary>
        /// Only switches the reader when a card is detected and the mode differs; otherwise the
        /// assignment is silently ignored and the stored mode is unchanged.
        /// </summary>
        public ReaderModeName ReaderMode
        {
            get => _readerMode;

            set
            {
                // The status task keeps off the card state while the switch resets the card.
                lock (_cardLock)
                {
                    // ReaderMode is compared through the getter, so it reads the stored field and
                    // not the hardware.
                    if (CardDetected && ReaderMode != value)
                    {
                        _modeChanges++;
                        ScardResult changeReaderResult = ChangeReaderMode(value);
                        if (changeReaderResult.IsSuccess)
                        {
                            _readerMode = value;
                        }
                        else {
                            throw new Exception("Error changing reader mode: " + changeReaderResult.StatusCode.ToString());
                        }
                    }
                }
            }
        }
        protected static uint JalnovelGenericErrorCode => 90001;

        /// <summary>
        /// This method is for detecting a card. If the context or reader are not detected, they will be retrieved.
        /// </summary>
        public void ConfirmCardPresent()
        {
            if (!ContextEstablished)
            {
                EstablishContext();
            }
            if (!ReaderDetected)
            {
                DetectReader();
            }
            if (!CardDetected)
            {
                DetectCard();
            }
        }
        /// <summary>
        /// This method verifies if a card is present on the reader by connecting to it.
        /// </summary>
        public void DetectCard()
        {
            // Does nothing without context or reader, leaving CardDetected at its previous value.
            if (ContextEstablished && ReaderDetected)
            {

                var result = ConnectCard();
                if (result.IsSuccess)
                {
                    CardDetected = true;
                }
                else
                {
                    ClearCardInfo();
                }
            }
        }

        /// <summary>
        /// This method detects the highest priority reader connected and stores its name.
        /// </summary>
        public void DetectReader()
        {
            if (!ContextEstablished)
            {
                EstablishContext();
            }
            // GetReaderNames sets ReaderNames, which is checked below.
            GetReaderNames();
            if (ReaderNames != null)
            {
                // The 5x21 wins when both readers are attached.
                if (ReaderNames.Any(r => r == "OMNIKEY CardMan 5x21-CL 0"))
                {
                    ReaderDetected = true;
                    ReaderName = "OMNIKEY CardMan 5x21-CL 0";
                    return;
                }

                if (ReaderNames.Any(r => r == "HID Global OMNIKEY 5022 Smart Card Reader 0"))
                {
                    ReaderDetected = true;
                    ReaderName = "HID Global OMNIKEY 5022 Smart Card Reader 0";
                    return;
                }
            }
            // Anything else counts as no reader, which also drops card data.
            ReaderDetected = false;
            ReaderName = string.Empty;
            ClearCardInfo();
        }

        /// <summary>
        /// This method reads the card UID (also called card serial number)
        /// Send the buffer to the reader
        /// </summary>
        /// <return></return>
        public virtual ScardTransmitResult ReadUID()
        {
            if (ReaderName == "OMNIKEY CardMan 5x21-CL 0" || ReaderName == "HID Global OMNIKEY 5022 Smart Card Reader 0")
            {
                var readUidBuffer = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
                return ReadCardId(readUidBuffer);
            }
            return new ScardTransmitResult(0);
        }

        public virtual ScardTransmitResult ReadCardId(byte[] sendBuffer)
        {
            ConnectCard();
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();
            var data = new byte[0xFF];
            int length = 0xFF;
            var retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBuffer, sendBuffer.Length, ref rIoRequest, data, ref length);
            if (retCode == 0 && TransmitIsValid(data, length))
            {
                // Two hex characters per byte, minus four for the trailing status word 90 00; a
                // 9-byte reply, for example, gives a 14-character UID.
                CardUID = BitConverter.ToString(data).Replace("-", string.Empty).Substring(0, length * 2 - 4);
                var resultTransmit = new ScardTransmitResult()
                {
                    StatusCode = retCode,
                    IsSuccess = true,
                    Data = data
                };
                return resultTransmit;
            }
            CardUID = string.Empty;
            // A reply shorter than two bytes would index before the array here.
            return new ScardTransmitResult(retCode, data[length - 2], data[length - 1]);
        }

        /// <summary>
        /// This method checks the status of the context (whether it is valid) and the reader (if connected). This method runs as a thread.
        /// </summary>
        /// <param name="token"></param>
        protected void CardStatusChecker(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            if (!ContextEstablished)
            {
                EstablishContext();
            }
            if (!ReaderDetected)
            {
                DetectReader();
            }

            // Without a reader, waits with no timeout on the PnP notification pseudo-reader until
            // one is attached.
            if (!ReaderDetected)
            {
                while (string.IsNullOrEmpty(ReaderName))
                {
                    HIDApi.SCardGetStatusChange(_readerContextHandler, -1, ref DetectReaderState, 1);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Copying the event state into the current state makes the next wait block
                    // until something changes again.
                    DetectReaderState.RdrCurrState = DetectReaderState.RdrEventState;
                    DetectReader();
                }
            }
            else
            {
                while (!string.IsNullOrEmpty(ReaderName))
                {
                    HIDConstants.SCARD_READERSTATE cardState;
                    int modeChanges;
                    lock (_cardLock)
                    {
                        if (!ContextEstablished)
                        {
                            EstablishContext();
                        }
                        DetectCardState.RdrName = ReaderName;
                        cardState = DetectCardState;
                        modeChanges = _modeChanges;
                    }
                    // A 5-second timeout keeps the loop waking so cancellation and a lost context
                    // are noticed. The wait runs on a copy, outside the lock, so a mode switch does
                    // not wait for it.
                    var ret = HIDApi.SCardGetStatusChange(_readerContextHandler, 5000, ref cardState, 1);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    lock (_cardLock)
                    {
                        // A mode switch during the wait has followed the card itself, so what this
                        // wait saw is out of date.
                        if (modeChanges != _modeChanges)
                        {
                            continue;
                        }
                        DetectCardState = cardState;
                        DetectCardState.RdrCurrState = DetectCardState.RdrEventState;
                        // A failed wait, including a timeout, re-runs reader detection, which ends
                        // the loop if the reader is gone.
                        if (ret != 0)
                        {
                            DetectReader();
                        }
                        else if (DetectCardState.ATRLength == 0)
                        {
                            ClearCardInfo();
                            DetectReader();
                        }
                        else
                        {
                            DetectCard();
                            ReadUID();
                        }
                        // Fires after every wake, timeouts included, not only on real card changes.
                        if (NotifyCardChanges)
                        {
                            OnCardChanged(EventArgs.Empty);
                        }
                    }
                }
            }

            // Leaving the loop means the reader disappeared, so the context is rebuilt and
            // monitoring starts again by recursion.
            ReleaseContext();
            CardStatusChecker(token);
        }
        /// <summary>
        /// This method Changes de Reader's mode to CARD or MIFARE. MIFARE mode emulates a MIFARE card. If the card is already in the input mode, nothing will happen
        /// </summary>
        /// <param name="mode">The desired mode</param>
        protected ScardResult ChangeReaderMode(ReaderModeName mode)
        {
            if(ReaderName == "OMNIKEY CardMan 5x21-CL 0")
            {
                ConfirmCardPresent();
                if (CardDetected)
                {
                    var pbSendBuffer = new byte[8];
                    var dwSendLength = 8;
                    var pbRecvBuffer = new byte[255];
                    var pcbRecvLength = 255;
                    var lpBytesReturned = IntPtr.Zero;
                    pbSendBuffer[0] = 0x04; //CARD READER INTERFACE
                    // The mode's enum value is sent as is, so its numbers must match what the
                    // reader expects.
                    pbSendBuffer[4] = (byte)mode; //CARD READER MODE
                    var retCode = HIDApi.SCardControl(cardHandler, GetControlCode(), pbSendBuffer, dwSendLength, pbRecvBuffer, ref pcbRecvLength, ref lpBytesReturned);
                    // A successful switch resets the card, so stale UID data is dropped.
                    if (retCode == 0)
                    {
                        ClearCardInfo();
                    }
                    //Wait for card reset
                    DetectCardState.RdrCurrState = 0;
                    DetectCardState.RdrEventState = 0;
                    DetectCardState.RdrName = ReaderName;
                    uint ret = 1;
                    // Waits until the card shows an ATR again; a wait that fails or times out,
                    // because the card or the reader has gone, ends it.
                    while (ret != 0 || DetectCardState.ATRLength == 0)
                    {
                        ret = HIDApi.SCardGetStatusChange(_readerContextHandler, 5000, ref DetectCardState, 1);
                        DetectCardState.RdrCurrState = DetectCardState.RdrEventState;
                        if (ret != 0)
                        {
                            break;
                        }
                    }

                    DetectCard();
                    ReadUID();
                    return new ScardResult(retCode);
                }
            }
            if (ReaderName == "HID Global OMNIKEY 5022 Smart Card Reader 0")
            {
                ConfirmCardPresent();
                if (CardDetected)
                {
                    var pbSendBuffer = new byte[7];
                    var pbRecvBuffer = new byte[255];
                    var dwSendLength = 7;
                    var pcbRecvLength = 255;
                    pbSendBuffer[0] = 0xFF; //CLA Instruction Class
                    pbSendBuffer[1] = 0x68;//INS Instruction Code
                    pbSendBuffer[2] = 0x0E;//P1
                    // P2 picks the pipe: 0x06 for Mifare, 0x07 for classic mode.
                    pbSendBuffer[3] = mode == ReaderModeName.Mifare ? (byte)0x06 : (byte)0x07; // P2: Pipe ID. For Mifare Mode 0x06. Clasic mode 0x07
                    pbSendBuffer[4] = 0x01;// Lc. Length of Data Field
                    pbSendBuffer[5] = 0x00;

                    var sIoRequest = GetIoRequest();
                    var rIoRequest = GetIoRequest();
                    // The status word is read from the first two reply bytes, on the assumption
                    // that the reply holds nothing else.
                    var result = new ScardTransmitResult(HIDApi.SCardTransmit(cardHandler, ref sIoRequest, pbSendBuffer, dwSendLength, ref rIoRequest, pbRecvBuffer, ref pcbRecvLength), pbRecvBuffer[0], pbRecvBuffer[1]);
                    if(result.IsSuccess)
                    {
                        // A second command with P2 0x00 and data 0x02 follows only when the first
                        // succeeded.
                        pbSendBuffer[3] = 0x00;
                        pbSendBuffer[5] = 0x02;
                        result = new ScardTransmitResult(HIDApi.SCardTransmit(cardHandler, ref sIoRequest, pbSendBuffer, dwSendLength, ref rIoRequest, pbRecvBuffer, ref pcbRecvLength), pbRecvBuffer[0], pbRecvBuffer[1]);
                    }
                    if (result.IsSuccess)
                    {
                        ClearCardInfo();
                    }
                    //Wait for card reset
                    DetectCardState.RdrCurrState = 0;
                    DetectCardState.RdrEventState = 0;
                    DetectCardState.RdrName = ReaderName;
                    uint ret = 1;
                    while (ret != 0 || DetectCardState.ATRLength == 0)
                    {
                        ret = HIDApi.SCardGetStatusChange(_readerContextHandler, 5000, ref DetectCardState, 1);
                        DetectCardState.RdrCurrState = DetectCardState.RdrEventState;
                        if (ret != 0)
                        {
                            break;
                        }
                    }

                    DetectCard();
                    ReadUID();
                    return result;
                }
            }
            // Also returned when no card is present or the reader is not one of the two named.
            return new ScardResult(JalnovelGenericErrorCode);
        }
        /// <summary>
        /// This method Establishes a connection between the program and the card.
        /// </summary>
        protected ScardResult ConnectCard()
        {
            // A connection that still reaches the card is kept. One that does not, after the card
            // was removed or reset, is closed before the new one, so connections do not pile up.
            if (cardHandler != IntPtr.Zero)
            {
                var readerNameLength = 0;
                var state = 0;
                var protocol = 0;
                var atr = new byte[36];
                var atrLength = atr.Length;
                if (HIDApi.SCardStatus(cardHandler, null, ref readerNameLength, ref state, ref protocol, ref atr, ref atrLength) == 0)
                {
                    return new ScardResult(0);
                }
                HIDApi.SCardDisconnect(cardHandler, HIDConstants.SCARD_LEAVE_CARD);
                cardHandler = IntPtr.Zero;
            }
            // Opens in shared mode so other applications can keep using the reader; T1 is the
            // preferred protocol.
            return new ScardResult(HIDApi.SCardConnect(_readerContextHandler, ReaderName, HIDConstants.SCARD_SHARE_SHARED, HIDConstants.SCARD_PROTOCOL_T1, ref cardHandler, ref _cardProtocol));
        }
        /// <summary>
        /// This method disconnects the program from the card.
        /// </summary>
        protected void DisconnectCard()
        {
            // A zero handle means nothing was ever connected.
            if (cardHandler == IntPtr.Zero)
            {
                return;
            }
            var result = HIDApi.SCardDisconnect(cardHandler, HIDConstants.SCARD_LEAVE_CARD);
            if (result == 0)
            {
                ClearCardInfo();
            }
        }
        /// <summary>
        /// This method establishes a resource manager context (scope).
        /// </summary>
        protected void EstablishContext()
        {
            var retCode = HIDApi.SCardEstablishContext(_resourceManagerScope, IntPtr.Zero, IntPtr.Zero, out _readerContextHandler);
            ContextEstablished = retCode == 0;
            // Resetting the tracked states makes the first status wait report the current state at
            // once.
            DetectCardState.RdrCurrState = 0;
            DetectCardState.RdrEventState = 0;
            DetectCardState.UserData = string.Empty;

        }
        /// <summary>
        /// This method creates a io request for the communication with the reader/card.
        /// </summary>
        /// <param name="cbPciLength">Length of the request</param>
        /// <returns>IO request structure to be used in comunication calls</returns>
        protected HIDConstants.SCARD_IO_REQUEST GetIoRequest(int cbPciLength = 8)
        {
            var ioRequest = new HIDConstants.SCARD_IO_REQUEST();
            {
                ioRequest.cbPciLength = cbPciLength;
                ioRequest.dwProtocol  = DWProtocol;
            }
            return ioRequest;
        }
        /// <summary>
        /// Raises a card changed event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnCardChanged(EventArgs e)
        {
            CardChanged?.Invoke(this, e);
        }
        /// <summary>
        /// This method closes the current resource manager context scope.
        /// </summary>
        protected void ReleaseContext()
        {
            // A zero handle means no context was ever established.
            if (_readerContextHandler == IntPtr.Zero)
            {
                return;
            }
            // SCardReleaseContext is only called on a context the resource manager still accepts;
            // the local state is cleared either way.
            if (ValidateContext().IsSuccess)
            {
                HIDApi.SCardReleaseContext(_readerContextHandler);
            }
            ContextEstablished = false;
            ClearReaderInfo();
        }
        /// <summary>
        /// This method translate the status codes from the Jalnovel secure ID card
        /// </summary>
        /// <param name="result"> Tansmit Result object</param>
        /// <returns></returns>
        protected string TranslateErrorCode(ScardResult result)
        {
            var msg = new StringBuilder();
            msg.AppendLine("Status code: " + result.StatusCode);
            msg.AppendLine("Error code: "  + result.SW1.ToString("X"));
            msg.Append(" - " + result.SW2.ToString("X"));
            return msg.ToString();
        }

        /// <summary>
        /// Success means the last two reply bytes are 90 00; the length must be at least 2.
        /// </summary>
        protected bool TransmitIsValid(byte[] data, int length)
        {
            var isValid = true;
            if (data[length - 2] != 0x90)
            {
                isValid = false;
            }
            if (data[length - 1] != 0x00)
            {
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// This method verifies the current context is still holding.
        /// </summary>
        /// <returns></returns>
        protected ScardResult ValidateContext()
        {
            var retCode = HIDApi.SCardIsValidContext(_readerContextHandler);
            return new ScardTransmitResult(retCode);
        }

        /// <summary>
        /// This method clears all card data.
        /// </summary>
        private void ClearCardInfo()
        {
            CardDetected = false;
            CardUID = string.Empty;
        }

        /// <summary>
        /// This method clears all reader data. It is used if no reader is found
        /// </summary>
        private void ClearReaderInfo()
        {
            ReaderDetected = false;
            ReaderNames = null;
            ReaderName = null;
            ClearCardInfo();
        }
        /// <summary>
        /// Creates a smart card I/O control code
        /// </summary>
        /// <param name="functionCode">Control function number</param>
        /// <returns></returns>
        private uint GetControlCode(uint functionCode = 0xC8D)
        {
            uint METHOD_BUFFERED = 0;
            uint FILE_DEVICE_SMARTCARD = 0x00310000;
            // Follows the Windows CTL_CODE layout: device type in the high word, function shifted
            // left by 2, method in the low bits; the default gives 0x00310000 | 0x3234 =
            // 0x00313234.
            return FILE_DEVICE_SMARTCARD | (functionCode << 2) | METHOD_BUFFERED;
        }
        /// <summary>
        /// This method Finds and stores the current reader name.
        /// </summary>
        private ScardReadersResult GetReaderNames()
        {
            // lists all reader names
            var pmsz = new byte[1] { 0 };
            var pmszReaders = new byte[1] { 0 };
            uint pcchReaders = 0;
            uint retCode = 0;
            //get required buffer size
            retCode = HIDApi.SCardListReaders(_readerContextHandler, pmsz, pmszReaders, ref pcchReaders);
            // The first call, with a one-byte buffer, only asks for the needed size in
            // characters.
            if (retCode == 0 && pcchReaders > 0)
            {
                // replace with adequately sized buffer
                pmszReaders = new byte[pcchReaders];
                // fill buffer with reader names
                retCode = HIDApi.SCardListReaders(_readerContextHandler, pmsz, pmszReaders, ref pcchReaders);
                // The reply is a multi-string of null-separated names ending in a double null;
                // trimming the nulls first stops an empty entry at the end.
                var fields = Encoding.ASCII.GetString(pmszReaders).Trim((char)0).Split((char)0);
                if (fields != null && fields.Count() > 0)
                {
                    ReaderNames = fields.Select(r => r.Trim((char)0).Trim()).ToList();
                    return new ScardReadersResult()
                    {
                        StatusCode = retCode,
                        IsSuccess = true,
                        ReaderNames = ReaderNames
                    };
                }
            }
            ReaderNames = null;
            return new ScardReadersResult()
            {
                StatusCode = retCode,
                IsSuccess = false,
                ReaderNames = ReaderNames
            };

        }
        private IntPtr _cardProtocol = IntPtr.Zero;
        private readonly object _cardLock = new object();
        private int _modeChanges;
        private IntPtr _readerContextHandler = IntPtr.Zero;
        private ReaderModeName _readerMode = ReaderModeName.Unknown;
        private uint _resourceManagerScope = HIDConstants.SCARD_SCOPE_SYSTEM;
        protected IntPtr cardHandler = IntPtr.Zero;
        protected HIDConstants.SCARD_READERSTATE DetectCardState = new HIDConstants.SCARD_READERSTATE()
        {
            RdrCurrState = 0x00000000,
            RdrEventState = 0x00000000,
            UserData = string.Empty,
        };
        /// <summary>
        /// This name is the PC/SC pseudo-reader that reports readers being attached or removed.
        /// </summary>
        protected HIDConstants.SCARD_READERSTATE DetectReaderState = new HIDConstants.SCARD_READERSTATE()
        {
            RdrCurrState = 0x00000000,
            RdrEventState = 0x00000000,
            RdrName = "\\\\?PnP?\\Notification",
            UserData = string.Empty,
        };
        protected int DWProtocol = HIDConstants.SCARD_PROTOCOL_T1; //protocol T1
        public event EventHandler CardChanged;

    }
}
