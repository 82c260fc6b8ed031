/*
 * Reads a FeliCa card's IDm through a native reader library and writes it as hex to
 * ReadFeliCa64.log beside the executable. Main opens the library and reader with Reader_Open, pins
 * three buffers so the native polling call can write into them, unpins them, formats the IDm with
 * IDmString and closes with Reader_Close. The file receives either the IDm or "Error:" plus a
 * negative code; an exception only shows a message box.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic;

// Toolコマンドライン引数 なし

namespace ReadFeliCa64
{
    static class ReadFeliCa64
    {
        /// <summary>
        /// Passed by ref to the polling call; SystemCode must point at a pinned two-byte buffer.
        /// </summary>
        private struct SystemCodes
        {
            public IntPtr SystemCode;
            public byte TimeSlot;
        }
        /// <summary>
        /// Both pointers must address pinned eight-byte buffers that the polling call fills.
        /// </summary>
        private struct CardInformation
        {
            public IntPtr Idm;
            public IntPtr Pmm;
        }
        [DllImport("felica_for_vb.dll", EntryPoint="initialize_library", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
        private static extern byte InitializeLibrary();
        [DllImport("felica_for_vb.dll", EntryPoint="dispose_library", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
        private static extern byte DisposeLibrary();
        [DllImport("felica_for_vb.dll", EntryPoint="open_reader_writer_auto", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
        private static extern byte OpenReaderWriterAuto();
        [DllImport("felica_for_vb.dll", EntryPoint="close_reader_writer", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
        private static extern byte CloseReaderWriter();
        [DllImport("felica_for_vb.dll", EntryPoint="polling_and_get_card_information", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
        private static extern byte PollingAndGetCardInformation(ref SystemCodes polling, ref byte numberOfCards, ref CardInformation cardInformation);
        [STAThread]
        public static void Main()
        {
            byte[] cardIdm = new byte[8];
            byte[] cardPmm = new byte[8];
            SystemCodes polling;

            byte[] systemCode = new byte[2];
            byte numberOfCards = 0;
            // Pinning keeps the arrays at fixed addresses while native code works through the
            // pointers stored in polling and cardInformation.
            var pinnedSystemCode = GCHandle.Alloc(systemCode, GCHandleType.Pinned);
            CardInformation cardInformation;
            GCHandle pinnedidm = GCHandle.Alloc(cardIdm, GCHandleType.Pinned);
            GCHandle pinnedpmm = GCHandle.Alloc(cardPmm, GCHandleType.Pinned);

            int returnCode;

            //ファイル出力
            string ResultFile = Path.Combine(Application.StartupPath, "ReadFeliCa64.log");

            try
            {
                // オープン処理
                returnCode = Reader_Open();
                // Reader_Open returns only 0 or a negative code, so any negative value ends the
                // run before polling.
                if (returnCode < 0)
                {
                    File.WriteAllText(ResultFile, "Error:" + returnCode.ToString() + "\r\n", Encoding.Default);
                    return;
                }
                //'pollingオブジェクトの初期化      
                systemCode[0] = 0xFF;
                systemCode[1] = 0xFF;
                polling.SystemCode = pinnedSystemCode.AddrOfPinnedObject();
                polling.TimeSlot = 0;
                cardInformation.Idm = pinnedidm.AddrOfPinnedObject();
                cardInformation.Pmm = pinnedpmm.AddrOfPinnedObject();

                //  警告：CARDカード入れてから実行してください    
                //' idmの取得    
                returnCode = PollingAndGetCardInformation(ref polling, ref numberOfCards, ref cardInformation);
                // The handles are freed only after the call returns; the arrays stay readable as
                // ordinary managed arrays.
                pinnedidm.Free();
                pinnedpmm.Free();
                pinnedSystemCode.Free();

                // idm文字列を得る
                string IDmStr;
                IDmStr = IDmString(cardIdm);
                // An IDm left as eight zero bytes formats to sixteen "0" characters and is written
                // as "0".
                if (Strings.StrDup(16, "0") == IDmStr) IDmStr = "0";

                // ファイルへ書き込み
                // クローズ処理
                returnCode = Reader_Close();
                // The IDm is written only when both closing steps succeed; otherwise the close
                // error code replaces it.
                if (returnCode == 0)
                {
                    File.WriteAllText(ResultFile, IDmStr + "\r\n", Encoding.Default);
                }
                else
                {
                    File.WriteAllText(ResultFile, "Error:" + returnCode.ToString() + "\r\n", Encoding.Default);
                }

            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                return;
            }
        }
        /// <summary>
        /// Returns 0 when open, -9001 if initialization fails, or -9002 if opening the reader
        /// fails, disposing the library first so it does not stay initialized.
        /// </summary>
        static private int Reader_Open()
        {
            int functionReturnValue;
            if (InitializeLibrary() == 0u)
            {
                functionReturnValue = -9001;
                return functionReturnValue;
            }

            if (OpenReaderWriterAuto() == 0u)
            {
                DisposeLibrary();
                functionReturnValue = -9002;
                return functionReturnValue;
            }
            functionReturnValue = 0;
            return functionReturnValue;
        }
        /// <summary>
        /// Returns 0 after closing and disposing, -9003 if closing fails (the library is still
        /// disposed), or -9004 if disposal fails.
        /// </summary>
        static private int Reader_Close()
        {
            int functionReturnValue;
            if (CloseReaderWriter() == 0u)
            {
                DisposeLibrary();
                functionReturnValue = -9003;
                return functionReturnValue;
            }

            if (DisposeLibrary() == 0u)
            {
                functionReturnValue = -9004;
                return functionReturnValue;
            }
            functionReturnValue = 0;
            return functionReturnValue;
        }
        /// <summary>
        /// Reads indexes 0 to 7, so the array needs at least eight bytes.
        /// </summary>
        static private string IDmString(byte[] CardIdm)
        {
            //' idm取出し
            string functionReturnValue = null;
            int i;

            for (i = 0; i <= 7; i++)
            {
                // Conversion.Hex drops leading zeros, so PadLeft keeps each byte at two
                // characters: 0x0A gives "A" then "0A", and eight bytes give sixteen characters.
                functionReturnValue = functionReturnValue + Conversion.Hex(CardIdm[i]).PadLeft(2, '0');
            }
            return functionReturnValue;
        }
    }
}
