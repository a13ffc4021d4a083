using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using JALREREN.Electron.Wrapper.BacnetDiscovery;
using JALREREN.Electron.Wrapper.CustomModbusFunctions;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.SxTool;
using JALREREN.Electron.Wrapper.SxTool.IO.Helpers;
using JALREREN.Electron.Wrapper.YModem;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// A virtual line /dev/ttyUSB92 whose other end is the command's standard input and output
        /// (a pipe: nothing there flushes what the command wrote last).
        /// </summary>
        private static Process StartLine(string command, string folder)
        {
            // socat's EXEC runs the command in the given folder, so a receiver such as rb writes
            // what it gets there. raw and echo=0 keep the pty from changing or echoing the bytes.
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,link=/dev/ttyUSB92,raw,echo=0 \"EXEC:" + command + "\"") { WorkingDirectory = folder, UseShellExecute = false });
            // This waits at most 50 × 100 ms = 5 s for the link and returns either way. A link
            // left behind by an earlier socat would end the wait at once, which is why each line
            // is ended with SIGTERM before the next one starts.
            for (int i = 0; i < 50 && !File.Exists("/dev/ttyUSB92"); i++)
                System.Threading.Thread.Sleep(100);
            return socat;
        }

        [Fact]
        public void YModemSendsAFileToARealReceiver()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ymodem-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            string file = Path.Combine(folder, "firmware.bin");
            // 2500 bytes is 2 × 1024 + 452, so the last block is only partly filled. The
            // byte-for-byte check below therefore also covers the file length the receiver keeps.
            byte[] content = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, content);

            using (Process rb = StartLine("rb -y", Path.Combine(folder, "in")))
            using (SerialPort line = new SerialPort("/dev/ttyUSB92", 115200) { ReadTimeout = 2000 })
            {
                line.Open();
                Assert.Equal(Result.Ok, new XYModem(line).XYModemSend(file));
                Assert.True(rb.WaitForExit(10000));
            }

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "in", "firmware.bin")));
            using (Process silent = StartLine("sleep 30", folder))
            {
                using (SerialPort line = new SerialPort("/dev/ttyUSB92", 115200) { ReadTimeout = 2000 })
                    Assert.Equal(Result.WaitError, new XYModem(line).XYModemSend(file));
                // SIGTERM, so that socat removes its link.
                Process.Start("kill", silent.Id.ToString()).WaitForExit();
            }
            // A receiver that never asks with 'C', and one that refuses every block: both end.
            File.WriteAllText(Path.Combine(folder, "noise.sh"), "while :; do printf x; sleep 0.01; done");
            // After one 'C', the script answers only with the octal escape for NAK, every 100 ms.
            File.WriteAllText(Path.Combine(folder, "refuse.sh"), "printf C; while :; do sleep 0.1; printf '\\025'; done");
            foreach (var receiver in new[] { ("sh noise.sh", Result.WaitError), ("sh refuse.sh", Result.AckError) })
                using (Process line = StartLine(receiver.Item1, folder))
                {
                    using (SerialPort port = new SerialPort("/dev/ttyUSB92", 115200) { ReadTimeout = 2000 })
                    {
                        port.Open();
                        // The send runs on a task so that a sender which never returns fails the
                        // 30 s wait instead of blocking the test.
                        var send = System.Threading.Tasks.Task.Run(() => new XYModem(port).XYModemSend(file));
                        Assert.True(send.Wait(30000), receiver.Item1 + " holds the sender");
                        Assert.Equal(receiver.Item2, send.Result);
                    }
                    Process.Start("kill", line.Id.ToString()).WaitForExit();
                }
        }

        [Fact]
        public void Crc16CcittGivesTheKnownCheckValues()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // The same input gives two check values by initial value: 0x31C3 with a zero register
            // and 0x29B1 with NonZero1.
            Assert.Equal(0x31C3, new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(check));
            Assert.Equal(0x29B1, new Crc16Ccitt(InitialCrcValue.NonZero1).ComputeChecksum(check));
            // The byte form puts the high byte first.
            Assert.Equal(new byte[] { 0x29, 0xB1 }, new Crc16Ccitt(InitialCrcValue.NonZero1).ComputeChecksumBytes(check));
        }

        [Fact]
        public void AesEncryptionRoundTripsAndMatchesAKnownCiphertext()
        {
            string encrypted = Aes128CbcEncryption.Encrypt("hello bridge", "key", "iv");
            Assert.Equal("hello bridge", Aes128CbcEncryption.Decrypt(encrypted, "key", "iv"));
            // AES-128-CBC, PKCS7, key and IV zero-padded to 16 bytes.
            Assert.Equal("l2qZX5TPTB4ktuL7Bn56aQ==", Aes128CbcEncryption.Encrypt("abc", "", ""));
            string driver = Aes128CbcEncryption.EncryptDriver("driver text", "KEY", "iv", Encoding.UTF8);
            // The key is upper case on encrypt and lower case on decrypt, and the round trip must
            // still hold. Trailing '\0' characters are trimmed before comparing.
            Assert.Equal("driver text", Aes128CbcEncryption.DecryptDriver(driver, "key", "iv", Encoding.UTF8).TrimEnd('\0'));
            // Text that is not Base64 gives null, not an exception.
            Assert.Null(Aes128CbcEncryption.Decrypt("not base64!", "key", "iv"));
        }

        [Fact]
        public void PasswordCryptorRoundTripsWithARandomIv()
        {
            string first = PasswordCryptor.PwdEncrypt("secret", "");
            Assert.NotEqual(first, PasswordCryptor.PwdEncrypt("secret", ""));
            Assert.Equal("secret", PasswordCryptor.PwdDecrypt(first, ""));
            // The stored IV is the one used: plain AES with it reads the text back.
            byte[] stored = Convert.FromBase64String(PasswordCryptor.PwdEncrypt("secret", "pass"));
            // This reads the stored layout. The first 16 bytes are the IV and the rest is the
            // ciphertext. The key is the UTF-8 password padded with '\0' to 16 bytes.
            using (var aes = new System.Security.Cryptography.AesCryptoServiceProvider { Key = Encoding.UTF8.GetBytes("pass".PadRight(16, '\0')), IV = stored.Take(16).ToArray() })
                Assert.Equal("secret", Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(stored, 16, stored.Length - 16)));
        }

        [Fact]
        public void Md5HashesInBothForms()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5CalculationHelper.GetMd5Hash("abc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Md5CalculationHelper.GetMd5HashOnlyForOldFw("abc"));
        }

        [Fact]
        public void BacnetTagFieldsAndBridgeSupport()
        {
            // 0x3A is 0011 1010. The tag number is in the top four bits (3), then the class bit
            // (1), then length/value/type in the low three bits (2).
            Assert.Equal(new byte[] { 3, 1, 2 }, new[] { BACnetTag.TagNumber(0x3A), BACnetTag.Class(0x3A), BACnetTag.LenValType(0x3A) });
            BacnetDevice device = new BacnetDevice { FirmwareRevision = Constants.UwpBridgeMinFirmware };
            Assert.True(device.SupportUwpBridgeFeature);
            device.Reset();
            Assert.False(device.SupportUwpBridgeFeature);
            Assert.Equal(-1, device.VendorIdentifier);
            Assert.Equal(ModelNames.NONE, device.ModelName);
        }

        [Fact]
        public void BridgeSupportComparesTheFirmwareWithTheMinimum()
        {
            Assert.True(BridgeUwpDevice.CheckUwpBridgeSupport("1.10.0"));
            Assert.True(BridgeUwpDevice.CheckUwpBridgeSupport("2.0.0"));
            Assert.False(BridgeUwpDevice.CheckUwpBridgeSupport("1.1.9"));
            // Two parts are not enough: "1.2" fails, though "1.2.0" passes below.
            Assert.False(BridgeUwpDevice.CheckUwpBridgeSupport("1.2"));
            // A null version gives false rather than an exception.
            Assert.False(BridgeUwpDevice.CheckUwpBridgeSupport(null));
            Assert.True(new BridgeUwpDevice("1.2.0").SupportUwpBridgeFeature);
        }

        [Fact]
        public void CustomFunctionFramesKeepTheirLayout()
        {
            Fx41Request fx41 = new Fx41Request();
            // A two-byte frame is too short and throws.
            Assert.Throws<FormatException>(() => fx41.Initialize(new byte[] { 1, 0x41 }));
            fx41.Initialize(new byte[] { 7, 0x41, 1, 2, 3, 4, 5, 6 });
            // The PDU keeps the function code and four bytes and drops the trailing ones.
            // MessageFrame puts the slave address in front.
            Assert.Equal(new byte[] { 0x41, 1, 2, 3, 4 }, fx41.ProtocolDataUnit);
            Assert.Equal(new byte[] { 7, 0x41, 1, 2, 3, 4 }, fx41.MessageFrame);

            Fx14Request fx14 = new Fx14Request { SlaveAddress = 9 };
            // Here Initialize takes the PDU alone, and the frame's first byte comes from
            // SlaveAddress.
            fx14.Initialize(new byte[] { 0x14, 7, 6, 0, 1, 0, 2, 0, 3 });
            Assert.Equal(9, fx14.MessageFrame[0]);
            Fx14Response response = new Fx14Response();
            response.Initialize(new byte[] { 9, 0x14, 4, 3, 6, 0, 5 });
            Assert.Equal(new byte[] { 9, 0x14, 4, 3, 6, 0, 5 }, response.MessageFrame);
            // Data starts after the byte count (4).
            Assert.Equal(new byte[] { 3, 6, 0, 5 }, response.Data);
        }
    }
}
