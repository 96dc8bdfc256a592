/*
 * Two IRun steps for GD25LBxxx parts talk to the device through IAlgoFpgaV04 using QSPI command
 * descriptors. The security-settings check reads nonvolatile configuration bytes. It refuses to
 * continue when OTP data is requested but the security register is already locked, and it sends a
 * global unlock when the protection bit reads clear. The configuration-register step writes each
 * default byte to the volatile configuration register, then reads every byte back and compares
 * only the masked bits. Both steps keep the API and the AlgoGd25AlgorithmSettings passed at
 * construction and hold no other device state.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoGD25;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25LBxxx
{   
    /// <summary>
    /// A pre-programming check of security settings; all of its device work is in Run, and the
    /// remaining IRun members return false or null.
    /// </summary>
    [Serializable]
    public class AlgoGd25LBxxxCheckSecuirtySettings : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoApi.IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        public bool Optional => false;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }
        public string Name => "GigaDevice GD25LBxxx Check Security Settings";
        
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public AlgoGd25LBxxxCheckSecuirtySettings(AlgoApi.IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
        }
        public void Run()
        {
            // One command descriptor (opcode 0xB5) serves both reads below; only the byte index
            // passed to ReadDataFifo changes between them.
            var cmd = new SQspiCommandParameters("Read Nonvolatile Configuration Register",
                0xB5, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);
            
            // The security-register lock only matters when OTP data is to be written, so byte 2 is
            // checked only when some OtpDataFlags bit is set.
            if (_parms.Ref.OtpDataFlags != 0)
            {
                _apiV04.ReadDataFifo(cmd, 2, 1, 1, out var readByteBuffer);
                Logger.Info($"Configuration Register Byte 2: 0x{readByteBuffer[0]:X2}");
                // If bit 0 of byte 2 is set, the security register is already protected and the
                // run stops with SpiOperationFailed before anything is changed; for example 0x01
                // or 0x81 stops, while 0x80 continues.
                if ((readByteBuffer[0] & (byte)0x01) == 0x01)
                    throw new ViperException(ErrorCodes.SpiOperationFailed,
                        $"Programming enabled Security Register is already protected, cannot write or erase Security register - Configuration Register Byte 2: 0x{readByteBuffer[0]:X2}");
            }

            _apiV04.ReadDataFifo(cmd, 4, 1, 1, out var configRegisterVal);
            // Byte 4 is read on every run. When its bit 0x04 is clear, WPS protection is logged as
            // enabled and a global unlock follows; when the bit is set, nothing is sent.
            if ((configRegisterVal[0] & 0x04) == 0)
            {
                Logger.Info("WPS Protection is Enabled, Performing Global Unlock");
               cmd = new SQspiCommandParameters("Global Block/Sector Unlock",
                     0x98, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);

               // The unlock carries no address or data, hence address 0 and an empty buffer; its
               // response is not examined.
               _apiV04.WriteCmdFifoData(cmd, 0, new byte[0], false, false);
            }
            
        }
        public bool Validate(Collection<DriverValidationError> errors)
        { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors)
        { return false; }
        public byte[] GetData(byte[] dat)
        { return null; }
        public byte[] PutData(byte[] dat)
        { return null; }
        public string Get(string msg)
        { return null; }
        public string Put(string cmd)
        { return null; }
    }

    /// <summary>
    /// Writes the default volatile configuration bytes one at a time and then verifies each one
    /// against its mask.
    /// </summary>
    [Serializable]
    public class AlgoGd25LBxxxClearConfigRegister : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoApi.IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        /// <summary>
        /// These bits are OR-ed into both sides of the verify compare, so any bit set here counts
        /// as matching whatever the device reports.
        /// </summary>
        private byte[] _otpBits;
        public bool Optional => false;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }
        public string Name => "GigaDevice GD25LBxxx Clear Status Register";
        
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public AlgoGd25LBxxxClearConfigRegister(AlgoApi.IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, byte[] otpBits = null)
        {
            _apiV04 = apiV04;
            _parms = parms;
            // Without OTP bits, a zero array as long as Gd25ConfigRegisterDefault is used, so the
            // OR changes nothing. A supplied array must be at least that long, because Run indexes
            // it once per default byte.
            if(otpBits == null)
                _otpBits = new byte[_parms.Gd25ConfigRegisterDefault!.Length];
            else
                _otpBits = otpBits;
        }
        public void Run()
        {
            var clearCmd = new SQspiCommandParameters("Write Volatile Configuration Register",
                0x81, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);

            // Configuration bytes are addressed from 1, so default byte i goes to address i + 1.
            uint startAddress = 0x01;
            for (var i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                var clearCommandData = new[] {_parms.Gd25ConfigRegisterDefault[i]};
                var response = _apiV04.WriteCmdFifoData(clearCmd, startAddress, clearCommandData, true, true);
                // A failed write stops the loop at once, so later bytes are not written and the
                // read-back never runs.
                if (response.Fail)
                    throw new ViperException(ErrorCodes.Register, "Write Volatile Configuration Register Error !!! Response: " +
                                      response.ResponseString);
                ++startAddress;
            }

            var readCmd = new SQspiCommandParameters("Read Volatile Configuration Register",
                0x85, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);

            // Reset so the read-back walks the same addresses 1..N as the writes did.
            startAddress = 0x01;
            for (var i = 0; i < _parms.Gd25ConfigRegisterDefault.Length; i++)
            {
                _apiV04.ReadDataFifo(readCmd, startAddress, 1, 1, out var clearRegisterVal);
                // Only masked bits count. Example: device 0x24, mask 0xE3 and no OTP bits give
                // 0x20, and default 0x20 masked also gives 0x20, so the byte passes even though
                // bit 2 differs. Gd25ConfigRegisterMask must be at least as long as the defaults.
                var regData = (byte)((clearRegisterVal[0] & _parms.Gd25ConfigRegisterMask![i]) | _otpBits[i]);
                var defaultByteValue = (byte)((_parms.Gd25ConfigRegisterDefault[i]&_parms.Gd25ConfigRegisterMask[i]) | _otpBits[i]);
                if (regData != defaultByteValue)
                    throw new ViperException(ErrorCodes.SpiOperationFailed,
                        $"Verify Volatile Configuration Register Error !!! Address: 0x{startAddress:X1}, Expected: 0x{defaultByteValue:X2}, Actual: 0x{regData:X2}");
                ++startAddress;
            }
        }
        public bool Validate(Collection<DriverValidationError> errors)
        { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors)
        { return false; }
        public byte[] GetData(byte[] dat)
        { return null; }
        public byte[] PutData(byte[] dat)
        { return null; }
        public string Get(string msg)
        { return null; }
        public string Put(string cmd)
        { return null; }
    }
}
