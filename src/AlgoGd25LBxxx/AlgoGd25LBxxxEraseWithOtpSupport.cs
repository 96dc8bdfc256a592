/*
 * Erases the user array in 64 KB blocks with a 4-byte-address erase command. Depending on one byte
 * of the non-volatile configuration register, it then also erases the security registers. Each
 * EraseDevice call is followed by EndVerifyData, and a failure throws EraseFail naming the start
 * address. Address 0x2 is the byte the configuration-register step fills from its OTP lock
 * setting, so the security area is erased only when that byte has bit 0 clear, as with the
 * unlocked value 0xFE.
 */
using AlgoApi;
using AlgoDioBase;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;

namespace AlgoGD25.AlgoGd25LBxxx
{
    [Serializable()]
    public class AlgoGd25LBxxxEraseWithOtpSupport : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The number of OTP pages. Multiplied by OtpPageSize, it gives the size of the security
        /// register erase.
        /// </summary>
        private uint _numberOfOtpPages;

        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;

        /// <summary>
        /// Unlike the other steps shown, this one is not optional. Enabled starts true through its
        /// backing field.
        /// </summary>
        public bool Optional => false;
        private bool _enabled = true;

        public bool Enabled
        {
            get
            {
                return _enabled;
            }

            set
            {
                _enabled = value;
            }
        }
        public string Name => "GigaDevice GD25LBxxx Erase Operation";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// Enabled is not set here, so it keeps the field's initial value of true.
        /// </summary>
        public AlgoGd25LBxxxEraseWithOtpSupport(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, uint numberOfOtpPages)
        {
            _apiV04 = apiV04;
            _parms = parms;
            _numberOfOtpPages = numberOfOtpPages;
        }

        public  void Run()
        {
                var command = new SQspiCommandParameters
                (
                    "4-Byte 64KB Block Erase",    // commandName
                    0xDC,   // channelCommand, 
                    (uint)ChannelCommandTypes.Write, // channelCommandType
                    (uint)ChannelPhaseModes.Standard, // channelCommandMode
                    (uint)ChannelPhaseModes.Standard, // channelAddressMode
                    4, // addrBytes
                    0, // addrSizeBits

                    0,                                // channelPostAddressBytes
                    5,                                // channelPreDataModeEncoded
                    6,                                // channelPostMode
                    254,                              // channelDataModeEncoded
                    0,
                    0xFF                              // channelPostDataModeEncoded
                );

                // The counter advances by 8 and each start is counter × 65536. Example:
                // NumUserPages 65536 gives a limit of 256, so counters 0, 8, …, 248 make 32 calls
                // starting at 0x0, 0x80000, …, 0xF80000. Below 256 pages, integer division makes
                // the limit 0 and no block is erased.
                for (uint address = 0; address < _parms.NumUserPages / 256; address += 8)
                {
                    var startAddress = address * 65536;
                    _apiV04.EraseDevice(command, 8, 65536, startAddress, 65536);

                    // Each erase is checked before the next starts, so a failure leaves the blocks
                    // after it untouched.
                    var response = _apiV04.EndVerifyData(20000);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EraseFail, $"{response.ResponseString} at address 0x{startAddress:X8}");
                }

                var readCommand = new SQspiCommandParameters
                (
                    "Read Nonvolatile Configuration Register",    // commandName
                    0xB5,   // channelCommand
                    (uint)ChannelCommandTypes.Write,        // channelCommandType
                    (uint)ChannelPhaseModes.Standard, // channelCommandMode
                    (uint)ChannelPhaseModes.Standard, // channelAddressMode
                    4, // addrBytes
                    0, // addrSizeBits

                    8                                 // channelPostAddressBytes
                );

                // Reads one byte at register address 2. A failed read throws EraseFail, and the
                // user array is already erased by then.
                var readResponse = _apiV04.ReadDataFifo(readCommand, 2, 1, 1, out byte[] buffer);
                if (readResponse.Fail)
                    throw new ViperException(ErrorCodes.EraseFail, $"{readResponse.ResponseString} reading Configuration Register Byte 2");
                Logger.Info($"Configuration Register Byte 2: 0x{buffer[0]:X2}");

                // Example: 0xFE (unlocked default) has bit 0 clear and erases the security
                // registers, while 0xFF (locked) skips them.
                if((buffer[0] & 0x01) == 0)
                {
                    // Erase Security Registers
                    command = new SQspiCommandParameters
                    (
                        "Erase Security Register",    // commandName
                        0x44,   // channelCommand
                        (uint)ChannelCommandTypes.Write, // channelCommandType
                        (uint)ChannelPhaseModes.Standard, // channelCommandMode
                        (uint)ChannelPhaseModes.Standard, // channelAddressMode
                        4, // addrBytes
                        0, // addrSizeBits

                        0, // channelPostAddressBytes
                        5,                                // channelPreDataModeEncoded
                        6,                                // channelPostMode
                        254,                              // channelDataModeEncoded
                        0,
                        0xFF                              // channelPostDataModeEncoded
                    );

                    uint startAddress = 0;
                    // Example: an OtpPageSize of 256 and 4 pages give 1024. That value is used for
                    // both size arguments of a single erase call from address 0.
                    uint eraseSize = (uint)(_parms.OtpPageSize * _numberOfOtpPages);
                    _apiV04.EraseDevice(command, 1, eraseSize, startAddress, eraseSize);

                    var response = _apiV04.EndVerifyData(20000);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EraseFail, $"{response.ResponseString} at address 0x{startAddress:X8}");
                }
        }

        /// <summary>
        /// Validate, Test, GetData, PutData, Get and Put do no work and return false or null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
