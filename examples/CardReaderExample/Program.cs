using System;
using System.Linq;
using Jalnovel.RFID.Driver;
using Jalnovel.RFID.Driver.Models;

namespace CardReaderExample
{
    /// <summary>
    /// Reads a Mifare card on the reader: prints the reader, the card's UID and type, and one block.
    /// Usage: CardReaderExample.exe BLOCK [32 HEX DIGITS TO WRITE FIRST]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: CardReaderExample.exe BLOCK [32 HEX DIGITS TO WRITE FIRST]");
                return 2;
            }

            var block = byte.Parse(args[0]);
            var context = new CardReaderContext(false);
            using (new CardReaderTransaction(context))
            {
                Console.WriteLine($"Reader: {context.ReaderName}");
                Console.WriteLine($"UID: {context.CardUID}");
                Console.WriteLine($"Type: {context.CardType}");

                // A blank card opens with the transport key (slot 0); other cards with the
                // Jalnovel keys, key A (slot 1) to read and key B (slot 2) to write.
                var blank = context.CardType == CardTypeName.Blank;
                try
                {
                    if (args.Length > 1)
                    {
                        var data = Enumerable.Range(0, args[1].Length / 2).Select(i => Convert.ToByte(args[1].Substring(i * 2, 2), 16)).ToArray();
                        var written = context.WriteBlock(block, data, blank ? (byte)0 : (byte)2);
                        Console.WriteLine($"Write block {block}: {(written.IsSuccess ? "done" : "failed, status " + written.StatusCode)}");
                    }

                    var read = context.ReadBlock(block, blank ? (byte)0 : (byte)1);
                    Console.WriteLine(read.IsSuccess
                        ? $"Block {block}: {BitConverter.ToString(read.Data, 0, 16).Replace("-", string.Empty)}"
                        : $"Read block {block} failed, status {read.StatusCode}");
                    return read.IsSuccess ? 0 : 1;
                }
                catch (ApplicationException e)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
        }
    }
}
