using System;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25
{
    /// <summary>
    /// Erases the user array in 64 KB blocks, then each security register at 0x1000, 0x2000 and
    /// 0x3000 whose lock bit in status register 2 is clear. Register 1 is tested against the
    /// unlock mask itself, and each next register against the mask shifted left once more.
    /// </summary>
    [Serializable]
    public class AlgoGd25EraseWithOtpSupport : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _apiV04;
        private readonly AlgoGd25AlgorithmSettings _parms;
        private readonly uint _numberOfOtpPages;
        private readonly byte _unlockMask;

        public string Name => "GigaDevice Erase Operation";

        /// <summary>
        /// The default size erases a whole 4 KB register slot; unlockMask is the lock bit of the
        /// first register (S11).
        /// </summary>
        public AlgoGd25EraseWithOtpSupport(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, uint numberOfOtpPages = 16, byte unlockMask = 0x08)
        {
            _apiV04 = apiV04;
            _parms = parms;
            _numberOfOtpPages = numberOfOtpPages;
            _unlockMask = unlockMask;
        }

        public void Run()
        {
            SQspiCommandParameters blockErase = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0,
                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            if (_parms.Support4ByteAddressing)
            {
                blockErase = new SQspiCommandParameters("Block Erase Command - 64K", 0xDC, 1, 1, 1, 4, 0, 0,
                    5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            }
            // Eight 64 KB blocks an erase call, as AlgoGD25xQxxEErase does.
            for (uint block = 0; block < _parms.NumUserPages / 0x100; block += 8)
            {
                uint address = block * 0x10000;
                _apiV04.EraseDevice(blockErase, 8, 0x10000, address, 0x10000);
                spiApiResponse response = _apiV04.EndVerifyData(20000);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.EraseFail, $" {response.ResponseString} at address 0x{address:X} ");
            }

            SQspiCommandParameters readStatus2 = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
            _apiV04.ReadDataFifo(readStatus2, 0, 1, 1, out byte[] status2);

            SQspiCommandParameters eraseSecurityRegister = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0,
                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            uint size = _numberOfOtpPages * _parms.OtpPageSize;
            byte lockBit = _unlockMask;
            for (uint register = 1; register <= 3; register++)
            {
                uint address = register * 0x1000;
                if ((status2[0] & lockBit) == 0)
                {
                    _apiV04.EraseDevice(eraseSecurityRegister, 1, size, address, size);
                    spiApiResponse response = _apiV04.EndVerifyData(20000);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EraseFail, $" {response.ResponseString} at address 0x{address:X} ");
                }
                else
                {
                    Logger.Info($"Security Register {register} is locked, not erased");
                }
                lockBit = (byte)(lockBit << 1);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
    }
}
