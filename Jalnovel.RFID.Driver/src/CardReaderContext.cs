using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalnovel.RFID.Driver.HID;
using Jalnovel.RFID.Driver.Models;

namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// Wraps a PC/SC reader context with card typing, key loading and block read/write for the two
    /// named OMNIKEY readers; any other reader name leaves the command buffers empty.
    /// </summary>
    public class CardReaderContext : ReaderContext, ICardReaderContext
    {
        /// <summary>
        /// Unlike the other constructor, this one reads the UID without setting a reader mode or
        /// card type, and starts the background status task.
        /// </summary>
        public CardReaderContext()
        {
            EstablishContext();
            DetectReader();
            DetectCard();
            ReadUID();
            // The status task runs until KillTask or Dispose cancels it; the other constructor
            // never starts it.
            StartTask();
        }

        /// <summary>
        /// Creates a new CardReaderContext and detects if context, reader and card are available
        /// </summary>
        /// <param name="mifareEmulationRequired">True to start mifare emulation, False to use the card as a normal card</param>
        public CardReaderContext(bool mifareEmulationRequired)
        {
            EstablishContext();
            DetectReader();
            DetectCard();
            // ReaderMode only changes the reader while a card is detected, so the mode switch and
            // type detection are skipped with no card.
            if (CardDetected)
            {
                if (mifareEmulationRequired)
                {
                    ReaderMode = ReaderModeName.Mifare;
                }
                else
                {
                    ReaderMode = ReaderModeName.Default;
                }
                // Switching mode clears the card info and reads the UID again, so this read sees
                // the card after the reset.
                ReadUID();
                DetectCardType();
            }
        }

        public CardTypeName CardType { get; set; }
        public int Protocol
        {
            // Backs the protocol sent in every IO request built by GetIoRequest, so changing it
            // affects all later transmits.
            get { return DWProtocol; }
            set { DWProtocol = value; }
        }

        private CancellationTokenSource _cancellationTokenSource;
        private Task _cardStatusTask;

        /// <summary>
        /// Sends a rquest to the card to authenticate to the specified block
        /// </summary>
        /// <param name="blocknum">Block to be authenticated</param>
        /// <param name="keyType">Type of key. In HEX: 0x60=Key A, 0x61=Key B</param>
        /// <param name="keySlot">Slot where the crypto key has been loaded</param>
        /// <returns></returns>
        public ScardTransmitResult AuthenticateBlock(byte blocknum, byte keyType, byte keySlot)
        {
            ConfirmCardPresent();
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();
            // Stays empty if the reader name matches neither case, and then an empty command is
            // sent.
            var sendBuffer = new byte[0];
            switch (ReaderName)
            {
                    // Names must match exactly as PC/SC lists them, including the trailing index.
                    case "OMNIKEY CardMan 5x21-CL 0":
                        sendBuffer = new byte[] { 0xFF, 0x88, 0x00, blocknum, keyType, keySlot }; break;
                    case "HID Global OMNIKEY 5022 Smart Card Reader 0":
                        // The 5022 takes the longer form: P3 of 5 covers the five data bytes that
                        // follow, version, block MSB, block, key type and slot.
                        sendBuffer = new byte[] { 0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, blocknum, keyType, keySlot }; break;
            }
            var sLength = sendBuffer.Length;
            var rBuffer = new byte[0xFF];
            var rLength = 0xFF;
            var retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBuffer, sLength, ref rIoRequest, rBuffer, ref rLength);
            // A transport success with a status word other than 90 00 is reported as the
            // generic error, so callers only see IsSuccess when the card accepted the command.
            if (retCode == 0 && TransmitIsValid(rBuffer, rLength) == false)
            {
                retCode = JalnovelGenericErrorCode;
            }
            var resultTransmit = new ScardTransmitResult(retCode)
            {
                Data = rBuffer
            };
            return resultTransmit;
        }

        /// <summary>
        /// Puts the reader back into default mode before the context goes, because ChangeReaderMode
        /// needs a live context and card.
        /// </summary>
        public void ClearContext()
        {
            // Throws if the mode change fails, and the context is then not released.
            ReaderMode = ReaderModeName.Default;
            ReleaseContext();
        }

        /// <summary>
        /// Tries to detect the type of connected card
        /// </summary>
        public void DetectCardType()
        {
            if (!CardDetected)
            {
                DetectCard();
            }
            // Typing depends on Mifare-style authentication, so the reader is forced into Mifare
            // mode first; a prior mode is not restored.
            if (ReaderMode != ReaderModeName.Mifare)
            {
                ReaderMode = ReaderModeName.Mifare;
            }

            if (CardDetected)
            {
                try
                {
                    // Any key load failure means the card will not take Mifare keys, so it is
                    // typed as Other instead of failing.
                    LoadAllKeys();
                }
                catch
                {
                    CardType = CardTypeName.Other;
                    return;
                }

                ScardTransmitResult result = null;
                if (ReaderName == "HID Global OMNIKEY 5022 Smart Card Reader 0")
                {
                    // Reads the byte six from the end of the last ATR seen by the status wait;
                    // that ATR must hold at least six bytes.
                    var extendAtr = DetectCardState.ATRValue[(int)DetectCardState.ATRLength - 6];
                    if (extendAtr == 0x53) 
                    { 
                        CardType = CardTypeName.CSCSID;
                        return;
                    }
                    if (extendAtr == 0x14)
                    {
                        CardType = CardTypeName.Iso15693;
                        return;
                    }
                    // A UID of 14 hex characters is a 7-byte serial number.
                    if (extendAtr == 0x01 && CardUID.Length == 14)
                    {
                        CardType = CardTypeName.MifareGenuineID;
                        return;
                    }
                }
                // Block 20 under the key in slot 0 succeeding means the sector still has the
                // default key, so the card is taken as Blank.
                result = AuthenticateBlock(20, 0x60, 0);
               
                if (result.IsSuccess)
                {
                    CardType = CardTypeName.Blank;
                    return;
                }

                // Slot 1 holds Jalnovel key A; only if it authenticates is the type byte in block
                // 20 read.
                result = AuthenticateBlock(20, 0x60, 1);
                if (result.IsSuccess)
                {
                    // ReadBlock reloads all keys and authenticates again, with Key A.
                    result = ReadBlock(20, 1, 0x60);
                    if (result.IsSuccess)
                    {
                        // Byte 15 of block 20 encodes the type: 0 is CSCS, and 1 and 2 map
                        // straight onto the enum values with those numbers.
                        switch (result.Data[15])
                        {
                            case 0x00:
                                CardType = CardTypeName.CSCS;
                                break;
                            case 0x01:
                            case 0x02:
                                CardType = (CardTypeName)result.Data[15];
                                break;
                            default:
                                CardType = CardTypeName.Other;
                                break;
                        }
                        // A Jalnovel-typed card whose ATR byte six from the end is 0x02 is
                        // reported as Mifare4k instead.
                        if (CardType == CardTypeName.Jalnovel && DetectCardState.ATRValue[(int)DetectCardState.ATRLength - 6] == 0x02)
                        {
                            CardType = CardTypeName.Mifare4k;
                        }
                    }
                    else
                    {
                        // The type block cannot be read, so the card is not one this driver knows.
                        CardType = CardTypeName.Other;
                    }
                    return;
                }
                CardType = CardTypeName.Other;
                return;
            }
            // Reached only when no card could be connected even after DetectCard.
            CardType = CardTypeName.NoCard;
        }

        /// <summary>
        /// Turn the reader mode to Default and releases all resources
        /// </summary>
        public void Dispose()
        {
            // The status task, if started, stops before the context goes.
            KillTask();
            // The reader mode is only switchable with a card present; otherwise it is left as it
            // is.
            if (CardDetected == true)
            {
                ReaderMode = ReaderModeName.Default;
            }
            DisconnectCard();
            ReleaseContext();
        }

        /// <summary>
        /// Enables the status check of the reader.
        /// </summary>
        /// <param name="token">Cancellation token reference</param>
        public Task EnableStatusCheck(CancellationToken token)
        {
            // Runs the checker on a pool thread; it loops until the token is cancelled and only
            // checks the token after each status wait returns.
            return Task.Run(() => { CardStatusChecker(token); });
        }

        /// <summary>
        /// Gets the status of the context, reader or card connection
        /// </summary>
        /// <returns>Card status result</returns>
        public ScardResult GetCardStatus()
        {
            // Queries status only on a live context; otherwise reports 6, which the code treats as
            // an invalid handle.
            if (ValidateContext().IsSuccess)
            {
                // PC/SC takes the name length in characters; the names are read as ASCII, so the
                // byte count equals the character count.
                var readerNameLength = Encoding.ASCII.GetBytes(ReaderName).Length;
                var atrLength = 32; //MAXIMUM_ATR_LENGTH
                var atr = new byte[32];
                var status = 0;
                var protocol = DWProtocol;
                var retCode = HIDApi.SCardStatus(cardHandler, ReaderName, ref readerNameLength, ref status, ref protocol, ref atr, ref atrLength);
                return new ScardResult(retCode);
            }
            return new ScardResult(6); // INVALID_HANDLE
        }

        public void KillTask()
        {
            // Cancellation is seen only after the pending status wait returns, which can take up
            // to its 5-second timeout. Without a started task there is nothing to cancel.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Loads a crypto key to the specified slot in the reader
        /// </summary>
        /// <param name="key">Buffer with key to be loaded</param>
        /// <param name="slot">Slot number where the key will be loaded</param>
        /// <returns>Transmit result of the operation</returns>
        public ScardTransmitResult LoadKey(byte[] key, byte slot)
        {
            // Keys go to volatile reader memory, so they must be loaded again after the reader
            // loses power.
            ConfirmCardPresent();
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();
            var sendBufferList = new System.Collections.Generic.List<byte>()
                                {
                                    0xFF, //Direct Control byte to Reader. CLA
                                    0x82, //Load Key command. INS
                                    0x20, //Where key is loaded (Volatile Memory). P1
                                    slot, //Key Slot in reader memory where the key should be loaded. P2
                                    0x6 //Length of the key (6 bytes for MiFare Keys). Lc
                                };
            // The length sent covers the 5-byte header plus the actual key, not the padded
            // 255-byte buffer, so a key must be exactly 6 bytes to match the Lc byte.
            var sLength = sendBufferList.Count + key.Count();
            sendBufferList.AddRange(key);
            var sendBuffer = sendBufferList.ToArray();
            var sendBufferAdjustedSize = new byte[0xFF];
            sendBuffer.CopyTo(sendBufferAdjustedSize, 0);
            var rBuffer = new byte[0xFF];
            var rLength = 0xFF;
            var retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBufferAdjustedSize, sLength, ref rIoRequest, rBuffer, ref rLength);
            // Reads the status word from the end of the response; a zero-length reply would index
            // before the array.
            var sw1 = rBuffer[rLength - 2];
            var sw2 = rBuffer[rLength - 1];
            var resultTransmit = new ScardTransmitResult(retCode, sw1, sw2)
            {
                Data = rBuffer
            };
            return resultTransmit;
        }

        /// <summary>
        /// Read the block from card
        /// </summary>
        /// <param name="blocknum">Block to be read</param>
        /// <param name="keySlot">Slot where the crypto key has been loaded</param>
        /// <param name="keyType">Type of key. In HEX: 0x60=Key A, 0x61=Key B</param>
        /// <returns>Card status result</returns>
        public ScardTransmitResult ReadBlock(byte blocknum, byte keySlot, byte keyType = 0x60)
        {
            ConfirmCardPresent();
            if (!CardDetected)
            {
                throw new ApplicationException("No card detected");
            } 
            
            // Keys are reloaded and the block authenticated on every read; the authentication
            // result is not checked, so a failed authentication shows up only as the read's status
            // word.
            LoadAllKeys();
            AuthenticateBlock(blocknum, keyType, keySlot);
            uint retCode;
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();
            var sendBuffer = new byte[]
            {
                            0xFF, //Direct Control byte to Reader. CLA
                            0xB0, //READ BINARY command. INS
                            0x00, // P1:Ignored   
                            blocknum,// BBH P2: Starting Block Number.  
                            0x00,// BLENGTH P3:
            };
            var sLength = sendBuffer.Length;
            var rBuffer = new byte[0xFF];
            var rLength = 0xFF;
            retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBuffer, sLength, ref rIoRequest, rBuffer, ref rLength);
            if (retCode == 0 && TransmitIsValid(rBuffer, rLength) == false)
            {
                retCode = JalnovelGenericErrorCode;
            }
            var resultTransmit = new ScardTransmitResult(retCode)
            {
                Data = rBuffer
            };
            return resultTransmit;
        }

        /// <summary>
        /// Makes sure context, reader and card are available
        /// </summary>
        /// <param name="mifareEmulationRequired">True to start mifare emulation, False to use the card as a normal card</param>
        public void SetupContextAndReadCard(bool mifareEmulationRequired = false)
        {

            // Reuses whatever context, reader and card state is still valid and rebuilds only what
            // is missing.
            if (!ValidateContext().IsSuccess)
            {
                EstablishContext();
            }
            if (!ReaderDetected)
            {
                DetectReader();
            }
            // Always checks the connection, because a card can be swapped without the detected
            // flag changing.
            DetectCard();
            if (CardDetected)
            {
                if (mifareEmulationRequired && ReaderMode != ReaderModeName.Mifare)
                {
                    ReaderMode = ReaderModeName.Mifare;
                }
                ReadUID();
                DetectCardType();
            }
        }

        /// <summary>
        /// Replaces the token source without cancelling the previous one, so calling this twice
        /// leaves the first task running.
        /// </summary>
        public void StartTask()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cardStatusTask = EnableStatusCheck(_cancellationTokenSource.Token);
        }

        /// <summary>
        /// Writes 16 bytes to the card
        /// </summary>
        /// <param name="blocknum">Block to be written</param>
        /// <param name="data">Bytes to be written</param>
        /// <param name="keySlot">Slot where the crypto key has been loaded</param>
        /// <param name="keyType">Type of key. In HEX: 0x60=Key A, 0x61=Key B</param>
        /// <returns></returns>
        public ScardTransmitResult WriteBlock(byte blocknum, byte[] data, byte keySlot, byte keyType = 0x61)
        {
            ConfirmCardPresent();
            if (!CardDetected)
            {
                throw new ApplicationException("No card detected");
            }

            LoadAllKeys();
            // Writes default to Key B (0x61), while reads default to Key A.
            AuthenticateBlock(blocknum, keyType, keySlot);
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();

            var preamble = new byte[]
            {
                            0xFF, //Direct Control byte to Reader. CLA
                            0xD6, //UPDATE BINARY command. INS
                            0x00, //P1:Ignored   
                            blocknum, // BBH P2: Starting Block Number.  
                            0x10, //BLENGTH P3
            };
            // Always sends exactly 16 data bytes; data shorter than 16 leaves the tail zero, and
            // longer data throws on the copy.
            var sendBuffer = new byte[preamble.Length + 16];
            preamble.CopyTo(sendBuffer, 0);
            data.CopyTo(sendBuffer, preamble.Length);
            var sLength = sendBuffer.Length;
            var rBuffer = new byte[0xFF];
            var rLength = 0xFF;
            var retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBuffer, sLength, ref rIoRequest, rBuffer, ref rLength);
            if (retCode == 0 && TransmitIsValid(rBuffer, rLength) == false)
            {
                retCode = JalnovelGenericErrorCode;
            }
            var result = new ScardTransmitResult(retCode)
            {
                Data = rBuffer
            };
            return result;
        }

        /// <summary>
        /// Loads all needed keys in the reader
        /// </summary>
        private void LoadAllKeys()
        {
            // Does nothing without a card, so callers cannot tell that no keys were loaded.
            if (CardDetected)
            {
                // LoadKey needs a connected card handle, so the connection is made sure of first.
                ConnectCard();
                // The slots used later: 0 default, 1 and 2 Jalnovel A and B, 3 and 4 CSCS sector 5
                // A and B; DetectCardType and GetKeySlot depend on this layout.
                var result = LoadKey(HIDConstants.KEY_DEFAULT, 0);
                if (!result.IsSuccess)
                {
                    throw new Exception("Error loading default key: " + TranslateErrorCode(result));
                }
                result = LoadKey(HIDConstants.KEY_JALNOVEL_A, 1);
                if (!result.IsSuccess)
                {
                    throw new Exception("Error loading Jalnovel key A: " + TranslateErrorCode(result));
                }
                result = LoadKey(HIDConstants.KEY_JALNOVEL_B, 2);
                if (!result.IsSuccess)
                {
                    throw new Exception("Error loading Jalnovel key B: " + TranslateErrorCode(result));
                }
                result = LoadKey(HIDConstants.KEY_CSCS_SECTOR5_A, 3);
                if (!result.IsSuccess)
                {
                    throw new Exception("Error loading CSCS sector 5 key A: " + TranslateErrorCode(result));
                }
                result = LoadKey(HIDConstants.KEY_CSCS_SECTOR5_B, 4);
                if (!result.IsSuccess)
                {
                    throw new Exception("Error loading CSCS sector 5 key B: " + TranslateErrorCode(result));
                }
            }
        }

        /// <summary>
        /// Picks the key slot by card type and access: blank cards always use the default key, CSCS
        /// blocks 0 to 3 use it too, and other blocks use the Jalnovel or CSCS sector 5 keys, Key B
        /// for writes.
        /// </summary>
        private byte GetKeySlot(byte blocknum, bool readOnly)
        {
            if (CardType == CardTypeName.Blank)
                return 0;
            // Blocks 0 to 3 form sector 0.
            if (blocknum < 4)
            {
                if (CardType == CardTypeName.CSCS)
                {
                    return 0;
                }
                return readOnly ? (byte)0 : (byte)2;
            }
            if (CardType == CardTypeName.CSCS)
            {
                return readOnly ? (byte)3 : (byte)4;
            }

            return readOnly ? (byte)1 : (byte)2;
        }
    }
}
