/*
 * Clears status register 1 by writing one byte with a single register write. It then reads the
 * register back through the special-data read and compares the value under the settings' mask. It
 * throws a ViperException when the write fails or the compare does not match.
 */
using System;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25
{
    /// <summary>
    /// Writes one clear value to status register 1 and reads it back; only the bits in
    /// StatusRegisterMask are compared. It pairs with the one-byte AlgoGd25LBxxxStatusRegister.
    /// </summary>
    [Serializable]
    public class ClearStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoApi _api;
        private readonly StdSpiAlgorithmSettings _parms;
        private readonly byte _clearValue;

        public string Name => "Clear Status Register";

        public ClearStatusRegister(IAlgoApi api, StdSpiAlgorithmSettings parms, byte clearValue = 0)
        {
            _api = api;
            _parms = parms;
            _clearValue = clearValue;
        }

        public void Run()
        {
            Logger.Info("   DUT{0} - Clear - Device Register ", _parms.DutId);

            SQspiCommandParameters command = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 0, 0, 0,
                0x05, 0x06, 0xFFFFFFFC, 0, 0xFFFFFFFF);
            spiApiResponse response = _api.WriteRegister(command, _clearValue, 1);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SpiWriteFail, $" Failed to clear Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
            }

            spiApiResponse read = _api.ReadSpecialData((byte)SpecialData.StatusRegister, 1, 10, 0);
            // Only the byte read back is masked, so _clearValue must lie inside
            // StatusRegisterMask. With mask 0x3C and a clear value of 0, a read of 0x02 passes
            // because 0x02 & 0x3C is 0; a clear value of 0x80 under that mask never matches.
            if (_clearValue != (read.ResponseData[0] & _parms.StatusRegisterMask))
            {
                // The message shows the raw byte read, not the masked one.
                throw new ViperException(ErrorCodes.SpiCompareFail,
                    $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{read.ResponseData[0]:X} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // False means this step adds no validation error.
            return false;
        }
    }
}
